/*
 * Drives a login and account window: it loads the first stored Setting, lets the user sign in
 * against an account web service, and then writes the agent's directory tree and properties file.
 * It also holds a new-account form that checks a user name locally and against the server, creates
 * the account, saves a local Profile and then logs in with the new credentials. _setting is shared
 * by the bound fields, the login paths and WriteAgentSettings, so each path copies the typed
 * credentials into it before writing. _result and _offline carry the outcome across clicks. A
 * failed online login can switch the window into offline mode, and the next OK click then compares
 * the typed password with the cached one instead of calling the server.
 */
using Microsoft.Win32;
using norrefen.Model;
using SharpUpnp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for AgentSettings2.xaml
    /// </summary>
    public partial class AgentSettings2 : System.Windows.Window 
    {
        /// <summary>
        /// The caller reads this after the window closes. It stays -1 until a login path succeeds
        /// and is set back to -1 on any failure. 0 means the settings were written and either the
        /// account was accepted or the offline password matched.
        /// </summary>
        public int Result { get { return _result; } }
        private int _result = -1;
        /// <summary>
        /// -1 means normal online login, and it is also what the failure paths reset to. 1 means
        /// the user accepted offline mode, so the next doLogin call checks the cached password. 0
        /// means that offline check passed.
        /// </summary>
        private int _offline = -1;
        public int Offline
        {
            get { return _offline; }
            set { _offline = value; }
        }
        /// <summary>
        /// Holds the first row from the repository, or a new Setting when there is none. It is the
        /// window's DataContext and is replaced by a fresh instance whenever Advanced_Click or
        /// SignUp_Click reloads, so the NodeId, NodeDomain and NodePassword properties always go to
        /// the current instance.
        /// </summary>
        private Setting _setting;
        /// <summary>
        /// WriteAgentSettings appends this directly to the agent path with no separator, so a value
        /// must carry its own leading backslash. Both login paths set it to null, which selects the
        /// default file name.
        /// </summary>
        private string _aPropertyFile;

        /// <summary>
        /// Only element 0 of this list is ever used.
        /// </summary>
        private List<Setting> list;
        /// <summary>
        /// Counts offline password attempts. Nothing in this window resets it, so once it passes 10
        /// every later offline attempt is refused at once.
        /// </summary>
        private int passwordRetryCount;
        // repositories:
        private SettingRepository _settingRepository = new SettingRepository();

        // DataContext: Setting


        public AgentSettings2()
        {
            // InitializeComponent must run first, because the following lines touch NewUserSignUp
            // and txtPassword, which it creates.
            InitializeComponent();

            // Load the current Settings
            list = _settingRepository.FindAll();
            // Sign-up is offered only when there is no stored setting or the stored node id is
            // empty.
            if (list.Count > 0)
            {
                // If several rows exist, all but the first are ignored.
                _setting = list.ElementAt(0);

                if (_setting.nodeID.Length < 1)
                {
                    NewUserSignUp.IsEnabled = true;
                }
                else
                {
                    NewUserSignUp.IsEnabled = false;
                }
            }
            else
            {
                _setting = new Setting();
                NewUserSignUp.IsEnabled = true;
            }
            // Binding _setting here lets the XAML fields edit it directly. The PasswordBox is
            // excluded and is filled by hand on the next line.
            DataContext = _setting;

            // VERY IMPORTANT!!
            // Copy the password from _setting to the PaswordBox
            // because the passwordbox has special password security handling
            txtPassword.Password = _setting.nodePassword;
        }

        /// <summary>
        /// When this is null, WriteAgentSettings writes to the default ScaylAgent.properties file.
        /// </summary>
        public string APropertyFile
        {
            get { return _aPropertyFile; }
            set { _aPropertyFile = value; }
        }


        /// <summary>
        /// Cuts the text at the first '@', so "user1@dom" becomes "user1". Text without '@' is left
        /// unchanged.
        /// </summary>
        private void NodeId_LostFocus(object sender, RoutedEventArgs e)
        {
            // Strip any domain part the user typed after the user id
            string tid = txtNodeId.Text;
            int ii = tid.IndexOf("@");
            if (ii != -1)
            {
                tid = tid.Substring(0, ii);
                txtNodeId.Text = tid;
            }
        }


        /// <summary>
        /// WSettings may change the stored settings, so once the modal dialog closes a new
        /// repository reloads the first row and rebinds it. The PasswordBox is not reassigned here,
        /// so it keeps whatever the user typed.
        /// </summary>
        private void Advanced_Click(Object sender, RoutedEventArgs e)
        {
            // This window is modal
            WSettings dlg = new WSettings();
            dlg.ShowDialog();

            // Second time to reload the settings from database.
            // It should be automatically refreshed 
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
            // Bind to the View:
            DataContext = _setting;
        }

        /// <summary>
        /// The settings are reloaded after the sign-up dialog closes and only then overwritten with
        /// the new credentials. Doing it in this order stops the reload from discarding the new id
        /// and password.
        /// </summary>
        private void SignUp_Click(Object sender, RoutedEventArgs e)
        {
            // This logic is to put the User in the define value in the page
            // if a user used New Sign Up. 2013/11/12
            NewUserSignUp uss = new NewUserSignUp();
            uss.ShowDialog();

            // Second time to reload the settings from database.
            // It should be automatically refreshed 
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
            // Bind to the View:
            DataContext = _setting;

            // The new id and password are pushed into both the controls and _setting, because the
            // PasswordBox is not bound.
            if (uss.UseNewAccount == true)
            {
                txtNodeId.Text = uss.NewUserId(); 
                txtPassword.Password = uss.NewPassword();

                _setting.nodeID = uss.NewUserId();
                _setting.nodePassword = uss.NewPassword();
            }
        }

        private void Close_Click(Object sender, RoutedEventArgs e)
        {
             this.Close();
        }

        /// <summary>
        /// Creates the agent directory and the media root, then five subfolders under the agent
        /// path and two under the media root. ret serves as the current path while the folders are
        /// made. It returns null on success, or the exception text from the first failure. Folders
        /// created before that failure are left in place.
        /// </summary>
        private string CreateDirForAgent ()
        {
            string ret = string.Empty;
            try
            {
                string dir = NorrefenGlobals.AgentPath();
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // An empty or null AgentMediaRoot makes Directory.Exists false and CreateDirectory
                // throw. The catch below then turns that into the returned message.
                string MediaDir = _setting.AgentMediaRoot;
                if (!Directory.Exists(MediaDir))
                {
                    Directory.CreateDirectory(MediaDir);
                }


                // The folder paths are built with a literal backslash, so dir is expected to end
                // without a trailing separator.
                ret = dir + "\\inbox";
                if (!Directory.Exists(ret))
                {
                    Directory.CreateDirectory(ret);
                }

                ret = dir + "\\incoming";
                if (!Directory.Exists(ret))
                {
                    Directory.CreateDirectory(ret);
                }

                ret = dir + "\\object_store";
                if (!Directory.Exists(ret))
                {
                    Directory.CreateDirectory(ret);
                }

                ret = dir + "\\submit";
                if (!Directory.Exists(ret))
                {
                    Directory.CreateDirectory(ret);
                }


                ret = dir + "\\tmp";
                if (!Directory.Exists(ret))
                {
                    Directory.CreateDirectory(ret);
                }
                //
                // These for media transfer.
                ret = MediaDir + "\\incoming";
                if (!Directory.Exists(ret))
                {
                    Directory.CreateDirectory(ret);
                }

                ret = MediaDir + "\\submit";
                if (!Directory.Exists(ret))
                {
                    Directory.CreateDirectory(ret);
                }
                // Clearing ret after the last folder is what tells WriteAgentSettings that every
                // folder exists.
                ret = null;
            }
            catch (Exception ex)
            {
                // The full exception text is returned, and WriteAgentSettings shows it in a
                // MessageBox.
                ret = ex.ToString();
                return ret;
            }


            return ret;
        }

        /// <summary>
        /// NodeId, NodeDomain and NodePassword are pass-throughs to the current _setting. doLogin2
        /// reads NodeId after it has stored the trimmed id.
        /// </summary>
        public string NodeId
        {
            get { return _setting.nodeID; }
            set { _setting.nodeID = value; }
        }

        public string NodeDomain
        {
            get { return _setting.nodeDomain; }
            set { _setting.nodeDomain = value; }
        }

        public string NodePassword
        {
            get { return _setting.nodePassword; }
            set { _setting.nodePassword = value; }
        }

        /// <summary>
        /// Runs in a fixed order: create folders, pick the file name, look up the external IP and
        /// map a TCP port through UPnP, build the properties text, persist _setting, then write the
        /// file. screenProgress is raised to 40, 60, 72, 78 and 80 as it goes. A folder or UPnP
        /// failure does not stop the method. Only an exception while building or writing the file
        /// sets _result to -1; otherwise it becomes 0.
        /// </summary>
        public void WriteAgentSettings(ref int screenProgress)
        {
            string nid = _setting.nodeID;
            string ndomain = _setting.nodeDomain;
            string npass = _setting.nodePassword;
            string nmediaroot = _setting.AgentMediaRoot; // 2013/09/13
            string strFilelist = string.Empty;
            string agentDir = NorrefenGlobals.AgentPath();
            string fileName;
            IPAddress IPa = null;
            string externalIP = _setting.ExternalAddress;
            string localPort = _setting.localPort;
            // The port is fixed at 8900 and saved to localPort even when no mapping was made.
            int PortNumber = 8900;
            // A folder failure is only reported, and the method carries on to write the file.
            string ret = CreateDirForAgent();
            if (ret != null)
            {
                MessageBox.Show(ret, "CreateDirsForAgent");
            }

            // The default name is used unless APropertyFile is set. Both login paths set it to
            // null.
            fileName = agentDir + "\\ScaylAgent.properties";
            if (APropertyFile != null)
            {
                fileName = agentDir + APropertyFile;
            }

            //
            // 2012/01/15
            //
            // Have to enable the UPnP protocol when it is "IM import" only
            // because in the "IM import mode" the Receiver will take care of
            // the media traffic.
            // We enable the UPnP protocol anyways no matter what states
            // and we just use UPnP to find out what is the external IP regardless.
            // 
            try
            {
                screenProgress = 40;

                // Only the first NAT device found is used for the public address and the mapping.
                UpnpNatDevice[] d = Upnp.GetNatDevices();
                screenProgress = 60;

                screenProgress = 72;

                if (d.Length >= 1)
                {
                    UpnpResponse response;
                    // The public address found through the gateway replaces the stored
                    // ExternalAddress in this run.
                    IPa = d[0].GetPublicIPAddress(out response);
                    externalIP = IPa.ToString();
                    dbg.Show("Exernal IP = " + externalIP, "Before port mapping");

                    Random random = new Random();
                    PortNumber = 8900;
                    random.Next(0, 10000);
                    // Define which port we will use for media transfer
                    // port # is much less critical than the external IP
                    screenProgress = 78;
                    d[0].DeletePortMapping(PortNumber, Protocol.TCP, out response);

                    if (!d[0].AddPortMapping(PortNumber, Protocol.TCP, out response))
                    {
                        externalIP = "0.0.0.0";
                    }
                }
                else
                {
                    // With no NAT device, the sentinel makes the file skip the external address
                    // line and leaves the stored ExternalAddress unchanged.
                    externalIP = "0.0.0.0";
                }

                dbg.Show("External IP = " + externalIP, "After NAT port mapping");
            }
            catch (Exception ep)
            {
                dbg.Show(ep.ToString());
                // Any exception during discovery or mapping is shown through dbg and reduced to
                // the sentinel, so the properties file is still written.
                externalIP = "0.0.0.0";
            }

            //
            // We will continue proceed even though we can not find the NAT gateway
            // because people can assign its own external IP address and port to
            // the Glue.
            // VERY IMPORTANT NOTE!!! We MUST define the identity of the agent
            // NOW. This is because the Database id  _setting.nodeID will detect
            // that the agent is started the first time and will show the Create new User
            // page. Very important note regarding where the agent identity is to 
            // be assigned.
            screenProgress = 80;
            try
            {

                
                // The file is CRLF-separated key=value lines. node.domain is taken from SMTPUser,
                // not from ndomain: it is the text after the first '@', so "user1@dom" gives
                // "dom". With no '@', IndexOf returns -1, the +1 makes it 0, and the whole string
                // is used.
                strFilelist = "node.id=" + nid + "\r\n";
                strFilelist = strFilelist + "node.domain=" + _setting.SMTPUser.Substring(_setting.SMTPUser.IndexOf('@') + 1) + "\r\n";
                strFilelist = strFilelist + "node.password=" + npass + "\r\n";
                strFilelist = strFilelist + @"nodeaddress.cache=cache.net.example" + "\r\n";
                strFilelist = strFilelist + @"node.mediaroot=" + nmediaroot + "\r\n";
                strFilelist += @"glue.xmpp.server=svr001.net.example" + "\r\n";
                // The external address line and the stored ExternalAddress are written only when
                // UPnP produced a real address.
                if (externalIP != "0.0.0.0")
                {
                    strFilelist = strFilelist + @"transfersvc.externaladdress=" + externalIP + "\r\n";
                    _setting.ExternalAddress = externalIP;
                }
                _setting.localPort = PortNumber.ToString();

                // _setting is persisted here, before SMTPUser is reassigned on the next line. That
                // reassignment therefore changes only the object in memory unless it is saved
                // again later.
                _settingRepository.Update(_setting);
                
                _setting.SMTPUser = NorrefenGlobals.SMTPUser();
                dbg.Show("Current SMTP User is " + _setting.SMTPUser, "WriteAgentSetting");


                // ASCIIEncoding writes '?' for any character above 127, so non-ASCII ids,
                // passwords or media paths reach the file altered.
                ASCIIEncoding encoding = new ASCIIEncoding();
                Byte[] MyByte = encoding.GetBytes(strFilelist);
                MemoryStream MyStream = new MemoryStream(MyByte, false);

                // save the stream into the file
                if (File.Exists(fileName))
                {
                    // File.OpenWrite does not truncate an existing file. Deleting it first keeps
                    // bytes from a longer earlier file from remaining after the new text.
                    File.Delete(fileName);
                }
                FileStream fs = File.OpenWrite(fileName);
                // The whole buffer is copied into the file stream and then flushed before the
                // stream is closed.
                MyStream.WriteTo(fs);
                MyStream.Close();
                fs.Flush();
                fs.Close();
            }
            catch (Exception ei)
            {
                // A failure while building or writing the file leaves _result at -1, and both
                // login paths then return without closing the window.
                MessageBox.Show(ei.ToString(), "Settings");
                _result = -1;
                return;
            }

            _result = 0;
        }

        /// <summary>
        /// ASCII-encodes the text, hashes it with SHA-1 and formats the 20-byte hash as 40
        /// lowercase hex characters with the dashes removed. On any exception, including null text,
        /// the failure is reported through dbg and an empty string is returned.
        /// </summary>
        private string getSHA1(string text)
        {
            string ret = string.Empty;

            try
            {
                byte[] cleartext = System.Text.Encoding.ASCII.GetBytes(text);
                SHA1 sha1 = new SHA1CryptoServiceProvider();
                byte[] hash = sha1.ComputeHash(cleartext);

                ret = System.BitConverter.ToString(hash).ToLower().Replace("-", "");
            }
            catch (Exception e)
            {
                dbg.Show(e.ToString(), "Failed at SHA1 calculation");
            }

            return ret;
        }


        /* This is the HTTPS API to validate an account of a user
         * Returns:
         * -1: Failed at communicating with Server
         *  0: Succeeded in login
         *  1: Invalid UserID or Password
         *  3: No response from server
         */
        public int ValidateAccount(string username, string password)
        {
            // Sends the id and password as a form-encoded POST. A 200 gives 0 and a 421 gives 1,
            // whether it comes back as a normal response or inside a WebException. A WebException
            // with no response gives 3, and any other status leaves -1. Only WebException is
            // caught, so other exceptions reach the caller.
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            int ret = -1;

            // The endpoint is the configured AccountServiceUrl plus a fixed path.
            string url = norrefen.Properties.Settings.Default.AccountServiceUrl + "/SIE/rstm/ValidateUser";

            try
            {
                request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // EscapeDataString percent-encodes reserved characters, so a password such as
                // "a&b" goes as "a%26b" and cannot split the form fields. Null values are sent as
                // empty strings.
                byte[] body = Encoding.UTF8.GetBytes("norrefenId=" + Uri.EscapeDataString(username ?? string.Empty) + "&password=" + Uri.EscapeDataString(password ?? string.Empty));
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                // HttpWebRequest throws WebException for non-success statuses, so a 421 normally
                // lands in the catch block, not in the branch below.
                response = request.GetResponse() as HttpWebResponse;


                if (response == null)
                {
                    ret = -1;
                    return ret;
                }

                // 200 means the account is valid,
                // 421 means invalid UserID or Password.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    ret = 0;
                }
                else if ((int)response.StatusCode == 421)
                {
                    // Invalid UserID or Password - this is a very rare case
                    ret = 1;
                }
            }
            catch (WebException exw)
            {
                // No response object means the request never got an HTTP reply, for example a
                // connection failure or timeout, and that maps to 3.
                if (exw.Response == null)
                {
                    ret = 3;
                }

                if (exw.Response != null)
                {
                    // The error response is disposed by the using block. Its status text is only
                    // shown through dbg.
                    using (HttpWebResponse rsp = (HttpWebResponse)exw.Response)
                    {
                        string msg = string.Format("The server returned '{0}' with the status code {1} ({2:d}).", rsp.StatusDescription, rsp.StatusCode, rsp.StatusCode);
                        dbg.Show(msg, "User and Password Check");

                        int cds = (int)rsp.StatusCode;
                        if (cds == 421)
                        {
                            ret = 1;
                        }
                        else if (cds == 200)
                        {
                            ret = 0;
                        }
                    }

                }
            }
            finally
            {
                // Closing the response frees the connection on the normal path. Error responses
                // are closed by the using block above.
                if (response != null)
                    response.Close();
            }

            return (ret);
        }

        /// <summary>
        /// The OK button uses doLogin, which validates before writing. doLogin2 is reached only
        /// from Save_Profile.
        /// </summary>
        private void OK_Click(Object sender, RoutedEventArgs e)
        {
            doLogin();
        }

        /// <summary>
        /// Differs from doLogin in its order: it stores the credentials and writes the settings
        /// first, then validates against the server with retries. It skips the length check and the
        /// offline branch. On success it sets _result to 0 and closes the window.
        /// </summary>
        private void doLogin2()
        {

            try
            {
                Cursor preCursor = this.Cursor;
                // preCursor is restored before each return inside the try.
                this.Cursor = Cursors.Wait;
                string id = txtNodeId.Text.TrimEnd(' ');
                string pass = txtPassword.Password.TrimEnd(' ');

                _setting.nodeID = id;
                _setting.nodePassword = pass;
                // The domain label's content is trimmed of spaces. SMTPUser and POP3User are then
                // built from the raw txtNodeId.Text, not the trimmed id, so "user1" plus "@dom"
                // gives "user1@dom", and WriteAgentSettings derives "dom" from it.
                string fullDomain = txtNodeDomain.Content.ToString();
                fullDomain = fullDomain.TrimStart(' ');
                fullDomain = fullDomain.TrimEnd(' ');
                _setting.nodeDomain = fullDomain;
                _setting.SMTPUser = txtNodeId.Text + fullDomain;
                _setting.POP3User = txtNodeId.Text + fullDomain;
                APropertyFile = null;
                int screenProgress = 100;

                // If writing the settings fails, the method returns with the window open and
                // _result at -1, without contacting the server.
                WriteAgentSettings(ref screenProgress);
                if (_result != 0)
                {
                    this.Cursor = preCursor;
                    return;
                }

                // Retry 10 times
                int ntimes = 0;
                // ValidateAccount runs at most eleven times. ntimes is checked after each failed
                // call, and the break happens when its value before the increment is 10. There is
                // a one-second pause between tries.
                int logonresult = 0;
                while (true)
                {
                    // NodeId reads _setting.nodeID, which already holds the trimmed id from above.
                    logonresult = ValidateAccount(NodeId, pass);
                    if (logonresult == 0)
                    {
                        break;
                    }

                    if (ntimes++ >= 10)
                    {
                        break;
                    }

                    // The sleep runs on the UI thread, so the window does not respond for up to
                    // about ten seconds while the retries run.
                    Thread.Sleep(1000);
                }


                // Code 1, meaning the server rejected the credentials, returns right after its
                // message with no offline offer. Every other failure shows a message and then asks
                // whether to work offline.
                if (logonresult != 0)
                {
                    _result = -1;
                    switch (logonresult)
                    {
                        case (3):
                            dbg.ShowUser("No response from server, are you connected to the Intenet ?", "Login Failed");
                            break;
                        case (2):
                            dbg.ShowUser("UserID not exist", "Login Failed");
                            break;
                        case (1):
                            dbg.ShowUser("Invalid UserID or Password", "Login Failed");
                            this.Cursor = preCursor;
                            return;
                        default:
                            dbg.ShowUser("No response from server, are you connected to the Intenet ?", "Login Failed");
                            break;
                    }
                    // Answering anything but Yes leaves the window open in online mode, with
                    // _result at -1.
                    MessageBoxResult wantoff = MessageBox.Show("Want work offline ?", "Work offline", MessageBoxButton.YesNo);
                    if (wantoff != MessageBoxResult.Yes)
                    {
                        this.Cursor = preCursor;
                        return;
                    }

                    // Offline mode clears the password box and sets _offline to 1 while the window
                    // stays open. The user's next OK click goes to the cached-password branch in
                    // doLogin.
                    dbg.ShowUser("Please re-enter Password to open mails in offline mode", "Login for offline mode");
                    txtPassword.Password = string.Empty;
                    _offline = 1;
                    this.Cursor = preCursor;
                    return;
                }

                // The settings were already written above, so this only marks success and closes.
                _result = 0;
                this.Cursor = preCursor;
                Close();
            }
            catch (Exception e)
            {
                // Exceptions are only reported through dbg. _result keeps whatever value it had at
                // that point.
                dbg.Show(e.ToString(), "exceptioned at doLogin2");
            }
        }
        /// <summary>
        /// Handles the OK button. It rejects an id or password of two characters or fewer, handles
        /// the offline retry branch, and otherwise validates online once. Only after the server
        /// accepts does it store the credentials and write the settings.
        /// </summary>
        private void doLogin()
        {
            try
            {
                Cursor preCursor = this.Cursor;
                this.Cursor = Cursors.Wait;
                // TrimEnd(' ') removes trailing spaces only. Leading spaces and other whitespace
                // stay.
                string id = txtNodeId.Text.TrimEnd(' ');
                string pass = txtPassword.Password.TrimEnd(' ');

                // A length of 2 or less is rejected, so "ab" fails and "abc" passes. The rejection
                // also drops any offline mode that was pending.
                if (id.Length <= 2 || pass.Length <= 2)
                {
                    this._offline = -1;
                    this._result = -1;
                    this.Cursor = preCursor;
                    dbg.ShowUser("UserName or Password too short", "Invalid UserName or Password");
                    return;
                }
                // In offline mode the server is not contacted at all.
                if (this._offline == 1)
                {
                    // The postfix increment compares the old value. Attempts 1 to 11 see 0 to 10
                    // and go on, and the 12th sees 11 and is refused. The refusal resets _offline
                    // to -1, so the next click tries online again.
                    if (this.passwordRetryCount++ > 10)
                    {
                        this.Cursor = preCursor;
                        dbg.ShowUser("You have exceeded the maximum number of password retrys, if you forgot your password, you can reset it online at http://www.corp.example/forgotpassword");
                        txtPassword.Password = string.Empty;
                        this._offline = -1;
                        this._result = -1;
                        return;
                    }
                    // Offline login: the user only types again the password that was used before
                    if (pass == this._setting.nodePassword)
                    {
                        // A successful offline login closes the window with _result 0 and _offline
                        // 0, and the settings file is not rewritten.
                        this._offline = 0;
                        this._result = 0;
                        this.Cursor = preCursor;
                        this.Close();
                        return;
                    }
                    else
                    {
                        // On a mismatch, _offline stays 1, so the user can keep retrying offline
                        // until the counter limit is reached.
                        dbg.ShowUser("Password does not matched with locally cached one, cannot open mails in offline mode", "Password incorrect");
                        txtPassword.Password = string.Empty;
                        this._offline = 1;
                        this._result = -1;
                        this.Cursor = preCursor;
                        return;
                    }
                }

                // Unlike doLogin2, this checks the credentials once and before anything is stored.
                int logonresult = ValidateAccount(id, pass);
                if (logonresult != 0)
                {
                    this._result = -1;
                    switch (logonresult)
                    {
                        case 3:
                            dbg.ShowUser("No response from server, are you connected to the Intenet ?", "Login Failed");
                            break;
                        case 2:
                            dbg.ShowUser("UserID not exist", "Login Failed");
                            break;
                        case 1:
                            dbg.ShowUser("Invalid UserID or Password", "Login Failed");
                            this.Cursor = preCursor;
                            return;
                        default:
                            dbg.ShowUser("No response from server, are you connected to the Intenet ?", "Login Failed");
                            break;
                    }
                    // Apart from code 1, each failure offers offline mode, which only takes effect
                    // when the user answers Yes.
                    MessageBoxResult wantoff = MessageBox.Show("Want work offline ?", "Work offline", MessageBoxButton.YesNo);
                    if (wantoff != MessageBoxResult.Yes)
                    {
                        this.Cursor = preCursor;
                        return;
                    }
                    dbg.ShowUser("Please re-enter Password to open mails in offline mode", "Login for offline mode");
                    txtPassword.Password = string.Empty;
                    this._offline = 1;
                    this.Cursor = preCursor;
                    return;
                }
                // Hard-coded, user cannot enter the actually domain
                _setting.nodeID = id;
                _setting.nodePassword = pass;
                string fullDomain = txtNodeDomain.Content.ToString();
                fullDomain = fullDomain.TrimStart(' ');
                fullDomain = fullDomain.TrimEnd(' ');
                _setting.nodeDomain = fullDomain;
                _setting.SMTPUser = txtNodeId.Text + fullDomain;
                _setting.POP3User = txtNodeId.Text + fullDomain;
                APropertyFile = null;
                int screenProgress = 100;
                // WriteAgentSettings sets _result, so a failure while writing keeps the window
                // open even though the login itself succeeded.
                WriteAgentSettings(ref screenProgress);
                if (_result != 0)
                {
                    this.Cursor = preCursor;
                    return;
                }
                _result = 0;
                this.Cursor = preCursor;
                Close();
            }
            catch (Exception e)
            {
                dbg.Show(e.ToString(), "exceptioned in doLogin");
            }
        }

        /// <summary>
        /// Empty handler. The trimming on focus loss is done by NodeId_LostFocus.
        /// </summary>
        private void txtNodeId_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        public bool checkOnlineStatus()
        {
            bool b = true;

            return b;
        }

        // User profile parameters
        //
        // DataContext: Profile
        public Profile Profile
        {
            // The profile is created on demand by DoSave or SelectImage, so this can be null until
            // one of them runs.
            get { return _myProfile; }
            set { _myProfile = value; }
        }

        /// <summary>
        /// Filled from the new-account form fields by DoSave.
        /// </summary>
        private Profile _myProfile;
        private string _myProfileImagePath;
        /// <summary>
        /// Created on first use in DoSave.
        /// </summary>
        private ProfileRepository _profileRepository;
        private List<Profile> _profileList;
        private readonly ContactRepository _contactRepository;
        private ObservableCollection<Contact> _currentContacts;

        /// <summary>
        /// Runs the new-account steps in order and stops at the first failure: matching retyped
        /// passwords, local and server user-name checks, the domain check, DoCreateUsers, DoSave,
        /// and finally doLogin2. Each failing step shows a message and returns.
        /// </summary>
        public void Save_Profile(object sender, RoutedEventArgs e)
        {
            int resultcode = -1;
            bool pass = this.DoValidate_ReType_Password();
            if (!pass)
            {
                dbg.ShowUser("ReTyped Password does not match", "Password not match");
                return;
            }
            // Both validations always run, and each can show its own message box.
            this.usernameOK = this.DoUserAccountValidation();
            this.domainOK = this.DoUserAccountDomainValidation();
            if (this.usernameOK && this.domainOK)
            {
                resultcode = this.DoCreateUsers();
            }
            else
            {
                return;
            }
            if (resultcode == 0)
            {
                // The new credentials are copied into the login fields because doLogin2 reads
                // txtNodeId and txtPassword, not the form fields.
                this.txtNodeId.Text = this.txtUsername.Text;
                this.txtPassword.Password = this.txtPassword1.Password;
                dbg.ShowUser("Your new account has been successfully created", "Account created successfully");
            }
            else
            {
                dbg.ShowUser("Failed at creating new user account", "Failed at creating users");
                return;
            }
            // DoSave returns 0 on success. Only then is the account marked as the one to use and
            // logged in.
            if (this.DoSave() == 0)
            {
                dbg.Show("Your account has been saved successfully as local account", "Local account saved successfully");
                // This flag is what UseNewAccount exposes.
                this._useNewAccount = true;
                this.txtNodeId.Text = this.txtUsername.Text;
                this.txtPassword.Password = this.txtPassword1.Password;
                // doLogin2 writes the agent settings for the new account and then checks it
                // against the server, with retries.
                this.doLogin2();
            }
            else
            {
                dbg.ShowUser("Your account has not been saved successfully as local account", "Local account not saved successfully");
                // The server account already exists at this point. Only the local profile save
                // failed, and no login is attempted.
                this._useNewAccount = false;
            }
        }

        /// <summary>
        /// Posts an XML UserCreateParams body built from the form fields. 200 gives 0, 421 (name
        /// taken) gives 2, and anything else, including no response at all, leaves -1. Save_Profile
        /// treats every non-zero value the same.
        /// </summary>
        public int DoCreateUsers()
        {
            int ret = -1;
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            // The hash computed here is not assigned, so it does not affect the request.
            getSHA1(txtPassword1.Password);

            string url = norrefen.Properties.Settings.Default.AccountServiceUrl + "/SIE/rstm/CreateUser";

            try
            {
                request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/xml";

                // SecurityElement.Escape turns &, <, >, " and ' into entities, so a password such
                // as "a<b" is sent as "a&lt;b". This keeps both the element text and the
                // single-quoted id attribute well-formed.
                string sciylId = SecurityElement.Escape(txtUsername.Text);
                string spassword = SecurityElement.Escape(txtPassword1.Password);
                string sgivenname = SecurityElement.Escape(txtFirstName.Text);
                string ssurname = SecurityElement.Escape(txtLastName.Text);
                string ssecondaryemail = SecurityElement.Escape(txtEmail2.Text);
                string scode = "01A73";

                StringBuilder newUserRequest = new StringBuilder();
                string usercreatcontent = string.Empty;

                // The elements are concatenated in a fixed order: the id with the password as its
                // text, then userInfo, then an empty csr element.
                usercreatcontent += "<UserCreateParams newinstall='true'>";  
                usercreatcontent += "<norrefenId id='" + sciylId + "'>" + spassword + "</norrefenId>";
                usercreatcontent += "<userInfo>";
                usercreatcontent += "<givenname>" + sgivenname + "</givenname>";
                usercreatcontent += "<surname>" + ssurname + "</surname>";
                usercreatcontent += "<secondaryemail>" + ssecondaryemail + "</secondaryemail>";
                usercreatcontent += "<code>" + scode + "</code>";
                usercreatcontent += "</userInfo>";
                
                string csrcontent = string.Empty;

                usercreatcontent += "<csr></csr>";

                usercreatcontent += "</UserCreateParams>";

                newUserRequest.Append(usercreatcontent);

                byte[] bytes = Encoding.UTF8.GetBytes(newUserRequest.ToString());

                // ContentLength is the UTF-8 byte count, not the character count, so multi-byte
                // characters in names are counted correctly.
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                //read response
                response = request.GetResponse() as HttpWebResponse;
                if (response == null)
                {
                    ret = -1;
                    return ret;
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    ret = 0;
                }
                else if ((int)response.StatusCode == 421)
                {
                    // Name taken already, this is a very rare case.
                    ret = 2;
                }
            }
            catch (WebException exw)
            {
                // For a WebException, only 421 changes the result. Other statuses and missing
                // responses stay at -1.
                if (exw.Response != null)
                {
                    using (HttpWebResponse rsp = (HttpWebResponse)exw.Response)
                    {
                        string msg = string.Format("The server returned '{0}' with the status code {1} ({2:d}).", rsp.StatusDescription, rsp.StatusCode, rsp.StatusCode);
                        dbg.Show(msg, "At creating new user");

                        int cds = (int)rsp.StatusCode;
                        if (cds == 421)
                        {
                            ret = 2;
                        }
                    }
                }
            }
            finally
            {
                if (response != null)
                    response.Close();
            }

            return (ret);
        }

        /// <summary>
        /// Sends the same form-encoded request as ValidateAccount. A 421 arriving as a normal
        /// response maps to 2, while one arriving through WebException maps to 1. A missing
        /// response maps to 3, and any other status leaves -1.
        /// </summary>
        public int DoPasswordCheck(string username, string password)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            int ret = -1;
            getSHA1(password);

            string url = norrefen.Properties.Settings.Default.AccountServiceUrl + "/SIE/rstm/ValidateUser";

            try
            {
                request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes("norrefenId=" + Uri.EscapeDataString(username ?? string.Empty) + "&password=" + Uri.EscapeDataString(password ?? string.Empty));
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                response = request.GetResponse() as HttpWebResponse;


                if (response == null)
                {
                    ret = -1;
                    return ret;
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    ret = 0;
                }
                else if ((int)response.StatusCode == 421)
                {
                    // Invalid UserID or Password - Not gonna happen usually
                    ret = 2;
                }
            }
            catch (WebException exw)
            {
                if (exw.Response == null)
                {
                    ret = 3;
                }
                if (exw.Response != null)
                {
                    using (HttpWebResponse rsp = (HttpWebResponse)exw.Response)
                    {
                        string msg = string.Format("The server returned '{0}' with the status code {1} ({2:d}).", rsp.StatusDescription, rsp.StatusCode, rsp.StatusCode);
                        dbg.Show(msg, "UserName and Password Check");

                        int cds = (int)rsp.StatusCode;
                        if (cds == 421)
                        {
                            ret = 1;
                        }
                        else if (cds == 200)
                        {
                            ret = 0;
                        }
                    }
                }
            }
            finally
            {
                if (response != null)
                    response.Close();
            }

            return (ret);
        }

        public void Click_Close(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Copies the form into the Profile: PrimaryEmail is the user name plus the domain label,
        /// and the credentials store the password and its MD5 hex. First and last names are
        /// replaced only when non-blank, so earlier values survive empty fields. The Profile is
        /// then saved. It returns 0 on success and 1 after any exception, for example a null
        /// UserCredentials.
        /// </summary>
        private int DoSave()
        {
            int res = 0;

            try
            {
                if (_myProfile == null)
                {
                    _myProfile = new Profile();
                }

                // This value is overwritten a few lines below by the user name plus the domain
                // label.
                _myProfile.PrimaryEmail = this.NewUserId();
                // Create unique ID only at first
                if (_myProfile.Id == null)
                {
                    // The Guid is assigned only when Id is null, so later saves of the same
                    // profile, for example ChangeImage followed by Save_Profile, keep the same Id.
                    _myProfile.Id = Guid.NewGuid().ToString();
                }


                _myProfile.PrimaryEmail = txtUsername.Text + txtDomain.Content;
                _myProfile.UserCredentials.UserName = txtUsername.Text;
                _myProfile.UserCredentials.Password = txtPassword1.Password;
                _myProfile.UserCredentials.PasswdMD5 = getMD5(txtPassword1.Password);
                _myProfile.SecondaryEmail = txtEmail2.Text;


                string firstname = string.Empty;
                firstname = txtFirstName.Text;
                // Whitespace-only names count as empty here, but a name that is saved is stored
                // untrimmed.
                if (firstname.Trim().Length >= 1)
                {
                    _myProfile.FirstName = firstname;
                }

                string lastname = string.Empty;
                lastname = txtLastName.Text;
                if (lastname.Trim().Length >= 1)
                {
                    _myProfile.LastName = lastname;
                }

                // Save it:
                if (_profileRepository == null)
                {
                    _profileRepository = new ProfileRepository();
                }

                // Save is called every time DoSave runs. Whether that inserts a row or updates an
                // existing one is up to ProfileRepository.
                _profileRepository.Save(_myProfile);
                res = 0;
                return res;
            }
            catch (Exception e)
            {
                dbg.Show(e.ToString(), "Failed at saving new profile");
                res = 1;
            }

            return res;
        }

        /// <summary>
        /// Same scheme as getSHA1 but with MD5: 16 hash bytes give 32 lowercase hex characters. On
        /// failure it returns an empty string.
        /// </summary>
        private string getMD5(string text)
        {
            string ret = string.Empty;

            try
            {
                byte[] cleartext = System.Text.Encoding.ASCII.GetBytes(text);
                MD5 MD5 = new MD5CryptoServiceProvider();
                byte[] hash = MD5.ComputeHash(cleartext);

                ret = System.BitConverter.ToString(hash).ToLower().Replace("-", "");
            }
            catch (Exception e)
            {
                dbg.Show(e.ToString(), "Failed at MD5 calculation");
            }

            return ret;
        }

        /// <summary>
        /// Set by the validation handlers and by Save_Profile. They gate cmdSave and account
        /// creation.
        /// </summary>
        private bool domainOK = false;
        private bool usernameOK = false;

        /// <summary>
        /// cmdSave is enabled only when both the user name and the domain pass. The cursor is
        /// restored outside the try, so it comes back even after an exception.
        /// </summary>
        public void Validate_UserAccount(object sender, RoutedEventArgs e)
        {
            Cursor preCursor = Cursor;
            try
            {
                Cursor = Cursors.Wait;
                string username = txtUsername.Text;

                usernameOK = DoUserAccountValidation();
                domainOK = DoUserAccountDomainValidation();

                if (domainOK == true && usernameOK == true)
                {
                    cmdSave.IsEnabled = true;
                }
                else
                {
                    cmdSave.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "Exceptioned at validate_useraccount");
            }
            Cursor = preCursor;
        }

        /// <summary>
        /// Checks run in order and the first failure shows its message: empty, too short, too long
        /// (valid lengths are 3 to 25), then any of @ &gt; &lt; " ' or a space. A name that passes
        /// is lowercased, written back to the textbox and checked on the server, and only server
        /// code 2 (available) returns true. cmdSave is disabled on entry, and only the callers
        /// re-enable it.
        /// </summary>
        public bool DoUserAccountValidation()
        {
            bool b = false;

            // Disable save button
            cmdSave.IsEnabled = false;

            string username = txtUsername.Text;
            if (username.Length == 0)
            {
                dbg.ShowUser("UserName cannot be empty", "Invalid user name");
                cmdSave.IsEnabled = false;
                return b;
            }
            else if (username.Length <= 2)
            {
                dbg.ShowUser("The selected username is too short and need to be at least 3 characters", "Invalid user name");
                cmdSave.IsEnabled = false;
                return b;
            }
            else if (username.Length >= 26)
            {
                dbg.ShowUser("UserName too long", "Invalid user name");
                cmdSave.IsEnabled = false;
                return b;
            }
            else if (username.Contains('@') == true)
            {
                dbg.ShowUser("UserName cannot contain '@'", "Invalid user name");
                cmdSave.IsEnabled = false;
                return b;
            }
            else if (username.Contains('>') == true)
            {
                dbg.ShowUser("UserName cannot contain '>'", "Invalid user name");
                cmdSave.IsEnabled = false;
                return b;
            }
            else if (username.Contains('<') == true)
            {
                dbg.ShowUser("UserName cannot contain '<'", "Invalid user name");
                cmdSave.IsEnabled = false;
                return b;
            }
            else if (username.Contains('"') == true)
            {
                dbg.ShowUser("UserName cannot contain \"", "Invalid user name");
                cmdSave.IsEnabled = false;
                return b;
            }
            else if (username.Contains('\'') == true)
            {
                dbg.ShowUser("UserName cannot contain '", "Invalid user name");
                cmdSave.IsEnabled = false;
                return b;
            }
            else if (username.Contains(' ') == true)
            {
                dbg.ShowUser("UserName cannot contain space", "Invalid user name");
                cmdSave.IsEnabled = false;
                return b;
            }

            // Lowercasing before the server check means "User1" is checked, and later created, as
            // "user1".
            username = username.ToLower();
            this.txtUsername.Text = username;
            int ret = CheckUserNameByServer(username);
            if (ret == 2)
            {
                b = true;
                return b;
            }

            // Any code not listed below, including 0 for an unexpected status, shows the generic
            // message.
            string msg = "Unknown Error at server";
            switch (ret)
            {
                case -1:
                    msg = "User self registration server is not ready";
                    break;
                case 1:
                    msg = "This user name has been taken";
                    break;
                case 3:
                    msg = "Unable to connect to sever to check if UserName taken or not";
                    break;
                default:
                    msg = "Unknown Error at server";
                    break;
            }
            dbg.ShowUser(msg, "Invalid UserName");
            b = false;

            return b;
        }


        /// <summary>
        /// Sends a GET with the user name escaped into the query string, to a separate configured
        /// service URL. It returns 2 for 200 (available), 1 for 421 (taken), 3 when there is no
        /// HTTP response, and -1 for a null response. Any other status leaves the initial 0.
        /// </summary>
        public int CheckUserNameByServer(string username)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            string url = norrefen.Properties.Settings.Default.UserExistsServiceUrl + "/SIE/rstm/UserExists";

            int ret = 0;

            // A null user name is sent as an empty value, so "user1" becomes "?norrefenId=user1".
            url = url + "?norrefenId=" + Uri.EscapeDataString(username ?? string.Empty);

            try
            {
                request = System.Net.WebRequest.Create(url) as HttpWebRequest;

                // Returns a response from an Internet resource
                response = request.GetResponse() as HttpWebResponse;

                // return values:
                // a 200 - Name available
                // a 421 - Name taken
                if (response == null)
                {
                    ret = -1;
                    return ret;
                }

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    ret = 2;
                }
                else if ((int)response.StatusCode == 421)
                {
                    ret = 1;
                }
            }
            catch (WebException exw)
            {
                if (exw.Response == null)
                {
                    ret = 3;
                }
                if (exw.Response != null)
                {
                    using (HttpWebResponse rsp = (HttpWebResponse)exw.Response)
                    {
                        string msg = string.Format("The server returned '{0}' with the status code {1} ({2:d}).", rsp.StatusDescription, rsp.StatusCode, rsp.StatusCode);
                        dbg.Show(msg, "Inquiry about availability of a New UserName");

                        int cds = (int)rsp.StatusCode;
                        if (cds == 421)
                        {
                            ret = 1;
                        }
                        else if (cds == 200)
                        {
                            ret = 2;
                        }
                    }
                }
            }
            finally
            {
                if (response != null)
                    response.Close();
            }

            return (ret);
        }

        /// <summary>
        /// Runs the same two checks as Validate_UserAccount but with the domain first. Both always
        /// run, so the user can see two messages.
        /// </summary>
        public void Validate_UserAccountDomain(object sender, RoutedEventArgs e)
        {
            this.domainOK = this.DoUserAccountDomainValidation();
            this.usernameOK = this.DoUserAccountValidation();

            if (this.domainOK && this.usernameOK)
            {
                this.cmdSave.IsEnabled = true;
            }
            else
            {
                this.cmdSave.IsEnabled = false;
                return;
            }
        }

        /// <summary>
        /// The label's content is lowercased and must equal one of the two domains listed, so
        /// differences in case are accepted.
        /// </summary>
        public bool DoUserAccountDomainValidation()
        {
            bool b = true;
            string domain = txtDomain.Content.ToString();

            if (domain.ToLower() != "@corp.example" && domain.ToLower() != "@net.example")
            {
                dbg.ShowUser("Only @corp.example or @net.example are currently supported", "Invalid domain");
                b = false;
            }

            return b;
        }

        public void Validate_Retyped_Password(object sender, RoutedEventArgs e)
        {
            if (this.DoValidate_ReType_Password() == false)
            {
                dbg.ShowUser("ReTyped Password does not match", "Password not match");
            }
        }

        /// <summary>
        /// An ordinal comparison of the two password boxes. Two empty boxes count as a match.
        /// </summary>
        private bool DoValidate_ReType_Password()
        {
            bool b = true;
            b = (txtPassword1.Password == this.txtPassword2.Password);
            return b;
        }

        /// <summary>
        /// Returns the textbox as it currently stands, which is lowercased only after
        /// DoUserAccountValidation has run.
        /// </summary>
        public string NewUserId()
        {
            string s = string.Empty;
            s = txtUsername.Text;
            return s;
        }

        public string NewPassword()
        {
            string s = string.Empty;
            s = this.txtPassword1.Password;
            return s;
        }

        /// <summary>
        /// DoSave runs even when the user cancels the file dialog, so the form fields are saved to
        /// the profile either way.
        /// </summary>
        public void ChangeImage(object sender, RoutedEventArgs e)
        {
            SelectImage();
            DoSave();
        }

        /// <summary>
        /// A cancelled dialog gives an empty path, and the current image path is then left
        /// unchanged.
        /// </summary>
        public void SelectImage()
        {
            string imageFile = AskUserForImagePath();
            if (!string.IsNullOrEmpty(imageFile))
            {
                if (_myProfile == null)
                {
                    _myProfile = new Profile();
                }
                _myProfile.ImagePath = imageFile;
            }
        }

        /// <summary>
        /// The dialog's return value is ignored. FileName is empty when the user cancels.
        /// </summary>
        public string AskUserForImagePath()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.ShowDialog();
            return dlg.FileName;
        }

        /// <summary>
        /// Read-only. It becomes true only after the account was created on the server and saved
        /// locally in Save_Profile.
        /// </summary>
        public bool UseNewAccount
        {
            get { return this._useNewAccount; }
        }
        private bool _useNewAccount = false;
    }
}
