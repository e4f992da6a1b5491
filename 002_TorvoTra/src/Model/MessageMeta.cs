using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace norrefen.Model
{
    /// <summary>
    /// One mail message as the client lists and shows it (inbox, outgoing and sent).
    /// </summary>
    public class MessageMeta : INotifyPropertyChanged
    {
        private int _completion;

        public MessageMeta()
        {
            Attachments = new List<AttachmentMeta>();
            Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string From { get; set; }
        public string To { get; set; }
        public string CC { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Date { get; set; }
        public List<AttachmentMeta> Attachments { get; set; }
        public string AttachmentPath { get; set; }
        public long TotalSize { get; set; }
        public int lastStatus { get; set; }

        // per-message SMTP account, used by the presenters' SMTPSendMessage
        public string User { get; set; }
        public string Password { get; set; }
        public string SMTPServer { get; set; }
        public string SMTPPort { get; set; }

        /// <summary>
        /// Transfer progress of the message's attachments in percent.
        /// </summary>
        public int Completion
        {
            get { return _completion; }
            set
            {
                if (_completion == value)
                    return;
                _completion = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Completion"));
            }
        }

        [XmlIgnore]
        public DateTime SortableDate
        {
            get
            {
                DateTime d;
                return DateTime.TryParse(Date, out d) ? d : DateTime.MinValue;
            }
        }

        [XmlIgnore]
        public long Size
        {
            get
            {
                long size = Body == null ? 0 : Body.Length;
                if (Attachments != null)
                    size += Attachments.Where(a => a != null).Sum(a => a.size);
                return size;
            }
        }

        [XmlIgnore]
        public string LookupName
        {
            get { return Subject; }
        }

        [XmlIgnore]
        public string TabHeader
        {
            get { return string.IsNullOrEmpty(Subject) ? "(no subject)" : Subject; }
        }
    }

    /// <summary>
    /// An attached file: a local path, or the name of a file that travels through the agent
    /// (urn_uuid_...) or was saved by the client (clt_uuid_...).
    /// </summary>
    public class AttachmentMeta
    {
        public string FilePath { get; set; }
        public long size { get; set; }
        public string TrackID { get; set; }
    }

    [Flags]
    public enum MessageStatus
    {
        open = 1
    }

    /// <summary>
    /// What the client was started with: an agent settings file, an attachment or a .norrefen package.
    /// </summary>
    public class RFStruct
    {
        public string AgentSettingFile { get; set; }
        public string AttachmentFile { get; set; }
        public MessageMeta MsgMeta { get; set; }
    }
}
