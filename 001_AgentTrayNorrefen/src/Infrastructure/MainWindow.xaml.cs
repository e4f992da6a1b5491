using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using AgentTrayNorrefen.Common;
using AgentTrayNorrefen.Properties;
using AgentTrayNorrefen.ViewModels;
using norrefen.Model;


namespace AgentTrayNorrefen.Infrastructure
{
    /// <summary>
    /// Records how the registration form ended. It stays Unset until Login, Register or the form's
    /// Closed handler sets it.
    /// </summary>
    public enum RegistrationFormCloseCode
    {
        Login,
        Register,
        AbnormalClose,
        Unset
    }

    /// <summary>
    /// The hidden tray window: owns the tray icon and its menu, watches for the client's trigger file
    /// and shows the registration/login form
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly System.Windows.Forms.NotifyIcon notifyIcon;
        private readonly FileSystemWatcher triggerFileWatcher;
        private readonly string triggerFileName;
        private RegistrationForm registrationForm;
        private RegistrationFormViewModel registrationFormViewModel;

        /// <summary>
        /// Default Constructor: shows the tray icon, starts watching for the trigger file and shows
        /// the registration form when the agent properties file is missing
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            notifyIcon = new System.Windows.Forms.NotifyIcon();
            notifyIcon.Icon = SystemIcons.Application;
            notifyIcon.Text = "Norrefen Manager";
            notifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            notifyIcon.ContextMenuStrip.Items.Add(MenuBuilder.CreateMenuLabel("Norrefen Manager"));
            notifyIcon.ContextMenuStrip.Items.Add(MenuBuilder.CreateMenuItem("Register / Login", "RegisterLogin", true, null, (sender, e) => ShowRegistrationForm()));
            notifyIcon.ContextMenuStrip.Items.Add(MenuBuilder.CreateMenuItem("Exit", "Exit", true, null, (sender, e) => Exit()));
            notifyIcon.Visible = true;

            // the properties file the registration writes and the client looks for
            var agentPropertiesFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Settings.Default.AgentFilesLocation, Settings.Default.AgentPropertiesFileName);
            // CreateDirectory does nothing when the folder already exists, so this is safe to
            // repeat on every start.
            Directory.CreateDirectory(Path.GetDirectoryName(agentPropertiesFileName));

            // the client writes the trigger file into its folder when the user is not registered
            Directory.CreateDirectory(NorrefenGlobals.ClientPath());
            triggerFileName = Path.Combine(NorrefenGlobals.ClientPath(), Settings.Default.NorrefenManagerTriggerFileName);
            // The filter is the trigger file name alone, so only that one file raises events.
            triggerFileWatcher = new FileSystemWatcher(NorrefenGlobals.ClientPath(), Settings.Default.NorrefenManagerTriggerFileName);
            triggerFileWatcher.Created += TriggerFileWritten;
            // Both a new trigger file and a rewrite of an existing one show the form. One write
            // can raise several events, which is harmless because an open form is only activated
            // again.
            triggerFileWatcher.Changed += TriggerFileWritten;
            triggerFileWatcher.EnableRaisingEvents = true;

            // Also covers a trigger file left behind before the watcher was started.
            if (!File.Exists(agentPropertiesFileName) || File.Exists(triggerFileName))
            {
                ShowRegistrationForm();
            }
        }

        /// <summary>
        /// Closes the registration form
        /// </summary>
        public void CloseRegistrationWindow()
        {
            if (registrationForm != null)
            {
                registrationForm.Close();
            }
        }

        private void TriggerFileWritten(object sender, FileSystemEventArgs e)
        {
            // the watcher reports on another thread
            Dispatcher.BeginInvoke(new Action(ShowRegistrationForm));
        }

        private void ShowRegistrationForm()
        {
            try
            {
                // The trigger file is consumed here, so a later write by the client raises Created
                // again. A failed delete is only logged, and the form is still shown.
                if (File.Exists(triggerFileName))
                {
                    File.Delete(triggerFileName);
                }
            }
            catch (Exception exception)
            {
                Logger.LogMessage(GetType().ToString(), "ShowRegistrationForm", LogVerbosity.Error, string.Format("exception message = {0}", exception.ToString()));
            }

            // Only one form exists at a time; repeated triggers bring the open form to the front.
            if (registrationForm != null)
            {
                registrationForm.Activate();
                return;
            }

            registrationFormViewModel = new RegistrationFormViewModel(this);
            registrationForm = new RegistrationForm();
            registrationForm.DataContext = registrationFormViewModel;
            registrationForm.Closed += RegistrationFormClosed;
            registrationForm.Show();
        }

        private void RegistrationFormClosed(object sender, EventArgs e)
        {
            if (registrationFormViewModel.RegistrationFormCloseCode == RegistrationFormCloseCode.Unset)
            {
                // closed by the user, without a login or a registration
                registrationFormViewModel.RegistrationFormCloseCode = RegistrationFormCloseCode.AbnormalClose;
            }

            Logger.LogMessage(GetType().ToString(), "RegistrationFormClosed", LogVerbosity.Informational, string.Format("RegistrationFormCloseCode = {0}", registrationFormViewModel.RegistrationFormCloseCode));
            // Both references are cleared so the next trigger builds a new form and view model.
            registrationForm = null;
            registrationFormViewModel = null;
        }

        private void Exit()
        {
            // NotifyIcon.Dispose removes the icon from the tray; without it the icon can stay
            // visible after shutdown.
            triggerFileWatcher.Dispose();
            notifyIcon.Dispose();
            Application.Current.Shutdown();
        }
    }
}
