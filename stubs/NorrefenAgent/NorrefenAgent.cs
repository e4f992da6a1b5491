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
        private readonly int pop3Setting, smtpSetting;
        private readonly object sync = new object();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener pop3Listener, smtpListener;
        private int connectionCount;
        private DateTime lastStamp = DateTime.MinValue;

        public NorrefenAgent(string propertiesFile)
        {
            string fullPath = Path.GetFullPath(propertiesFile ?? throw new ArgumentNullException(nameof(propertiesFile)));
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
            password = Required(properties, "node.password", fullPath);
            Domain = Required(properties, "node.domain", fullPath);
            Address = Required(properties, "node.id", fullPath) + "@" + Domain;
            Pop3Port = pop3Setting = PortSetting(properties, "pop3.port", 8110);
            SmtpPort = smtpSetting = PortSetting(properties, "smtp.port", 8025);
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
            if (args == null || args.Length != 1)
            {
                Console.Error.WriteLine("Usage: NorrefenAgent <properties file>");
                Environment.Exit(1);
            }
            var agent = default(NorrefenAgent);
            try
            {
                agent = new NorrefenAgent(args[0]);
                agent.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("NorrefenAgent: " + e.Message);
                Environment.Exit(2);
            }
            Console.WriteLine("Norrefen agent " + agent.Address + " listening on 127.0.0.1, POP3 port " + agent.Pop3Port
                + ", SMTP port " + agent.SmtpPort + ", folder " + agent.Folder);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            lock (sync)
            {
                if (pop3Listener != null)
                {
                    throw new InvalidOperationException("The agent is already running.");
                }
                TcpListener pop3 = CreateListener(pop3Setting), smtp = CreateListener(smtpSetting);
                try
                {
                    pop3.Start();
                    smtp.Start();
                }
                catch
                {
                    pop3.Stop();
                    smtp.Stop();
                    throw;
                }
                pop3Listener = pop3;
                smtpListener = smtp;
                Pop3Port = ((IPEndPoint)pop3.LocalEndpoint).Port;
                SmtpPort = ((IPEndPoint)smtp.LocalEndpoint).Port;
                new Thread(() => AcceptLoop(pop3, "POP3")) { IsBackground = true }.Start();
                new Thread(() => AcceptLoop(smtp, "SMTP")) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            List<TcpClient> open;
            lock (sync)
            {
                if (pop3Listener == null)
                {
                    return;
                }
                pop3Listener.Stop();
                smtpListener.Stop();
                pop3Listener = smtpListener = null;
                open = new List<TcpClient>(clients);
                clients.Clear();
            }
            open.ForEach(Close);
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

        private static string Required(Dictionary<string, string> properties, string key, string file)
        {
            if (!properties.TryGetValue(key, out string value) || value.Length == 0)
            {
                throw new InvalidDataException("Property " + key + " is missing in " + file);
            }
            return value;
        }

        private static int PortSetting(Dictionary<string, string> properties, string key, int fallback)
        {
            if (!properties.TryGetValue(key, out string value) || value.Length == 0)
            {
                return fallback;
            }
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port > 65535)
            {
                throw new InvalidDataException("Property " + key + " is not a port number: " + value);
            }
            return port;
        }

        private static TcpListener CreateListener(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            if (Environment.OSVersion.Platform == PlatformID.Unix && port != 0)
            {
                // Lets a restarted agent take its fixed port back while old connections are in TIME_WAIT.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }
            return listener;
        }

        private static void Close(TcpClient client)
        {
            try
            {
                client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // already closed by the other side
            }
            client.Close();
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
                catch (Exception e)
                {
                    lock (sync)
                    {
                        if (listener != pop3Listener && listener != smtpListener)
                        {
                            return;
                        }
                    }
                    Console.WriteLine(protocol + " accept failed: " + e.Message);
                    Thread.Sleep(100);
                    continue;
                }
                lock (sync)
                {
                    if (listener != pop3Listener && listener != smtpListener)
                    {
                        client.Close();
                        return;
                    }
                    clients.Add(client);
                }
                var channel = new LineChannel(client.GetStream(), protocol + " #" + Interlocked.Increment(ref connectionCount));
                new Thread(() => Serve(client, channel, protocol == "POP3")) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client, LineChannel channel, bool pop3)
        {
            channel.Log("connected from " + client.Client.RemoteEndPoint);
            Exception error = null;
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
            }
            catch (Exception e)
            {
                error = e;
            }
            bool stoppedByAgent;
            lock (sync)
            {
                stoppedByAgent = !clients.Remove(client);
            }
            Close(client);
            channel.Log(stoppedByAgent ? "closed by Stop" : error != null ? "closed after error: " + error.Message : "closed");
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
            try
            {
                string source = Path.Combine(SubmitFolder, name), target = Path.Combine(IncomingFolder, name);
                if (Path.GetFileName(name) != name || !File.Exists(source))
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
            catch (Exception e)
            {
                channel.Log("attachment " + name + " skipped: " + e.Message);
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
                try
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
                }
                catch (Exception)
                {
                    return match.Value;
                }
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
