/*
 * Signs up a new account in a WPF window: it loads any stored profile that matches the typed user
 * name, checks the user name, domain label and retyped password, posts an XML account request to
 * the account server and, only if that succeeds, saves the profile locally. The two validation
 * handlers recompute both usernameOK and domainOK and enable the save button only when both pass,
 * and Save_Profile runs those checks again before calling DoCreateUsers and then DoSave. The
 * server calls return small integer codes (-1, 0, 1, 2, 3), and each caller maps them to a
 * message. _useNewAccount turns true only after a local save succeeds, and later image changes are
 * saved only from then on.
 */
namespace norrefen.Views {
    using norrefen.Model;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.Security.Cryptography;
    using System.Net;
    using System.Text;
    using System.Collections.ObjectModel;
    using System.Windows;
    ///<summary>Interaction logic for NewUserSignUp.xaml</summary>
    public partial class NewUserSignUp : Window {
        /// <summary>
        /// The profile being edited. It is either the first stored match for the user name or a new
        /// empty Profile, and DoSave writes the form's fields into it.
        /// </summary>
        private Profile _myProfile;
        private string _myProfileImagePath;
        private ProfileRepository _profileRepository;
        private List<Profile> _profileList;
        private readonly ContactRepository _contactRepository;
        private ObservableCollection<Contact> _currentContacts;
        /// <summary>
        /// Results of the latest checks. Both handlers and Save_Profile recompute both flags, so a
        /// stale value from the other field is never used.
        /// </summary>
        private bool domainOK, usernameOK;
        /// <summary>
        /// Set true only after the server created the account and DoSave returned 0. UseNewAccount
        /// and ChangeImage read it.
        /// </summary>
        bool _useNewAccount = false;
        ///<summary>initializes a new instance of the NewUserSignUp class</summary>
        public NewUserSignUp() {
            InitializeComponent();
            _profileRepository = new ProfileRepository();
            _profileList = new List<Profile>();
            // NewUserId reads the user name box right after InitializeComponent, so this lookup
            // uses the box's initial text.
            string myUserId = NewUserId();
            _profileList = _profileRepository.FindByPrimaryEmailLookup(myUserId);
            // Need secondary lookup if the profile has not been found on the Primary Lookup.
            if (_profileList.Count <= 0) {
                _profileList = _profileRepository.FindBySecondaryEmailLookup(myUserId);
            }
            // Reached after both lookups. A non-empty list from either the primary or the
            // secondary lookup supplies the profile.
            if (_profileList.Count > 0) {
                // take the first matching profile
                _myProfile = _profileList.ElementAt(0);
            } else {
                // no profile at all was found at primary or secondary. Need to create one...
                _myProfile = new Profile();
            }
            // If we got a Profile for the User Id then,its default data will appear on the
            // Profile Screen, else an empty Profile.
            _myProfileImagePath = _myProfile.ImagePath;
            // A first value only; DoSave replaces PrimaryEmail with the user name plus the domain
            // label.
            _myProfile.PrimaryEmail = NewUserId();
            _contactRepository = new ContactRepository();
            _currentContacts = new ObservableCollection<Contact>(_contactRepository.FindAll());
            // Save stays disabled until a validation handler finds both the user name and the
            // domain acceptable.
            cmdSave.IsEnabled = false;
        }

        public Profile Profile {
            get {
                return _myProfile;
            }
            set {
                _myProfile = value;
            }
        }

