/*
 * Window that shows one of several text logs together with live network statistics for an
 * interface the user picks. TextSrc chooses the source: 0 shows dbg.debugString, 1 shows the agent
 * log after dbg.RefreshAgentDebug, and other values leave the text box to whatever the user types.
 * A DispatcherTimer ticks every five seconds on the UI thread, first updating the rate labels from
 * dbg's per-interface arrays, then reloading the log only when its changed flag is set and
 * clearing that flag. Buttons clear, reload, save or mail the text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using norrefen.Views;
using norrefen.Model;
using norrefen.Presenters;
using System.Windows.Threading;
using System.Threading;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for debugoutput.xaml
    /// </summary>
    public partial class DebugOutput : Window
    {
        Thread autoRefreshThread;
        /// <summary>
        /// Raises Tick on the UI thread, so DebugRefresh_Tick can write to controls directly.
        /// </summary>
        DispatcherTimer autoRefreshTimer1;
        public int TextSrc
        {
            get
            {
                return _TextSrc;
            }
            set
            {
                _TextSrc = value;
            }
        }
        /// <summary>
        /// 0 selects the client debug log, 1 the agent log, 2 only changes the mail subject; any
        /// other value leaves the text untouched by refreshes.
        /// </summary>
        private int _TextSrc = 0;

        public string TextContent
        {
            get
            {
                return _TextContent;
            }
            set
            {
                _TextContent = value;
            }
        }
        private string _TextContent;


        /// <summary>
        /// Read once at construction; combobox index i names nicArr[i], and UpdateNetworkInterface
        /// uses that same index into dbg's arrays, so both lists must be in the same order.
        /// </summary>
        System.Net.NetworkInformation.NetworkInterface [] nicArr;

        /// <summary>
        /// Starts true, yet the constructor never starts the timer; it only runs after this setter
        /// or click_AutoRefresh starts it.
        /// </summary>
        Boolean _autoRefresh = true;

        public bool autoRefresh
        {
            get
            {
                return _autoRefresh;
            }
            set
            {
                _autoRefresh = value;
                // Unlike writing _autoRefresh directly, going through this property also starts or
                // stops the timer.
                if (_autoRefresh == true)
                {
                    autoRefreshTimer1.Start();
                }
                else
                {
                    autoRefreshTimer1.Stop();
                }
            }
        }



        //Populate the network interface list in the combobox
        public DebugOutput()
        {
            this.InitializeComponent();
            // An undo limit of 0 keeps the box from storing undo history for every full-text
            // replacement the refreshes make.
            debugOutput.UndoLimit = 0;
            nicArr = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < nicArr.Length; i++)
            {
                cmbInterface.Items.Add(nicArr[i].Name);
            }
            // Preselecting the first interface lets the first tick show statistics without user
            // input.
            cmbInterface.SelectedIndex = 0;

            autoRefreshTimer1 = new DispatcherTimer();
            autoRefreshTimer1.Tick += new EventHandler(DebugRefresh_Tick);
            // TimeSpan(0, 0, 5) is five seconds.
            autoRefreshTimer1.Interval = new TimeSpan(0, 0, 5);
            // Stopping on close keeps ticks from updating a window that is gone.
            this.Closed += (s, e) => autoRefreshTimer1.Stop();
        }

        private void DebugRefresh_Tick(object sender, EventArgs e)
        {
            // Network labels are updated before the log text on each tick.
            UpdateNetworkInterface();
            DebugRefresh();
        }


        //Update the network interface speed and bandwidth
        private void UpdateNetworkInterface()
        {
            int index = cmbInterface.SelectedIndex;
            // Returns early when nothing is selected (-1) and for indexes of 100 or more.
            if (index >= 100) return;
            if (index < 0) return;

            // Refreshes dbg's shared rate arrays before they are read below.
            norrefen.Model.dbg.UpdateNetworkStats();
            float iBandw;

            //current rate
            if (norrefen.Model.dbg.glUpRate[index] > 1024)
            {
                iBandw = (int)((double)norrefen.Model.dbg.glUpRate[index] / 1024);
                this.UpRate.Content = ("Up " + iBandw.ToString() + " MB/s");
            }
            else
            {
                this.UpRate.Content = ("Up " + norrefen.Model.dbg.glUpRate[index].ToString() + " KB/s");
            }
            if (norrefen.Model.dbg.glDownRate[index] > 1024)
            {
                iBandw = (int)((double)norrefen.Model.dbg.glDownRate[index] / 1024);
                this.DownRate.Content = ("Down " + iBandw.ToString() + " MB/s");
            }
            else
            {
                this.DownRate.Content = ("Down " + norrefen.Model.dbg.glDownRate[index].ToString() + " KB/s");
            }

            //peak rate
            if (norrefen.Model.dbg.glPeakUpRate[index] > 1024)
            {
                iBandw = (int)((double)norrefen.Model.dbg.glPeakUpRate[index] / 1024);
                this.PeakUpRate.Content = ("Peak Up " + iBandw.ToString() + " MB/s");
            }
            else
            {
                this.PeakUpRate.Content = ("Peak up " + norrefen.Model.dbg.glPeakUpRate[index].ToString() + " KB/s");
            }
            if (norrefen.Model.dbg.glPeakDownRate[index] > 1024)
            {
                iBandw = (int)((double)norrefen.Model.dbg.glPeakDownRate[index] / 1024);
                this.PeakDownRate.Content = ("Peak Dn " + iBandw.ToString() + " MB/s");
            }
            else
            {
                this.PeakDownRate.Content = ("Peak Dn " + norrefen.Model.dbg.glPeakDownRate[index].ToString() + " KB/s");
            }

            //update the link speed
            long lSpeed = (norrefen.Model.dbg.nicArr[index].Speed / 8 / 1024);
            // Speed is bits per second; dividing by 8 then 1024 gives KB/s, so 1,000,000,000
            // becomes 122070 KB/s and then truncates to 119 MB/s.
            if (lSpeed > 1024)
            {
                iBandw = (int)((double)lSpeed / 1024);
                this.NicSpeed.Content = ("Speed " + iBandw.ToString() + " MB/s");
            }
            else
            {
                this.NicSpeed.Content = ("Speed " + lSpeed.ToString() + " KB/s");
            }
        }



        //autorefresh the display
        public void click_AutoRefresh(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; comparing with true treats an indeterminate state as
            // unchecked.
            if (chk_autoRefresh.IsChecked == true)
            {
                _autoRefresh = true;
            }
            else
            {
                _autoRefresh = false;
            }
            // Repeats the autoRefresh setter's start/stop logic because the field was set directly
            // above.
            if (_autoRefresh == true)
            {
                autoRefreshTimer1.Start();
            }
            else
            {
                autoRefreshTimer1.Stop();
            }
        }


        // Clears the debugger window
        private void click_Clear(object sender, RoutedEventArgs e)
        {
            // For sources 0 and 1 the dbg store is cleared too and its changed flag reset, so the
            // next tick does not bring the cleared text back; other sources only empty the box.
            if (_TextSrc == 0)
            {
                norrefen.Model.dbg.ClearDebug();
                debugOutput.Text = "";
                // Forces a render pass so the emptied box shows at once.
                ExtensionMethods.Refresh(this);
                norrefen.Model.dbg.debugChanged = false;
            }
            else if (_TextSrc == 1)
            {
                norrefen.Model.dbg.ClearAgentDebug();
                debugOutput.Text = "";
                ExtensionMethods.Refresh(this);
                norrefen.Model.dbg.AgentdebugChanged = false;
            }
            else
            {
                debugOutput.Text = "";
            }

        }


        // Allow the user to choose location and save the debugger output to a file
        public string AskUserForSaveAsPath(string initialFileName) 
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog saveFileDlg = new Microsoft.Win32.SaveFileDialog();
            saveFileDlg.FileName = initialFileName; // Default file name


            // Show save file dialog box
            if (saveFileDlg.ShowDialog() != true)
            {
                // Cancelling or closing the dialog returns an empty string, which click_SaveAs
                // treats as nothing to do.
                return string.Empty;
            }
            return saveFileDlg.FileName;

        }

        //Save the log as a text file 
        private void click_SaveAs(object sender, RoutedEventArgs e)
        {
            string fileName = "";
            try
            {
                fileName = AskUserForSaveAsPath("Scayllog.txt");
                if (string.IsNullOrEmpty(fileName))
                {
                    return;
                }
                // Writes the text box's current content, not the dbg store, replacing any existing
                // file at that path.
                File.WriteAllText(fileName, debugOutput.Text);
            }
            catch(Exception ex)
            {
                // Failures such as denied access are reported to the user instead of propagating
                // out of the handler.
                norrefen.Model.dbg.ShowUser(ex.ToString(), "Failed to save the log file");
            }
        }

        // Open the email form to report along with the log as attachment. 
        public void click_Mailback(object sender, RoutedEventArgs e)
        {
            
            try
            {
                //Create SMTP request
                this.Cursor = System.Windows.Input.Cursors.Wait;

                norrefen.Presenters.WPFEmailer norrefenSmtp = new Presenters.WPFEmailer();
                norrefenSmtp.From = NorrefenGlobals.SMTPUser();
                norrefenSmtp.To = dbg.NorrefenBugReport;

                dbg.logSystemInfo();
                dbg.logbandwidth();
                if (_TextSrc == 0)
                {
                    // The subject depends on the source; for values other than 0, 1 and 2 it is
                    // left as the emailer's default.
                    norrefenSmtp.Subject = "Client Log file from " + NorrefenGlobals.SMTPUser() + " at " + DateTime.Now.ToString();
                }
                else if (_TextSrc == 1)
                {
                    norrefenSmtp.Subject = "Agent Log file from " + NorrefenGlobals.SMTPUser() + " at " + DateTime.Now.ToString();
                }
                else if (_TextSrc == 2)
                {
                    norrefenSmtp.Subject = "Norrefen User feedback from " + NorrefenGlobals.SMTPUser() + " at " + DateTime.Now.ToString();
                }
                // The body is whatever the text box holds when the button is pressed, including
                // user-typed feedback.
                norrefenSmtp.Body = debugOutput.Text;

                string path = string.Empty;
                // Only sources 0 and 1 name a log file; otherwise path stays empty and the
                // File.Exists check below is false, so nothing is attached.
                if (_TextSrc == 0)
                {
                    path = NorrefenGlobals.NorrefenDataPath() + @"\\ClientLog.txt";
                }
                else if (_TextSrc == 1)
                {
                    path = NorrefenGlobals.NorrefenDataPath() + @"\\agent\\NorrefenAgent.log";
                }

                //attach Client log if exists
                if (File.Exists(path))
                {
                    norrefen.Model.AttachmentMeta am = new Model.AttachmentMeta();
                    am.FilePath = path;
                    // The list is created only when the first attachment is added.
                    if (norrefenSmtp.AttachmentList == null)
                    {
                        norrefenSmtp.AttachmentList = new List<norrefen.Model.AttachmentMeta>();
                    }
                    norrefenSmtp.AttachmentList.Add(am);
                }

                //attach Agent log if exists
                if (_TextSrc == 1)
                {
                    path = NorrefenGlobals.NorrefenDataPath() + "\\\\AgentLog.txt";
                    if (File.Exists(path))
                    {
                        norrefen.Model.AttachmentMeta am = new Model.AttachmentMeta();
                        am.FilePath = path;

                        if (norrefenSmtp.AttachmentList == null)
                        {
                            norrefenSmtp.AttachmentList = new List<norrefen.Model.AttachmentMeta>();
                        }

                        norrefenSmtp.AttachmentList.Add(am);
                    }
                }

                // Sending runs on the UI thread, which is why the wait cursor is shown around it.
                norrefenSmtp.SendEmail();
            }
            catch (Exception ex)
            {
                norrefen.Model.dbg.ShowUser(ex.ToString(), "Failed to send the log file");
            }
            this.Cursor = System.Windows.Input.Cursors.Arrow;

        }


        private void click_Close(object sender, RoutedEventArgs e)
        {
            // Closing fires the Closed handler set in the constructor, which stops the timer.
            this.Close();
        }


        //Continuous refresh the debugger window every 5 seconds
        private void DebugRefresh()
        {

            // Reloading only when the changed flag is set avoids replacing the text every five
            // seconds when nothing new arrived; sources other than 0 and 1 are never overwritten
            // here, so typed feedback survives ticks.
            if (_TextSrc == 0)
            {
                if (norrefen.Model.dbg.debugChanged)
                {
                    debugOutput.Text = norrefen.Model.dbg.debugString;
                    ExtensionMethods.Refresh(this);
                    norrefen.Model.dbg.debugChanged = false;
                }
            }
            else if (_TextSrc == 1)
            {
                if (norrefen.Model.dbg.AgentdebugChanged)
                {
                    // The agent text is reloaded into AgentdebugString before it is read.
                    norrefen.Model.dbg.RefreshAgentDebug();
                    debugOutput.Text = norrefen.Model.dbg.AgentdebugString;
                    ExtensionMethods.Refresh(this);
                    norrefen.Model.dbg.AgentdebugChanged = false;
                }
            }

        }

        //Refresh the debug output
        public void click_Refresh(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike the timer, a manual refresh logs system and bandwidth details first and
                // reloads regardless of the changed flags.
                norrefen.Model.dbg.logSystemInfo();
                norrefen.Model.dbg.logbandwidth();

                if (_TextSrc == 0)
                {
                    debugOutput.Text = norrefen.Model.dbg.debugString;
                    ExtensionMethods.Refresh(this);
                    norrefen.Model.dbg.debugChanged = false;
                }
                else if (_TextSrc == 1)
                {
                    norrefen.Model.dbg.RefreshAgentDebug();
                    debugOutput.Text = norrefen.Model.dbg.AgentdebugString;
                    ExtensionMethods.Refresh(this);
                    norrefen.Model.dbg.AgentdebugChanged = false;
                }

            }
            catch(Exception ex)
            {
                // Errors go to dbg.Show rather than ShowUser, unlike the save and mail handlers.
                norrefen.Model.dbg.Show(ex.ToString(), "refresh debug output");
            }

        }
    }
}
