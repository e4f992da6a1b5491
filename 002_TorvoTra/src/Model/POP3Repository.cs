/*
 * Downloads mail from the POP3 account of the stored Setting into this repository's message list.
 * SyncPOP3Repository5 logs in and lists messages with UIDL. It fetches each message not yet seen
 * with RETR, parses it with MIME_branch.Parse, turns it into a MessageMeta through ToMessage and
 * saves the list after each message. With KeepPOP3 the message stays on the server and its unique
 * id is recorded in a .uidl file beside the state file; otherwise it is deleted.
 * AddSettingsFromFile builds a one-attachment message from a .norrefen package file instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace norrefen.Model
{
    /// <summary>
    /// The received mail (the Inbox list), downloaded from the agent's POP3 service.
    /// </summary>
    public class POP3Repository : MessageRepository
    {
        /// <summary>
        /// Reading replies as Latin1 gives one char per byte, the form MIME_branch.Parse expects.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        public POP3Repository() : this(Path.Combine(NorrefenGlobals.ClientPath(), "POP3.MessageMeta.state")) { }

        public POP3Repository(string path) : base(path)
        {
            // The seen-id file sits beside the state file, for example POP3.MessageMeta.state.uidl
            // for the default path.
            _seenFile = path + ".uidl";
        }

        // messages left on the server (KeepPOP3) that were already downloaded
        private readonly string _seenFile;

        public int SyncPOP3Repository()
        {
            return SyncPOP3Repository5(false);
        }

        /// <summary>
        /// Downloads new mail with the stored Setting's POP3 account.
        /// Returns 0, or 1 when the server cannot be reached, 2 when it refuses the login, 3 on another failure.
        /// (Both callers pass false for fast; the download is the same.)
        /// </summary>
        public int SyncPOP3Repository5(bool fast)
        {
            // Only the first stored Setting is used.
            Setting setting = new SettingRepository().FindAll().FirstOrDefault() ?? new Setting();
            TcpClient client = new TcpClient();
            try
            {
                try
                {
                    // A port that is not a number also throws here, so it also returns 1.
                    client.Connect(setting.POP3Server, Convert.ToInt32(setting.POP3Port));
                }
                catch (Exception exc)
                {
                    dbg.Show(exc.Message, "POP3 connect to " + setting.POP3Server + ":" + setting.POP3Port);
                    return 1;
                }
                // A read that stalls for 60 seconds throws, and the outer catch turns that into 3.
                client.ReceiveTimeout = 60000;
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Latin1);
                StreamWriter writer = new StreamWriter(stream, Latin1) { NewLine = "\r\n", AutoFlush = true };

                // The server greeting must be +OK before USER is sent.
                if (!Ok(reader.ReadLine()))
                    return 3;
                writer.WriteLine("USER " + setting.POP3User);
                if (!Ok(reader.ReadLine()))
                    return 2;
                writer.WriteLine("PASS " + setting.POP3Password);
                if (!Ok(reader.ReadLine()))
                {
                    dbg.Show("POP3 login refused for " + setting.POP3User, "SyncPOP3Repository5");
                    return 2;
                }

                writer.WriteLine("UIDL");
                if (!Ok(reader.ReadLine()))
                    return 3;
                // Each UIDL line is a message number followed by a unique id; lines with fewer
                // than two fields are dropped.
                List<string[]> listing = ReadMultiLine(reader).Select(l => l.Split(' ')).Where(f => f.Length >= 2).ToList();
                // Holds the ids of messages that were already downloaded and left on the server.
                HashSet<string> seen = new HashSet<string>(File.Exists(_seenFile) ? File.ReadAllLines(_seenFile) : new string[0]);

                int count = 0;
                foreach (string[] entry in listing.Where(e => !seen.Contains(e[1])))
                {
                    writer.WriteLine("RETR " + entry[0]);
                    // A refused RETR skips only that message; it is neither counted nor deleted.
                    if (!Ok(reader.ReadLine()))
                        continue;
                    string raw = string.Join("\r\n", ReadMultiLine(reader));
                    // Locks _items like the base class methods do. Saving after every message
                    // keeps the messages already added if a later step fails.
                    lock (_items)
                    {
                        _items.Add(ToMessage(MIME_branch.Parse(raw)));
                        Save();
                    }
                    count++;
                    // The seen file is rewritten after each kept message. Otherwise DELE marks the
                    // message; its reply is read but not checked, and a POP3 server removes marked
                    // messages only after QUIT.
                    if (setting.KeepPOP3)
                    {
                        seen.Add(entry[1]);
                        File.WriteAllLines(_seenFile, seen);
                    }
                    else
                    {
                        writer.WriteLine("DELE " + entry[0]);
                        reader.ReadLine();
                    }
                }
                writer.WriteLine("QUIT");
                reader.ReadLine();
                if (count > 0)
                    dbg.Show(count + " new message(s)", "POP3 download");
                // Returns 0 even when some RETR requests were refused.
                return 0;
            }
            catch (Exception exc)
            {
                dbg.Show(exc.ToString(), "SyncPOP3Repository5");
                return 3;
            }
            finally
            {
                // Runs on every exit path, including the early returns of 1, 2 and 3.
                client.Close();
            }
        }

        private static bool Ok(string reply)
        {
            // A null reply means the connection closed, and it counts as a failure.
            return reply != null && reply.StartsWith("+OK");
        }

        // the lines of a multi-line reply, dot-stuffing undone
        private static List<string> ReadMultiLine(StreamReader reader)
        {
            List<string> lines = new List<string>();
            string line;
            // Stops at the lone dot or at the end of the stream. A line starting with two dots
            // loses one, so ..x becomes .x.
            while ((line = reader.ReadLine()) != null && line != ".")
            {
                lines.Add(line.StartsWith("..") ? line.Substring(1) : line);
            }
            return lines;
        }

        /// <summary>
        /// Turns a parsed message into a MessageMeta. Files the agent transfers are listed in
        /// X-Norrefen-Attachment headers; MIME attachments are saved under ClientPath()\incoming.
        /// </summary>
        private static MessageMeta ToMessage(MIME_branch mail)
        {
            MessageMeta m = new MessageMeta();
            m.From = mail.Header("From");
            m.To = mail.Header("To");
            m.CC = mail.Header("Cc");
            m.Subject = mail.Header("Subject");
            DateTimeOffset date;
            // Text from the first parenthesis on, such as a trailing zone comment, is dropped
            // before parsing. If parsing fails, Date keeps the time set by the MessageMeta
            // constructor.
            string sent = (mail.Header("Date") ?? "").Split('(')[0].Trim();
            if (DateTimeOffset.TryParse(sent, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
                m.Date = date.LocalDateTime.ToString("yyyy-MM-dd HH:mm");

            List<MIME_branch> leaves = mail.Leaves().ToList();
            // The first plain text leaf becomes the body. Failing that, the first non-attachment
            // leaf of any type is used, such as HTML; with none, the body is empty.
            MIME_branch text = leaves.FirstOrDefault(p => !(p is MIME_attachment) && p.ContentType == "text/plain")
                ?? leaves.FirstOrDefault(p => !(p is MIME_attachment));
            m.Body = text == null ? "" : text.Body;

            // "urn_uuid_<uuid>_<name>; <size>", one header a file, or several joined by commas
            foreach (string listed in mail.HeaderValues("X-Norrefen-Attachment"))
            {
                // Each entry is a lazily matched name up to the semicolon, then the size, then a
                // comma or the end. For urn_uuid_a_x.txt; 200, urn_uuid_b_y.pdf; 3000 this adds
                // two attachments of 200 and 3000 bytes.
                foreach (Match entry in Regex.Matches(listed, @"(urn_uuid_.+?);\s*(\d+)\s*(?:,|$)"))
                {
                    m.Attachments.Add(new AttachmentMeta { FilePath = entry.Groups[1].Value.Trim(), size = long.Parse(entry.Groups[2].Value) });
                }
            }
            foreach (MIME_attachment part in leaves.OfType<MIME_attachment>())
            {
                // A new GUID keeps saved names unique. GetFileName drops any folder part of the
                // sent name, so the file is written inside the incoming folder.
                string name = "clt_uuid_" + Guid.NewGuid() + "_" + Path.GetFileName(part.FileName);
                string incoming = Path.Combine(NorrefenGlobals.ClientPath(), "incoming");
                Directory.CreateDirectory(incoming);
                // The part's Body is replaced with the path of the saved file.
                part.Body = Path.Combine(incoming, name);
                File.WriteAllBytes(part.Body, part.Data);
                m.Attachments.Add(new AttachmentMeta { FilePath = name, size = part.Data.Length });
            }
            // Completion is 0 while any file still travels through the agent, and 100 otherwise.
            // TotalSize is the body length plus all attachment sizes.
            m.Completion = m.Attachments.Any(a => a.FilePath.StartsWith("urn_uuid")) ? 0 : 100;
            m.TotalSize = m.Size;
            return m;
        }

        /// <summary>
        /// Reads a .norrefen package: an XML "package" element whose first attribute is
        /// urn:uuid:&lt;uuid&gt;_&lt;name&gt; and whose text (after one leading character) is the original file name.
        /// The file is looked for in ClientPath()\incoming, then in the agent's media root.
        /// </summary>
        public RFStruct AddSettingsFromFile(string path)
        {
            RFStruct rfstruct = new RFStruct();
            try
            {
                // With XmlResolver set to null, the load does not fetch external DTDs or entities.
                XmlDocument package = new XmlDocument();
                package.XmlResolver = null;
                package.Load(path);
                // One leading char of the document text is dropped, and GetFileName keeps only the
                // last path segment.
                string fileName = Path.GetFileName(package.InnerText.Substring(1));
                string id = package.GetElementsByTagName("package")[0].Attributes[0].Value;
                // Substring(9) removes urn:uuid:, so urn:uuid:abc_x.txt becomes
                // urn_uuid_abc_x.txt.
                string agentName = "urn_uuid_" + Path.GetFileName(id.Substring(9));

                string clientFile = Path.Combine(NorrefenGlobals.ClientPath(), "incoming", agentName);
                string mediaFile = Path.Combine(NorrefenGlobals.AgentMediaRoot(), "incoming", agentName);
                AttachmentMeta attachment = new AttachmentMeta { FilePath = agentName };
                // The client's incoming folder is checked first, then the agent's. A file found
                // only in the agent's folder is also copied in the background into the client's
                // incoming folder, under its original name.
                if (File.Exists(clientFile))
                {
                    attachment.FilePath = clientFile;
                }
                else if (File.Exists(mediaFile))
                {
                    attachment.FilePath = mediaFile;
                    new NorrefenGlobals().AsyncDeSpoolAttachment(mediaFile, clientFile, fileName);
                }
                // A rooted path means the file was found. Otherwise FilePath stays the bare agent
                // name, size stays 0 and Completion is 0.
                bool arrived = Path.IsPathRooted(attachment.FilePath);
                if (arrived)
                    attachment.size = new FileInfo(attachment.FilePath).Length;

                rfstruct.MsgMeta = new MessageMeta { Subject = fileName, Completion = arrived ? 100 : 0 };
                rfstruct.MsgMeta.Attachments.Add(attachment);
            }
            catch (Exception exc)
            {
                // On any failure the error is logged, and the returned RFStruct has no MsgMeta.
                dbg.Show(exc.ToString(), "AddSettingsFromFile " + path);
            }
            return rfstruct;
        }
    }
}
