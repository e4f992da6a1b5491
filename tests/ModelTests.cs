/*
 * Runs the client model against a live local agent: the constructor points the config folder at a
 * fresh temporary folder, starts the agent on OS-chosen ports and saves a setting that uses those
 * ports, and Dispose stops the agent and deletes the folder. Each test sends mail through
 * WPFEmailer or raw SMTP, then downloads it with SyncPOP3Repository5. New repository instances
 * read the same state files to check that the stores persist. Settings are changed through
 * ChangeSetting, which reads the one saved setting, alters it and writes it back, so later sends
 * and downloads use the new values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using norrefen.Model;
using norrefen.Presenters;
using Xunit;

namespace Norrefen.Tests
{
    /// <summary>
    /// The shared model as the tray and the client use it, against the agent stand-in,
    /// with the application-data folder in a temporary folder.
    /// </summary>
    public class ModelTests : IDisposable
    {
        /// <summary>
        /// The one account used for both sending and receiving, so every test mails itself.
        /// </summary>
        private const string Me = "alice@norrefen.net";
        /// <summary>
        /// A new folder for each test instance, because xUnit constructs the class once per test,
        /// so the tests share no state files.
        /// </summary>
        private readonly string appData = Path.Combine(Path.GetTempPath(), "norrefen-tests-" + Guid.NewGuid());
        private readonly NorrefenAgent.NorrefenAgent agent;
        private readonly string pop3State;

        public ModelTests()
        {
            // Set before any NorrefenGlobals path is computed, so the agent and client folders are
            // created under appData, which Dispose removes.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            Directory.CreateDirectory(Path.Combine(NorrefenGlobals.AgentPath(), "submit"));
            Directory.CreateDirectory(Path.Combine(NorrefenGlobals.ClientPath(), "incoming"));
            string properties = Path.Combine(NorrefenGlobals.AgentPath(), "ScaylAgent.properties");
            // Ports of 0 let the agent's listeners take free ports; the real ports are read back
            // from Pop3Port and SmtpPort once the agent has started.
            File.WriteAllText(properties, "node.id=alice\r\nnode.domain=norrefen.net\r\nnode.password=secret\r\npop3.port=0\r\nsmtp.port=0\r\n");
            agent = new NorrefenAgent.NorrefenAgent(properties);
            agent.Start();

            // what the tray's registration writes
            Setting setting = new Setting { nodeID = "alice", nodePassword = "secret", POP3User = Me, SMTPUser = Me, POP3Password = "secret", SMTPPassword = "secret" };
            // The setting stores ports as strings, so the numbers the agent bound are converted
            // here.
            setting.POP3Port = agent.Pop3Port.ToString();
            setting.SMTPPort = agent.SmtpPort.ToString();
            new SettingRepository().Update(setting);
            pop3State = Path.Combine(NorrefenGlobals.ClientPath(), "POP3.MessageMeta.state");
        }

        public void Dispose()
        {
            agent.Stop();
            Directory.Delete(appData, true);
        }

        /// <summary>
        /// Read-modify-write of the stored setting; Single throws if the store holds no setting or
        /// more than one.
        /// </summary>
        private static void ChangeSetting(Action<Setting> change)
        {
            SettingRepository repository = new SettingRepository();
            Setting setting = repository.FindAll().Single();
            change(setting);
            repository.Update(setting);
        }

        private string TempFile(string name, string content)
        {
            string path = Path.Combine(appData, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void MailSentToTheOwnAddressIsDownloadedWithItsAttachment()
        {
            // The trailing "; " in To checks that an empty entry after the separator is ignored;
            // SendEmail returns 0 on success.
            WPFEmailer emailer = new WPFEmailer { From = NorrefenGlobals.SMTPUser(), To = Me + "; ", Subject = "Rapport för år 2026", Body = "Se bifogad fil, även på svenska." };
            emailer.AttachmentList = new List<AttachmentMeta> { new AttachmentMeta { FilePath = TempFile("report.txt", "figures") } };
            Assert.Equal(0, emailer.SendEmail());

            // A new repository on the same state file, so the download's result has to survive on
            // disk.
            Assert.Equal(0, new POP3Repository(pop3State).SyncPOP3Repository5(false));

            MessageMeta m = new POP3Repository(pop3State).FindAll().Single();
            Assert.Contains(Me, m.From);
            Assert.Equal("Rapport för år 2026", m.Subject);
            Assert.Equal("Se bifogad fil, även på svenska.", m.Body);
            AttachmentMeta a = m.Attachments.Single();
            Assert.StartsWith("clt_uuid_", a.FilePath);
            // The stored name is the "clt_uuid_" prefix (9 characters) plus 37 more characters,
            // then the original file name, so Substring(46) yields "report.txt".
            Assert.Equal("report.txt", a.FilePath.Substring(46));
            Assert.Equal("figures", File.ReadAllText(Path.Combine(NorrefenGlobals.ClientPath(), "incoming", a.FilePath)));
            Assert.Equal(100, m.Completion);

            // deleted on the server: the next download brings nothing new
            Assert.Equal(0, new POP3Repository(pop3State).SyncPOP3Repository5(false));
            // Still exactly one message, so the second sync added no copy of the message it
            // already had.
            Assert.Single(new POP3Repository(pop3State).FindAll());

            // an encoded word that does not decode is shown as it came
            Assert.Equal(0, new WPFEmailer { From = Me, To = Me, Subject = "=?utf-8?B?w6Q?= och mer", Body = "x" }.SendEmail());
            Assert.Equal(0, new POP3Repository(pop3State).SyncPOP3Repository5(false));
            Assert.Equal("=?utf-8?B?w6Q?= och mer", new POP3Repository(pop3State).FindAll().Last().Subject);
        }

        [Fact]
        public void MailKeptOnTheServerIsDownloadedOnce()
        {
            // Keeps messages on the server, so the second sync below finds the same message again
            // and must recognise it.
            ChangeSetting(s => s.KeepPOP3 = true);
            Assert.Equal(0, new WPFEmailer { From = Me, To = Me, Subject = "Kept", Body = "Stays on the server." }.SendEmail());

            Assert.Equal(0, new POP3Repository(pop3State).SyncPOP3Repository5(false));
            Assert.Equal(0, new POP3Repository(pop3State).SyncPOP3Repository5(false));

            // Single proves the repeated download did not store a duplicate.
            Assert.Equal("Kept", new POP3Repository(pop3State).FindAll().Single().Subject);
            // The agent's inbox still holds the message after both downloads.
            Assert.Single(Directory.GetFiles(Path.Combine(NorrefenGlobals.AgentPath(), "inbox")));
        }

        [Fact]
        public void FileListedInTheMessageArrivesThroughTheAgent()
        {
            // The second name contains a comma and a space, so the header value "name; 12" must
            // still split correctly.
            string[] names = { "urn_uuid_" + Guid.NewGuid() + "_plan.pdf", "urn_uuid_" + Guid.NewGuid() + "_notes, v2.txt" };
            using (MailMessage mail = new MailMessage(Me, Me, "Plan", "The plan travels through the agent."))
            using (SmtpClient smtp = new SmtpClient("127.0.0.1", agent.SmtpPort))
            {
                foreach (string name in names)
                {
                    // "twelve bytes" is 12 characters, matching the size given in the header.
                    File.WriteAllText(Path.Combine(NorrefenGlobals.AgentPath(), "submit", name), "twelve bytes");
                    mail.Headers.Add("X-Norrefen-Attachment", name + "; 12");
                }
                smtp.Credentials = new NetworkCredential(Me, "secret");
                smtp.Send(mail);
            }

            POP3Repository repository = new POP3Repository(pop3State);
            Assert.Equal(0, repository.SyncPOP3Repository5(false));
            List<AttachmentMeta> attachments = repository.FindAll().Single().Attachments;
            // The attachments keep the order of the headers.
            Assert.Equal(names, attachments.Select(a => a.FilePath));
            Assert.All(attachments, a => Assert.Equal(12, a.size));
            // The listed files must have been moved from the submit folder into the agent's
            // incoming folder.
            Assert.All(attachments, a => Assert.True(File.Exists(Path.Combine(NorrefenGlobals.AgentIncomingPath(), a.FilePath))));
        }

        [Fact]
        public void DownloadAndSendReportTheirFailures()
        {
            // A wrong POP3 password makes the download return a non-zero code.
            ChangeSetting(s => s.POP3Password = "wrong");
            Assert.NotEqual(0, new POP3Repository(pop3State).SyncPOP3Repository5(false));

            int closedPort;
            // Binding to port 0 and stopping the listener leaves a free port with nothing
            // listening, so connecting to it is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ChangeSetting(s => s.POP3Port = closedPort.ToString());
            Assert.NotEqual(0, new POP3Repository(pop3State).SyncPOP3Repository5(false));

            // Codes checked here: 4 for an unparseable recipient, 3 for a missing attachment file,
            // 1 for an empty SMTP port.
            Assert.Equal(4, new WPFEmailer { From = Me, To = "not an address", Subject = "x", Body = "x" }.SendEmail());
            WPFEmailer missingFile = new WPFEmailer { From = Me, To = Me, Subject = "x", Body = "x" };
            missingFile.AttachmentList = new List<AttachmentMeta> { new AttachmentMeta { FilePath = Path.Combine(appData, "gone.txt") } };
            Assert.Equal(3, missingFile.SendEmail());
            ChangeSetting(s => s.SMTPPort = "");
            Assert.Equal(1, new WPFEmailer { From = Me, To = Me, Subject = "x", Body = "x" }.SendEmail());
        }

        [Fact]
        public void StoresAreSharedThroughTheirFiles()
        {
            // the tray saves, the client reads with new instances
            Assert.Equal(agent.Pop3Port.ToString(), new SettingRepository().FindAll().Single().POP3Port);
            Assert.Equal(Me, NorrefenGlobals.SMTPUser());
            Profile profile = new Profile { PrimaryEmail = Me, FirstName = "Alice" };
            profile.UserCredentials.UserName = "alice";
            new ProfileRepository().Save(profile);
            Profile read = new ProfileRepository().FindAll().First();
            Assert.Equal("Alice", read.FirstName);
            Assert.Equal("alice", read.UserCredentials.UserName);
            // Save assigns an Id when the profile has none.
            Assert.False(string.IsNullOrEmpty(read.Id));

            // saving the same account again replaces it
            new ProfileRepository().Save(new Profile { PrimaryEmail = Me, FirstName = "Alicia" });
            Assert.Equal("Alicia", new ProfileRepository().FindAll().Single().FirstName);

            string sentState = Path.Combine(NorrefenGlobals.ClientPath(), "AppData", "SentMessages.state");
            SentMessageRepository sent = new SentMessageRepository(sentState);
            MessageMeta m = new MessageMeta { From = Me, To = "bob@norrefen.net", Subject = "Lunch", Body = "Noon?" };
            sent.Save(m);
            sent.Save(new MessageMeta { From = Me, To = "carol@norrefen.net", Subject = "Report", Body = "Done" });
            // Saving the same instance again updates its entry in place, so the count stays at 2
            // and it stays first.
            m.Completion = 40;
            sent.Save(m);
            List<MessageMeta> reloaded = new SentMessageRepository(sentState).FindAll();
            Assert.Equal(2, reloaded.Count);
            Assert.Equal(40, reloaded[0].Completion);
            Assert.Equal("Report", new SentMessageRepository(sentState).FindByLookup("CAROL").Single().Subject);
            sent.Delete(m);
            Assert.Single(new SentMessageRepository(sentState).FindAll());

            ContactRepository contacts = new ContactRepository();
            contacts.Save(new Contact { FriendlyName = "Bob Andersson", LastName = "Andersson", PrimaryEmail = "bob@norrefen.net" });
            contacts.Save(new Contact { FriendlyName = "Ann Berg", LastName = "berg" });
            contacts.Save(new Contact { FriendlyName = "Cher" });
            ContactRepository reread = new ContactRepository();
            // Matching uses the last name, not the friendly name: "B" finds the lowercase "berg"
            // but not "Bob Andersson", and only a blank prefix finds the contact that has no last
            // name.
            Assert.Equal("Bob Andersson", reread.FindByLastName("A").Single().FriendlyName);
            Assert.Equal("Ann Berg", reread.FindByLastName("B").Single().FriendlyName);
            Assert.Equal("Cher", reread.FindByLastName("  ").Single().FriendlyName);
        }

        [Fact]
        public void NorrefenPackageOpensItsReceivedFile()
        {
            string uuid = Guid.NewGuid().ToString();
            // Stored as the agent's incoming files are named: colons in the urn replaced by
            // underscores, then the file name.
            string received = Path.Combine(NorrefenGlobals.ClientPath(), "incoming", "urn_uuid_" + uuid + "_photo.jpg");
            File.WriteAllText(received, "jpeg");
            // The package id names the received file; the element text gives the display name.
            string package = TempFile("photo.norrefen", "<package id=\"urn:uuid:" + uuid + "_photo.jpg\">/photo.jpg</package>");

            // The package id resolves to the full path in the client's incoming folder; size 4 is
            // the length of "jpeg".
            RFStruct rf = new POP3Repository().AddSettingsFromFile(package);
            Assert.Equal("photo.jpg", rf.MsgMeta.Subject);
            Assert.Equal(received, rf.MsgMeta.Attachments.Single().FilePath);
            Assert.Equal(4, rf.MsgMeta.Attachments.Single().size);

            // A file that is not XML gives a result whose MsgMeta is null rather than an
            // exception.
            Assert.Null(new POP3Repository().AddSettingsFromFile(TempFile("broken.norrefen", "not xml")).MsgMeta);
        }
    }
}
