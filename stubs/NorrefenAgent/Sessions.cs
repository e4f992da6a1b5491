// Stand-in for the Norrefen agent: the POP3 (RFC 1939) and SMTP (RFC 5321 subset, AUTH PLAIN and
// LOGIN) sessions it runs for the mail client on each accepted connection. POP3 serves the inbox
// folder as the maildrop; SMTP hands each received message to NorrefenAgent.Deliver.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace NorrefenAgent
{
    internal sealed class Pop3Session
    {
        private readonly NorrefenAgent agent;
        private readonly LineChannel channel;
        private string user;
        private List<FileInfo> messages;
        private bool[] deleted;

        public Pop3Session(NorrefenAgent agent, LineChannel channel)
        {
            this.agent = agent;
            this.channel = channel;
        }

        public void Run()
        {
            channel.Send("+OK Norrefen agent POP3 server ready");
            string line;
            while ((line = channel.ReadLine()) != null)
            {
                int space = line.IndexOf(' ');
                string command = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                string argument = space < 0 ? "" : line.Substring(space + 1);
                channel.Log("< " + (command == "PASS" ? "PASS ***" : line));
                if (command == "QUIT")
                {
                    channel.Send(Quit());
                    return;
                }
                if (messages != null)
                {
                    Transaction(command, argument.Trim());
                }
                else if (command == "USER" && argument.Trim().Length > 0)
                {
                    user = argument.Trim();
                    channel.Send("+OK send PASS");
                }
                else if (command == "PASS" && user != null && agent.CheckLogin(user, argument))
                {
                    messages = agent.InboxSnapshot();
                    deleted = new bool[messages.Count];
                    channel.Send("+OK maildrop has " + Totals(" messages (") + " octets)");
                }
                else
                {
                    channel.Send(command != "PASS" ? "-ERR log in with USER and PASS first"
                        : user == null ? "-ERR send USER first" : "-ERR invalid user name or password");
                    user = command == "PASS" ? null : user;
                }
            }
        }

        private void Transaction(string command, string argument)
        {
            int index;
            switch (command)
            {
                case "STAT":
                    channel.Send("+OK " + Totals(" "));
                    break;
                case "LIST":
                case "UIDL":
                    if (argument.Length == 0)
                    {
                        channel.Send("+OK " + Totals(" messages (") + " octets)");
                        for (int i = 0; i < messages.Count; i++)
                        {
                            if (!deleted[i])
                            {
                                channel.Send((i + 1) + " " + Describe(command, i));
                            }
                        }
                        channel.Send(".");
                    }
                    else if (Find(argument, out index))
                    {
                        channel.Send("+OK " + (index + 1) + " " + Describe(command, index));
                    }
                    break;
                case "RETR":
                    if (Find(argument, out index))
                    {
                        Retrieve(index);
                    }
                    break;
                case "DELE":
                    if (Find(argument, out index))
                    {
                        deleted[index] = true;
                        channel.Send("+OK message " + (index + 1) + " deleted");
                    }
                    break;
                case "RSET":
                    deleted = new bool[messages.Count];
                    channel.Send("+OK maildrop has " + Totals(" messages (") + " octets)");
                    break;
                case "NOOP":
                    channel.Send("+OK");
                    break;
                default:
                    channel.Send(command == "USER" || command == "PASS" ? "-ERR already logged in" : "-ERR unknown command");
                    break;
            }
        }

        // "<count><separator><total size>" over the messages not marked as deleted.
        private string Totals(string separator)
        {
            int count = 0;
            long size = 0;
            for (int i = 0; i < messages.Count; i++)
            {
                count += deleted[i] ? 0 : 1;
                size += deleted[i] ? 0 : messages[i].Length;
            }
            return count + separator + size;
        }

        private string Describe(string command, int index)
        {
            return command == "LIST" ? messages[index].Length.ToString(CultureInfo.InvariantCulture)
                : Path.GetFileNameWithoutExtension(messages[index].Name);
        }

        // Finds a message that exists and is not deleted; sends -ERR otherwise.
        private bool Find(string argument, out int index)
        {
            bool number = int.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out index);
            index--;
            if (!number || index < 0 || index >= messages.Count || deleted[index])
            {
                channel.Send(number && index >= 0 && index < messages.Count ? "-ERR message " + (index + 1) + " already deleted" : "-ERR no such message");
                return false;
            }
            return true;
        }

        private void Retrieve(int index)
        {
            string text;
            try
            {
                text = File.ReadAllText(messages[index].FullName, NorrefenAgent.Latin1);
            }
            catch (Exception e)
            {
                channel.Send("-ERR message " + (index + 1) + " cannot be read: " + e.Message);
                return;
            }
            var lines = new List<string> { "+OK " + messages[index].Length + " octets" };
            foreach (string raw in (text.EndsWith("\n") ? text.Substring(0, text.Length - 1) : text).Split('\n'))
            {
                string line = raw.EndsWith("\r") ? raw.Substring(0, raw.Length - 1) : raw;
                lines.Add(line.StartsWith(".") ? "." + line : line);
            }
            if (text.Length == 0)
            {
                lines.RemoveAt(1);
            }
            lines.Add(".");
            channel.SendBlock(lines, lines[0] + " (message " + (index + 1) + ": " + (lines.Count - 2) + " lines, then \".\")");
        }

        // In TRANSACTION state removes the files marked as deleted.
        private string Quit()
        {
            int removed = 0;
            bool failed = false;
            for (int i = 0; messages != null && i < messages.Count; i++)
            {
                try
                {
                    if (deleted[i])
                    {
                        File.Delete(messages[i].FullName);
                        removed++;
                    }
                }
                catch (Exception e)
                {
                    channel.Log("cannot delete " + messages[i].Name + ": " + e.Message);
                    failed = true;
                }
            }
            return failed ? "-ERR some deleted messages not removed" : "+OK Norrefen agent POP3 server signing off (" + removed + " messages deleted)";
        }
    }

    internal sealed class SmtpSession
    {
        private readonly NorrefenAgent agent;
        private readonly LineChannel channel;
        private readonly List<string> recipients = new List<string>();
        private bool authenticated;
        private string sender;

        public SmtpSession(NorrefenAgent agent, LineChannel channel)
        {
            this.agent = agent;
            this.channel = channel;
        }

        public void Run()
        {
            channel.Send("220 " + agent.Domain + " Norrefen agent ESMTP ready");
            string line;
            while ((line = channel.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                string verb = parts[0].ToUpperInvariant();
                string argument = parts.Length > 1 ? parts[1].Trim() : "";
                bool hideData = verb == "AUTH" && argument.IndexOf(' ') > 0;
                channel.Log("< " + (hideData ? "AUTH " + argument.Substring(0, argument.IndexOf(' ')) + " ***" : line));
                switch (verb)
                {
                    case "EHLO":
                    case "HELO":
                        sender = null;
                        recipients.Clear();
                        if (verb == "EHLO")
                        {
                            channel.Send("250-" + agent.Domain + " Hello " + argument);
                            channel.Send("250-AUTH PLAIN LOGIN");
                        }
                        channel.Send(verb == "EHLO" ? "250 8BITMIME" : "250 " + agent.Domain + " Hello " + argument);
                        break;
                    case "AUTH":
                        if (!Authenticate(argument))
                        {
                            return;
                        }
                        break;
                    case "MAIL":
                        string from = ParsePath(argument, "FROM:");
                        channel.Send(!authenticated ? "530 5.7.0 Authentication required"
                            : sender != null ? "503 5.5.1 Sender already specified"
                            : from == null ? "501 5.5.4 Syntax: MAIL FROM:<address>"
                            : "250 2.1.0 Sender <" + (sender = from) + "> OK");
                        break;
                    case "RCPT":
                        string to = ParsePath(argument, "TO:");
                        channel.Send(sender == null ? "503 5.5.1 Need MAIL before RCPT"
                            : string.IsNullOrEmpty(to) ? "501 5.5.4 Syntax: RCPT TO:<address>"
                            : "250 2.1.5 Recipient <" + to + "> OK");
                        if (sender != null && !string.IsNullOrEmpty(to))
                        {
                            recipients.Add(to);
                        }
                        break;
                    case "DATA":
                        if (!Data())
                        {
                            return;
                        }
                        break;
                    case "RSET":
                        sender = null;
                        recipients.Clear();
                        channel.Send("250 2.0.0 OK");
                        break;
                    case "NOOP":
                        channel.Send("250 2.0.0 OK");
                        break;
                    case "QUIT":
                        channel.Send("221 2.0.0 " + agent.Domain + " closing connection");
                        return;
                    default:
                        channel.Send("502 5.5.2 Command not implemented");
                        break;
                }
            }
        }

        // AUTH PLAIN [data] and AUTH LOGIN [user]; returns false when the connection ended meanwhile.
        private bool Authenticate(string argument)
        {
            string[] parts = argument.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string mechanism = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
            string data = parts.Length > 1 ? parts[1].Trim() : null;
            string user = null, pass = null;
            if (authenticated || (mechanism != "PLAIN" && mechanism != "LOGIN"))
            {
                channel.Send(authenticated ? "503 5.5.1 Already authenticated" : "504 5.5.4 Unrecognized authentication type, use PLAIN or LOGIN");
                return true;
            }
            if (data == null && (data = Challenge(mechanism == "PLAIN" ? "334 " : "334 VXNlcm5hbWU6")) == null)
            {
                return false;
            }
            if (mechanism == "PLAIN")
            {
                string[] fields = (Decode(data) ?? "").Split('\0');
                bool valid = fields.Length == 3 && (fields[0].Length == 0 || string.Equals(fields[0], fields[1], StringComparison.OrdinalIgnoreCase));
                user = valid ? fields[1] : null;
                pass = valid ? fields[2] : null;
            }
            else if ((user = Decode(data)) != null)
            {
                if ((data = Challenge("334 UGFzc3dvcmQ6")) == null)
                {
                    return false;
                }
                pass = Decode(data);
            }
            authenticated = user != null && pass != null && agent.CheckLogin(user, pass);
            channel.Send(authenticated ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
            return true;
        }

        private string Challenge(string prompt)
        {
            channel.Send(prompt);
            string answer = channel.ReadLine();
            channel.Log(answer == null ? "connection ended during AUTH" : "< ***");
            return answer?.Trim();
        }

        // Base64 to UTF-8 text; "=" is an empty response; null for "*" (cancel) or bad data.
        private static string Decode(string data)
        {
            try
            {
                return data == "=" ? "" : data == "*" ? null : Encoding.UTF8.GetString(Convert.FromBase64String(data));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        // "FROM:<a@b> SIZE=12" gives "a@b"; null on a syntax error.
        private static string ParsePath(string argument, string prefix)
        {
            if (!argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string rest = argument.Substring(prefix.Length).Trim();
            int end = rest.StartsWith("<") ? rest.IndexOf('>') : rest.IndexOf(' ');
            return rest.StartsWith("<") ? (end < 0 ? null : rest.Substring(1, end - 1).Trim()) : (end < 0 ? rest : rest.Substring(0, end));
        }

        // Reads the message up to the lone "." and delivers it; returns false when the connection ended first.
        private bool Data()
        {
            if (recipients.Count == 0)
            {
                channel.Send("503 5.5.1 Need RCPT before DATA");
                return true;
            }
            channel.Send("354 End data with <CR><LF>.<CR><LF>");
            var lines = new List<string>();
            long size = 0;
            string line;
            while ((line = channel.ReadLine()) != ".")
            {
                if (line == null)
                {
                    channel.Log("connection ended inside DATA, message discarded");
                    return false;
                }
                lines.Add(line.StartsWith(".") ? line.Substring(1) : line);
                size += lines[lines.Count - 1].Length + 2;
            }
            channel.Log("< (message of " + lines.Count + " lines, " + size + " octets, then \".\")");
            try
            {
                channel.Send("250 2.0.0 OK queued as " + agent.Deliver(lines, recipients, channel));
            }
            catch (Exception e)
            {
                channel.Log("delivery failed: " + e.Message);
                channel.Send("451 4.3.0 Local error in delivery");
            }
            sender = null;
            recipients.Clear();
            return true;
        }
    }
}