        /// <summary>
        /// Steps run in a fixed order: retyped password, user name (which queries the server),
        /// domain, remote creation, local save. Any failure shows a message and returns, so the
        /// window stays open for correction.
        /// </summary>
        public void Save_Profile(object sender, RoutedEventArgs e) {
            int serverResponse = (-1);//default response

            bool validRetype = DoValidate_ReType_Password();

            if (!validRetype) 
            {
                norrefen.Model.dbg.ShowUser("ReTyped Password does not match", "Password not match");
                return;
            }
            usernameOK = DoUserAccountValidation();
            domainOK = DoUserAccountDomainValidation();
            // Both flags are computed before the test, so both checks run and each can show its
            // own message.
            if (usernameOK && domainOK) {
                serverResponse = DoCreateUsers();
            } else {
                return;
            }
            // Only code 0 counts as success. A 421 (code 2) and an unknown failure (-1) both end
            // here with the same message.
            if (serverResponse == 0) {
                norrefen.Model.dbg.ShowUser("Your new account has been successfully created", "Account created successfully");
            } else {
                norrefen.Model.dbg.ShowUser("Failed at creating new user account", "Failed at creating users");
                return;
            }

            // Now Only save when the account has been successfully created
            int localResponse = DoSave();
            if (localResponse == 0) {
                norrefen.Model.dbg.Show("Your account has been saved successfully as local account", "Local account saved successfully");
                _useNewAccount = true;
                this.Close();
            } else {
                norrefen.Model.dbg.ShowUser("Your account has not been saved successfully as local account", "Local account not saved successfully");
                _useNewAccount = false;
            }
        }
//********************* DO CREATE USER ***********/
        public int DoCreateUsers() {
            int dataResponse = (-1);

            HttpWebRequest request = null;
            HttpWebResponse response = null;
			string passwordSha1           = getSHA1(txtPassword1.Password);
			string serverAddr    = @"https://accounts.example:8443/SIE/rstm/CreateUser";
			
			try {
                request = WebRequest.Create(serverAddr) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/xml";
                
				// SecurityElement.Escape turns <, >, &, " and ' into XML entities, so typed text
				// cannot break the hand-built elements. For example, a&b becomes a&amp;b.
				string norrefenId = System.Security.SecurityElement.Escape(txtUsername.Text);
				string pass    = System.Security.SecurityElement.Escape(txtPassword1.Password);
				string fName   = System.Security.SecurityElement.Escape(txtFirstName.Text);
				string lName   = System.Security.SecurityElement.Escape(txtLastName.Text);
				string email2  = System.Security.SecurityElement.Escape(txtEmail2.Text);
				string region  = "01A73";
				// build the payload we'll send to the server
				var msg = new StringBuilder();
                // Create the xml for the new account by hand
                var xmlForm = string.Empty;
                xmlForm += "<UserCreateParams newinstall='true'>";
                xmlForm += "<norrefenId id='"+norrefenId+"'>"+pass+"</norrefenId>";
                xmlForm += "<userInfo>";
                xmlForm += "<givenname>"+fName+"</givenname>";
                xmlForm += "<surname>"+lName+"</surname>";
                xmlForm += "<secondaryemail>"+email2+"</secondaryemail>";
                xmlForm += "<code>"+region+"</code>";
                xmlForm += "</userInfo>";
                string csr = string.Empty;
                xmlForm += "<csr></csr>";
                xmlForm += "</UserCreateParams>";
				
				msg.Append(xmlForm);
				// ContentLength must be the UTF-8 byte count, not the character count. A name
				// containing é is one character longer in bytes, and a length based on characters
				// would cut off the body.
				byte[] msgBytes        = Encoding.UTF8.GetBytes(msg.ToString());
				request.ContentLength  = msgBytes.Length;
                // The body has to be written and its stream closed before GetResponse is called.
                using (var postStream = request.GetRequestStream()) {
                    // write the XML element body to the output stream
                    postStream.Write(msgBytes, 0, msgBytes.Length);
				}
				// cast the response to an HttpWebResponse so we can access data, if any 
                response = request.GetResponse() as HttpWebResponse;
                if (response == null) {
                    // Bail out - something is not right :(
                    dataResponse = -1;//unknown error
                    return dataResponse;
                } else if (response.StatusCode == HttpStatusCode.OK) {
                    dataResponse = 0;
                } else if (response.StatusCode == (HttpStatusCode)421) 
                {
                    dataResponse = 2;
                }
            } catch (WebException webe) {
                // Response is null when no HTTP reply arrived, for example after a connection or
                // TLS failure, and dataResponse then stays -1.
                if (webe.Response != null) {
                    using (var errorResponse = (HttpWebResponse)webe.Response) {
                        // {1} prints the enum name and {2:d} its number. For 421, which
                        // HttpStatusCode does not name, both print 421.
                        var error = string.Format("The server returned '{0}' with the status code {1} ({2:d}).", errorResponse.StatusDescription, errorResponse.StatusCode, errorResponse.StatusCode);
                        dbg.Show(error, "At creating new user");
                        switch ((int)errorResponse.StatusCode) 
                        {
                            case 421:
                                dataResponse = 2;   //user already exist
                                break;
                        }
                    }
                }
            } finally {
                // Close the HTTP web response, if any, to make certain that network resources are freed!
                if (response != null) {
                    // Closes the success-path response. An error response is disposed by its using
                    // block instead.
                    response.Close();
                }
            }
            return dataResponse;
        }

