using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace norrefen.Model
{
    /// <summary>
    /// Where the client and the agent keep their files, all under %AppData%\Norrefen:
    /// the client in "client", the agent in "agent" (the tray's AgentFilesLocation).
    /// </summary>
    public class NorrefenGlobals
    {
        public static string NorrefenDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norrefen");
        }

        public static string ClientPath()
        {
            return Path.Combine(NorrefenDataPath(), "client");
        }

        public static string AgentPath()
        {
            return Path.Combine(NorrefenDataPath(), "agent");
        }

        public static string AgentIncomingPath()
        {
            return Path.Combine(AgentPath(), "incoming");
        }

        public static string AgentMediaRoot()
        {
            // Reads the stored settings on every call. With none stored, the new Setting's default
            // is returned.
            return (new SettingRepository().FindAll().FirstOrDefault() ?? new Setting()).AgentMediaRoot;
        }

        public static string DefaultEXEPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Norrefen");
        }

        // The user's own address, the From of new mail.
        public static string SMTPUser()
        {
            Setting setting = new SettingRepository().FindAll().FirstOrDefault();
            // Empty when no Setting is stored.
            return setting == null ? "" : setting.SMTPUser;
        }

        /// <summary>
        /// Copies a received file into the client's incoming folder under its original name, off the calling thread.
        /// </summary>
        public Thread AsyncDeSpoolAttachment(string source, string destination, string originalName)
        {
            Thread worker = new Thread(() =>
            {
                try
                {
                    string target = Path.Combine(Path.GetDirectoryName(destination), originalName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(source, target, true);
                    dbg.Show("Copied " + source + " to " + target, "AsyncDeSpoolAttachment");
                }
                catch (Exception exc)
                {
                    // Failures are only logged. Joining the returned thread does not reveal
                    // whether the copy succeeded.
                    dbg.Show(exc.ToString(), "AsyncDeSpoolAttachment");
                }
            });
            // A background thread does not keep the process alive, so a copy can be cut short at
            // exit.
            worker.IsBackground = true;
            worker.Start();
            return worker;
        }
    }
}
