/*
 * Login and account-settings window: it binds to the first stored Setting, checks the entered ID
 * and password against a remote validation service, and on success stores the account in that
 * Setting and in an agent properties file. If the server cannot confirm the login, the user may
 * choose offline mode, after which OK only compares a re-entered password with the cached one.
 * After the window closes, the caller reads the outcome from Result and Offline.
 * WriteAgentSettings also creates the agent folder tree and tries a UPnP port mapping to learn the
 * external address before writing the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Configuration;
using System.Net;

using System.Net.NetworkInformation;

using norrefen.Model;
using SharpUpnp;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for AgentSettings.xaml
    /// </summary>
    public partial class AgentSettings : Window
    {
        /// <summary>
        /// Replaced with a fresh repository after the Advanced and SignUp dialogs so that settings
        /// those dialogs saved are read again.
        /// </summary>
        SettingRepository _settingRepository = new SettingRepository();
        Setting _setting;
        string _aPropertyFile;


    /// <summary>
    /// -1 until a login succeeds; set to 0 by a successful OK and by every WriteAgentSettings call.
    /// </summary>
    int _result = -1;
    /// <summary>
    /// -1 for normal online login, 1 while waiting for the password to be re-entered for offline
    /// use, 0 after an offline login matched the cached password.
    /// </summary>
    int _offline = -1;
    List<Setting> list;
        /// <summary>
        /// Counts offline password attempts; nothing in this class resets it, so it covers every
        /// attempt made while the window is open.
        /// </summary>
        int passwordRetryCount;


        public int Result
        {
            get {
                return (_result);
            }
        }
        public int Offline
        {
            get {
                return (_offline);
            }
            set {
                _offline = value;
            }
        }

        public AgentSettings()
        {
            InitializeComponent();

        
            // Only the first stored Setting is used. Sign-up is offered when there is none or its
            // node ID is empty.
            list = _settingRepository.FindAll();

            if (list.Count > 0)
            {
                _setting = list.ElementAt(0);

                if (_setting.nodeID.Length < 1)
                    NewUserSignUp.IsEnabled = true;
                else
                    NewUserSignUp.IsEnabled = false;
            }
            else
            {
               _setting = new Setting();
                NewUserSignUp.IsEnabled = true;
            }
            DataContext = _setting;
           // PasswordBox.Password is not a bindable property, so the cached password is copied in
           // by hand instead of through the data context.
           txtPassword.Password = _setting.nodePassword;
        }

        public string APropertyFile
        {
            get
            {
                return _aPropertyFile;
            }
            set
            {
                _aPropertyFile = value;
            }
        }

        
        /// <summary>
        /// Keeps only the text before the first '@', so "user@host" becomes "user"; the domain
        /// comes separately from txtNodeDomain.
        /// </summary>
        private void NodeId_LostFocus(object sender, RoutedEventArgs e)
        {
            string ss  = txtNodeId.Text;
            int n = ss.IndexOf("@");
            if (n != -1)  
            {
                ss = ss.Substring(0, n);
                txtNodeId.Text = ss;
            }
        }

        private void Advanced_Click(object sender, RoutedEventArgs e)
        {
            WSettings dlg = new WSettings();
            dlg.ShowDialog();
            // WSettings may have saved changes, so the settings are read again and the window's
            // data context is switched to the newly loaded object.
            _settingRepository = new SettingRepository();
            list = _settingRepository.FindAll();

            if (list.Count > 0)
            {
                _setting = list.ElementAt(0);
            }
            else
            {
                _setting = new Setting();
            }
            DataContext = _setting;
        }

        private void SignUp_Click(object sender, RoutedEventArgs e)
        {
            NewUserSignUp dlg = new NewUserSignUp();
            dlg.ShowDialog();
            _settingRepository = new SettingRepository();
            list = _settingRepository.FindAll();
            if (list.Count > 0)
            {
                _setting = list.ElementAt(0);
            }
            else
            {
                _setting = new Setting();
            }
            DataContext = _setting;
            // The new ID and password go into the text boxes and the reloaded Setting but are not
            // saved here; OK_Click saves them once the online check passes.
            if (dlg.UseNewAccount == true)
            {
                txtNodeId.Text = dlg.NewUserId();
                txtPassword.Password = dlg.NewPassword();
                _setting.nodeID = dlg.NewUserId();
                _setting.nodePassword = dlg.NewPassword();
            }
        }


        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    /// <summary>
    /// Creates the agent folder, the media root taken from the current Setting, and fixed
    /// subfolders under each, leaving existing ones alone. Returns null when all of them exist, or
    /// the exception text on the first failure, keeping any folders made before it.
    /// </summary>
    private string CreateDirForAgent()
    {
    string result = string.Empty;
    try
    {
        var agentpath = NorrefenGlobals.AgentPath();
        if (!Directory.Exists(agentpath))
        {
            Directory.CreateDirectory(agentpath);
        }
        var agentmedia = _setting.AgentMediaRoot;
        if (!Directory.Exists(agentmedia))
        {
            Directory.CreateDirectory(agentmedia);
        }
        result = agentpath + "\\inbox";
        if (!Directory.Exists(result))
        {
            Directory.CreateDirectory(result);
        }
        result = agentpath + "\\incoming";
        if (!Directory.Exists(result))
        {
            Directory.CreateDirectory(result);
        }
        result = agentpath + "\\object_store";
        if (!Directory.Exists(result))
        {
            Directory.CreateDirectory(result);
        }
        result = agentpath + "\\submit";
        if (!Directory.Exists(result))
        {
            Directory.CreateDirectory(result);
        }
        result = agentpath + "\\tmp";
        if (!Directory.Exists(result))
        {
            Directory.CreateDirectory(result);
        }
        result = agentmedia + "\\incoming";
        if (!Directory.Exists(result))
        {
            Directory.CreateDirectory(result);
        }
        result = agentmedia + "\\submit";
        if (!Directory.Exists(result))
        {
            Directory.CreateDirectory(result);
        }
        return null;

    }
    catch (Exception ee)
    {
        return (ee.ToString());
    }
    }

    /// <summary>
    /// Pass-through to the current _setting, which is a different object after Advanced or SignUp
    /// reloads it.
    /// </summary>
    public string NodeId
    {
    get
    {
        return _setting.nodeID;
    }
    set
    {
        _setting.nodeID = value;
    }
    }
    public string NodeDomain
    {
    get
    {
        return _setting.nodeDomain;
    }
    set
    {
        _setting.nodeDomain = value;
    }
    }
    public string NodePassword
    {
    get
    {
        return _setting.nodePassword;
    }
    set
    {
        _setting.nodePassword = value;
    }
    }
        /// <summary>
        /// splashScreen may be null, in which case every progress update is skipped.
        /// </summary>
        public void WriteAgentSettings(SSplashScreen splashScreen)
        {
            string nodeID = _setting.nodeID;
            string nodeDomain = _setting.nodeDomain; 
            string nodePassword = _setting.nodePassword;
            string mediaRoot = _setting.AgentMediaRoot;
            string s = string.Empty;
            string norrefenPath = NorrefenGlobals.AgentPath();
            string pathToFile = string.Empty;
            IPAddress ip = null;
            string addr = _setting.ExternalAddress;
            string localPortStr = _setting.localPort;
            // Starts at 8900 and is set to 8900 again before mapping, so the localPort stored
            // below is 8900 on every path.
            Nullable<int> localPort = new Nullable<int>(8900);


        // A folder failure is only shown; the properties file is still written.
        string resultd = CreateDirForAgent();
    if (resultd != null)
    {
    MessageBox.Show(resultd, "CreateDirsForAgent");
    }

            // When set, APropertyFile is appended directly to the agent path, so it must carry its
            // own leading separator.
            pathToFile = norrefenPath + "\\NorrefenAgent.properties";
                    if (APropertyFile != null)
                    {
                        pathToFile = norrefenPath + APropertyFile;
                    }


            try
            {
            if (splashScreen != null)
            splashScreen.UpdateProgress(40);
            // Get discovered NAT devices
            UpnpNatDevice[] devices = Upnp.GetNatDevices();
            if (splashScreen != null)
            splashScreen.UpdateProgress(60);

            if (splashScreen != null)
            splashScreen.UpdateProgress(72);
            // Add port mappings
            if (devices.Length >= 1)
            {
                // Reached only when at least one NAT device was found; only the first device is
                // used, and its public IP becomes the external address.
                UpnpResponse response;
                ip = devices[0].GetPublicIPAddress(out response);
                addr = ip.ToString();
                dbg.Show("Exernal IP = " + addr, "Before port mapping");
                Random rnd = new Random();
                localPort = 8900;
                rnd.Next(0, 10000);
                if (splashScreen != null)
                splashScreen.UpdateProgress(78);
                // Any earlier TCP mapping for the port is deleted before the new one is added; if
                // adding fails, the address falls back to 0.0.0.0.
                devices[0].DeletePortMapping(localPort.GetValueOrDefault(), Protocol.TCP, out response);
                if (devices[0].AddPortMapping(localPort.GetValueOrDefault(), Protocol.TCP, out response) == false)
                {
                    addr = "0.0.0.0";
                }
            }
            else
            {
                addr = "0.0.0.0";
            }
            dbg.Show("External IP = " + addr, "After NAT port mapping");
        }
            catch (Exception ee)
            {
                dbg.Show(ee.ToString());
                addr = "0.0.0.0";
            }
            if (splashScreen != null)
            splashScreen.UpdateProgress(80);


            try {

            // The properties text is key=value lines, each ended by CRLF.
            s = "node.id=" + nodeID + "\r\n"; ;
            s += "node.domain=nodehost.example\r\n";
            s += "node.password=" + nodePassword + "\r\n";


            s += "nodeaddress.cache=cache.nodehost.example\r\n";
            s += @"node.mediaroot=" + mediaRoot + "\r\n";

            s += "glue.xmpp.server=svr001.nodehost.example\r\n";

            if (addr != "0.0.0.0")
            {
                s += "transfersvc.externaladdress=" + addr + "\r\n";

                _setting.ExternalAddress = addr;
            }


            _setting.localPort = localPort.ToString();
            // Update runs before SMTPUser is reassigned, so this method changes that SMTPUser
            // value only on the in-memory Setting.
            _settingRepository.Update(_setting);
            _setting.SMTPUser = NorrefenGlobals.SMTPUser();
            dbg.Show("Current SMTP User is " + _setting.SMTPUser,"WriteAgentSetting");

            // ASCIIEncoding replaces any non-ASCII character in the values with '?'.
            ASCIIEncoding encoding = new ASCIIEncoding();

            Byte[] byteArray = encoding.GetBytes(s);
            MemoryStream ostrm = new MemoryStream(byteArray, false);
            // The old file is deleted first because File.OpenWrite does not truncate; without
            // this, a shorter text would leave the tail of the previous file behind.
            if (File.Exists(pathToFile))
            {
                 File.Delete(pathToFile);
            }
            FileStream wrfile = File.OpenWrite(pathToFile);
            ostrm.WriteTo(wrfile);
            ostrm.Close();
            wrfile.Flush();
            wrfile.Close();

            }
           catch (Exception ee)
            {
                MessageBox.Show(ee.ToString(),"Settings");
            }
            // Result is 0 after every call, whether or not the file write succeeded.
            _result = 0;
            return;
        }


        /// <summary>
        /// Returns SHA-1 of the ASCII bytes as 40 lowercase hex digits with the dashes removed
        /// (BitConverter's "AB-CD" becomes "abcd"), or an empty string if hashing throws.
        /// </summary>
        private string getSHA1(string text)
        {
            string ss = string.Empty;
            try
            {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
            SHA1 sha = new SHA1CryptoServiceProvider();
            byte[] hashbytes = sha.ComputeHash(bytes);
            ss = BitConverter.ToString(hashbytes).ToLower().Replace("-", "");

            }
            catch (Exception ee)
            {
                dbg.Show(ee.ToString(),"Failed at SHA1 calculation");
            }

            return (ss);
        }


        /// <summary>
        /// Posts the URL-encoded ID and password as a form and maps the answer to a code: 0 for
        /// HTTP 200, 1 for status 421, 3 when no response arrived at all, and -1 for anything else.
        /// Null arguments are sent as empty strings.
        /// </summary>
        public int ValidateAccount(string username, string password)
        {
            HttpWebRequest req = null;
            HttpWebResponse response = null;

            int result = -1;

            string url = "https://butler.nodehost.example:8443/SIE/rstm/ValidateUser";

            try
            {
                req = WebRequest.Create(url) as HttpWebRequest;
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes("norrefenId=" + Uri.EscapeDataString(username ?? string.Empty) + "&password=" + Uri.EscapeDataString(password ?? string.Empty));
                using (Stream stream = req.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                response = req.GetResponse() as HttpWebResponse;
                if (response == null )
                    result = -1;
                else if (response.StatusCode == HttpStatusCode.OK)
                    result = 0;
                else if (response.StatusCode == (HttpStatusCode)421)
                    result = 1;
            }

            catch (WebException exw)
            {
                // HttpWebRequest throws for error statuses, so a 421 normally arrives here through
                // exw.Response rather than in the try block; a missing response means the server
                // was not reached.
                if (exw.Response == null)
                {
                    result = 3;
                }
                if (exw.Response != null)
                {
                    // Disposing the error response closes it here; the finally block closes only a
                    // response returned normally.
                    using (HttpWebResponse httpResponse = (HttpWebResponse)exw.Response)
                    {
                        string mm = string.Format("The server returned '{0}' with the status code {1} ({2:d}).",
                           httpResponse.StatusDescription, httpResponse.StatusCode, httpResponse.StatusCode);
                        dbg.Show(mm, "User and Password Check");

                        switch ((int)httpResponse.StatusCode)
                        {
                            case 421:
                                result = 1;
                                break;
                            case 200:
                                result = 0;
                                break;
                        }
                    }
                }

            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
            return (result);
        }


        /// <summary>
        /// Rejects short input, then either checks the cached password in offline mode or validates
        /// online. A failed online check leads to an offer of offline mode; a successful one stores
        /// the account and writes the agent settings.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            string username = string.Empty;

            try
            {

            Cursor cs = Cursor;
            Cursor = Cursors.Wait;

            string password = txtPassword.Password;

            // Only trailing spaces are trimmed. A 2-character value is rejected and a 3-character
            // value is accepted.
            username = txtNodeId.Text.TrimEnd(' ');
            password = txtPassword.Password.TrimEnd(' ');

            if (username.Length <= 2 || password.Length <= 2)
            {
                _offline = -1;
                _result = -1;
                Cursor = cs;
                dbg.ShowUser("UserName or Password too short", "Invalid UserName or Password");
                return;
            }

            if (_offline == 1)
            {
                // Post-increment means the check sees the old count: attempts with counts 0
                // through 10 are compared, so eleven tries are allowed and the twelfth is refused.
                if (passwordRetryCount++ > 10)
                {
                    Cursor = cs;
                    dbg.ShowUser("You have exceeded the maximum number of password retrys, if you forgot your password, you can reset it online at http://www.nodesite.example/forgotpassword");
                    txtPassword.Password = string.Empty;
                    _offline = -1;
                    _result = -1;
                    return;
                }

                if (password == _setting.nodePassword)
                {
                    _offline = 0;
                    _result = 0;
                    Cursor = cs;
                    this.Close();
                }
                else
                {
                    dbg.ShowUser("Password does not matched with locally cached one, cannot open mails in offline mode", "Password incorrect");
                    txtPassword.Password = string.Empty;
                    // Stays in offline mode so the next OK tries the cached password again.
                    _offline = 1;
                    _result = -1;
                    Cursor = cs;
                }

                return;
            }

            // Online path: only code 0 goes on to save the account.
            int authResult = ValidateAccount(username, password);
            if (authResult != 0)
            {
                _result = -1;

                switch (authResult)
                {
                    case 3:
                        dbg.ShowUser("No response from server, are you connected to the Intenet ?", "Login Failed");
                        break;
                    case 2:
                        dbg.ShowUser("UserID not exist", "Login Failed");
                        break;
                    // Bad credentials end the click at once without offering offline mode; every
                    // other failure falls through to the offline prompt below.
                    case 1:
                        dbg.ShowUser("Invalid UserID or Password", "Login Failed");
                        Cursor = cs;
                        return;
                    case -1:
                    default:
                        dbg.ShowUser("No response from server, are you connected to the Intenet ?", "Login Failed");
                        break;

                }
                MessageBoxResult res = MessageBox.Show("Want work offline ?", "Work offline", MessageBoxButton.YesNo);

                if (res != MessageBoxResult.Yes)
                {
                    Cursor = cs;
                    return;
                }

                dbg.ShowUser("Please re-enter Password to open mails in offline mode", "Login for offline mode");
                txtPassword.Password = string.Empty;
                // Offline mode takes effect on the next OK, which compares the re-entered password
                // with _setting.nodePassword.
                _offline = 1;
                Cursor = cs;
                return;
            }

            _setting.nodeID = username;
            _setting.nodePassword = password;
            // The domain label text, trimmed of spaces, is stored as nodeDomain and appended
            // directly to the untrimmed ID text, so SMTP and POP3 users are the ID followed by the
            // domain text with no separator added.
            string txt = txtNodeDomain.Content.ToString();
            txt = txt.TrimStart(' ');
            txt = txt.TrimEnd(' ');
            _setting.nodeDomain = txt;
            _setting.SMTPUser = txtNodeId.Text + txt;
            _setting.POP3User = txtNodeId.Text + txt;
            // Clearing APropertyFile makes WriteAgentSettings use the default properties file
            // name.
            APropertyFile = null;

            WriteAgentSettings(null);
            _result = 0;
            Cursor = cs;
            this.Close();
            }
            catch (Exception ee)
            {
                // An exception anywhere in the click is only shown, and the window stays open.
                dbg.Show(ee.ToString(), "failed at update_click in writing agent setting");
            }

        }


        private void txtNodeId_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Returns true on every call.
        /// </summary>
        public bool checkOnlineStatus()
        {
            bool res = true;

            return (res);
        }
    }
}