        /// <summary>
        /// Posts the user name and password as form fields and maps the outcome to a code. It
        /// returns 0 for 200, 2 for a 421 seen without an exception, 1 for a 421 caught as
        /// WebException, 3 when no HTTP reply arrived, and -1 otherwise.
        /// </summary>
        public int DoPasswordCheck(string username, string password) {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            int dataResponse = -1;
			string passwordSha1           = getSHA1(password);
			string serverAddr    = @"https://accounts.example:8443/SIE/rstm/ValidateUser";
			
            try {
                request = WebRequest.Create(serverAddr) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // Uri.EscapeDataString percent-encodes each value, so & or = in a password cannot
                // split the fields. For example, a&b is sent as a%26b, and a null value is sent as
                // an empty one.
                byte[] body = Encoding.UTF8.GetBytes("norrefenId=" + Uri.EscapeDataString(username ?? string.Empty) + "&password=" + Uri.EscapeDataString(password ?? string.Empty));
                using (Stream stream = request.GetRequestStream()) {
                    stream.Write(body, 0, body.Length);
                }

                // cast the response to an HttpWebResponse so we can access data, if any

                response = request.GetResponse() as HttpWebResponse;
                if (response == null) {
                    // Bail out - something is not right :(
                    dataResponse = -1;//unknown error
                    return dataResponse;
                } else if (response.StatusCode == HttpStatusCode.OK) {
                    dataResponse = 0;
                } else if (response.StatusCode == (HttpStatusCode)421) {

                    dataResponse = 2;
                }
            } catch (WebException webe) {
                // No HTTP reply at all, such as an unreachable host, is reported as 3 rather than
                // -1.
                if (webe.Response == null) {
                    dataResponse = 3; // Error at the server
                }
                if (webe.Response != null) {
                    using (var errorResponse = (webe.Response as HttpWebResponse)) {
                        var error = string.Format("The server returned '{0}' with the status code {1} ({2:d}).", errorResponse.StatusDescription, errorResponse.StatusCode, errorResponse.StatusCode);
                        dbg.Show(error, "UserName and Password Check");
                        switch ((int)errorResponse.StatusCode) {
                            case 421: 
                                dataResponse = 1; //invalid password  
                                break;
                            case 200: dataResponse = 0; //User Already exist, no need to do something
                                break;
                        }
                    }
                }
            } finally {
                // Close the HTTP web response, if any, to make certain that network resources are freed!
                if (response != null) {
                    response.Close();
                }
            }
            return dataResponse;
        }
        public void Click_Close(object sender, RoutedEventArgs e) {
            this.Close();
        }
        /// <summary>
        /// Copies the form into _myProfile and stores it through the repository. It returns 0 on
        /// success and 1 after any exception, which it shows.
        /// </summary>
        private int DoSave() {
            int intReturn = 0;

            try {
                // The value set here is replaced a few lines below by the user name plus the
                // domain label.
                _myProfile.PrimaryEmail = NewUserId();
                
                // An existing profile keeps its Id, so Save stores the same record again. Only a
                // profile without one gets a new GUID.
                if(_myProfile.Id==null)
                {
                    _myProfile.Id = Guid.NewGuid().ToString();
                }
                // Joins the user name with the domain label's content. For example, user name ann
                // and label @d give ann@d.
                _myProfile.PrimaryEmail = txtUsername.Text + this.txtDomain.Content;
                _myProfile.UserCredentials.UserName = txtUsername.Text;
                _myProfile.UserCredentials.Password = txtPassword1.Password;
                // Stores the lowercase MD5 hex of the password from getMD5, which is an empty
                // string if hashing failed.
                _myProfile.UserCredentials.PasswdMD5 = getMD5(txtPassword1.Password);

                _myProfile.SecondaryEmail = txtEmail2.Text;
                String aString = string.Empty;
                aString = txtFirstName.Text;
                // A blank or whitespace-only name leaves the profile's existing first or last name
                // unchanged.
                if (aString.Trim().Length >= 1) { _myProfile.FirstName = aString; }
                aString = txtLastName.Text;
                if (aString.Trim().Length >= 1) { _myProfile.LastName = aString; }

                _profileRepository.Save(_myProfile);
            } catch (Exception e) {
                norrefen.Model.dbg.Show(e.ToString(), "Failed at saving new profile");
                intReturn = 1;
            }
            return intReturn;
        }

