/*
 * Drives the tray agent's dialog for registering a new account or signing in to an existing one.
 * It checks input as it is typed and talks to the server over HTTP. The registration setters call
 * validators, and each validator clears and then sets one shared error message and two error
 * flags. The most recent check therefore decides what the dialog shows and whether CanRegister
 * allows the Register command. The constructor builds file paths from configuration and asks the
 * server whether an invite code is needed. Login and Register contact the server, save a local
 * profile, then write agent settings and a properties file, and close the window only if no step
 * raised an error flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using AgentTrayNorrefen.Common;
using AgentTrayNorrefen.Infrastructure;
using AgentTrayNorrefen.Properties;
using norrefen.Model;

namespace AgentTrayNorrefen.ViewModels
{
    /// <summary>
    /// The view model representing the new user registration/existing user login dialog
    /// </summary>
    public class RegistrationFormViewModel: ViewModelBase
    {
        #region Private fields
        /// <summary>
        /// Single repository instance for this view model; SaveProfile writes currentProfile
        /// through it on every successful login or registration attempt.
        /// </summary>
        private readonly ProfileRepository profileRepository = new ProfileRepository();
        private readonly Regex emailRegex = new Regex(@"[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+(?:[A-Z]{2}|aero|asia|biz|cat|com|coop|edu|gov|info|int|jobs|mil|mobi|museum|name|net|org|pro|tel|travel|xxx)\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Copied from settings in ReadAppConfig and only logged within this class.
        /// </summary>
        private string agentProcessName = string.Empty;
        private string confirmedPassword = string.Empty;
        private string firstName = string.Empty;
        /// <summary>
        /// Built in ReadAppConfig by joining the executable folder with the configured agent
        /// executable name; only logged here.
        /// </summary>
        private string fullAgentExecutableName = string.Empty;
        /// <summary>
        /// Path under the roaming application data folder that WriteAgentSettings deletes and
        /// rewrites with node credentials.
        /// </summary>
        private string fullAgentPropertiesFileName = string.Empty;
        private string fullClientExecutableName = string.Empty;
        /// <summary>
        /// Program Files (x86) folder joined with the configured ExecutableLocation; ReadAppConfig
        /// creates it if it is missing.
        /// </summary>
        private string fullExecutableLocation = string.Empty;
        private string inviteCode = string.Empty;
        private string lastName = string.Empty;
        private string loginPassword = string.Empty;
        private string loginUsername = string.Empty;
        private string registrationPassword = string.Empty;
        private string registrationUsername = string.Empty;
        private string secondaryEmail = string.Empty;
        /// <summary>
        /// One message shared by every validator and network call. Each of them empties it before
        /// checking, so only the latest outcome remains visible.
        /// </summary>
        private string validationError = string.Empty;
        /// <summary>
        /// Stays false until GetInviteCodeUsage decides otherwise; while false, CanRegister ignores
        /// the invite code entirely.
        /// </summary>
        private bool showInviteCode = false;
        private bool showLoginValidationError = false;
        /// <summary>
        /// Also read by CanRegister: while it is true, the Register command cannot execute,
        /// whatever the other fields hold.
        /// </summary>
        private bool showRegistrationValidationError = false;
        private bool showUsernameValidationSuccess = false;
        private MainWindow mainWindow;
        /// <summary>
        /// Kept between attempts, so a retry after a failed step updates the same Profile object
        /// and keeps its generated Id.
        /// </summary>
        private Profile currentProfile = null;
        private RelayCommand loginCommand;
        private RelayCommand registerCommand;
        /// <summary>
        /// Holds the Setting that WriteAgentSettings loaded or created most recently.
        /// </summary>
        private Setting setting = null;
        #endregion

        #region Constructor
        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="mainWindow">Reference to the main window</param>
        public RegistrationFormViewModel(MainWindow mainWindow)
        {
            // Subscribed before any other constructor step, so failures escaping the later steps
            // still reach the log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Logger.LogMessage(GetType().ToString(), "Constructor", LogVerbosity.Informational, "Norrefen Agent tray starting...");
            DisplayName = "New User Registration/Existing User Login Form";
            this.mainWindow = mainWindow;
            // Stays Unset unless Login or Register completes every step, which lets whoever reads
            // it after the window closes tell a plain close from a success.
            RegistrationFormCloseCode = RegistrationFormCloseCode.Unset;
            // Builds the paths WriteAgentSettings needs later and creates the executable folder if
            // it does not exist yet.
            ReadAppConfig();
            // Makes a blocking HTTP request during construction; the result sets ShowInviteCode,
            // or sets a login-side error message, before the dialog is shown.
            GetInviteCodeUsage();
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Ability the user to login
        /// </summary>
        public bool CanLogin
        {
            get
            {
                // Checks only that both fields are filled; the credentials themselves are verified
                // by ValidateAccount when the command runs.
                return !(string.IsNullOrEmpty(LoginUsername) ||
                         string.IsNullOrEmpty(LoginPassword));
            }
        }

        /// <summary>
        /// Ability for the user to register
        /// </summary>
        public bool CanRegister
        {
            get
            {
                var validInviteCode = false;
                // When an invite code is required, it must be exactly 14 characters long: three
                // four-letter groups joined by single spaces, as in "ABCD EFGH IJKL" (4+1+4+1+4).
                // Its letters are checked by ValidateInviteCodes, whose error feeds
                // ShowRegistrationValidationError below.
                if (showInviteCode)
                {
                    validInviteCode = !string.IsNullOrEmpty(InviteCode) &&
                                      InviteCode.Length == 14;
                }
                else
                {
                    validInviteCode = true;
                }

                return !(string.IsNullOrEmpty(RegistrationUsername) ||
                         string.IsNullOrEmpty(ConfirmedPassword) ||
                         !validInviteCode ||
                         ShowRegistrationValidationError ||
                         string.IsNullOrEmpty(RegistrationPassword) ||
                         RegistrationPassword != ConfirmedPassword ||
                         string.IsNullOrEmpty(SecondaryEmail) ||
                         !emailRegex.IsMatch(SecondaryEmail));
            }
        }

        /// <summary>
        /// Indicates whether or not to show the invite code
        /// </summary>
        public bool ShowInviteCode
        {
            get
            {
                return showInviteCode;
            }

            set
            {
                showInviteCode = value;
                OnPropertyChanged("ShowInviteCode");
            }
        }

        /// <summary>
        /// Indicates whether or not to show the login validation error
        /// </summary>
        public bool ShowLoginValidationError
        {
            get
            {
                return showLoginValidationError;
            }

            set
            {
                showLoginValidationError = value;
                OnPropertyChanged("ShowLoginValidationError");
            }
        }

        /// <summary>
        /// Indicates whether or not to show the registration validation error
        /// </summary>
        public bool ShowRegistrationValidationError
        {
            get
            {
                return showRegistrationValidationError;
            }

            set
            {
                showRegistrationValidationError = value;
                OnPropertyChanged("ShowRegistrationValidationError");
            }
        }

        /// <summary>
        /// Indicates whether or not to show the username validation success
        /// </summary>
        public bool ShowUsernameValidationSuccess
        {
            get
            {
                return showUsernameValidationSuccess;
            }

            set
            {
                showUsernameValidationSuccess = value;
                OnPropertyChanged("ShowUsernameValidationSuccess");
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Returns a command that represents the login action
        /// </summary>
        public ICommand LoginCommand
        {
            get
            {
                // Created on first read and cached, so every binding shares one command; its
                // can-execute delegate simply returns CanLogin.
                if (loginCommand == null)
                {
                    loginCommand = new RelayCommand(
                        param => Login(),
                        param => CanLogin);
                }

                return loginCommand;
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Returns a command that represents the register action
        /// </summary>
        public ICommand RegisterCommand
        {
            get
            {
                // Created on first read and cached like LoginCommand; its can-execute delegate
                // returns CanRegister, so any pending registration error disables it.
                if (registerCommand == null)
                {
                    registerCommand = new RelayCommand(
                        param => Register(),
                        param => CanRegister);
                }

                return registerCommand;
            }
        }
        #endregion

        #region Other Public Properties
        /// <summary>
        /// Indicates how this form was closed
        /// </summary>
        public RegistrationFormCloseCode RegistrationFormCloseCode { get; set; }

        /// <summary>
        /// Gets/Sets the confirmed password entered by the user
        /// </summary>
        public string ConfirmedPassword
        {
            get
            {
                return confirmedPassword;
            }

            set
            {
                // Stored before ValidatePassword runs, so the comparison sees the newly entered
                // confirmation.
                confirmedPassword = value;
                ValidatePassword();
                OnPropertyChanged("ConfirmedPassword");
            }
        }

        /// <summary>
        /// Gets/Sets the first name
        /// </summary>
        public string FirstName
        {
            get
            {
                return firstName;
            }

            set
            {
                firstName = value;
                OnPropertyChanged("FirstName");
            }
        }

        /// <summary>
        /// Gets/Sets the invite code
        /// </summary>
        public string InviteCode
        {
            get
            {
                return inviteCode;
            }

            set
            {
                // Stored first so the check sees the new text; passing false selects the
                // per-keystroke rules, which accept a partly typed code that matches the expected
                // pattern so far.
                inviteCode = value;
                ValidateInviteCodes(false);
                OnPropertyChanged("InviteCode");
            }
        }

        /// <summary>
        /// Gets/Sets the last name
        /// </summary>
        public string LastName
        {
            get
            {
                return lastName;
            }

            set
            {
                lastName = value;
                OnPropertyChanged("LastName");
            }
        }

        /// <summary>
        /// Gets/Sets the username used for logging in
        /// </summary>
        public string LoginUsername
        {
            get
            {
                return loginUsername;
            }

            set
            {
                loginUsername = value;
                OnPropertyChanged("LoginUsername");
            }
        }

        /// <summary>
        /// Gets/Sets the password used for logging in
        /// </summary>
        public string LoginPassword
        {
            get
            {
                return loginPassword;
            }

            set
            {
                loginPassword = value;
                OnPropertyChanged("LoginPassword");
            }
        }

        /// <summary>
        /// Gets/Sets the username used for registration
        /// </summary>
        public string RegistrationUsername
        {
            get
            {
                return registrationUsername;
            }

            set
            {
                // Every assignment, including an empty value, triggers a synchronous server
                // request through ValidateUser before the change is announced.
                registrationUsername = value;
                ValidateUser();
                OnPropertyChanged("RegistrationUsername");
            }
        }

        /// <summary>
        /// Gets/Sets the password used for registration
        /// </summary>
        public string RegistrationPassword
        {
            get
            {
                return registrationPassword;
            }

            set
            {
                // Unlike ConfirmedPassword, this setter does not re-run ValidatePassword, so a
                // mismatch message stays until the confirmation changes or another validator
                // resets the shared state. CanRegister still compares both passwords directly.
                registrationPassword = value;
                OnPropertyChanged("RegistrationPassword");
            }
        }

        /// <summary>
        /// Gets/Sets the secondary email address
        /// </summary>
        public string SecondaryEmail
        {
            get
            {
                return secondaryEmail;
            }

            set
            {
                // Validated immediately; because ValidateEmailAddress resets the shared state,
                // this also clears any error left by another field.
                secondaryEmail = value;
                ValidateEmailAddress();
                OnPropertyChanged("SecondaryEmail");
            }
        }

        /// <summary>
        /// Gets/Sets the validation error
        /// </summary>
        public string ValidationError
        {
            get
            {
                return validationError;
            }

            set
            {
                validationError = value;
                OnPropertyChanged("ValidationError");
            }
        }
        #endregion
        #region Public methods
        /// <summary>
        /// Method for validating the invite codes
        /// </summary>
        /// <param name="lostFocus">Indicates whether or not this came from lost focus</param>
        public void ValidateInviteCodes(bool lostFocus)
        {
            // Built only on the keystroke path for lengths other than 5 and 10. Every branch that
            // leaves it null also sets ValidationError, so the IsMatch call below never receives
            // null.
            Regex regex = null;
            // Clears the shared error state before checking; an empty code is left without an
            // error here, and CanRegister rejects it instead.
            ValidationError = string.Empty;
            ShowLoginValidationError = false;
            ShowRegistrationValidationError = false;
            if (!string.IsNullOrEmpty(inviteCode))
            {
                // When focus leaves the field, only the length is checked: anything shorter than
                // 14 characters is incomplete. Longer values are not rejected on this path.
                if (lostFocus)
                {
                    if (inviteCode.Length < 14)
                    {
                        ValidationError = "The invite code entered is not valid.";
                        ShowRegistrationValidationError = true;
                    }
                }
                else
                {
                    // At lengths 5 and 10 the user has just typed a separator position, so the
                    // last character must be a space: "ABCD " passes, "ABCDE" fails.
                    if (inviteCode.Length == 5 || inviteCode.Length == 10)
                    {
                        if (!InviteCode.EndsWith(" "))
                        {
                            ValidationError = "The invite code entered is not valid.";
                            ShowRegistrationValidationError = true;
                        }
                    }
                    else
                    {
                        if (inviteCode.Length <= 4)
                        {
                            // Doubled braces are literal braces in string.Format, so for length 3
                            // the pattern is \b[A-Z]{3}\b, which demands three letters typed so
                            // far.
                            regex = new Regex(string.Format(@"\b[A-Z]{{{0}}}\b", inviteCode.Length), RegexOptions.IgnoreCase); 
                        }
                        else if (inviteCode.Length > 5 && inviteCode.Length <= 9)
                        {
                            // For "ABCD EF" (length 7) the pattern is \b[A-Z]{4} [A-Z]{2}\b;
                            // subtracting 5 removes the first group and its space.
                            regex = new Regex(string.Format(@"\b[A-Z]{{4}} [A-Z]{{{0}}}\b", inviteCode.Length - 5), RegexOptions.IgnoreCase); 
                        }
                        else if (inviteCode.Length > 9 && inviteCode.Length <= 14)
                        {
                            // For length 12 the pattern is \b[A-Z]{4} [A-Z]{4} [A-Z]{2}\b; at
                            // length 14 it demands the complete three-group code.
                            regex = new Regex(string.Format(@"\b[A-Z]{{4}} [A-Z]{{4}} [A-Z]{{{0}}}\b", inviteCode.Length - 10), RegexOptions.IgnoreCase); 
                        }
                        else
                        {
                            // More than 14 characters can never be a valid code, so this is
                            // rejected without a pattern.
                            ValidationError = "The invite code entered is not valid.";
                            ShowRegistrationValidationError = true;
                        }

                        // Skips the pattern test when the length branch above has already recorded
                        // an error, which is also the only case where regex is null.
                        if (string.IsNullOrEmpty(ValidationError))
                        {
                            if (!regex.IsMatch(InviteCode))
                            {
                                ValidationError = "The invite code entered is not valid.";
                                ShowRegistrationValidationError = true;
                            }
                        }
                    }
                }
            }

            // Logs the outcome of the check; the second format puts its arguments in swapped
            // order, so the newline comes after the flag value.
            var sb = new StringBuilder();
            sb.AppendFormat("{0}ValidationError = {1}", Environment.NewLine, ValidationError);
            sb.AppendFormat("ShowRegistrationValidationError = {1}{0}", Environment.NewLine, ShowRegistrationValidationError);

            Logger.LogMessage(GetType().ToString(), "ValidateInviteCodes", LogVerbosity.Informational, sb.ToString()); 
        }
        #endregion

        #region Private methods
        /// <summary>
        /// This method create the user
        /// </summary>
        private void CreateUser()
        {
            HttpWebRequest request = null;
            HttpWebResponse httpWebResponse = null;
            var norrefenUrl = string.Format("{0}://{1}:{2}/SIE/rstm/CreateUser", 
                                         Settings.Default.CreateUserTransport, 
                                         Settings.Default.CreateUserNode, 
                                         Settings.Default.CreateUserTcpPort); 
            // Resets the shared state so Register can tell from the flag alone whether this call
            // failed.
            ValidationError = string.Empty;
            ShowLoginValidationError = false;
            ShowRegistrationValidationError = false;
            try
            {
                request = WebRequest.Create(norrefenUrl) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/xml";
                var sb = new StringBuilder();
                // Every user value passes through SecurityElement.Escape, which replaces <, >, &,
                // " and ' with entities, so a name such as "A&B" is sent as "A&amp;B" and cannot
                // break the markup. The csr element is sent empty.
                sb.Append("<UserCreateParams newinstall='true'>");
                sb.AppendFormat("<norrefenId id='{0}'>{1}</norrefenId>", SecurityElement.Escape(RegistrationUsername), SecurityElement.Escape(RegistrationPassword));
                sb.Append("<userInfo>");
                sb.AppendFormat("<givenname>{0}</givenname>", SecurityElement.Escape(FirstName));
                sb.AppendFormat("<surname>{0}</surname>", SecurityElement.Escape(LastName));
                sb.AppendFormat("<secondaryemail>{0}</secondaryemail>", SecurityElement.Escape(SecondaryEmail));
                sb.AppendFormat("<code>{0}</code>", SecurityElement.Escape(InviteCode));
                sb.Append("</userInfo>");
                sb.Append("<csr></csr>");
                sb.Append("</UserCreateParams>");
                
                // ContentLength must be the UTF-8 byte count rather than the character count: "é"
                // is one character but two bytes.
                var bytes = Encoding.UTF8.GetBytes(sb.ToString());
                request.ContentLength = bytes.Length;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                // HttpWebRequest throws WebException for error statuses, which are handled below;
                // a response returned here still has its status checked.
                httpWebResponse = request.GetResponse() as HttpWebResponse;
                if (httpWebResponse == null)
                {
                    ValidationError = "There has been an error communication with Norrefen.  Please Try again later.";
                    ShowRegistrationValidationError = true;
                }
                else
                {
                    // Any status other than the configured numeric success value counts as
                    // failure, even when no exception was thrown.
                    if ((int)httpWebResponse.StatusCode != Settings.Default.SUCCESSFUL_USER_VALIDATION)
                    {
                        ValidationError = "The user account could not be created. Please try again later.";
                        ShowRegistrationValidationError = true;
                    }
                }
            }
            catch (WebException webException)
            {
                // The server answered with an error status. {2:d} formats the enum as its number,
                // so the message reads like "status code NotFound (404)."
                if (webException.Response != null)
                {
                    using (var response = (HttpWebResponse)webException.Response)
                    {
                        ValidationError = string.Format("The server returned '{0}' with the status code {1} ({2:d}).",
                                                         response.StatusDescription, response.StatusCode, response.StatusCode);
                        ShowRegistrationValidationError = true;
                    }
                }
                else
                {
                    // No response at all, for example when the host cannot be reached; only a
                    // generic message is shown.
                    ValidationError = "There has been an error communication with Norrefen.  Please Try again later.";
                    ShowRegistrationValidationError = true;
                }
            }
            finally
            {
                // Runs on success and on failure alike: logs the final state and releases the
                // response if one was obtained.
                var sb1 = new StringBuilder();
                sb1.AppendFormat("{0}ValidationError = {1}", Environment.NewLine, ValidationError);
                sb1.AppendFormat("ShowRegistrationValidationError = {1}{0}", Environment.NewLine, ShowRegistrationValidationError);
                Logger.LogMessage(GetType().ToString(), "CreateUser", LogVerbosity.Informational, sb1.ToString()); 

                if (httpWebResponse != null)
                {
                    httpWebResponse.Close();
                }
            }
        }

        /// <summary>
        /// This method gets the invite code usage
        /// </summary>
        private void GetInviteCodeUsage()
        {
            HttpWebRequest request = null;
            HttpWebResponse httpWebResponse = null;
            // A plain GET with no body; the server's answer is carried entirely by the status
            // code.
            var norrefenUrl = string.Format("{0}://{1}:{2}/SIE/rstm/InviteInquiry",
                                         Settings.Default.InviteInquiryTransport,
                                         Settings.Default.InviteInquiryNode,
                                         Settings.Default.InviteInquiryTcpPort);
            ValidationError = string.Empty;
            ShowLoginValidationError = false;
            ShowRegistrationValidationError = false;
            try
            {
                request = WebRequest.Create(norrefenUrl) as HttpWebRequest;
                httpWebResponse = request.GetResponse() as HttpWebResponse;
                // The success path compares the status enum's name, such as "OK", with a string
                // setting. Any other successful status shows the invite field.
                if (httpWebResponse.StatusCode.ToString() == Settings.Default.INVITE_CODE_NOT_REQUIRED)
                {
                    ShowInviteCode = false;
                }
                else
                {
                    ShowInviteCode = true;
                }
            }
            catch (WebException webException)
            {
                if (webException.Response != null)
                {
                    using (var response = (HttpWebResponse)webException.Response)
                    {
                        // On an error status, matching the configured integer means a code is
                        // required. Any other status raises a login-side error and leaves
                        // ShowInviteCode unchanged (false on first construction).
                        if ((int)response.StatusCode == Settings.Default.INVITE_CODE_REQUIRED)
                        {
                            ShowInviteCode = true;
                        }
                        else
                        {
                            ValidationError = "There has been an error communication with Norrefen.  Please Try again later.";
                            ShowLoginValidationError = true;
                        }
                    }
                }
                else
                {
                    // With no response, the invite field stays hidden and CanRegister will not ask
                    // for a code.
                    ValidationError = "There has been an error communication with Norrefen.  Please Try again later.";
                    ShowLoginValidationError = true;
                }
            }
            finally
            {
                var sb1 = new StringBuilder();
                sb1.AppendFormat("{0}ValidationError = {1}", Environment.NewLine, ValidationError);
                sb1.AppendFormat("ShowRegistrationValidationError = {1}{0}", Environment.NewLine, ShowRegistrationValidationError);
                Logger.LogMessage(GetType().ToString(), "GetInviteCodeUsage", LogVerbosity.Informational, sb1.ToString());

                if (httpWebResponse != null)
                {
                    httpWebResponse.Close();
                }
            }
        }

        /// <summary>
        /// Method for getting an MD5 hash value for GPB adapter authentication
        /// </summary>
        /// <param name="text">The text to be hashed</param>
        /// <returns>The MD5 hash of the text</returns>
        private string GetMD5(string text)
        {
            // Returned unchanged if hashing throws, so callers can receive an empty string instead
            // of a hash.
            var hash = string.Empty;
            try
            {
                var md5 = new MD5CryptoServiceProvider();
                // ASCII encoding turns every non-ASCII character into '?', so such passwords hash
                // as if those characters were '?'. BitConverter yields text like "0A-1B-...",
                // which lowercasing and removing dashes turn into 32 hex characters.
                hash = BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes(text))).ToLower().Replace("-", "");
            }
            catch (Exception exception)
            {
                Logger.LogMessage(GetType().ToString(), "GetMD5", LogVerbosity.Error, string.Format("exception message = {0}", exception.ToString()));
            }

            return hash;
        }

        /// <summary>
        /// Method for logging into an existing account
        /// </summary>
        private void Login()
        {
            var sb = new StringBuilder();
            // Only the username is logged; the password is not included.
            sb.AppendFormat("{0}username = {1}{0}", Environment.NewLine, LoginUsername);

            Logger.LogMessage(GetType().ToString(), "Login", LogVerbosity.Informational, sb.ToString()); 

            // Resets the shared state and sets ShowLoginValidationError if the server rejects the
            // credentials or cannot be reached.
            ValidateAccount();
            if (!ShowLoginValidationError)
            {
                // Both local steps run in sequence; either one sets ShowLoginValidationError when
                // it fails, which the second check catches before the window is closed.
                SaveProfile(false);
                WriteAgentSettings(false);
                if (!ShowLoginValidationError)
                {
                    RegistrationFormCloseCode = RegistrationFormCloseCode.Login;
                    mainWindow.CloseRegistrationWindow();
                }
            }
        }

        /// <summary>
        /// This methods loads all the configuration
        /// </summary>
        private void ReadAppConfig()
        {
            agentProcessName = Settings.Default.AgentProcessName;
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("agentProcessName = {0}", agentProcessName));

            // Created here so later code can rely on it existing; the properties file folder under
            // application data is not created by this method.
            fullExecutableLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Settings.Default.ExecutableLocation);
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("fullExecutableLocation = {0}", fullExecutableLocation));
            if (!Directory.Exists(fullExecutableLocation))
            {
                Directory.CreateDirectory(fullExecutableLocation);
            }

            fullAgentExecutableName = Path.Combine(fullExecutableLocation, Settings.Default.AgentExecutableName);
            // Three-part combine: application data folder, the agent files folder, then the
            // properties file name.
            fullAgentPropertiesFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Settings.Default.AgentFilesLocation, Settings.Default.AgentPropertiesFileName);
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("fullAgentExecutableName = {0}", fullAgentExecutableName));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("fullAgentPropertiesFileName = {0}", fullAgentPropertiesFileName));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("CertificationLookupNode = {0}", Settings.Default.CertificationLookupNode));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("CertificationLookupTcpPort = {0}", Settings.Default.CertificationLookupTcpPort));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("CertificationLookupTransport = {0}", Settings.Default.CertificationLookupTransport));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("CreateUserNode = {0}", Settings.Default.CreateUserNode));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("CreateUserTcpPort = {0}", Settings.Default.CreateUserTcpPort));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("CreateUserTransport = {0}", Settings.Default.CreateUserTransport));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("UserExistsNode = {0}", Settings.Default.UserExistsNode));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("UserExistsTcpPort = {0}", Settings.Default.UserExistsTcpPort));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("UserExistsTransport = {0}", Settings.Default.UserExistsTransport));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("ValidateUserNode = {0}", Settings.Default.ValidateUserNode));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("ValidateUserTcpPort = {0}", Settings.Default.ValidateUserTcpPort));
            Logger.LogMessage(GetType().ToString(), "ReadAppConfig", LogVerbosity.Informational, string.Format("ValidateUserTransport = {0}", Settings.Default.ValidateUserTransport));
        }

        /// <summary>
        /// Method for registering a new user
        /// </summary>
        private void Register()
        {
            Logger.LogMessage(GetType().ToString(), "Register", LogVerbosity.Informational, string.Format("first name = {0}", FirstName));
            Logger.LogMessage(GetType().ToString(), "Register", LogVerbosity.Informational, string.Format("last name = {0}", LastName));
            Logger.LogMessage(GetType().ToString(), "Register", LogVerbosity.Informational, string.Format("username = {0}", RegistrationUsername));
            Logger.LogMessage(GetType().ToString(), "Register", LogVerbosity.Informational, string.Format("secondary email = {0}", SecondaryEmail));
            Logger.LogMessage(GetType().ToString(), "Register", LogVerbosity.Informational, string.Format("invite code = {0}", InviteCode));

            CreateUser();
            if (!ShowRegistrationValidationError)
            {
                SaveProfile(true);
                WriteAgentSettings(true);
                if (!ShowRegistrationValidationError)
                {
                    RegistrationFormCloseCode = RegistrationFormCloseCode.Register;
                    mainWindow.CloseRegistrationWindow();
                }
            }
        }

        /// <summary>
        /// This method creates or saves the profile
        /// </summary>
        /// <param name="userRegistrationData">Indicates whether to use the registration data</param>
        private void SaveProfile(bool userRegistrationData)
        {
            try
            {
                // Registration uses the registration fields, login uses the login fields; names
                // and the secondary email come from the shared fields either way, so they may be
                // empty after a login.
                var username = userRegistrationData ? RegistrationUsername : LoginUsername;
                var password = userRegistrationData ? RegistrationPassword : LoginPassword;
                if (currentProfile == null)
                {
                    currentProfile = new Profile();
                }

                currentProfile.PrimaryEmail = username;
                // A new Id is generated only once; later saves of the same profile keep it.
                if (string.IsNullOrEmpty(currentProfile.Id))
                {
                    currentProfile.Id = Guid.NewGuid().ToString();
                }

                currentProfile.FirstName = FirstName;
                currentProfile.LastName = LastName;
                currentProfile.PrimaryEmail = string.Format("{0}@norrefen.net", username);
                currentProfile.UserCredentials.UserName = username;
                currentProfile.UserCredentials.Password = password;
                // Both the plain password and its hash from GetMD5 are stored; an empty hash is
                // stored if hashing failed.
                currentProfile.UserCredentials.PasswdMD5 = GetMD5(password);
                currentProfile.SecondaryEmail = SecondaryEmail;
                profileRepository.Save(currentProfile);
            }
            catch (Exception exception)
            {
                Logger.LogMessage(GetType().ToString(), "SaveProfile", LogVerbosity.Error, string.Format("exception message = {0}", exception.ToString()));
                ValidationError = string.Format("Your settings could not be saved: {0}", exception.Message);
                // Raises the error flag for whichever side called, so Login or Register stops
                // before closing the window.
                ShowLoginValidationError = !userRegistrationData;
                ShowRegistrationValidationError = userRegistrationData;
            }
        }

        /// <summary>
        /// This method validates the account credentials
        /// </summary>
        private void ValidateAccount()
        {
            HttpWebRequest request = null;
            HttpWebResponse httpWebResponse = null;
            var norrefenUrl = string.Format("{0}://{1}:{2}/SIE/rstm/ValidateUser",
                                         Settings.Default.ValidateUserTransport,
                                         Settings.Default.ValidateUserNode,
                                         Settings.Default.ValidateUserTcpPort);
            // Form-encoded body; Uri.EscapeDataString turns "a b&c" into "a%20b%26c", so
            // separators inside values cannot split fields, and a null value is sent empty.
            var body = Encoding.UTF8.GetBytes(string.Format("norrefenId={0}&password={1}",
                                         Uri.EscapeDataString(LoginUsername ?? string.Empty),
                                         Uri.EscapeDataString(LoginPassword ?? string.Empty)));
            ValidationError = string.Empty;
            ShowLoginValidationError = false;
            ShowRegistrationValidationError = false;
            try
            {
                request = WebRequest.Create(norrefenUrl) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }

                httpWebResponse = request.GetResponse() as HttpWebResponse;
                // Only the exact configured status code counts as valid credentials.
                if ((int)httpWebResponse.StatusCode != Settings.Default.SUCCESSFUL_USER_VALIDATION)
                {
                    ValidationError = "The username or password entered is not valid.";
                    ShowLoginValidationError = true;
                }
                   
            }
            catch (WebException webException)
            {
                // No response at all is reported as a communication problem rather than as bad
                // credentials.
                if (webException.Response == null)
                {
                    ValidationError = "There has been an error communication with Norrefen.  Please Try again later.";
                    ShowLoginValidationError = true;
                }
                else
                {
                    using (var response = (HttpWebResponse)webException.Response)
                    {
                        // An error response whose status differs from the configured success
                        // value, such as 401, is reported as invalid credentials.
                        if ((int)response.StatusCode != Settings.Default.SUCCESSFUL_USER_VALIDATION)
                        {
                            ValidationError = "The username or password entered is not valid.";
                            ShowLoginValidationError = true;
                        }
                    }
                }
            }
            finally
            {
                var sb1 = new StringBuilder();
                sb1.AppendFormat("{0}ValidationError = {1}", Environment.NewLine, ValidationError);
                sb1.AppendFormat("ShowRegistrationValidationError = {1}{0}", Environment.NewLine, ShowRegistrationValidationError);
                Logger.LogMessage(GetType().ToString(), "ValidateAccount", LogVerbosity.Informational, sb1.ToString());

                if (httpWebResponse != null)
                {
                    httpWebResponse.Close();
                }
            }
        }

        /// <summary>
        /// Method for validating the email address
        /// </summary>
        private void ValidateEmailAddress()
        {
            // Clears errors left by any other field before checking this one.
            ValidationError = string.Empty;
            ShowLoginValidationError = false;
            ShowRegistrationValidationError = false;
            if (!emailRegex.IsMatch(SecondaryEmail))
            {
                ValidationError = "The secondary email address entered is not valid.";
                ShowRegistrationValidationError = true;
            }

            var sb = new StringBuilder();
            sb.AppendFormat("{0}ValidationError = {1}", Environment.NewLine, ValidationError);
            sb.AppendFormat("ShowRegistrationValidationError = {1}{0}", Environment.NewLine, ShowRegistrationValidationError);

            Logger.LogMessage(GetType().ToString(), "ValidateEmailAddress", LogVerbosity.Informational, sb.ToString());
        }

        /// <summary>
        /// Method for checking that the entered passwords match
        /// </summary>
        private void ValidatePassword()
        {
            ValidationError = string.Empty;
            ShowLoginValidationError = false;
            ShowRegistrationValidationError = false;
            // Ordinal string comparison, so two empty passwords count as matching; CanRegister
            // rejects empty ones separately.
            if (RegistrationPassword != ConfirmedPassword)
            {
                ValidationError = "The passwords entered do not match.";
                ShowRegistrationValidationError = true;
            }

            var sb = new StringBuilder();
            sb.AppendFormat("{0}ValidationError = {1}", Environment.NewLine, ValidationError);
            sb.AppendFormat("ShowRegistrationValidationError = {1}{0}", Environment.NewLine, ShowRegistrationValidationError);

            Logger.LogMessage(GetType().ToString(), "ValidatePassword", LogVerbosity.Informational, sb.ToString()); 
        }

        /// <summary>
        /// This method checks whether the registration username is available
        /// </summary>
        private void ValidateUser()
        {
            HttpWebRequest request = null;
            HttpWebResponse httpWebResponse = null;
            // The username is escaped into the query string, so "a b" becomes norrefenId=a%20b.
            var norrefenUrl = string.Format("{0}://{1}:{2}/SIE/rstm/UserExists?norrefenId={3}",
                                         Settings.Default.UserExistsTransport,
                                         Settings.Default.UserExistsNode,
                                         Settings.Default.UserExistsTcpPort,
                                         Uri.EscapeDataString(RegistrationUsername ?? string.Empty));
            ValidationError = string.Empty;
            ShowLoginValidationError = false;
            ShowRegistrationValidationError = false;
            // The success indicator is cleared as well, so an earlier tick does not stay visible
            // for a new username.
            ShowUsernameValidationSuccess = false;
            try
            {
                request = WebRequest.Create(norrefenUrl) as HttpWebRequest;
                httpWebResponse = request.GetResponse() as HttpWebResponse;
                // Compares the status enum's name with a string setting; any other successful
                // status is treated as username taken.
                if (httpWebResponse.StatusCode.ToString() == Settings.Default.USER_AVAILABLE)
                {
                    ShowUsernameValidationSuccess = true;
                }
                else
                {
                    ValidationError = "The username is already in use - try another username.";
                    ShowRegistrationValidationError = true;
                }
            }
            catch (WebException webException)
            {
                if (webException.Response == null)
                {
                    ValidationError = "There has been an error communication with Norrefen.  Please Try again later.";
                    ShowRegistrationValidationError = true;
                }
                else
                {
                    using (var response = (HttpWebResponse)webException.Response)
                    {
                        // Only the configured status marks the name as taken. Other error statuses
                        // leave neither a message nor the success indicator.
                        if ((int)response.StatusCode == Settings.Default.INVALID_USER_OR_PASSWORD)
                        {
                            ValidationError = "The username is already in use - try another username.";
                            ShowRegistrationValidationError = true;
                        }
                    }
                }
            }
            finally
            {
                var sb1 = new StringBuilder();
                sb1.AppendFormat("{0}ValidationError = {1}", Environment.NewLine, ValidationError);
                sb1.AppendFormat("ShowRegistrationValidationError = {1}{0}", Environment.NewLine, ShowRegistrationValidationError);
                Logger.LogMessage(GetType().ToString(), "ValidateUser", LogVerbosity.Informational, sb1.ToString());

                if (httpWebResponse != null)
                {
                    httpWebResponse.Close();
                }
            }
        }

        /// <summary>
        /// This method write the agent properties
        /// </summary>
        /// <param name="userRegistrationData">Indicates whether to use the registration data</param>
        private void WriteAgentSettings(bool userRegistrationData)
        {
            try
            {
                // obtain the pass phrase
                var nodePassword = string.Empty;
                var nodeId = string.Empty;
                // Picks the credential source the same way SaveProfile does.
                if (userRegistrationData)
                {
                    // Lowercased here, unlike in SaveProfile, so "User1" becomes node id "user1"
                    // while the profile keeps "User1".
                    nodeId = RegistrationUsername.ToLower();
                    nodePassword = RegistrationPassword;
                }
                else
                {
                    nodeId = LoginUsername.ToLower();
                    nodePassword = LoginPassword;
                }

                // create the properties file content
                var sb = new StringBuilder();
                // Produces three key=value lines such as node.id=user1, node.domain=norrefen.net
                // and node.password=pw, each ending in a newline.
                sb.AppendFormat("node.id={0}{1}", nodeId, Environment.NewLine);
                sb.AppendFormat("node.domain=norrefen.net{0}", Environment.NewLine);
                sb.AppendFormat("node.password={0}{1}", nodePassword, Environment.NewLine);

                // get the settings
                var settingRepository = new SettingRepository();
                var settings = settingRepository.FindAll();
                // Only the first stored Setting is reused; a new one is created when none exists.
                if (settings.Count > 0)
                {
                    setting = settings.ElementAt(0);
                }
                else
                {
                    setting = new Setting();
                }

                setting.nodeID = nodeId;
                setting.nodePassword = nodePassword;
                setting.POP3Password = nodePassword;
                setting.POP3Port = "8110";
                setting.POP3User = string.Format("{0}@norrefen.net", nodeId);
                setting.SMTPPassword = nodePassword;
                setting.SMTPPort = "8025";
                setting.SMTPUser = string.Format("{0}@norrefen.net", nodeId);

                // save the settings
                Logger.LogMessage(GetType().ToString(), "WriteAgentSettings", LogVerbosity.Informational, string.Format("setting = {0}", setting.ToString()));
                // Saved before the properties file is written, so a later failure writing the file
                // still leaves the updated setting stored.
                settingRepository.Update(setting);


                // write the properties file
                Logger.LogMessage(GetType().ToString(), "WriteAgentSettings", LogVerbosity.Informational, string.Format("agent properties node.id = {0}", nodeId));
                // ASCII encoding turns any non-ASCII character in the id or password into '?' in
                // the file.
                var encoding = new ASCIIEncoding();
                var buffer = encoding.GetBytes(sb.ToString());
                var memoryStream = new MemoryStream(buffer, false);
                // File.OpenWrite does not truncate an existing file, so deleting it first prevents
                // a shorter new content from leaving old trailing bytes.
                if (File.Exists(fullAgentPropertiesFileName))
                {
                    File.Delete(fullAgentPropertiesFileName);
                }

                // Throws if the folder under application data is missing; the catch below turns
                // that into a visible error.
                var propertiesFile = File.OpenWrite(fullAgentPropertiesFileName);
                memoryStream.WriteTo(propertiesFile);
                memoryStream.Close();
                propertiesFile.Flush();
                propertiesFile.Close();
                Logger.LogMessage(GetType().ToString(), "WriteAgentSettings", LogVerbosity.Informational, "properties file written"); 
            }
            catch (Exception exception)
            {
                Logger.LogMessage(GetType().ToString(), "WriteAgentSettings", LogVerbosity.Error, string.Format("exception message = {0}", exception.ToString()));
                // Reports the failure on the calling side so Login or Register keeps the window
                // open.
                ValidationError = string.Format("Your settings could not be saved: {0}", exception.Message);
                ShowLoginValidationError = !userRegistrationData;
                ShowRegistrationValidationError = userRegistrationData;
            } 
        }

        /// <summary>
        /// Event handler for handling any unhandled exception
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">Additional event arguments</param>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs the exception object; the runtime's handling of the unhandled exception
            // continues as usual.
            Logger.LogMessage(GetType().ToString(), "CurrentDomain_UnhandledException", LogVerbosity.Error, string.Format("exception message = {0}", e.ExceptionObject.ToString()));
        }
        #endregion
    }
}
