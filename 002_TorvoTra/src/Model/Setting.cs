/*
 * Holds one account's node identity and mail-server settings; the constructor fills in defaults,
 * so a new Setting can be used as is. SMTP and POP3 default to localhost on ports 8025 and 8110,
 * the IMAP fields to empty strings, and KeepIMAP and KeepPOP3 to false. Ports are kept as strings,
 * so every reader has to parse them: WPFEmailer uses int.TryParse and treats a failed parse as
 * missing SMTP settings.
 */
using System.IO;

namespace norrefen.Model
{
    /// <summary>
    /// The account and mail-server settings shared by the tray and the client.
    /// The servers are the local agent's POP3 and SMTP services.
    /// </summary>
    public class Setting
    {
        public Setting()
        {
            nodeID = "";
            nodePassword = "";
            nodeDomain = "";
            SMTPServer = "localhost";
            SMTPPort = "8025";
            SMTPUser = "";
            SMTPPassword = "";
            POP3Server = "localhost";
            POP3Port = "8110";
            POP3User = "";
            POP3Password = "";
            IMAPServer = "";
            IMAPPort = "";
            IMAPUser = "";
            IMAPPassword = "";
            // AgentMediaRoot is the only default computed at construction, from
            // NorrefenGlobals.AgentPath(), so every new Setting calls that method.
            AgentMediaRoot = Path.Combine(NorrefenGlobals.AgentPath(), "media");
            ClientMediaRoot = "";
            ExternalAddress = "0.0.0.0";
            localPort = "8900";
        }

        public string nodeID { get; set; }
        public string nodePassword { get; set; }
        public string nodeDomain { get; set; }
        public string SMTPServer { get; set; }
        public string SMTPPort { get; set; }
        public string SMTPUser { get; set; }
        public string SMTPPassword { get; set; }
        public string POP3Server { get; set; }
        public string POP3Port { get; set; }
        public string POP3User { get; set; }
        public string POP3Password { get; set; }
        public string IMAPServer { get; set; }
        public string IMAPPort { get; set; }
        public string IMAPUser { get; set; }
        public string IMAPPassword { get; set; }
        public bool KeepIMAP { get; set; }
        public bool KeepPOP3 { get; set; }
        public string AgentMediaRoot { get; set; }
        public string ClientMediaRoot { get; set; }
        public string ExternalAddress { get; set; }
        public string localPort { get; set; }
    }
}