        /// <summary>
        /// Hashes the ASCII bytes of text, so each non-ASCII character becomes '?' before hashing.
        /// BitConverter output such as AB-CD is lowercased and its dashes removed, giving a
        /// 32-character hex string. Any exception is shown and an empty string is returned.
        /// </summary>
        private string getMD5(string text) {
            var strReturn = String.Empty;
            try {
                byte[] textToHash = Encoding.ASCII.GetBytes(text);
                var md5 = new MD5CryptoServiceProvider();
                byte[] result = md5.ComputeHash(textToHash);

                strReturn = System.BitConverter.ToString(result).ToLower().Replace("-", "");
            } catch (Exception xcpt) {
                norrefen.Model.dbg.Show(xcpt.ToString(), "Failed at MD5 calculation");
            }
            return strReturn;
        }

        /// <summary>
        /// Works like getMD5 but with SHA-1, giving 40 lowercase hex characters, or an empty string
        /// after an exception.
        /// </summary>
        private string getSHA1(string text) {
            var strReturn = String.Empty;
            try {
                byte[] textToHash = Encoding.ASCII.GetBytes(text);
                var sha1 = new SHA1CryptoServiceProvider();
                byte[] result = sha1.ComputeHash(textToHash);
                
                strReturn = System.BitConverter.ToString(result).ToLower().Replace("-", "");
            } catch (Exception xcpt) {
                norrefen.Model.dbg.Show(xcpt.ToString(), "Failed at SHA1 calculation");
            }
            return strReturn;
        }

