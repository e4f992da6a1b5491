/*
 * Builds a MailMessage from the string properties, attaches the files and hands the message to
 * SmtpClient. The first step that fails ends the send and returns that step's code. The stored
 * Setting is read again on every send, so a change to it takes effect on the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using norrefen.Model;

namespace norrefen.Presenters
{
    /// <summary>
    /// Sends a plain SMTP mail with its AttachmentList as MIME attachments.
    /// Host, Port, User and Password default to the stored Setting's SMTP account.
    /// SendEmail returns 0 sent, 1 no SMTP settings, 2 send failed, 3 attachment unreadable, 4 invalid address.
    /// </summary>
    public class WPFEmailer
    {
        public string From { get; set; }
        public string To { get; set; }
        public string CC { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public List<AttachmentMeta> AttachmentList { get; set; }

        public virtual int SendEmail()
        {
            // Takes the first stored Setting; when none is stored, a new Setting supplies its
            // defaults (localhost and "8025").
            Setting setting = new SettingRepository().FindAll().FirstOrDefault() ?? new Setting();
            string host = string.IsNullOrEmpty(Host) ? setting.SMTPServer : Host;
            int port = Port;
            // A Port of 0 or less falls back to the stored port: Port 0 with SMTPPort "8025" gives
            // 8025, while SMTPPort "abc" returns 1. A stored "0" parses, and the next check then
            // returns 1.
            if (port <= 0 && !int.TryParse(setting.SMTPPort, out port))
                return 1;
            if (string.IsNullOrEmpty(host) || port <= 0)
                return 1;

            using (MailMessage mail = new MailMessage())
            {
                // A null or malformed From, or any recipient MailAddress rejects, throws here; the
                // first bad address ends the whole send with 4.
                try
                {
                    mail.From = new MailAddress(From);
                    AddAddresses(mail.To, To);
                    AddAddresses(mail.CC, CC);
                    AddAddresses(mail.Bcc, Bcc);
                }
                catch (Exception)
                {
                    return 4;
                }
                // Lists that split into nothing, such as "; ,", leave no recipient at all, which
                // is also returned as 4.
                if (mail.To.Count + mail.CC.Count + mail.Bcc.Count == 0)
                    return 4;
                mail.Subject = Subject ?? "";
                mail.Body = Body ?? "";

                int result = AddAttachments(mail);
                if (result != 0)
                    return result;

                try
                {
                    using (SmtpClient smtp = new SmtpClient(host, port))
                    {
                        // The password follows the user: when User is empty, both come from the
                        // stored setting; otherwise both come from this object. With no user from
                        // either source, no credentials are set.
                        string user = string.IsNullOrEmpty(User) ? setting.SMTPUser : User;
                        if (!string.IsNullOrEmpty(user))
                            smtp.Credentials = new NetworkCredential(user, string.IsNullOrEmpty(User) ? setting.SMTPPassword : Password);
                        smtp.Send(mail);
                    }
                }
                catch (Exception exc)
                {
                    dbg.Show(exc.ToString(), "SMTP send to " + host + ":" + port);
                    return 2;
                }
            }
            return 0;
        }

        /// <summary>
        /// Adds the AttachmentList to the mail; 3 when a file cannot be read.
        /// </summary>
        protected virtual int AddAttachments(MailMessage mail)
        {
            try
            {
                // A null AttachmentList counts as no attachments. Each Attachment opens its file
                // immediately, so a missing or locked file returns 3 before anything is sent.
                foreach (AttachmentMeta attachment in AttachmentList ?? new List<AttachmentMeta>())
                {
                    mail.Attachments.Add(new Attachment(attachment.FilePath));
                }
            }
            catch (Exception exc)
            {
                dbg.Show(exc.Message, "Attachment failed");
                return 3;
            }
            return 0;
        }

        /// <summary>
        /// The addresses of a list such as "a@x; b@y; " (";" or "," between them).
        /// </summary>
        public static List<string> Addresses(string list)
        {
            // For "a@x; b@y, ; " the split gives "a@x", " b@y", " " and " "; trimming and dropping
            // empty entries leaves a@x and b@y. A null list gives an empty result.
            return (list ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
        }

        private static void AddAddresses(MailAddressCollection collection, string list)
        {
            foreach (string address in Addresses(list))
            {
                collection.Add(new MailAddress(address));
            }
        }
    }
}
