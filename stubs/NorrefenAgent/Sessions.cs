// Stand-in for the Norrefen agent: the POP3 and SMTP sessions it runs for the mail client on each
// accepted connection, limited to the commands the client sends (POP3 USER, PASS, UIDL, RETR, DELE,
// QUIT; SMTP EHLO, AUTH LOGIN, MAIL, RCPT, DATA, QUIT). POP3 serves the inbox folder as the
// maildrop; SMTP hands each received message to NorrefenAgent.Deliver.
using System;
using System.Collections.Generic;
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
                string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
                channel.Log("< " + (command == "PASS" ? "PASS ***" : line));
                // Commands without a case here, such as STAT, LIST, NOOP or RSET, get no reply at
                // all, whereas a POP3 server answers every command with +OK or -ERR.
                switch (command)
                {
                    case "USER":
                        user = argument;
                        channel.Send("+OK send PASS");
                        break;
                    case "PASS":
                        if (agent.CheckLogin(user, argument))
                        {
                            messages = agent.InboxSnapshot();
                            deleted = new bool[messages.Count];
                            channel.Send("+OK maildrop has " + messages.Count + " messages");
                        }
                        else
                        {
                            channel.Send("-ERR invalid user name or password");
                        }
                        break;
                    // Only the listing form of UIDL is served: any message-number argument is
                    // ignored and messages marked by DELE are still listed, while POP3 takes an
                    // optional number and leaves marked messages out of the listing.
                    case "UIDL":
                        channel.Send("+OK " + messages.Count + " messages");
                        for (int i = 0; i < messages.Count; i++)
                        {
                            channel.Send((i + 1) + " " + Path.GetFileNameWithoutExtension(messages[i].Name));
                        }
                        channel.Send(".");
                        break;
                    case "RETR":
                        Retrieve(int.Parse(argument) - 1);
                        break;
                    case "DELE":
                        deleted[int.Parse(argument) - 1] = true;
                        channel.Send("+OK message " + argument + " deleted");
                        break;
                    case "QUIT":
                        for (int i = 0; messages != null && i < messages.Count; i++)
                        {
                            if (deleted[i])
                            {
                                File.Delete(messages[i].FullName);
                            }
                        }
                        channel.Send("+OK Norrefen agent POP3 server signing off");
                        return;
                }
            }
        }

        private void Retrieve(int index)
        {
            string text = File.ReadAllText(messages[index].FullName, NorrefenAgent.Latin1);
            var lines = new List<string> { "+OK " + messages[index].Length + " octets" };
            foreach (string raw in (text.EndsWith("\n") ? text.Substring(0, text.Length - 1) : text).Split('\n'))
            {
                string line = raw.EndsWith("\r") ? raw.Substring(0, raw.Length - 1) : raw;
                lines.Add(line.StartsWith(".") ? "." + line : line);
            }
            lines.Add(".");
            channel.SendBlock(lines, lines[0] + " (message " + (index + 1) + ": " + (lines.Count - 2) + " lines, then \".\")");
        }
    }

    internal sealed class SmtpSession
    {
        private readonly NorrefenAgent agent;
        private readonly LineChannel channel;
        private readonly List<string> recipients = new List<string>();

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
                channel.Log("< " + (verb == "AUTH" ? "AUTH LOGIN ***" : line));
                // Verbs without a case here, such as HELO, RSET, NOOP or VRFY, get no reply at
                // all, whereas an SMTP server answers every command with a reply code.
                switch (verb)
                {
                    case "EHLO":
                        channel.Send("250-" + agent.Domain + " Hello " + argument);
                        channel.Send("250 AUTH LOGIN");
                        break;
                    case "AUTH":
                        Authenticate(argument);
                        break;
                    case "MAIL":
                        // The sender address in the argument is dropped; MAIL only resets the
                        // recipient list.
                        recipients.Clear();
                        channel.Send("250 2.1.0 Sender OK");
                        break;
                    case "RCPT":
                        // "TO:<a@b>" gives "a@b"
                        recipients.Add(argument.Substring(3).Trim().Trim('<', '>'));
                        channel.Send("250 2.1.5 Recipient OK");
                        break;
                    case "DATA":
                        Data();
                        break;
                    case "QUIT":
                        channel.Send("221 2.0.0 " + agent.Domain + " closing connection");
                        return;
                }
            }
        }

        // AUTH LOGIN, with the user name on the same line or after the challenge.
        private void Authenticate(string argument)
        {
            string[] parts = argument.Split(new[] { ' ' }, 2);
            string user = Decode(parts.Length > 1 ? parts[1] : Challenge("334 VXNlcm5hbWU6"));
            string pass = Decode(Challenge("334 UGFzc3dvcmQ6"));
            channel.Send(agent.CheckLogin(user, pass) ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
        }

        private string Challenge(string prompt)
        {
            channel.Send(prompt);
            return channel.ReadLine();
        }

        private static string Decode(string data)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(data.Trim()));
        }

        // Reads the message up to the lone "." and delivers it.
        private void Data()
        {
            channel.Send("354 End data with <CR><LF>.<CR><LF>");
            var lines = new List<string>();
            string line;
            while ((line = channel.ReadLine()) != ".")
            {
                lines.Add(line.StartsWith(".") ? line.Substring(1) : line);
            }
            channel.Log("< (message of " + lines.Count + " lines, then \".\")");
            channel.Send("250 2.0.0 OK queued as " + agent.Deliver(lines, recipients, channel));
        }
    }
}