        /// <summary>
        /// Handler for the user name field. Each call runs the server lookup in
        /// DoUserAccountValidation, so every trigger makes a network request.
        /// </summary>
        public void Validate_UserAccount(object sender, RoutedEventArgs e) 
        {
            string username = txtUsername.Text;            
            usernameOK = DoUserAccountValidation();
            domainOK = DoUserAccountDomainValidation();
            if (domainOK && usernameOK) 
            {
                this.cmdSave.IsEnabled = true;
            }
            else 
            {
                this.cmdSave.IsEnabled = false;
            }
        }
        /// <summary>
        /// Disables Save first, then applies the local rules in order, stopping at the first
        /// failure with one message. Only a name that passes all of them is lowercased and sent to
        /// the server, and it counts as valid only when the server reports it free (code 2).
        /// </summary>
        public bool DoUserAccountValidation() {
            bool compliant = false;
            cmdSave.IsEnabled = false;
            string username = txtUsername.Text;
            if (username.Length == 0) 
            {
                dbg.ShowUser("UserName cannot be empty", "Invalid user name");
                cmdSave.IsEnabled = false;
                return compliant;
            }
            // Length 0 was handled above, so this rejects names of 1 or 2 characters.
            if (username.Length <= 2) 
            {
                dbg.ShowUser("The selected username is too short and need to be at least 3 characters", "Invalid user name");
                cmdSave.IsEnabled = false;
                return compliant;
            }
            // Accepted names are therefore 3 to 25 characters long.
            if (username.Length >= 26) 
            {
                dbg.ShowUser("UserName too long", "Invalid user name");
                cmdSave.IsEnabled = false;
                return compliant;
            }
            if (username.Contains('@')) 
            {
                dbg.ShowUser("UserName cannot contain '@'", "Invalid user name");
                cmdSave.IsEnabled = false;
                return compliant;
            }
            if (username.Contains('>')) 
            {
                dbg.ShowUser("UserName cannot contain '>'", "Invalid user name");
                cmdSave.IsEnabled = false;
                return compliant;
            }
            if (username.Contains('<')) 
            {
                dbg.ShowUser("UserName cannot contain '<'", "Invalid user name");
                cmdSave.IsEnabled = false;
                return compliant;
            }
            if (username.Contains('\"')) 
            {
                dbg.ShowUser("UserName cannot contain \"", "Invalid user name");
                cmdSave.IsEnabled = false;
                return compliant;
            }
            if (username.Contains('\'')) 
            {
                dbg.ShowUser("UserName cannot contain '", "Invalid user name");
                cmdSave.IsEnabled = false;
                return compliant;
            }
            if (username.Contains(' ')) 
            {
                dbg.ShowUser("UserName cannot contain space", "Invalid user name");
                cmdSave.IsEnabled = false;
                return compliant;
            }
            // The lowercased name is written back into the box, so the profile and the account
            // request both use the lowercase form.
            username = username.ToLower();
            txtUsername.Text = username;
            int result = CheckUserNameByServer(username);
            // Code 2 from CheckUserNameByServer means the server has no such user, so the name is
            // free.
            if (result == 2) 
            {
                //at server, 2 means that username does not exist
                compliant = true;
                return compliant;
            }

            string reason = "Unknown Error at server";
            switch (result)
            {
                case -1:
                    reason = "User self registration server is not ready";
                    break;
                case 1:
                    reason = "This user name has been taken";
                    break;
                case 2:
                    reason = "User does not exist";
                    break;
                case 3:
                    reason = "Unable to connect to sever to check if UserName taken or not";
                    break;
                default:
                    reason = "Unknown Error at server";
                    break;
            }
            if (result != 2) {
                dbg.ShowUser(reason, "Invalid UserName");
                compliant = false;
            }
            return compliant;
        }
        /// <summary>
        /// Asks the server whether the name exists with a GET whose query carries the escaped name.
        /// It returns 2 for 200 (free), 1 for 421 (taken), 3 when no HTTP reply arrived and -1 for
        /// a null response. Any other status leaves the default 0, which the caller reports as an
        /// unknown server error.
        /// </summary>
        public int CheckUserNameByServer(string username) {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            int requestResult = 0;// Default value is 0;
			string serverAddr = @"http://accounts.example:8080/SIE/rstm/UserExists";
			// The name is percent-encoded, so characters such as & or # stay inside the query
			// value.
			serverAddr+="?norrefenId="+Uri.EscapeDataString(username ?? string.Empty);

            try {
                request = WebRequest.Create(serverAddr) as HttpWebRequest;
                response = request.GetResponse() as HttpWebResponse;
                if (response == null) {
                    // Bail out - something is not right :(
                    requestResult = -1;
                    return requestResult;
                } else if (response.StatusCode == HttpStatusCode.OK) {
                    requestResult = 2;//result == 2, username does not exist

                } else if (response.StatusCode == (HttpStatusCode)421) {
                    requestResult = 1; // 1 means the username exist
                }
            } catch (WebException webe) {
                if (webe.Response == null) {
                    requestResult = 3;
                }
                if (webe.Response != null) {
                    using (var errorResponse = (HttpWebResponse)webe.Response) {
                        var error = string.Format("The server returned '{0}' with the status code {1} ({2:d}).", errorResponse.StatusDescription, errorResponse.StatusCode, errorResponse.StatusCode);
                        dbg.Show(error, "Inquiry about availability of a New UserName");
                        switch ((int)errorResponse.StatusCode) {
                            case 421:
                                requestResult = 1; // user exist 
                                break;
                            case 200:
                                requestResult = 2;  
                                break;
                        }
                    }
                }
            } finally {
                // Close the HTTP web response, if any, to make certain that network resources are freed!
                if (response != null) {
                    response.Close();
                }
            }
            return requestResult;
        }
        /// <summary>
        /// Handler for the domain label. It does the same as Validate_UserAccount but checks the
        /// domain first, so the domain message appears before any user name message.
        /// </summary>
        public void Validate_UserAccountDomain(object sender, RoutedEventArgs e) {
            domainOK = DoUserAccountDomainValidation();
            usernameOK = DoUserAccountValidation();
            if (domainOK && usernameOK) {
                this.cmdSave.IsEnabled = true;
            } else {
                this.cmdSave.IsEnabled = false;
            }
        }
        /// <summary>
        /// The label text is lowercased before the comparison, so the match ignores case. Any other
        /// value shows a message and returns false.
        /// </summary>
        public bool DoUserAccountDomainValidation()
        {
            bool compliant = true;

            string domain = this.txtDomain.Content.ToString();
            if(domain.ToLower() != "@accounts.example" && domain.ToLower() != "@mail.example") {
                dbg.ShowUser("Only @accounts.example or @mail.example are currently supported", "Invalid domain");
                compliant = false;
            }
            return compliant;
        }
        public void Validate_Retyped_Password(object sender, RoutedEventArgs e) 
        {
            if (!DoValidate_ReType_Password()) 
            {
                dbg.ShowUser("ReTyped Password does not match", "Password not match");
            }

        }
        /// <summary>
        /// Compares the two password boxes with exact, case-sensitive string equality. Two empty
        /// boxes count as a match.
        /// </summary>
        private bool DoValidate_ReType_Password()
        {
            bool compliant = true;

            compliant = (txtPassword1.Password == txtPassword2.Password);

            return compliant;
        }

