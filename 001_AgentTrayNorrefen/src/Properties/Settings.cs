/*
 * Exposes the tray's read-only application settings through one shared instance, Settings.Default.
 * Each property reads its value by name through the ApplicationSettingsBase indexer, which returns
 * the configured value or else the DefaultSettingValue text in its attribute, converted to the
 * property's type. The settings cover the agent's process, executable and file names; a transport,
 * node and TCP port for each of five services (CreateUser, ValidateUser, InviteInquiry,
 * CertificationLookup, UserExists); outcome values named for user validation; and the log
 * verbosity. All are application-scoped, so none has a setter, and a different value has to come
 * from configuration.
 */
namespace AgentTrayNorrefen.Properties
{
    /// <summary>
    /// The tray's application settings, read-only; App.config holds the same values as the defaults here
    /// </summary>
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so that reads from several threads go through a
        /// thread-safe wrapper. The instance is built once, when the class is first used, and every
        /// later read of Default returns that same object.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Readers go through Default rather than creating a Settings of their own, so every reader
        /// sees the same loaded values.
        /// </summary>
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Holds a process name without an extension, unlike AgentExecutableName below, whose
        /// default ends in ".exe".
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("NorrefenAgent")]
        public string AgentProcessName
        {
            get
            {
                // The key string must match the setting's name exactly; the indexer throws for a
                // name that is not defined as a setting, so a rename has to change the property
                // and the key together.
                return ((string)(this["AgentProcessName"]));
            }
        }

        /// <summary>
        /// By default this is a bare folder name, not a full path; nothing in this class roots it
        /// under a base directory.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Norrefen")]
        public string ExecutableLocation
        {
            get
            {
                return ((string)(this["ExecutableLocation"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("NorrefenAgent.exe")]
        public string AgentExecutableName
        {
            get
            {
                return ((string)(this["AgentExecutableName"]));
            }
        }

        /// <summary>
        /// The backslash is escaped inside the attribute string, so the value read back is
        /// Norrefen\agent, a relative path of two folders.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Norrefen\\agent")]
        public string AgentFilesLocation
        {
            get
            {
                return ((string)(this["AgentFilesLocation"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ScaylAgent.properties")]
        public string AgentPropertiesFileName
        {
            get
            {
                return ((string)(this["AgentPropertiesFileName"]));
            }
        }

        /// <summary>
        /// Like the other file-name settings, this holds a name only; no folder is joined to it
        /// here.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("NorrefenManager.trigger")]
        public string NorrefenManagerTriggerFileName
        {
            get
            {
                return ((string)(this["NorrefenManagerTriggerFileName"]));
            }
        }

        /// <summary>
        /// CreateUser, ValidateUser, InviteInquiry and CertificationLookup each have their own
        /// transport, node and port with matching defaults (https and port 8443). Because they are
        /// separate settings, configuration can point any one service elsewhere without touching
        /// the others.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https")]
        public string CreateUserTransport
        {
            get
            {
                return ((string)(this["CreateUserTransport"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("butler.net.example")]
        public string CreateUserNode
        {
            get
            {
                return ((string)(this["CreateUserNode"]));
            }
        }

        /// <summary>
        /// The default text "8443" is converted to int by the settings base before the getter runs,
        /// so the cast receives a boxed int, not a string.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8443")]
        public int CreateUserTcpPort
        {
            get
            {
                return ((int)(this["CreateUserTcpPort"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https")]
        public string ValidateUserTransport
        {
            get
            {
                return ((string)(this["ValidateUserTransport"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("butler.net.example")]
        public string ValidateUserNode
        {
            get
            {
                return ((string)(this["ValidateUserNode"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8443")]
        public int ValidateUserTcpPort
        {
            get
            {
                return ((int)(this["ValidateUserTcpPort"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https")]
        public string InviteInquiryTransport
        {
            get
            {
                return ((string)(this["InviteInquiryTransport"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("butler.net.example")]
        public string InviteInquiryNode
        {
            get
            {
                return ((string)(this["InviteInquiryNode"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8443")]
        public int InviteInquiryTcpPort
        {
            get
            {
                return ((int)(this["InviteInquiryTcpPort"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https")]
        public string CertificationLookupTransport
        {
            get
            {
                return ((string)(this["CertificationLookupTransport"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("butler.net.example")]
        public string CertificationLookupNode
        {
            get
            {
                return ((string)(this["CertificationLookupNode"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8443")]
        public int CertificationLookupTcpPort
        {
            get
            {
                return ((int)(this["CertificationLookupTcpPort"]));
            }
        }

        /// <summary>
        /// UserExists is the one endpoint whose defaults differ from the others: plain http on port
        /// 8080.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http")]
        public string UserExistsTransport
        {
            get
            {
                return ((string)(this["UserExistsTransport"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("butler.net.example")]
        public string UserExistsNode
        {
            get
            {
                return ((string)(this["UserExistsNode"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8080")]
        public int UserExistsTcpPort
        {
            get
            {
                return ((int)(this["UserExistsTcpPort"]));
            }
        }

        /// <summary>
        /// SUCCESSFUL_USER_VALIDATION and the two settings after it are ints, converted from their
        /// default text in the same way as the ports.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("200")]
        public int SUCCESSFUL_USER_VALIDATION
        {
            get
            {
                return ((int)(this["SUCCESSFUL_USER_VALIDATION"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("421")]
        public int INVITE_CODE_REQUIRED
        {
            get
            {
                return ((int)(this["INVITE_CODE_REQUIRED"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("421")]
        public int INVALID_USER_OR_PASSWORD
        {
            get
            {
                return ((int)(this["INVALID_USER_OR_PASSWORD"]));
            }
        }

        /// <summary>
        /// INVITE_CODE_NOT_REQUIRED and USER_AVAILABLE are strings, not ints, and both default to
        /// "OK". Comparing against them with == is an exact, case-sensitive match, so the compared
        /// text must not differ in case or carry extra whitespace.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("OK")]
        public string INVITE_CODE_NOT_REQUIRED
        {
            get
            {
                return ((string)(this["INVITE_CODE_NOT_REQUIRED"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("OK")]
        public string USER_AVAILABLE
        {
            get
            {
                return ((string)(this["USER_AVAILABLE"]));
            }
        }

        /// <summary>
        /// The text "Informational" is parsed into the enum member. By the rule in LogVerbosity
        /// (Error = 0, Informational = 1), this default writes both Error and Informational
        /// messages, while a configured "Error" writes only Error messages.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Informational")]
        public global::AgentTrayNorrefen.Common.LogVerbosity LogVerbostity
        {
            get
            {
                return ((global::AgentTrayNorrefen.Common.LogVerbosity)(this["LogVerbostity"]));
            }
        }
    }
}
