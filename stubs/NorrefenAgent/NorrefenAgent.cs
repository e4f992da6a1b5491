// Stand-in for the Norrefen agent, the separate program the Norrefen mail client starts as
// "NorrefenAgent <properties file>". It serves the node's inbox folder over POP3 and accepts mail
// over SMTP, both on 127.0.0.1 only. Mail for the node's own address is written into inbox, mail
// for other addresses into object_store, and the attachment files named in X-Norrefen-Attachment
// headers are moved or copied from the submit folder to the incoming folder.
// This file: configuration, listeners, delivery, logging and Main. The protocols are in Sessions.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace NorrefenAgent
{
    public class NorrefenAgent
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        internal readonly string Address, Domain, Folder, InboxFolder, IncomingFolder, ObjectStoreFolder, SubmitFolder;

        private readonly string password;
        private readonly object sync = new object();
        private readonly TcpListener pop3Listener, smtpListener;
        private int connectionCount;
        private DateTime lastStamp = DateTime.MinValue;

        public NorrefenAgent(string propertiesFile)
        {
            string fullPath = Path.GetFullPath(propertiesFile);
            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in File.ReadAllLines(fullPath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.Length > 0 && !line.StartsWith("#") && equals > 0)
                {
                    properties[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            password = properties["node.password"];
            Domain = properties["node.domain"];
            Address = properties["node.id"] + "@" + Domain;
            pop3Listener = new TcpListener(IPAddress.Loopback, PortSetting(properties, "pop3.port", 8110));
            smtpListener = new TcpListener(IPAddress.Loopback, PortSetting(properties, "smtp.port", 8025));
            Folder = Path.GetDirectoryName(fullPath);
            InboxFolder = Directory.CreateDirectory(Path.Combine(Folder, "inbox")).FullName;
            IncomingFolder = Directory.CreateDirectory(Path.Combine(Folder, "incoming")).FullName;
            ObjectStoreFolder = Directory.CreateDirectory(Path.Combine(Folder, "object_store")).FullName;
            SubmitFolder = Directory.CreateDirectory(Path.Combine(Folder, "submit")).FullName;
        }

        public int Pop3Port { get; private set; }

        public int SmtpPort { get; private set; }

        public static void Main(string[] args)
        {
            var agent = new NorrefenAgent(args[0]);
            agent.Start();
            Console.WriteLine("Norrefen agent " + agent.Address + " listening on 127.0.0.1, POP3 port " + agent.Pop3Port
                + ", SMTP port " + agent.SmtpPort + ", folder " + agent.Folder);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            pop3Listener.Start();
            smtpListener.Start();
            Pop3Port = ((IPEndPoint)pop3Listener.LocalEndpoint).Port;
            SmtpPort = ((IPEndPoint)smtpListener.LocalEndpoint).Port;
            new Thread(() => AcceptLoop(pop3Listener, "POP3")) { IsBackground = true }.Start();
            new Thread(() => AcceptLoop(smtpListener, "SMTP")) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            pop3Listener.Stop();
            smtpListener.Stop();
            Console.WriteLine("Norrefen agent stopped");
        }

        internal bool CheckLogin(string user, string pass)
        {
            return user != null && string.Equals(user.Trim(), Address, StringComparison.OrdinalIgnoreCase) && pass == password;
        }

        // The maildrop sorted by name; names starting with '.' are messages still being written.
        internal List<FileInfo> InboxSnapshot()
        {
            var files = new List<FileInfo>(new DirectoryInfo(InboxFolder).GetFiles());
            files.RemoveAll(file => file.Name.StartsWith("."));
            files.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return files;
        }

        // Delivers a received message (lines without line ends) and returns its id.
        internal string Deliver(List<string> lines, List<string> recipients, LineChannel channel)
        {
            bool own = recipients.Exists(r => string.Equals(r, Address, StringComparison.OrdinalIgnoreCase));
            bool other = recipients.Exists(r => !string.Equals(r, Address, StringComparison.OrdinalIgnoreCase));
            string text = string.Join("\r\n", lines) + (lines.Count > 0 ? "\r\n" : "");
            lock (sync)
            {
                string name = NewMessageName();
                foreach (string attachment in AttachmentNames(lines))
                {
                    TransferAttachment(attachment, own, !other, channel);
                }
                if (own)
                {
                    WriteMessage(InboxFolder, name, text);
                    channel.Log("delivered to inbox/" + name);
                }
                if (other)
                {
                    WriteMessage(ObjectStoreFolder, name, text);
                    channel.Log("stored in object_store/" + name);
                }
                return Path.GetFileNameWithoutExtension(name);
            }
        }

        private static int PortSetting(Dictionary<string, string> properties, string key, int fallback)
        {
            return properties.TryGetValue(key, out string value) ? int.Parse(value, CultureInfo.InvariantCulture) : fallback;
        }

        private void AcceptLoop(TcpListener listener, string protocol)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // the listener was stopped
                    return;
                }
                var channel = new LineChannel(client.GetStream(), protocol + " #" + Interlocked.Increment(ref connectionCount));
                new Thread(() => Serve(client, channel, protocol == "POP3")) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client, LineChannel channel, bool pop3)
        {
            channel.Log("connected from " + client.Client.RemoteEndPoint);
            try
            {
                if (pop3)
                {
                    new Pop3Session(this, channel).Run();
                }
                else
                {
                    new SmtpSession(this, channel).Run();
                }
                channel.Log("closed");
            }
            catch (Exception e)
            {
                channel.Log("closed after error: " + e.Message);
            }
            client.Close();
        }

        // yyyyMMddHHmmssfff_<guid>.eml with a strictly increasing time part, so names sort by arrival.
        private string NewMessageName()
        {
            DateTime now = DateTime.Now;
            now = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, now.Kind);
            lastStamp = now > lastStamp ? now : lastStamp.AddMilliseconds(1);
            return lastStamp.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("D") + ".eml";
        }

        private static void WriteMessage(string folder, string name, string text)
        {
            string temporary = Path.Combine(folder, "." + name + ".tmp");
            File.WriteAllText(temporary, text, Latin1);
            File.Move(temporary, Path.Combine(folder, name));
        }

        // For mail to the own node: moves (only own recipients) or copies a listed file from submit to incoming.
        private void TransferAttachment(string name, bool own, bool move, LineChannel channel)
        {
            string source = Path.Combine(SubmitFolder, name), target = Path.Combine(IncomingFolder, name);
            if (!File.Exists(source))
            {
                channel.Log("attachment " + name + " is not in submit, skipped");
            }
            else if (!own)
            {
                channel.Log("attachment " + name + " waits in submit");
            }
            else if (move)
            {
                File.Delete(target);
                File.Move(source, target);
                channel.Log("attachment " + name + " moved from submit to incoming");
            }
            else
            {
                File.Copy(source, target, true);
                channel.Log("attachment " + name + " copied from submit to incoming (left in submit)");
            }
        }

        // File names from the X-Norrefen-Attachment header lines; folded lines are unfolded first.
        private static List<string> AttachmentNames(List<string> lines)
        {
            var headers = new List<string>();
            for (int i = 0; i < lines.Count && lines[i].Length > 0; i++)
            {
                if ((lines[i][0] == ' ' || lines[i][0] == '\t') && headers.Count > 0)
                {
                    headers[headers.Count - 1] += lines[i];
                }
                else
                {
                    headers.Add(lines[i]);
                }
            }
            var names = new List<string>();
            foreach (string header in headers)
            {
                int colon = header.IndexOf(':');
                if (colon > 0 && string.Equals(header.Substring(0, colon).Trim(), "X-Norrefen-Attachment", StringComparison.OrdinalIgnoreCase))
                {
                    // "name; size", several joined by commas when a client folds them into one header
                    foreach (Match entry in Regex.Matches(DecodeWords(header.Substring(colon + 1)), @"(urn_uuid_.+?);\s*\d+\s*(?:,|$)"))
                    {
                        names.Add(entry.Groups[1].Value.Trim());
                    }
                }
            }
            return names;
        }

        // Minimal RFC 2047 decoding: Mono's MailMessage Q-encodes header values that are not ASCII.
        private static string DecodeWords(string value)
        {
            value = Regex.Replace(value, @"\?=\s+=\?", "?==?");
            return Regex.Replace(value, @"=\?([^?*]+)[^?]*\?([BbQq])\?([^?]*)\?=", match =>
            {
                Encoding encoding = Encoding.GetEncoding(match.Groups[1].Value);
                string data = match.Groups[3].Value;
                if (match.Groups[2].Value.ToUpperInvariant() == "B")
                {
                    return encoding.GetString(Convert.FromBase64String(data));
                }
                var bytes = new List<byte>();
                for (int i = 0; i < data.Length; i++)
                {
                    bool escape = data[i] == '=' && i + 2 < data.Length;
                    bytes.Add(escape ? Convert.ToByte(data.Substring(i + 1, 2), 16) : data[i] == '_' ? (byte)' ' : (byte)data[i]);
                    i += escape ? 2 : 0;
                }
                return encoding.GetString(bytes.ToArray());
            });
        }
    }

    // One connection: reads CRLF (or LF) terminated lines as Latin-1, writes CRLF lines, logs both.
    internal sealed class LineChannel
    {
        private readonly Stream stream;
        private readonly string tag;
        private readonly byte[] buffer = new byte[8192];
        private int position, length;

        public LineChannel(Stream stream, string tag)
        {
            this.stream = stream;
            this.tag = tag;
        }

        // Returns null when the connection ends before a complete line.
        public string ReadLine()
        {
            var line = new MemoryStream();
            while (true)
            {
                if (position == length)
                {
                    position = 0;
                    length = Math.Max(0, stream.Read(buffer, 0, buffer.Length));
                    if (length == 0)
                    {
                        return null;
                    }
                }
                byte b = buffer[position++];
                if (b == '\n')
                {
                    byte[] bytes = line.ToArray();
                    int count = bytes.Length > 0 && bytes[bytes.Length - 1] == '\r' ? bytes.Length - 1 : bytes.Length;
                    return NorrefenAgent.Latin1.GetString(bytes, 0, count);
                }
                line.WriteByte(b);
            }
        }

        public void Send(string line)
        {
            Log("> " + line);
            Write(line + "\r\n");
        }

        // Sends several lines in one write; logs only the summary.
        public void SendBlock(List<string> lines, string summary)
        {
            Log("> " + summary);
            Write(string.Join("\r\n", lines) + "\r\n");
        }

        public void Log(string text)
        {
            Console.WriteLine(tag + " " + text);
        }

        private void Write(string text)
        {
            byte[] bytes = NorrefenAgent.Latin1.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
