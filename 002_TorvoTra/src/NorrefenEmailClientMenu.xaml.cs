/*
 * Menu control whose click handlers open debug windows, launch a log monitor on the agent log, and
 * show the feedback, About and settings windows. They also hand message work to an
 * ApplicationPresenter, which must be assigned through Presenter before the New or Open handlers
 * run. Opening a file wraps it in a single-attachment MessageMeta. A ".norrefen" package is first
 * resolved to a spooled file in one of two incoming folders.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;

// Globals
using norrefen.Model;
using norrefen.ViewModels;
using norrefen.Views;
using norrefen.Presenters;
using System.Xml;
using System.Windows.Controls.Primitives;

namespace norrefen {
    /// <summary>
    /// Interaction logic for NorrefenEmailClientMenu.xaml
    /// </summary>
    public partial class NorrefenEmailClientMenu : UserControl {
   
        #region Members

        /// <summary>
        /// Backing store for Presenter; stays null until the host assigns it.
        /// </summary>
        ApplicationPresenter _appPresenter;

        #endregion

        #region Constructors

        public NorrefenEmailClientMenu() {
            InitializeComponent();
        }
        
        #endregion

        #region Event Handlers
        private void Debug_Click(object sender, RoutedEventArgs e) {

            DebugOutput debugOutput = new DebugOutput();

            // Both debug handlers differ only in this TextSrc value, 0 here and 1 in the agent
            // variant.
            debugOutput.TextSrc = 0;
            debugOutput.Show();
            debugOutput.autoRefresh = true;
        }

        private void AgentDebug_Click(object sender, RoutedEventArgs e) {

            DebugOutput debugOutput = new DebugOutput();

            debugOutput.TextSrc = 1;
            debugOutput.Show();
            debugOutput.autoRefresh = true;
        }

        private void AgentLogMonitor_Click(object sender, RoutedEventArgs e) {
            String exeDirPath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            String logMonitor = exeDirPath + @"\LogMonitor.exe ";

            // Falls back to the default install folder when the executable's folder has no
            // LogMonitor.exe.
            if (!File.Exists(logMonitor)) {
                logMonitor = NorrefenGlobals.DefaultEXEPath() + @"\LogMonitor.exe";
            }

            Process logMonitorProc = new Process();

            logMonitorProc.StartInfo.FileName = logMonitor;
            // Quotes the log path so spaces in the agent folder don't split the argument.
            logMonitorProc.StartInfo.Arguments = " \"" + NorrefenGlobals.AgentPath() + @"\ScaylAgent.log" + "\"";

            logMonitorProc.Start();
            // Dispose only releases this Process object's handle; the started monitor keeps
            // running.
            logMonitorProc.Dispose();
        }

        private void Feedback_Click(object sender, RoutedEventArgs e) {
            Process.Start("http://support.example/");
        }

        private void About_Click(object sender, RoutedEventArgs e) {
            AboutNorrefenView aboutNorrefenView = new AboutNorrefenView() {
                DataContext = new AboutNorrefenViewModel()
            };

            aboutNorrefenView.ShowDialog();
        }

        private void Settings_Click(object sender, RoutedEventArgs e) {
            AgentSettings2 agentSettings = new AgentSettings2();
            agentSettings.NewUserSignUp.IsEnabled = false;
            agentSettings.ShowDialog();
        }

        #endregion

        public ApplicationPresenter Presenter {
            get {
                return _appPresenter;
            }

            set {
                _appPresenter = value;
            }
        }

        private void NewMessage_Click(object sender, RoutedEventArgs e) {

            // Throws NullReferenceException if Presenter was never set.
            Presenter.NewMessage();
            Presenter.MVWin.Focus();
        }

        private void OpenMessage_Click(object sender, RoutedEventArgs e) {

            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.ShowDialog();

            string selectedFile = openFileDlg.FileName;

            // The dialog's result is ignored; a cancelled dialog leaves FileName empty, so this
            // check ends the handler.
            if (!string.IsNullOrEmpty(selectedFile)) {

                MessageMeta message = new MessageMeta();
                AttachmentMeta attachment = new AttachmentMeta();

                if (Path.GetExtension(selectedFile) == ".norrefen") {
                    XmlDocument packageFile = new XmlDocument();
                    // With no resolver, external resources such as DTDs aren't fetched while
                    // loading the package.
                    packageFile.XmlResolver = null;
                    packageFile.Load(selectedFile);
                    string scyFileName = string.Empty;
                    string fileName = packageFile.InnerText;
                    // Drops the first character of the document's full text and keeps only the
                    // file name, e.g. "/a/b.txt" becomes "b.txt"; empty text throws.
                    fileName = Path.GetFileName(fileName.Substring(1, fileName.Length - 1));

                    // Uses the first attribute of the first "package" element; a package without
                    // one fails here.
                    scyFileName = packageFile.GetElementsByTagName("package")[0].Attributes[0].Value;
                    // Needs at least nine characters: it keeps everything after the ninth and
                    // prefixes "urn_uuid_".
                    scyFileName = "urn_uuid_" + Path.GetFileName(scyFileName.Substring(9, 
                        scyFileName.Length - 9));

                    String incomingFName = NorrefenGlobals.ClientPath() + 
                        @"\incoming\" + scyFileName;
                    String incomingFNamePath = NorrefenGlobals.AgentMediaRoot() + 
                        @"\incoming\" + scyFileName;

                    // The client's incoming copy wins. Otherwise the agent's copy is opened
                    // directly while an asynchronous copy to the client path, under the name from
                    // the package text, is started.
                    if (File.Exists(incomingFName)) {
                        attachment.FilePath = incomingFName;
                    } else if (File.Exists(incomingFNamePath)) {
                        attachment.FilePath = incomingFNamePath;

                        new NorrefenGlobals().AsyncDeSpoolAttachment(incomingFNamePath,
                            incomingFName, fileName);

                    } else {
                        attachment.FilePath = null;
                    }
                } else {
                    attachment.FilePath = selectedFile;
                }

                // When neither folder has the spooled file, nothing is opened and no error is
                // shown.
                if (attachment.FilePath != null) {
                    attachment.size = new FileInfo(attachment.FilePath).Length;

                    message.Attachments.Add(attachment);

                    Presenter.OpenAttachment(message);
                }
            }
        }
    }
}
