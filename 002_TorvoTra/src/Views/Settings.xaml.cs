/*
 * Edits one stored Setting record of mail server, port, user, password, keep-mail and media root
 * values in a window. The constructor takes the first record from SettingRepository, or a new
 * empty one, binds it as DataContext and copies its fields into the text boxes and check boxes.
 * Save and Update copy the controls back into that same object, then either add it to the
 * repository or update it there.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using norrefen.Model;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class WSettings : System.Windows.Window
    {
        /// <summary>
        /// The object being edited; the same instance is the DataContext, so Settings() returns it.
        /// </summary>
        private Setting _setting;
        private List<Setting> list;
        private SettingRepository _settingRepository = new SettingRepository();

        public WSettings()
        {
            InitializeComponent();
            list = _settingRepository.FindAll();
            // With several stored records only the first is edited; with none, a new Setting is
            // used, and Save_Click is the handler that adds it to the repository.
            if (list.Count > 0)
            {
                _setting = list.ElementAt(0);
            }
            else
            {
                _setting = new Setting();
            }
            this.DataContext = _setting;
            // Runs after DataContext is set so the controls show the chosen record's values.
            PopulateSettings();            
        }

        public void PopulateSettings()
        {
            txtSMTPServer.Text = _setting.SMTPServer;
            txtSMTPPort.Text = _setting.SMTPPort;
            txtSMTPUser.Text = _setting.SMTPUser;
            txtSMTPPassword.Text = _setting.SMTPPassword;
            txtPOP3Server.Text = _setting.POP3Server;
            txtPOP3Port.Text = _setting.POP3Port;
            txtPOP3User.Text = _setting.POP3User;
            txtPOP3Password.Text = _setting.POP3Password;
            txtIMAPServer.Text = _setting.IMAPServer;
            txtIMAPPort.Text = _setting.IMAPPort;
            txtIMAPUser.Text = _setting.IMAPUser;
            txtIMAPPassword.Text = _setting.IMAPPassword;
            chkKeepMailsInIMAP.IsChecked = _setting.KeepIMAP;
            chkKeepMailsInPOP3.IsChecked = _setting.KeepPOP3;
            txtAgentMediaRoot.Text = _setting.AgentMediaRoot;
            txtClientMediaRoot.Text = _setting.ClientMediaRoot;
        }

        /// <summary>
        /// Queries the repository anew on each call rather than returning the list read in the
        /// constructor.
        /// </summary>
        public List<Setting> AllSettings()
        {
            return _settingRepository.FindAll();
        }

        public Setting Settings()
        {
            return this.DataContext as Setting;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Copies every field back from the controls and adds the record while leaving the window
        /// open; Update_Click does the same copy but calls Update and then closes.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _setting.SMTPServer = txtSMTPServer.Text;
            _setting.SMTPPort = txtSMTPPort.Text;
            _setting.SMTPUser = txtSMTPUser.Text;
            _setting.SMTPPassword = txtSMTPPassword.Text;
            _setting.POP3Server = txtPOP3Server.Text;
            _setting.POP3Port = txtPOP3Port.Text;
            _setting.POP3User = txtPOP3User.Text;
            _setting.POP3Password = txtPOP3Password.Text;
            _setting.IMAPServer = txtIMAPServer.Text;
            _setting.IMAPPort = txtIMAPPort.Text;
            _setting.IMAPUser = txtIMAPUser.Text;
            _setting.IMAPPassword = txtIMAPPassword.Text;
            // Comparing with true maps both an unchecked box and an indeterminate (null) one to
            // false.
            _setting.KeepIMAP = chkKeepMailsInIMAP.IsChecked == true;
            _setting.KeepPOP3 = chkKeepMailsInPOP3.IsChecked == true;
            _setting.AgentMediaRoot = txtAgentMediaRoot.Text;
            _setting.ClientMediaRoot = txtClientMediaRoot.Text;
            _settingRepository.Add(_setting);
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            _setting.SMTPServer = txtSMTPServer.Text;
            _setting.SMTPPort = txtSMTPPort.Text;
            _setting.SMTPUser = txtSMTPUser.Text;
            _setting.SMTPPassword = txtSMTPPassword.Text;
            _setting.POP3Server = txtPOP3Server.Text;
            _setting.POP3Port = txtPOP3Port.Text;
            _setting.POP3User = txtPOP3User.Text;
            _setting.POP3Password = txtPOP3Password.Text;
            _setting.IMAPServer = txtIMAPServer.Text;
            _setting.IMAPPort = txtIMAPPort.Text;
            _setting.IMAPUser = txtIMAPUser.Text;
            _setting.IMAPPassword = txtIMAPPassword.Text;
            _setting.KeepIMAP = chkKeepMailsInIMAP.IsChecked == true;
            _setting.KeepPOP3 = chkKeepMailsInPOP3.IsChecked == true;
            _setting.AgentMediaRoot = txtAgentMediaRoot.Text;
            _setting.ClientMediaRoot = txtClientMediaRoot.Text;
            _settingRepository.Update(_setting);
            // Close runs only after Update returns, so the window stays open if Update throws.
            this.Close();
        }
    }
}