        /// <summary>
        /// The raw user name box text. It serves both as the profile lookup key and as the start of
        /// PrimaryEmail.
        /// </summary>
        public string NewUserId() {
            return txtUsername.Text;
        }
        public string NewPassword() {
            return txtPassword1.Password;
        }
        /// <summary>
        /// The chosen path is always kept in _myProfile. It is saved at once only when the account
        /// already exists, and otherwise it is stored by the later DoSave.
        /// </summary>
        public void ChangeImage(object sender, RoutedEventArgs e) {
            this.SelectImage();
            if (_useNewAccount) {
                this.DoSave();
            }
        }
        public void SelectImage() {
            var path = this.AskUserForImagePath();
            // A cancelled dialog returns an empty FileName, which leaves the existing image path
            // in place.
            if (!string.IsNullOrEmpty(path)) {
                _myProfile.ImagePath = path;
            }
        }
        /// <summary>Asks the user for the path to the image for the [User] profile image file</summary>
        /// <returns>the path</returns>
        public string AskUserForImagePath() {
            // The ShowDialog result is not read, so cancelling is detected only through the empty
            // FileName.
            var openFileDialog1 = new Microsoft.Win32.OpenFileDialog();
            openFileDialog1.ShowDialog();
            return openFileDialog1.FileName;
        }
        /// <summary>
        /// Lets the code that opened this window check, after it closes, whether a new account was
        /// created and saved locally.
        /// </summary>
        public bool UseNewAccount {
            get { return _useNewAccount; }
        }
    }
}
