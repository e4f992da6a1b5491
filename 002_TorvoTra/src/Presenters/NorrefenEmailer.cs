using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using norrefen.Model;

namespace norrefen.Presenters
{
    /// <summary>
    /// Sends a message through the Norrefen agent: SMTP to the agent with the stored Setting's account.
    /// Attached files do not travel in the mail: each is copied into the agent's submit folder and listed
    /// in an X-Norrefen-Attachment header. Returns WPFEmailer's codes, and 5 when attachments go to a
    /// non-Norrefen address, 6 when there are more than 20 recipients.
    /// </summary>
    public class NorrefenEmailer : WPFEmailer
    {
        private const int MaxRecipients = 20;

        public ApplicationPresenter AppPresenter { get; set; }

        // 1 when sent from MessageViewWin, 2 from MessageView
        public int IsWin { get; set; }

        public MessageViewWinPresenter MsgWinPresenter { get; set; }

        public MessagePresenter MsgPresenter { get; set; }

        /// <summary>
        /// The name under which an attached file waits in the agent's submit folder.
        /// </summary>
        public static string SpoolName(AttachmentMeta attachment)
        {
            // For a file at C:\x\report.pdf this gives "urn_uuid_" + TrackID + "_report.pdf". The
            // folder part of the path is dropped.
            return "urn_uuid_" + attachment.TrackID + "_" + Path.GetFileName(attachment.FilePath);
        }

        /// <summary>
        /// Sends, then records the message as sent: its presenter's message takes what was sent, and a
        /// message sent from MessageViewWin goes to Outgoing while it has files in transit, else to Sent.
        /// </summary>
        public override int SendEmail()
        {
            // Checks and sending happen in ReSendEmail; on any non-zero code nothing about the
            // message is recorded.
            int result = ReSendEmail();
            if (result != 0)
                return result;

            // Any IsWin other than 1 uses MsgPresenter, so the presenter that matches IsWin must
            // be set.
            MessageMeta message = IsWin == 1 ? MsgWinPresenter.Message : MsgPresenter.Message;
            message.From = From;
            message.To = To;
            message.CC = CC;
            message.Bcc = Bcc;
            message.Subject = Subject;
            message.Body = Body;
            // Local time to the minute.
            message.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            if (IsWin == 1)
            {
                MsgWinPresenter.LastSendSuccessful = true;
                if (AttachmentList != null && AttachmentList.Count > 0)
                    MsgWinPresenter.SaveToOutbox(AttachmentList);
                else
                    MsgWinPresenter.SaveToSent(AttachmentList ?? new List<AttachmentMeta>());
            }
            return 0;
        }

        /// <summary>
        /// Sends without recording the message again.
        /// </summary>
        public int ReSendEmail()
        {
            // To, CC and Bcc count together and duplicates count each time, so 21 addresses in
            // total return 6 before anything is sent.
            List<string> recipients = Addresses(To).Concat(Addresses(CC)).Concat(Addresses(Bcc)).ToList();
            if (recipients.Count > MaxRecipients)
                return 6;
            if (AttachmentList != null && AttachmentList.Count > 0)
            {
                try
                {
                    // MailAddress throws on a malformed sender or recipient, and the catch turns
                    // that into 4.
                    string domain = new MailAddress(From).Host;
                    // With attachments, every recipient's host must equal the sender's host,
                    // ignoring case. One other domain returns 5.
                    if (recipients.Any(r => !string.Equals(new MailAddress(r).Host, domain, StringComparison.OrdinalIgnoreCase)))
                        return 5;
                }
                catch (Exception)
                {
                    return 4;
                }
            }
            return base.SendEmail();
        }

        protected override int AddAttachments(MailMessage mail)
        {
            try
            {
                foreach (AttachmentMeta attachment in AttachmentList ?? new List<AttachmentMeta>())
                {
                    // The TrackID is kept once set, so a resend reuses the same spool name.
                    if (attachment.TrackID == null)
                        attachment.TrackID = Guid.NewGuid().ToString();
                    attachment.size = new FileInfo(attachment.FilePath).Length;
                    // Overwrite is on, so a resend replaces the earlier spooled copy.
                    File.Copy(attachment.FilePath, Path.Combine(NorrefenGlobals.AgentPath(), "submit", SpoolName(attachment)), true);
                    mail.Headers.Add("X-Norrefen-Attachment", SpoolName(attachment) + "; " + attachment.size);
                }
            }
            catch (Exception exc)
            {
                dbg.Show(exc.Message, "Attachment failed");
                // Files copied earlier in the loop stay in the submit folder when a later one
                // fails.
                return 3;
            }
            return 0;
        }
    }
}
