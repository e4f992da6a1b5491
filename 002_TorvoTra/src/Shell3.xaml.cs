/*
 * Main window of the mail client. The constructor reads configuration, runs the single-instance,
 * registration and update checks, builds the client and agent folder trees, loads the UI, then
 * starts a second STA thread that calls DownloadPOP3, sorts the lists and opens any file passed on
 * the command line. After that, SystemTimer1 (every 3 s) gates node-status, transmission and list
 * refreshes by static counters, SystemTimer2 (every 15 s, online only) calls DownloadPOP3, and a
 * FileSystemWatcher on the agent status file updates the connection text. Each list's sort state
 * lives in static fields that header clicks swap through the shared _lastSortBy/_lastDirection
 * pair and that user preferences load and save. The flags inPOP3 and inTrans keep downloads and
 * transmission updates from overlapping across threads, and the close handlers wait for both to
 * clear before stopping the agent process and exiting.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using norrefen.Views;
using norrefen.Model;
using System.Diagnostics;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.IO;
using System.Net;
using System.Threading;
using System.ComponentModel;
using System.Data;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using norrefen.Presenters;

namespace norrefen
{
    public partial class Shell3 : Window
    {
        /// <summary>
        /// Static re-entrancy guard for SystemTimer1_Tick. System.Timers.Timer raises Elapsed on
        /// pool threads, so a slow tick can overlap the next one; while this is true, later ticks
        /// return at once without counting.
        /// </summary>
        private static bool RefreshLock = false;
        /// <summary>
        /// Tick counters advanced by SystemTimer1_Tick, one step per 3-second tick. Each is
        /// compared with a dbg factor and reset to 0 when its work runs, so a factor of N means
        /// roughly every N × 3 seconds.
        /// </summary>
        static public int SystemTimer1_HeartBeatCounter = 0;
        static public int SystemTimer1_SerializationCounter = 0;
        static public int SystemTimer1_POP3UiRefreshCounter = 0;
        static public int SystemTimer1_OutboxUiRefreshCounter = 0;
        static public int SystemTimer1_SentUiRefreshCounter = 0;
        public EventHandler WindowStateChanged1;

        /// <summary>
        /// Explicit int values. DEFAULT is -1, outside the 0 to 4 range used by the named kinds.
        /// </summary>
        public enum SocialType : int
        {
            FACEBOOK = 0,
            LINKEDIN = 1,
            TWITTER = 2,
            MSN = 3,
            QQ = 4,
            DEFAULT = -1,
        }

        /// <summary>
        /// Set by ReadAppConfig only when the agent properties file exists.
        /// CheckForUserRegistration exits the process while this is false.
        /// </summary>
        private bool userRegistered;
        public ApplicationPresenter _appPresenter;
        private System.Windows.Threading.DispatcherTimer dispatcherTimer1;
        private System.Windows.Threading.DispatcherTimer dispatcherTimer2;
        private System.Timers.Timer SystemTimer1;
        private System.Timers.Timer SystemTimer2;
        /// <summary>
        /// Busy flag for mail downloads, shared by the worker thread, the timer threads and the
        /// close handlers. Whoever sets it to true must clear it: DoDownloadPOP3 and
        /// DoFastDownloadPOP3 clear it in finally. OnUnloaded1 and OnUnloaded spin until it is
        /// false, so a flag left true blocks shutdown.
        /// </summary>
        private bool inPOP3;
        /// <summary>
        /// Busy flag around UpdateTransmissionInfo calls from the timers. The close handlers poll
        /// it every 100 ms before stopping the agent.
        /// </summary>
        private bool inTrans;
        private UserPreference _userPreference;
        private Profile _UserProfile;
        private ProfileRepository _allProfileRepository;
        private Setting _setting;
        /// <summary>
        /// Set at the end of LaunchClientUI2 once startup work has reached 100 percent progress.
        /// </summary>
        private bool doneSplash;
        public bool mainUILaunched;
        /// <summary>
        /// Set when an AgentSettings2 dialog returns with Offline == 0. When it is true,
        /// LaunchClientUI2 skips starting SystemTimer2.
        /// </summary>
        public bool offlineMode;

        #region Column Header sort
        /// <summary>
        /// Header whose template currently shows a sort arrow. HeaderClicked clears this header's
        /// template when a different header is clicked, so only one arrow shows at a time. It is
        /// static, so every Shell3 instance shares it.
        /// </summary>
        private static System.Windows.Controls.GridViewColumnHeader _lastHeaderClicked = null;
        /// <summary>
        /// Scratch sort state used only by HeaderClicked. Each list handler copies its own saved
        /// pair in before the call and copies the result back out afterwards.
        /// </summary>
        private static System.ComponentModel.ListSortDirection _lastDirection = ListSortDirection.Ascending;
        private static string _lastSortBy = "Date";
        /// <summary>
        /// Saved sort column and direction for each list. They default to date, descending, are
        /// replaced by restoreUserPreference from the stored profile, and are written back by
        /// SaveUserPreference.
        /// </summary>
        private static ListSortDirection _inboxlastDirection = ListSortDirection.Descending;
        private static string _inboxlastSortBy = "Date";
        private static ListSortDirection _outboxlastDirection = ListSortDirection.Descending;
        private static string _outboxlastSortBy = "Date";
        private static ListSortDirection _sentlastDirection = ListSortDirection.Descending;
        private static string _sentlastSortBy = "Date";

        /// <summary>
        /// Read-only accessors for the per-list sort state. The handlers here change that state
        /// only through the header-click handlers and restoreUserPreference.
        /// </summary>
        public string SentLastSortBy
        {
            get { return _sentlastSortBy; }
        }

        public ListSortDirection SentLastSortDirection
        {
            get { return _sentlastDirection; }
        }

        public string OutboxLastSortBy
        {
            get { return _outboxlastSortBy; }
        }

        public ListSortDirection OutboxLastSortDirection
        {
            get { return _outboxlastDirection; }
        }

        public string InboxLastSortBy
        {
            get { return _inboxlastSortBy; }
        }

        public ListSortDirection InboxLastSortDirection
        {
            get { return _inboxlastDirection; }
        }

        /// <summary>
        /// Flips _lastDirection, shows an up or down arrow template on the clicked column and
        /// removes the arrow from the previously clicked column. The lv parameter is not read.
        /// Example: the inbox was Descending, the handler copies that in, the direction becomes
        /// Ascending, the column gets "HeaderTemplateArrowUp", and the handler copies Ascending
        /// back into _inboxlastDirection.
        /// </summary>
        void HeaderClicked(System.Windows.Controls.ListView lv, System.Windows.Controls.GridViewColumnHeader headerClicked, String sortBy)
        {
            if (headerClicked != null)
            {

                // Padding headers fill the space to the right of the last real column and have no
                // Column to sort by; clicks on them are ignored and the state is left as it was.
                if (headerClicked.Role != System.Windows.Controls.GridViewColumnHeaderRole.Padding)
                {
                    ListSortDirection direction;
                    // The direction always toggles from the last stored direction, even when the
                    // user clicks a different column than before. The first click on a new column
                    // therefore flips the old direction rather than starting again from Ascending.
                    if (_lastDirection == System.ComponentModel.ListSortDirection.Ascending)
                    {
                        direction = System.ComponentModel.ListSortDirection.Descending;
                    }
                    else
                    {
                        direction = System.ComponentModel.ListSortDirection.Ascending;
                    }


                    _lastDirection = direction;

                    // The arrow templates are looked up by key in the window's resources. If a key
                    // is missing, the 'as' cast yields null and the header shows its plain default
                    // content.
                    if ((direction == System.ComponentModel.ListSortDirection.Ascending))
                    {
                        headerClicked.Column.HeaderTemplate = this.Resources["HeaderTemplateArrowUp"] as DataTemplate;
                    }
                    else
                    {
                        headerClicked.Column.HeaderTemplate = this.Resources["HeaderTemplateArrowDown"] as DataTemplate;
                    }

                    // The previous header is cleared only when it differs from the current one.
                    // Clicking the same column again just swaps its arrow.
                    if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
                    {
                        _lastHeaderClicked.Column.HeaderTemplate = null;
                    }

                    _lastHeaderClicked = headerClicked;

                    _lastSortBy = sortBy;

                    _lastDirection = direction;
                }
            }
        }

        /// <summary>
        /// Asks the presenter to re-sort the inbox, and reports any exception through dbg.Show
        /// instead of throwing. It is called from the LaunchClientUI2 worker thread after the first
        /// download, so a failure there does not end startup.
        /// </summary>
        void defaultInboxSortOrder()
        {
            try
            {
                _appPresenter.ReSortPOP3();

            }
            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "defautlInboxSortOrder");
            }
        }

        /// <summary>
        /// The same pattern for the sent list, with its own dbg.Show label.
        /// </summary>
        void defaultSentSortOrder()
        {
            try
            {

                _appPresenter.ReSortSentbox();


            }
            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "defaultSentSortOrder");
            }
        } 



        /// <summary>
        /// Each header handler follows the same three steps: load this list's saved sort pair into
        /// the shared scratch fields, let HeaderClicked toggle it, then store it back. The list's
        /// ReSort call then runs with the new state. If the copy-back is skipped, the next click on
        /// any list starts from that list's stale direction.
        /// </summary>
        void InboxHeaderDateClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;


            _lastSortBy = _inboxlastSortBy;
            _lastDirection = _inboxlastDirection;
            HeaderClicked(Lv, headerClicked, "Date");
            _inboxlastSortBy = _lastSortBy;
            _inboxlastDirection = _lastDirection;

            // Re-sorts even when HeaderClicked ignored the click (null or padding header), so the
            // sort is reapplied with an unchanged state.
            _appPresenter.ReSortPOP3();
        }

        void InboxHeaderSizeClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            _lastSortBy = _inboxlastSortBy;
            _lastDirection = _inboxlastDirection;
            HeaderClicked(Lv, headerClicked, "Size");
            _inboxlastSortBy = _lastSortBy;
            _inboxlastDirection = _lastDirection;
            _appPresenter.ReSortPOP3();
        }

        void InboxHeaderSubjectClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            _lastSortBy = _inboxlastSortBy;
            _lastDirection = _inboxlastDirection;
            HeaderClicked(Lv, headerClicked, "Subject");
            _inboxlastSortBy = _lastSortBy;
            _inboxlastDirection = _lastDirection;
            _appPresenter.ReSortPOP3();
        }

        void InboxHeaderFromClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            _lastSortBy = _inboxlastSortBy;
            _lastDirection = _inboxlastDirection;
            HeaderClicked(Lv, headerClicked, "From");
            _inboxlastSortBy = _lastSortBy;
            _inboxlastDirection = _lastDirection;
            _appPresenter.ReSortPOP3();
        }

        /// <summary>
        /// Outbox handlers keep their own sort pair and act on Lv2. Their logic is otherwise the
        /// same as the inbox handlers.
        /// </summary>
        void OutboxHeaderDateClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            _lastSortBy = _outboxlastSortBy;
            _lastDirection = _outboxlastDirection;
            HeaderClicked(Lv2, headerClicked, "Date");
            _outboxlastSortBy = _lastSortBy;
            _outboxlastDirection = _lastDirection;

            _appPresenter.ReSortOutbox();
        }

        void OutboxHeaderSizeClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            _lastSortBy = _outboxlastSortBy;
            _lastDirection = _outboxlastDirection;
            HeaderClicked(Lv2, headerClicked, "Size");
            _outboxlastSortBy = _lastSortBy;
            _outboxlastDirection = _lastDirection;
            _appPresenter.ReSortOutbox();
        }

        void OutboxHeaderSubjectClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            _lastSortBy = _outboxlastSortBy;
            _lastDirection = _outboxlastDirection;
            HeaderClicked(Lv2, headerClicked, "Subject");
            _outboxlastSortBy = _lastSortBy;
            _outboxlastDirection = _lastDirection;
            _appPresenter.ReSortOutbox();
        }

        void OutboxHeaderToClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            _lastSortBy = _outboxlastSortBy;
            _lastDirection = _outboxlastDirection;
            HeaderClicked(Lv2, headerClicked, "To");
            _outboxlastSortBy = _lastSortBy;
            _outboxlastDirection = _lastDirection;
            _appPresenter.ReSortOutbox();
        }

        /// <summary>
        /// Sent-list handlers keep their own sort pair and act on Lv3.
        /// </summary>
        void SentHeaderDateClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            _lastSortBy = _sentlastSortBy;
            _lastDirection = _sentlastDirection;
            HeaderClicked(Lv3, headerClicked, "Date");
            _sentlastSortBy = _lastSortBy;
            _sentlastDirection = _lastDirection;

            _appPresenter.ReSortSentbox();
        }

        void SentHeaderSizeClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            _lastSortBy = _sentlastSortBy;
            _lastDirection = _sentlastDirection;
            HeaderClicked(Lv3, headerClicked, "Size");
            _sentlastSortBy = _lastSortBy;
            _sentlastDirection = _lastDirection;
            _appPresenter.ReSortSentbox();
        }

        void SentHeaderSubjectClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            _lastSortBy = _sentlastSortBy;
            _lastDirection = _sentlastDirection;
            HeaderClicked(Lv3, headerClicked, "Subject");
            _sentlastSortBy = _lastSortBy;
            _sentlastDirection = _lastDirection;
            _appPresenter.ReSortSentbox();
        }

        void SentHeaderToClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            _lastSortBy = _sentlastSortBy;
            _lastDirection = _sentlastDirection;
            HeaderClicked(Lv3, headerClicked, "To");
            _sentlastSortBy = _lastSortBy;
            _sentlastDirection = _lastDirection;
            _appPresenter.ReSortSentbox();
        }
        #endregion



        /// <summary>
        /// Window and TopGrid sizes captured on maximize or minimize and restored when the state
        /// returns to Normal. They start at 960 × 600 for the window and 938 × 560 for TopGrid;
        /// those figures differ by 22 and 40, the same margins used elsewhere.
        /// </summary>
        static private double _savedWinHeight = 600.0;
        static private double _savedWinWidth = 960.0;
        static private double _savedTopGridHeight = 560.0;
        static private double _savedTopGridWidth = 938.0;

        /// <summary>
        /// Handles all three window states by resizing by hand rather than relying on WPF's
        /// maximize layout. The window and grid sizes are saved before maximize or minimize and
        /// restored on Normal. The 'as' cast assumes the sender is a Window; any other sender makes
        /// win null and the next line throws.
        /// </summary>
        public void WindowStateChanged(object sender, EventArgs e)
        {
            Window win = sender as Window;

            if (win.WindowState == WindowState.Maximized)
            {
                _savedWinHeight = win.Height;
                _savedWinWidth = win.Width;
                _savedTopGridHeight = TopGrid.Height;
                _savedTopGridWidth = TopGrid.Width;

                // Taskbar allowance, in pixels from the primary screen only. Example: bounds 1920
                // × 1080 with a working area 1040 high gives 1080 − 1040 = 40.
                int height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Bottom -
                            System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;

                win.Height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
                // Only an allowance under 50 is subtracted. With the 40 from the example, the
                // window height becomes 1040 and TopGrid becomes 1080 − 40 − 40 = 1000 high and
                // 1920 − 22 = 1898 wide. A taller reserved strip, of 50 or more, is left
                // overlapping.
                if (height < 50)
                    win.Height -= height;
                win.Width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;

                TopGrid.Height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height - 40;
                if (height < 50)
                    TopGrid.Height -= height;
                TopGrid.Width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width - 22;
            }

            // Minimizing only records sizes, so restoring from minimized goes back to the size
            // held before minimizing.
            if (win.WindowState == WindowState.Minimized)
            {
                _savedWinHeight = win.Height;
                _savedWinWidth = win.Width;
                _savedTopGridHeight = TopGrid.Height;
                _savedTopGridWidth = TopGrid.Width;
            }

            // Also runs for a Normal state change that did not follow a maximize or minimize, in
            // which case the last saved or the initial static sizes are applied.
            if (win.WindowState == WindowState.Normal)
            {
                win.Height = _savedWinHeight;
                win.Width = _savedWinWidth;
                TopGrid.Height = _savedTopGridHeight;
                TopGrid.Width = _savedTopGridWidth;
            }

        }

        /// <summary>
        /// Keeps TopGrid inside the window by the fixed 40 and 22 pixel margins. LaunchClientUI and
        /// AlignWindows use the same margins, so change all of them together.
        /// </summary>
        public void WindowSizeChanged(object sender, RoutedEventArgs e)
        {
            Window win = sender as Window;

            TopGrid.Height = win.Height - 40.0;
            TopGrid.Width = win.Width - 22.0;

        }

     
        /// <summary>
        /// First UI stage, on the constructor's thread. It builds the visual tree, sets the
        /// starting size, makes sure the AppData folder exists, creates the ApplicationPresenter
        /// with the four repositories, then restores preferences and starts SystemTimer1. The
        /// date-of-birth combo boxes are filled after the try block, so they are populated even if
        /// presenter setup failed. mainUILaunched stops the constructor from running this twice.
        /// </summary>
        void LaunchClientUI()
        {
            try
            {
                // InitializeComponent is called here rather than at the start of the constructor.
                // No named element can be used before LaunchClientUI runs, including from
                // CheckForAgentStatusFile and the timers.
                InitializeComponent();

                // This fixed start size is overwritten by restoreUserPreference below whenever the
                // profile holds a saved preference.
                NorrefenMainWindow.Width = 780d;                

                NorrefenMainWindow.Height = 600.0;

                // TopGrid is sized from this.Height, the 600 just set, minus the standard 40 and
                // 22 margins.
                this.TopGrid.Height = this.Height - 40.0;
                this.TopGrid.Width = this.Width - 22.0;

                

                // Appends the SMTP account to the title. dbg.Show receives the combined text.
                this.Title += " - " + NorrefenGlobals.SMTPUser();

                dbg.Show(this.Title, "Build and account");

                // ClientPath and its AppData subfolder must exist before the repositories below
                // are built on files inside them.
                string subDir = NorrefenGlobals.ClientPath();
                if (!System.IO.Directory.Exists(subDir))
                {
                    System.IO.Directory.CreateDirectory(subDir);
                }

                subDir = NorrefenGlobals.ClientPath() + @"\AppData";
                if (!System.IO.Directory.Exists(subDir))
                {
                    System.IO.Directory.CreateDirectory(subDir);
                }    
                
                // The POP3 queue state file sits in ClientPath itself, while the outbox, sent and
                // inbox state files sit in the AppData subfolder.
                string POP3QueueFileName = NorrefenGlobals.ClientPath()+@"\" + "POP3.MessageMeta.state";
                string OutboxPath = subDir + @"\" + "OutboxMessages.state";
                string SentboxPath = subDir + @"\" + "SentMessages.state";
                string InboxPath = subDir + @"\" + "InboxMessages.state";

                // app presenter initialize with variables
                this.DataContext = new ApplicationPresenter(this, new POP3Repository(POP3QueueFileName), 
                    new OutboxMessageRepository(OutboxPath), new SentMessageRepository(SentboxPath)
                    , new InboxMessageRepository(InboxPath));

                // _appPresenter and the Presenter property refer to this same object from here on.
                // Every later step in this method and the timers depend on it, and
                // CheckForAgentStatusFile returns early while it is null.
                _appPresenter = this.DataContext as ApplicationPresenter;

                // Called directly with a null event, so CheckForAgentStatusFile takes its startup
                // branch. That branch recreates the status file only when it is missing and the
                // agent is running. It needs the watcher set up by SetFileSystemEvents, which the
                // constructor runs first.
                CheckForAgentStatusFile(null, null);
                this.tabInbox.Focus();
                this.menu.Presenter = _appPresenter;
                this._contactList = _appPresenter.ContactList;
                // Must follow the presenter creation, because the profile, the sort state and the
                // date of birth are all read from _appPresenter.
                restoreUserPreference();
                // SystemTimer1 starts ticking here, but each tick returns early until
                // dbg.POP3Ready is set at the end of LaunchClientUI2.
                StartSystemTimer1();

            }
            catch (System.Exception exc)
            {
                dbg.ShowUser(exc.ToString(), "System Error");
            }

            // Years are listed newest first, from 2012 down to 1900, 113 entries formatted with
            // four digits. Setting Text to BirthYYYY afterwards selects the restored year, or the
            // default year if nothing was restored.
            for (int i = 2012; i >= 1900; i--)
                cboBirthYYYY.Items.Add(i.ToString("D4"));
            cboBirthYYYY.Text = BirthYYYY;
           
            // Months 01 to 12 and days 01 to 31, zero-padded to two digits to match the "D2"
            // strings that restoreUserPreference produces. The day list does not depend on the
            // chosen month.
            for (int i = 1; i < 13; i++)
                cboBirthMM.Items.Add(i.ToString("D2"));
            cboBirthMM.Text = BirthMM;


            for (int i = 1; i < 32; i++)
                cboBirthDD.Items.Add(i.ToString("D2"));
            cboBirthDD.Text = BirthDD;


            mainUILaunched = true;
        }

        #region Restore Client State

        /// <summary>
        /// Loads the saved window geometry and the three sort pairs from the user's profile. It
        /// also splits the stored date of birth into the BirthDD, BirthMM and BirthYYYY strings and
        /// pushes them into the combo boxes. Any exception is reported through dbg.Show, and the
        /// remaining fields keep their current values.
        /// </summary>
        void restoreUserPreference()
        {
            try
            {
                // The repository is created on demand here and again in SaveUserPreference, so
                // whichever runs first creates it.
                if (_allProfileRepository == null) _allProfileRepository = new ProfileRepository();

                _UserProfile = _appPresenter.MyProfile;

                // With no profile, nothing is restored: the window keeps its start size, the sort
                // state keeps its static defaults and the birth fields keep their initial values.
                if (_UserProfile != null)
                {
                    _userPreference = _UserProfile.UserPreference;

                    // Preferences restore the window position as well as its size. No check is
                    // made that the stored Top and Left still lie on a connected screen.
                    if (_userPreference != null)
                    {
                        this.Width = _userPreference.WindowWidth;
                        this.Height = _userPreference.WindowHeight;
                        this.Top = _userPreference.WindowTop;
                        this.Left = _userPreference.WindowLeft;
                        this.TopGrid.Height = _userPreference.TopGridHeight;
                        this.TopGrid.Width = _userPreference.TopGridWidth;
                        _inboxlastSortBy = _userPreference.InboxlastSortBy;
                        _outboxlastSortBy = _userPreference.OutboxlastSortBy;
                        _sentlastSortBy = _userPreference.SentlastSortBy;
                        _inboxlastDirection = _userPreference.InboxlastDirection;
                        _outboxlastDirection = _userPreference.OutboxlastDirection;
                        _sentlastDirection = _userPreference.SentlastDirection;
                    }

                    // Replaces the profile's birth date with the presenter's value before parsing
                    // it, so the presenter's value wins over whatever the profile held.
                    _UserProfile.BirthDate = _appPresenter.MyBirthDate;
                    if (_UserProfile.BirthDate != "")
                    {
                        try
                        {
                            // DateTime.Parse uses the current culture. A stored "MM/DD/YYYY"
                            // string from DateSelected parses as intended only under a month-first
                            // culture. A null value throws ArgumentNullException, and any failure
                            // lands in the catch block that applies the defaults.
                            DateTime dt = DateTime.Parse(_UserProfile.BirthDate);
                            BirthDD = dt.Day.ToString("D2");
                            BirthMM = dt.Month.ToString("D2");
                            BirthYYYY = dt.Year.ToString("D4");
                        }
                        catch (Exception)
                        {
                            BirthDD = "01";
                            BirthMM = "01";
                            BirthYYYY = "1980";
                        }
                    }
                    else
                    {
                        BirthDD = "01";
                        BirthMM = "01";
                        BirthYYYY = "1980";
                    }

                    cboBirthYYYY.Text = BirthYYYY;
                    cboBirthMM.Text = BirthMM;
                    cboBirthDD.Text = BirthDD;
                }
            }
            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "restoreUserPreference");
            }
        }

        /// <summary>
        /// Copies the current window geometry and all six sort fields into the preference object,
        /// attaches it to the profile and saves the profile. Missing preference, profile or
        /// repository objects are created first, so the save is always attempted. Failures are
        /// reported through dbg.Show and not rethrown. OnUnloaded1 calls this during close.
        /// </summary>
        void SaveUserPreference()
        {
            try
            {
                if (_userPreference == null)
                    _userPreference = new UserPreference();

                _userPreference.WindowWidth = this.Width;
                _userPreference.WindowHeight = this.Height;
                _userPreference.WindowTop = this.Top;
                _userPreference.WindowLeft = this.Left;
                _userPreference.TopGridHeight = this.TopGrid.Height;
                _userPreference.TopGridWidth = this.TopGrid.Width;
                _userPreference.InboxlastSortBy = _inboxlastSortBy;
                _userPreference.OutboxlastSortBy = _outboxlastSortBy;
                _userPreference.SentlastSortBy = _sentlastSortBy;
                _userPreference.InboxlastDirection = _inboxlastDirection;
                _userPreference.OutboxlastDirection = _outboxlastDirection;
                _userPreference.SentlastDirection = _sentlastDirection;

                // If no profile was loaded at startup, a fresh Profile holding only the
                // preferences is saved.
                if (_UserProfile == null) _UserProfile = new Profile();

                _UserProfile.UserPreference = _userPreference;

                if (_allProfileRepository == null) _allProfileRepository = new ProfileRepository();

                _allProfileRepository.Save(_UserProfile);
            }
            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "SaveUserPreference");
            }
        }
        #endregion

        /// <summary>
        /// Process.Start with a URL string hands it to the shell, which opens it with the
        /// registered handler, normally the default browser.
        /// </summary>
        private void FeedBack_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("http://support.vendor.example/");
        }

       


        /// <summary>
        /// Second startup stage, run on a separate STA worker thread started by the constructor. It
        /// re-reads the launch arguments and makes sure the agent and media folders exist, showing
        /// AgentSettings2 when settings are missing. It then downloads and sorts mail and opens any
        /// message or attachment passed on the command line. Finally it starts SystemTimer2 and
        /// sets dbg.POP3Ready, which unblocks SystemTimer1_Tick. screenProgress is advanced in
        /// steps: 15, 20 or 25, 80, 90, 98, 100.
        /// </summary>
        void LaunchClientUI2()
        {
            try
            {
                RFStruct rfstruct = null;

                // Network statistics are updated at the start and again near the end of startup.
                dbg.UpdateNetworkStats();

                try
                {
                    // Re-parses the command line independently of CreateAppEnvironment, so both
                    // stages see the same launch files.
                    rfstruct = ProcessLaunchParameters();

                    string subDir = NorrefenGlobals.AgentPath();
                    if (!System.IO.Directory.Exists(subDir))
                    {
                        System.IO.Directory.CreateDirectory(subDir);
                    }

                    // _setting was loaded in CreateAppEnvironment, which the constructor calls
                    // before starting this thread. An empty or null AgentMediaRoot makes
                    // Directory.Exists false and CreateDirectory throw, which ends the folder
                    // phase in the catch block below.
                    string subDir2 = _setting.AgentMediaRoot;
                    if (!System.IO.Directory.Exists(subDir2))
                    {
                        System.IO.Directory.CreateDirectory(subDir2);
                    }    
                    
                    subDir = NorrefenGlobals.AgentPath() + @"\inbox";
                    if (!System.IO.Directory.Exists(subDir))
                    {
                        System.IO.Directory.CreateDirectory(subDir);
                    }
                    subDir = NorrefenGlobals.AgentPath() + @"\incoming";
                    if (!System.IO.Directory.Exists(subDir))
                    {
                        System.IO.Directory.CreateDirectory(subDir);
                    }
                    subDir = NorrefenGlobals.AgentPath() + @"\object_store";
                    if (!System.IO.Directory.Exists(subDir))
                    {
                        System.IO.Directory.CreateDirectory(subDir);
                    }
                    subDir = NorrefenGlobals.AgentPath() + @"\submit";
                    if (!System.IO.Directory.Exists(subDir))
                    {
                        System.IO.Directory.CreateDirectory(subDir);
                    }
                    subDir = NorrefenGlobals.AgentPath() + @"\tmp";
                    if (!System.IO.Directory.Exists(subDir))
                    {
                        System.IO.Directory.CreateDirectory(subDir);
                    }

                    subDir = subDir2 + @"\incoming";
                    if (!System.IO.Directory.Exists(subDir))
                    {
                        System.IO.Directory.CreateDirectory(subDir);
                    }
                    subDir = subDir2 + @"\submit";
                    if (!System.IO.Directory.Exists(subDir))
                    {
                        System.IO.Directory.CreateDirectory(subDir);
                    }

                    
                    subDir = NorrefenGlobals.AgentPath() ;
                    if (!System.IO.Directory.Exists(subDir))
                    {
                        System.IO.Directory.CreateDirectory(subDir);
                    }

                    // The default agent properties file. It is checked whenever no agent settings
                    // file was passed on the command line.
                    string agentProperties = subDir + @"\ScaylAgent.properties";

                    screenProgress = 15;
                    bool doneyet = false;
                    // This branch is taken only when ProcessLaunchParameters returned null. A
                    // missing default properties file opens the settings dialog; an existing one
                    // only advances progress.
                    if (rfstruct == null)
                    {
                        screenProgress = 20;
                        if (!System.IO.File.Exists(agentProperties))
                        {
                            AgentSettings2 f = new AgentSettings2();
                            f.ShowDialog();
                            if (f.Offline == 0)
                                offlineMode = true;
                        }
                        else
                            screenProgress = 25;
                    }
                    else
                    {
                        // Launched with a message or attachment but without an agent settings
                        // file. When the default properties file exists, WriteAgentSettings runs
                        // without a dialog and reports its own progress through the ref argument.
                        if (rfstruct.AgentSettingFile == null)
                        {
                            if (!System.IO.File.Exists(agentProperties))
                            {
                                AgentSettings2 f = new AgentSettings2();
                                f.ShowDialog();
                                if (f.Offline == 0)
                                    offlineMode = true;
                            }
                            else
                            {
                                screenProgress = 25;
                                AgentSettings2 f = new AgentSettings2();
                                f.WriteAgentSettings(ref screenProgress);
                                if (f.Offline == 0)
                                    offlineMode = true;
                            }

                        }
                        else
                        {
                            // An agent settings file path was given. If the file is missing, the
                            // dialog is shown. Otherwise the running processes are scanned for a
                            // name containing "NorrefenAgent " followed by that path.
                            if (!System.IO.File.Exists(rfstruct.AgentSettingFile))
                            {
                                AgentSettings2 f = new AgentSettings2();
                                f.ShowDialog();
                                if (f.Offline == 0)
                                    offlineMode = true;
                            }
                            else
                            {
                                // Process.ProcessName holds only the executable name without
                                // arguments, so a match depends on the process name itself
                                // containing the whole string.
                                string exeName2 = "NorrefenAgent" + " " + rfstruct.AgentSettingFile;
                                foreach (Process p in Process.GetProcesses())
                                {
                                    if (p.ProcessName.Contains(exeName2))
                                    {
                                        doneyet = true;
                                    }
                                }
                                screenProgress = 80;
                            }
                        }
                    }
                    // Progress jumps to 90 unless the agent scan above set doneyet, in which case
                    // it stays at 80.
                    if (!doneyet)
                        screenProgress = 90;
                }
                catch (System.Exception exc)
                {
                    dbg.Show(exc.ToString());
                }

                try
                {
                    // inPOP3 is raised around the first download and sort, so SystemTimer2 ticks
                    // during this window skip their own download. The catch below also clears it,
                    // so shutdown is not blocked by a failed start.
                    inPOP3 = true;
                    _appPresenter.DownloadPOP3();
                    _appPresenter.DisplayInboxList();

                    // The sent list is sorted before the inbox. Both go through wrappers that
                    // report errors through dbg.Show rather than aborting startup.
                    defaultSentSortOrder();
                    defaultInboxSortOrder();
                    
                    // Transmission and node status are refreshed only after the flag is cleared.
                    // An exception in them still reaches the catch block, which clears inPOP3
                    // again.
                    inPOP3 = false;

                    _appPresenter.UpdateAllTransmissionInfo();
                    _appPresenter.UpdateNodeStatus();
                    _appPresenter.UpdateTransmissionInfo(false, false);

                    // A message carried by the launch file takes priority. An attachment path is
                    // considered only when the launch file held no message.
                    if (rfstruct != null)
                    {
                        if (rfstruct.MsgMeta != null)
                        {
                            MessageMeta m = messageFromFile(rfstruct);
                            if (m != null)
                            {
                                _appPresenter.OpenInboxMessage(m);
                            }
                        }
                        else
                        {
                            // Wraps a bare attachment path in a new MessageMeta holding one
                            // AttachmentMeta. Its size comes from FileInfo.Length in bytes, so a 2
                            // MB file gives size = 2097152.
                            if (rfstruct.AttachmentFile != null && System.IO.File.Exists(rfstruct.AttachmentFile))
                            {
                                MessageMeta m = new MessageMeta();
                                AttachmentMeta am = new AttachmentMeta();
                                am.FilePath = rfstruct.AttachmentFile;
                                FileInfo info = new FileInfo(am.FilePath);
                                am.size = info.Length;

                                m.Attachments.Add(am);
                                _appPresenter.OpenAttachment(m);
                            }

                        }
                    }
                }
                catch (System.Exception exc)
                {
                    inPOP3 = false;
                    dbg.Show(exc.ToString(), "TorvoTra error");
                }

                screenProgress = 98;

                // Asynchronous reading of the agent's stderr and stdout starts only once startup
                // is done. Each Begin call throws if the process was not started with that stream
                // redirected; the two are tried separately so one failure does not stop the other.
                if (dbg.AgentProcess != null)
                {
                    try
                    {
                        dbg.AgentProcess.BeginErrorReadLine();
                    }
                    catch (System.Exception exc)
                    {
                        dbg.Show(exc.ToString(), "stderror redirect not working");
                    }
                    try
                    {
                        dbg.AgentProcess.BeginOutputReadLine();
                    }
                    catch (System.Exception exc)
                    {
                        dbg.Show(exc.ToString(), "stdoutput redirect not working");
                    }
                }

                // In offline mode SystemTimer2 is never created, so there is no periodic
                // DownloadPOP3 call.
                if (!offlineMode)
                    StartSystemTimer2();

                screenProgress = 100;
                doneSplash = true;
                dbg.logSystemInfo();
                dbg.UpdateNetworkStats();
                dbg.logbandwidth();
                // dbg.POP3Ready is the gate checked at the top of SystemTimer1_Tick. Until this
                // line runs, every 3-second tick returns at once.
                dbg.POP3Ready = true;
                dbg.Show("POP3 is ready", "POP3 ready");
            }
            catch (System.Exception exc)
            {
                dbg.ShowUser(exc.ToString(), "System Error");
            }
        }

        /// <summary>
        /// Builds the profile's birth date as "MM/DD/YYYY" from the three combo boxes' text and
        /// mirrors the parts into the Birth fields. Nothing is saved until Save_Profile hands the
        /// date to the presenter. If no profile was loaded, _UserProfile is null and the first line
        /// throws.
        /// </summary>
        private void DateSelected(object sender, EventArgs e)
        {
                _UserProfile.BirthDate = this.cboBirthMM.Text + "/" + this.cboBirthDD.Text + "/" + this.cboBirthYYYY.Text;

                BirthMM = this.cboBirthMM.Text;
                BirthDD = this.cboBirthDD.Text;
                BirthYYYY = this.cboBirthYYYY.Text;

        }

        /// <summary>
        /// Runs the server check. When it fails, the user must accept offline work and then pass
        /// the AgentSettings2 dialog, which is opened with Offline = 1 and an empty password. Only
        /// a dialog that comes back with Offline == 0 enables offline mode; answering No, or any
        /// other dialog result, ends the process with exit code 0.
        /// </summary>
        private void OfflineSecurity()
        {
            bool canUpdate= checkOnlineStatus();

            if (!canUpdate)
            {
                MessageBoxResult r = MessageBox.Show("No server connection.  Do you wish to work offline?", "Work Offline", MessageBoxButton.YesNo);

                if (r != MessageBoxResult.Yes)
                    System.Environment.Exit(0);

                AgentSettings2 f = new AgentSettings2();
                f.Offline = 1;
                f.txtPassword.Password = String.Empty;
                f.ShowDialog();
                if (f.Offline == 0)
                {
                    offlineMode = true;
                    return;
                }

                dbg.ShowUser("For security reason, you are not authorized to open the mails in offline mode, will exit", "exit app");
                System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// Startup environment step called by the constructor before any UI exists. It writes the
        /// start entries through dbg.Show, creates the client maildir and agent folder trees, and
        /// loads the first stored Setting (or a new one) into _setting. It returns 0 to continue. A
        /// nonzero code from dbg.logEnvironment is returned as is, and -1 means an AgentSettings2
        /// dialog ended with a nonzero Result; the constructor exits on any nonzero value.
        /// </summary>
        int CreateAppEnvironment()
        {
            int result = 0;
            RFStruct rfstruct = null;

            dbg.UpdateNetworkStats();

            // The launch arguments decide below whether the agent settings dialog is needed.
            // LaunchClientUI2 parses them again later on its own.
            rfstruct = ProcessLaunchParameters();

            dbg.UpdateNetworkStats();

            string subDir = NorrefenGlobals.NorrefenDataPath();
            if (!System.IO.Directory.Exists(subDir))
            {
                System.IO.Directory.CreateDirectory(subDir);
            }

            dbg.Show(this.Title, "Client Started");
            dbg.Show("Log ID: " + System.Guid.NewGuid().ToString());
            dbg.Show("Log file location: " + subDir + @"\" + "ClientLog.txt");
            // Returning here skips all folder creation and the settings load, but the constructor
            // exits on a nonzero result anyway.
            result = dbg.logEnvironment();
            if (result != 0)
                return result;


            string subDir2 = string.Empty;

            subDir = NorrefenGlobals.ClientPath();
            if (!System.IO.Directory.Exists(subDir))
            {
                System.IO.Directory.CreateDirectory(subDir);
            }
            subDir2 = subDir + @"\maildir";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }
            subDir2 = subDir + @"\maildir\inbox";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }
            subDir2 = subDir + @"\maildir\outgoing";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }
            subDir2 = subDir + @"\maildir\sent";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }
            subDir2 = subDir + @"\incoming";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }

            subDir2 = subDir + @"\AppData";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }

            // Only the first stored Setting is used, and any others are ignored. An empty store
            // gives a default Setting, whose AgentMediaRoot LaunchClientUI2 then relies on.
            SettingRepository _setRepo = new SettingRepository();
            IList<Setting> settings = _setRepo.FindAll();

            if (settings.Count > 0)
            {
                _setting = settings.ElementAt(0);
            }
            else
            {
                _setting = new Setting();
            }


            subDir = NorrefenGlobals.ClientPath();
            if (!System.IO.Directory.Exists(subDir))
            {
                System.IO.Directory.CreateDirectory(subDir);
            }
            subDir2 = subDir;
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }
            subDir2 = subDir2 + @"\incoming";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }


            subDir = NorrefenGlobals.ClientPath() + @"\AppData";
            if (!System.IO.Directory.Exists(subDir))
            {
                System.IO.Directory.CreateDirectory(subDir);
            }

            subDir2 = string.Empty;

            // The agent folder set (inbox, incoming, object_store, submit, tmp) is created here
            // and again at the start of LaunchClientUI2. Directory.Exists makes the second pass a
            // no-op when the folders already exist.
            subDir = NorrefenGlobals.AgentPath();
            if (!System.IO.Directory.Exists(subDir))
            {
                System.IO.Directory.CreateDirectory(subDir);
            }
            subDir2 = subDir;
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }
            subDir2 = subDir + @"\inbox";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }
            subDir2 = subDir + @"\incoming";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }
            subDir2 = subDir + @"\object_store";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }
            subDir2 = subDir + @"\submit";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }
            subDir2 = subDir + @"\tmp";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }


            subDir2 = subDir + @"\incoming";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }
            subDir2 = subDir + @"\submit";
            if (!System.IO.Directory.Exists(subDir2))
            {
                System.IO.Directory.CreateDirectory(subDir2);
            }

            subDir = NorrefenGlobals.AgentPath();
            if (!System.IO.Directory.Exists(subDir))
            {
                System.IO.Directory.CreateDirectory(subDir);
            }

            // Same decision tree as in LaunchClientUI2, but here the dialog's Result is also
            // checked: a nonzero Result turns into the -1 return that aborts startup. When a
            // settings file exists, no dialog is shown and result stays 0.
            string agentProperties = subDir + @"\ScaylAgent.properties";
            if (rfstruct == null)
            {
                if (!System.IO.File.Exists(agentProperties))
                {
                    AgentSettings2 f = new AgentSettings2();
                    f.ShowDialog();
                    if (f.Result != 0)
                        result = -1;
                    if (f.Offline == 0)
                        offlineMode = true;
                }
            }
            else
            {
                if (rfstruct.AgentSettingFile == null)
                {
                    if (!System.IO.File.Exists(agentProperties))
                    {
                        AgentSettings2 f = new AgentSettings2();
                        f.ShowDialog();
                        if (f.Result != 0)
                            result = -1;
                        if (f.Offline == 0)
                            offlineMode = true;
                    }

                }
                else
                {
                    if (!System.IO.File.Exists(rfstruct.AgentSettingFile))
                    {
                        AgentSettings2 f = new AgentSettings2();
                        f.ShowDialog();
                        if (f.Result != 0)
                            result = -1;
                        if (f.Offline == 0)
                            offlineMode = true;
                    }
                }
            }

            return result;

        }

        /// <summary>
        /// Counts running processes with exactly this name, without the .exe suffix. Errors are
        /// reported and counted as 0, which callers treat as "not running".
        /// </summary>
        private int GetProcessCount(String processName)
        {
            try
            {
                return Process.GetProcessesByName(processName).ToList().Count;
            }
            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "GetProcessCount");
                return 0;
            }
        }

        /// <summary>
        /// Resolves every configured file and folder name to a full path under Program Files or the
        /// roaming AppData folder. It creates the executable and agent-file folders if missing, and
        /// marks the user as registered when the agent properties file exists. It must run before
        /// CheckForRunningInstance, CheckForUserRegistration and CheckForUpdates, which use these
        /// paths. An exception leaves the later fields empty and userRegistered false.
        /// </summary>
        private void ReadAppConfig()
        {
            try
            {
                // Agent process name
                agentProcessName = norrefen.Properties.Settings.Default.AgentProcessName;

                // Create and build executable location
                fullExecutableLocation = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                                                                norrefen.Properties.Settings.Default.ExecutableLocation);

                // Creating the executable folder under Program Files normally needs write rights
                // there. Without them CreateDirectory throws and the rest of this method is
                // skipped.
                if (!Directory.Exists(fullExecutableLocation))
                {
                    Directory.CreateDirectory(fullExecutableLocation);
                }

                // Agent executable name
                fullAgentExecutableName = System.IO.Path.Combine(fullExecutableLocation,
                                                                    norrefen.Properties.Settings.Default.AgentExecutableName);

                // Create and build agent files location
                fullAgentFilesLocation = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                                                                norrefen.Properties.Settings.Default.AgentFilesLocation);

                if (!Directory.Exists(fullAgentFilesLocation))
                {
                    Directory.CreateDirectory(fullAgentFilesLocation);
                }

                // create and build client data location
                fullClientDataFolderName = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                        norrefen.Properties.Settings.Default.NorrefenDataLocation + "\\" + norrefen.Properties.Settings.Default.TempFolder);

                // Log file name
                fullLogFileName = System.IO.Path.Combine(fullAgentFilesLocation,
                                                                norrefen.Properties.Settings.Default.LogFileName);

                // Agent status file name
                fullAgentStatusFileName = System.IO.Path.Combine(fullAgentFilesLocation,
                                                                    norrefen.Properties.Settings.Default.AgentStatusFileName);

                // Agent properties file name
                fullAgentPropertiesFileName = System.IO.Path.Combine(fullAgentFilesLocation,
                                                                        norrefen.Properties.Settings.Default.AgentPropertiesFileName);

                // Agent tray executable name
                fullAgentTrayExecutableName = System.IO.Path.Combine(fullExecutableLocation,
                                                                        norrefen.Properties.Settings.Default.AgentTrayExecutableName);

                // Client executable name
                fullClientExecutableName = System.IO.Path.Combine(fullExecutableLocation,
                                                                        norrefen.Properties.Settings.Default.ClientExecutableName);
                // Registration is inferred from the properties file alone; its contents are not
                // read.
                if (File.Exists(fullAgentPropertiesFileName))
                {
                    userRegistered = true;
                }
            }
            catch (System.Exception exc)
            {
                dbg.Show(String.Format("exception message = {0}", exc.ToString()), "ReadAppConfig");
            }
        }

        /// <summary>
        /// Starts the tray executable with its own folder as working directory, so any relative
        /// paths it uses resolve against the install folder.
        /// </summary>
        private void startNorrefenManager()
        {
            System.Diagnostics.ProcessStartInfo startInfo = 
                new System.Diagnostics.ProcessStartInfo(fullAgentTrayExecutableName);
            startInfo.WorkingDirectory = fullExecutableLocation;

            System.Diagnostics.Process.Start(startInfo);            
        }

        /// <summary>
        /// Keeps exactly one tray process. Two or more already running ends this client; exactly
        /// one means nothing to do; none means start it. Example: a count of 1 returns at once, a
        /// count of 0 calls startNorrefenManager.
        /// </summary>
        private void CheckForRunningInstance()
        {
            Int32 trayProcessCount = GetProcessCount(norrefen.Properties.Settings.Default.AgentTrayProcessName);

            // if more than 1 instance running, exit
            if (trayProcessCount > 1)
            {
                Environment.Exit(0);
            }

            if (trayProcessCount == 1)
            {
                return;
            }

            startNorrefenManager();
        }

        /// <summary>
        /// For an unregistered user: shows a notice, starts the tray if it is not running, drops an
        /// empty trigger file in the client data folder, then exits. The tray watches for that file
        /// to open the manager, so the file must be written before Environment.Exit. If anything
        /// throws before the exit, the error is reported and the client keeps starting.
        /// </summary>
        private void CheckForUserRegistration()
        {
            try
            {
                if (!userRegistered)
                {
                    dbg.ShowUser("You have not registered your Norrefen account yet.  To activate your Norrefen application, please register your account now.", "User Not Registered");
                    if (GetProcessCount(norrefen.Properties.Settings.Default.AgentTrayProcessName) == 0)
                    {
                        // special process start info is required to prevent errors
                        ProcessStartInfo startInfo = new ProcessStartInfo(fullAgentTrayExecutableName);
                        startInfo.WorkingDirectory = fullExecutableLocation;
                        Process.Start(startInfo);
                    } 

                    // The trigger file's folder may not exist yet, because ReadAppConfig only
                    // builds its path without creating it.
                    if (!Directory.Exists(fullClientDataFolderName))
                    {
                        Directory.CreateDirectory(fullClientDataFolderName);
                    }

                    // create the file that the tray will watch for to invoke the manager
                    File.WriteAllLines(System.IO.Path.Combine(fullClientDataFolderName,
                        norrefen.Properties.Settings.Default.NorrefenManagerTriggerFileName), 
                        new string[] {});

                    // exit the client
                    Environment.Exit(0);
                }
            }
            catch (System.Exception exc)
            {
                dbg.Show(String.Format("exception message = {0}", exc.ToString()), "CheckForUserRegistration");
            }
        }

        /// <summary>
        /// Paths filled in by ReadAppConfig. They stay empty if configuration reading fails, and
        /// the methods that combine or start them will then throw.
        /// </summary>
        String agentProcessName = String.Empty;

        String fullAgentExecutableName = String.Empty;

        String fullAgentFilesLocation = String.Empty;

        String fullAgentPropertiesFileName = String.Empty;

        String fullAgentStatusFileName = String.Empty;

        String fullAgentTrayExecutableName = String.Empty;

        String fullClientExecutableName = String.Empty;

        String fullExecutableLocation = String.Empty;

        String fullLogFileName = String.Empty;

        String fullClientDataFolderName = String.Empty;

        /// <summary>
        /// Tracks keyboard focus through ShellGotFocus and ShellLostFocus; no logic in this class
        /// reads it.
        /// </summary>
        private bool ShellFocus = true;

        /// <summary>
        /// Birth date parts as two- and four-digit strings. They start at a fixed default and are
        /// replaced by restoreUserPreference or DateSelected.
        /// </summary>
        String BirthMM = "01", BirthDD = "01", BirthYYYY = "1980";


        /// <summary>
        /// Startup order matters. Unhandled-exception hook, config paths, tray instance,
        /// registration, update check, agent process and file watchers, second-client check,
        /// environment build, then the two UI stages. Each gate calls Environment.Exit rather than
        /// returning, so no window is shown on failure. LaunchClientUI runs on this thread;
        /// LaunchClientUI2 runs on a separate STA worker that this constructor does not wait for.
        /// </summary>
        public Shell3()
        {
            try
            {
                #region System settings

                // Hooked first so that crashes during any later step are reported and the process
                // is ended.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                ReadAppConfig();
                CheckForRunningInstance();
                CheckForUserRegistration();
                // A false result means the user chose to download a newer version; the client
                // exits so it can be replaced.
                if (!CheckForUpdates())
                {
                    Environment.Exit(0);
                }
                
                // The watcher must exist before LaunchClientUI calls CheckForAgentStatusFile,
                // which reads watcher.Path and watcher.Filter.
                SetProcessEvents();

                SetFileSystemEvents();

                int result = -1;
                mainUILaunched = false;

                // The current process is included in this list, so a length of 2 or more means
                // another client is already running. The newcomer exits.
                Process[] clients = Process.GetProcessesByName(norrefen.Properties.Settings.Default.ClientProcessName);

                //if there's 2 process running, exit the current one.
                if (clients.Length >= 2)
                {
                    Environment.Exit(0);
                }

                #endregion


                result = CreateAppEnvironment();

                if (result != 0)
                {
                    Environment.Exit(0);
                }

                // The splash is updated to 10, 40 and 100 and closed before the worker finishes.
                // The static screenProgress values set by LaunchClientUI2 are not passed to it by
                // the code here.
                splashScreen = new SSplashScreen();
                splashScreen.UpdateProgress(10);
                Cursor = System.Windows.Input.Cursors.Wait;

                // LaunchClientUI must finish on this thread first, because the worker thread uses
                // _appPresenter and the folders it creates.
                if (!mainUILaunched) LaunchClientUI();
                splashScreen.UpdateProgress(40);
                // STA apartment is needed because the worker may open WPF dialogs such as
                // AgentSettings2.
                Thread worker = new Thread(new ThreadStart(LaunchClientUI2));
                worker.SetApartmentState(ApartmentState.STA);
                worker.Start();
                splashScreen.UpdateProgress(100);

                splashScreen.Close();
                Cursor = System.Windows.Input.Cursors.Arrow;
            }

            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "launch client");
            }
        }

        /// <summary>
        /// Any unhandled exception on any thread is reported and ends the process at once with exit
        /// code 0, without saving state.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            dbg.Show(e.ExceptionObject.ToString(), "launch client");
            Environment.Exit(0);
        }

        /// <summary>
        /// Static progress value shared with the worker thread. LaunchClientUI2 and the ref call
        /// into WriteAgentSettings write it without locking.
        /// </summary>
        static SSplashScreen splashScreen = null;
        static int screenProgress = 0;

        /// <summary>
        /// Watches only the agent status file in the agent files folder, creating that folder
        /// first, because FileSystemWatcher.Path must point to an existing directory. All four
        /// change kinds go to CheckForAgentStatusFile. Watcher events are raised on worker threads,
        /// so that handler runs off the UI thread.
        /// </summary>
        private void SetFileSystemEvents()
        {
            watcher = new FileSystemWatcher();

            // create and build Norrefen data location
            String DataFolderName = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                        norrefen.Properties.Settings.Default.AgentFilesLocation);

                if (!Directory.Exists(DataFolderName))
                {
                    Directory.CreateDirectory(DataFolderName);
                }

            watcher.Path = DataFolderName;

            // Watch for changes in LastWrite and directory names.
            watcher.NotifyFilter = ((NotifyFilters.FileName | NotifyFilters.DirectoryName) |
                                                             NotifyFilters.LastWrite) |
                                                             NotifyFilters.LastAccess;

            // Watch only the Norrefen status file
            watcher.Filter = norrefen.Properties.Settings.Default.AgentStatusFileName;

            // Add event handlers
            watcher.Changed += new FileSystemEventHandler(CheckForAgentStatusFile);
            watcher.Created += new FileSystemEventHandler(CheckForAgentStatusFile);
            watcher.Deleted += new FileSystemEventHandler(CheckForAgentStatusFile);
            watcher.Renamed += new RenamedEventHandler(CheckForAgentStatusFile);

            // Begin watching.
             watcher.EnableRaisingEvents = true;

            
        }

        private FileSystemWatcher watcher = null;

        /// <summary>
        /// Sets the presenter's connection text from whether any agent process is running. If the
        /// agent is running and the status file is gone, it writes an empty status file again. A
        /// null e means a direct startup call, so the file's existence is checked; otherwise only a
        /// Deleted event triggers the rewrite. Writing the file raises a Created event, which
        /// reaches this handler again but finds the file present.
        /// </summary>
        private void CheckForAgentStatusFile(Object source, FileSystemEventArgs e)
        {
            // Watcher events can fire before LaunchClientUI has created the presenter; they are
            // ignored until then.
            if (_appPresenter == null) return;
            String statusFilePath = System.IO.Path.Combine(watcher.Path, watcher.Filter);

            // see if we can get a process by the name that we are looking for
            List<Process> agentProcess = Process.GetProcessesByName(norrefen.Properties.Settings.Default.AgentProcessName).ToList();

            // if we have at least one process we are up, else we aren't
            if (agentProcess.Count > 0)
            {
                _appPresenter.ConnectionStatus = "You are : Connecting... ";

                // bring the file back, if it was deleted AND if the agent is running, else leave it alone
                if ((null == e && !File.Exists(statusFilePath)) || (null != e && e.ChangeType == WatcherChangeTypes.Deleted))
                {
                    // WriteAllLines with an empty array creates a zero-length file, or empties an
                    // existing one.
                    File.WriteAllLines(statusFilePath, new String[] { });
                }
            }
            else
            {
                _appPresenter.ConnectionStatus = "You are : Disconnected.";
            }
        }

        /// <summary>
        /// Subscribes to the exit of the first running agent process found at startup. If the agent
        /// starts later, or more than one is running, only this one process is observed.
        /// </summary>
        private void SetProcessEvents()
        {
            List<Process> agentProcess = Process.GetProcessesByName(norrefen.Properties.Settings.Default.AgentProcessName).ToList();

            // if we have at least one process we are up, else we aren't
            if (agentProcess.Count > 0)
            {
                // EnableRaisingEvents must be true before Exited is raised for an already running
                // process.
                this.agentProcess = agentProcess[0];
                this.agentProcess.EnableRaisingEvents = true;
                this.agentProcess.Exited += new EventHandler(agentProcess_Exited);
            }
        }

        private Process agentProcess;

        /// <summary>
        /// Raised on a worker thread when the agent exits; only the status text changes.
        /// </summary>
        private void agentProcess_Exited(object sender, EventArgs e)
        {
            if (_appPresenter != null) _appPresenter.ConnectionStatus = "You are : Disconnected.";
        }

        /// <summary>
        /// Downloads the release descriptor into the client data folder, reads the "release" column
        /// of the first row of the first table, and compares it with this assembly's version. It
        /// returns false only when a newer release exists and the user agrees to download it, after
        /// opening the download page. Any exception, such as no network, a missing column or a
        /// malformed version, is swallowed and returns true, so startup continues.
        /// </summary>
        private bool CheckForUpdates()
        {
            Boolean retValue = true;

            try
            {
                if (!Directory.Exists(fullClientDataFolderName))
                {
                    Directory.CreateDirectory(fullClientDataFolderName);
                }

                String updateFileName = System.IO.Path.Combine(fullClientDataFolderName,
                                                               norrefen.Properties.Settings.Default.UpdateFileName);

                WebClient webClient = new WebClient();
                webClient.DownloadFile("http://updates.vendor.example/version_win/current.xml", updateFileName);

                if (File.Exists(updateFileName))
                {
                    DataSet updateData = new DataSet();
                    // DataSet.ReadXml infers the tables from the XML shape; only the first
                    // inferred table and its first row are used.
                    updateData.ReadXml(updateFileName);

                    if (updateData.Tables.Count > 0)
                    {
                        DataTable updateTable = updateData.Tables[0];

                        if (updateTable.Rows != null && updateTable.Rows.Count > 0)
                        {
                            DataRow updateRow = updateTable.Rows[0];
                            String release = (String)updateRow["release"];
                            Version releaseVersion = new Version(release);
                            Version clientVersion = Assembly.GetExecutingAssembly().GetName().Version;

                            if (clientVersion < releaseVersion)
                            {
                                MessageBoxResult result = System.Windows.MessageBox.Show(String.Format("A newer version ({0}) of Norrefen is available.{1}Would you like to download it now?", release, Environment.NewLine), "Norrefen - New Version", MessageBoxButton.YesNo, MessageBoxImage.Question);
                                if (result == MessageBoxResult.Yes)
                                {
                                    result = System.Windows.MessageBox.Show(String.Format("You will now be directed to the Norrefen website to download the new version.{0}{0}Follow the instructions for downloading the new client, install{0}and you will be good to go!", Environment.NewLine), "Norrefen - New Version", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                                    Uri UpdateUri = new Uri("http://www.vendor.example/download/");
                                    Process.Start(UpdateUri.AbsoluteUri);

                                    // Any answer other than Yes leaves the result true, and the
                                    // outdated client keeps running.
                                    retValue = false;
                                }
                                else
                                {
                                    retValue = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return retValue;
        }

        /// <summary>
        /// Returns the message carried in the launch struct, or null when there is no struct or no
        /// message. The first MessageMeta allocation is always discarded.
        /// </summary>
        private MessageMeta messageFromFile(RFStruct rfstruct)
        {
            MessageMeta m = new MessageMeta();

            if (rfstruct == null)
                return null;

            if (rfstruct.MsgMeta == null)
                return null;

            m = rfstruct.MsgMeta;

            return m;
        }

        /// <summary>
        /// Sets the inbox ListView height to the current rendered height of Grid1's second row, so
        /// row index 1 must exist in the markup.
        /// </summary>
        private void DoLvSize(object sender, RoutedEventArgs e)
        {
            this.Lv.Height = this.Grid1.RowDefinitions[1].ActualHeight;

        }

        /// <summary>
        /// Scans every command-line argument, including args[0], the executable path, by substring.
        /// An argument containing ".norrefen" replaces the whole struct with one read from that
        /// file. ".AgentProperty" and ".sdat" arguments fill AgentSettingFile and AttachmentFile on
        /// whichever struct is current at that point. Order therefore matters: an agent property
        /// argument placed before the settings file is applied to a struct that is then replaced.
        /// With no arguments beyond the executable, a new struct with both paths null is returned.
        /// </summary>
        RFStruct ProcessLaunchParameters()
        {
            RFStruct rfstruct = new RFStruct();

            rfstruct.AgentSettingFile = null;
            rfstruct.AttachmentFile = null;

            string[] args = System.Environment.GetCommandLineArgs();
            
            if (args.Length >1)
            {
                foreach (string arg in args)
                {
                    if (arg.IndexOf(".norrefen") != -1)
                    {
                        // A fresh POP3Repository is built just to read the launch file.
                        POP3Repository _pop3Repo = new POP3Repository();

                        rfstruct = _pop3Repo.AddSettingsFromFile(arg);
                    }
                    if (arg.IndexOf(".AgentProperty") != -1)
                    {
                        rfstruct.AgentSettingFile = arg;
                    }
                    if (arg.IndexOf(".sdat") != -1)
                    {
                        rfstruct.AttachmentFile = arg;
                    }
                }

            }

            return rfstruct;
        }

        /// <summary>
        /// Pushes the birth date picked in DateSelected into the presenter, saves the profile, and
        /// returns focus to the inbox tab.
        /// </summary>
        public void Save_Profile(object sender, RoutedEventArgs e)
        {
            _appPresenter.MyBirthDate = this._UserProfile.BirthDate;
            _appPresenter.Save_MyProfile();
            this.tabInbox.Focus();
        }

        #region SystemTimers

        /// <summary>
        /// 3-second heartbeat. Elapsed runs on thread-pool threads, and AutoReset defaults to true,
        /// so the timer keeps firing until disabled. The tick handler does its own throttling with
        /// counters.
        /// </summary>
        private void StartSystemTimer1()
        {
            try
            {
                SystemTimer1 = new System.Timers.Timer();
                SystemTimer1.Interval = 3000;
                SystemTimer1.Elapsed += new ElapsedEventHandler(SystemTimer1_Tick);
                SystemTimer1.Enabled = true;
            }
            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "trouble initializing timer1");
            }
        }

        /// <summary>
        /// 15-second mail download timer, started only after startup completes and only when not
        /// offline.
        /// </summary>
        private void StartSystemTimer2()
        {
            try
            {
                SystemTimer2 = new System.Timers.Timer();
                SystemTimer2.Interval = 15 * 1000;
                SystemTimer2.Elapsed += new ElapsedEventHandler(SystemTimer2_Tick);
                SystemTimer2.Enabled = true;
            }
            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "trouble initializing timer2");
            }
        }

        /// <summary>
        /// Two dispatcher timers, at 2 and 15 seconds. Their ticks run on the UI thread, unlike the
        /// System.Timers handlers. The close handlers stop them only if they were created.
        /// </summary>
        private void DisPatchTimer_UpdateInfo()
        {
            try
            {
                dispatcherTimer1 = new System.Windows.Threading.DispatcherTimer();
                dispatcherTimer1.Tick += new EventHandler(dispatcherTimer1_Tick);
                dispatcherTimer1.Interval = new TimeSpan(0, 0, 2);
                dispatcherTimer1.Start();


                dispatcherTimer2 = new System.Windows.Threading.DispatcherTimer();
                dispatcherTimer2.Tick += new EventHandler(dispatcherTimer2_Tick);
                dispatcherTimer2.Interval = new TimeSpan(0, 0, 15);
                dispatcherTimer2.Start();
            }

            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "trouble initializing timer");
            }
        }

        private void ShellGotFocus(object sender, RoutedEventArgs e)
        {
            ShellFocus = true;
        }

        private void ShellLostFocus(object sender, RoutedEventArgs e)
        {
            ShellFocus = false;
        }

        /// <summary>
        /// UI-thread refresh. It calls UpdateTransmissionInfo under the inTrans flag, then re-lays
        /// out each of the three list views whose static dirty flag is set, clearing that flag. If
        /// UpdateTransmissionInfo throws, inTrans stays true, because there is no finally here.
        /// </summary>
        private void dispatcherTimer1_Tick(object sender, EventArgs e)
        {
            if (!inTrans)
            {
                inTrans = true;
                _appPresenter.UpdateTransmissionInfo(true, false);
                inTrans = false;
            }

            if (ApplicationPresenter.POP3UIDirty)
            {
                tabs.UpdateLayout();
                ApplicationPresenter.POP3UIDirty = false;
            }

            if (ApplicationPresenter.OutboxUIDirty)
            {
                tabs2.UpdateLayout();
                ApplicationPresenter.OutboxUIDirty = false;
            }

            if (ApplicationPresenter.SentUIDirty)
            {
                tabs3.UpdateLayout();
                ApplicationPresenter.SentUIDirty = false;
            }
            
        }

        /// <summary>
        /// Throttled heartbeat on a thread-pool thread. All five counters grow by one per tick. The
        /// heavy work runs only when the heartbeat counter reaches the idle or active factor. On
        /// that tick the serialization counter decides the agentReady argument, and each list is
        /// refreshed if it is dirty or its own counter has reached its factor. Example with a
        /// heartbeat factor of 5 and a serialization factor of 20: work runs on ticks 5, 10, 15 and
        /// 20 (every 15 s), and only on tick 20 is agentReady false and the counter reset.
        /// </summary>
        private void SystemTimer1_Tick(object sender, ElapsedEventArgs e)
        {
            try
            {
                bool agentReady = true;

                // Ticks that arrive while an earlier one still holds the lock return without
                // touching the counters, so overlapping ticks are dropped rather than queued.
                if (RefreshLock)
                {
                    return;
                }
                
                // Nothing is counted until LaunchClientUI2 finishes; counting starts from zero at
                // that point.
                if(!dbg.POP3Ready)
                {
                    return;
                }

                SystemTimer1_HeartBeatCounter++;
                SystemTimer1_SerializationCounter++;
                SystemTimer1_POP3UiRefreshCounter++;
                SystemTimer1_OutboxUiRefreshCounter++;
                SystemTimer1_SentUiRefreshCounter++;


                // dbg.activeReceiving selects between the idle and active factor pairs, so the
                // refresh rate changes while attachments are being received.
                if (!dbg.activeReceiving)
                {
                    if (SystemTimer1_HeartBeatCounter < dbg.idleHeartBeatFactor)
                    {
                        return;
                    }
                    SystemTimer1_HeartBeatCounter = 0;
                    RefreshLock = true;

                    // On a work tick the serialization counter has already been advanced every
                    // tick in between. agentReady is false only on the work tick where it has
                    // reached the factor.
                    if (SystemTimer1_SerializationCounter < dbg.idleSerializationFactor)
                    {
                        agentReady = true;
                    }
                    else
                    {
                        SystemTimer1_SerializationCounter = 0;
                        agentReady = false;
                    }
                    

                }
                else
                {
                    if (SystemTimer1_HeartBeatCounter < dbg.activeHeartBeatFactor)
                    {
                        return;
                    }
                    SystemTimer1_HeartBeatCounter = 0;
                    RefreshLock = true;


                    if (SystemTimer1_SerializationCounter < dbg.activeSerializationFactor)
                    {
                        agentReady = true;
                    }
                    else
                    {
                        SystemTimer1_SerializationCounter = 0;
                        agentReady = false;
                    }
                }

                // The lock is taken before the presenter calls and released after them. An
                // exception is caught inside the inner try, so the release below still runs.
                RefreshLock= true;

                try
                {
                    _appPresenter.UpdateNodeStatus();

                    // inTrans keeps this call from overlapping the dispatcher timer's call and
                    // lets the close handlers wait; finally guarantees it is cleared.
                    if (!inTrans)
                    {
                        try
                        {
                            inTrans = true;
                            _appPresenter.UpdateTransmissionInfo(agentReady, false);
                            _appPresenter.UpdateSendTransmissionInfo2(agentReady, false);
                        }
                        catch (System.Exception exc)
                        {
                            dbg.Show(exc.ToString(), "agent not ready");
                        }
                        finally
                        {
                            inTrans = false;
                        }
                    }

                    // A dirty flag forces an immediate refresh; otherwise the list is refreshed
                    // only when its counter reaches its factor. Both paths reset that counter and
                    // clear the flag. tabs, tabs2 and tabs3 are used here from a pool thread.
                    if (ApplicationPresenter.POP3UIDirty || SystemTimer1_POP3UiRefreshCounter >= dbg.POP3UiRefreshFactor)
                    {
                        _appPresenter.NotifyPOP3Changed();
                        tabs.Refresh();
                        ApplicationPresenter.POP3UIDirty = false;
                        SystemTimer1_POP3UiRefreshCounter = 0;
                    }
                    if (ApplicationPresenter.OutboxUIDirty || SystemTimer1_OutboxUiRefreshCounter >= dbg.OutboxUiRefreshFactor)
                    {
                        _appPresenter.NotifyOutboxChanged();
                        tabs2.Refresh();
                        ApplicationPresenter.OutboxUIDirty = false;
                        SystemTimer1_OutboxUiRefreshCounter = 0;
                    }
                    if (ApplicationPresenter.SentUIDirty || SystemTimer1_SentUiRefreshCounter >= dbg.SentUiRefreshFactor)
                    {
                        _appPresenter.NotifySentboxChanged();
                        tabs3.Refresh();
                        ApplicationPresenter.SentUIDirty = false;
                        SystemTimer1_SentUiRefreshCounter = 0;
                    }
                }
                catch (System.Exception exc)
                {
                    dbg.Show(exc.ToString(), "troubled in system timer 1 routine");
                }

                RefreshLock = false;
            }
            catch (System.Exception exc)
            {
                dbg.ShowUser(exc.ToString(), "System Error");

            }
        }

        /// <summary>
        /// Both wrappers clear inPOP3 in finally, even on an exception. Callers set inPOP3 to true
        /// before calling, so a failed download cannot leave the flag set and block shutdown.
        /// </summary>
        private void DoFastDownloadPOP3()
        {
            try
            {
                _appPresenter.FastDownloadPOP3();
            }
            finally
            {
                inPOP3 = false;
            }
        }

        private void DoDownloadPOP3()
        {
            try
            {
                _appPresenter.DownloadPOP3();
            }
            finally
            {
                inPOP3 = false;
            }
        }

        /// <summary>
        /// Runs up to three download-and-refresh rounds, sleeping 5 s between rounds, so one tick
        /// blocks for at least 10 s plus download time. As a DispatcherTimer tick it runs on the UI
        /// thread, which stays unresponsive for that time. Rounds where another download holds
        /// inPOP3 skip the download and only check the dirty flag.
        /// </summary>
        private void dispatcherTimer2_Tick(object sender, EventArgs e)
        {
            int rounds = 0;
            while (true)
            {
                // Test-then-set on a plain bool, not atomic. A pool timer thread can pass the same
                // check at the same moment.
                if (!inPOP3)
                {
                    inPOP3 = true;
                    DoDownloadPOP3();
                }
                if (ApplicationPresenter.POP3UIDirty)
                {
                    _appPresenter.NotifyPOP3Changed();
                    tabs.Refresh();
                    ApplicationPresenter.UIDirty = false;
                }

                // The loop exits after the third round without sleeping, so there are two 5000 ms
                // sleeps in all.
                rounds = rounds + 1;
                if (rounds >= 3)
                    break;
                Thread.Sleep(5000);
            }
        

            return;
        }

        /// <summary>
        /// Every 15 s on a pool thread: downloads mail unless a download is already running,
        /// refreshes node status, and clears the acknowledgement text shown to the user. Errors are
        /// reported through dbg.Show.
        /// </summary>
        private void SystemTimer2_Tick(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (!inPOP3)
                {
                    inPOP3 = true;
                    DoDownloadPOP3();
                }
                _appPresenter.UpdateNodeStatus();

                _appPresenter.UserAcknowledgmentText = "";
                _appPresenter.NotifyUserAcknowledgementChanged();
            }
            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "Trouble in system timer 2 routines");
            }
        }


        /// <summary>
        /// Alternative periodic updates using System.Threading timers. timer1 first fires after 1 s
        /// and then every 2 s; timer2 first fires after 20 s and then every 5 minutes (300000 ms).
        /// The timers are held only in locals, and no caller of this method appears among the
        /// handlers here.
        /// </summary>
        private void UpdateInfo()
        {
            // Create two different TimerCallback delegates.
            TimerCallback timerDelegate1 =
                new TimerCallback(OnTimer1Callback);
            TimerCallback timerDelegate2 =
                new TimerCallback(OnTimer2Callback);

            // Create Timer objects that will fire the timer callbacks
            // after two different intervals.
            System.Threading.Timer timer1 = new System.Threading.Timer(timerDelegate1);
            System.Threading.Timer timer2 = new System.Threading.Timer(timerDelegate2);

            timer1.Change(1000, 2000);

            //Start timer 20 seconds from now...
            timer2.Change(20000, 60 * 5 * 1000);
        }

        #endregion

        /// <summary>
        /// The three refresh buttons each forward to the presenter's refresh for their own list.
        /// </summary>
        private void RefreshInbox_Click(object sender, RoutedEventArgs e)
        {  
            _appPresenter.SafeRefreshPOP3list();
        }

        private void RefreshOutgoing_Click(object sender, RoutedEventArgs e)
        {
            _appPresenter.SafeRefreshOutboxlist();
        }

        private void RefreshSent_Click(object sender, RoutedEventArgs e)
        {
            _appPresenter.SafeRefreshSentlist();
        }

        /// <summary>
        /// Threading-timer callbacks, run on pool threads. They call the presenter without the
        /// inTrans or inPOP3 guards used elsewhere.
        /// </summary>
        private void OnTimer1Callback(object obj)
        {
            ApplicationPresenter pres = _appPresenter;

            pres.UpdateTransmissionInfo(false, false);
            pres.UpdateNodeStatus();

        }

        private void OnTimer2Callback(object obj)
        {
            _appPresenter.DownloadPOP3();
        }

        public void DisplayList<T>(PresenterBase<T> presenter)
        {
        }

        /// <summary>
        /// Shows a modal open-file dialog and returns the chosen path. The result of ShowDialog is
        /// not checked, so a cancel returns the dialog's FileName, which is empty by default.
        /// </summary>
        public string AskUserForImagePath()
        {
            
            Microsoft.Win32.OpenFileDialog openFileDialog = 
                new Microsoft.Win32.OpenFileDialog();

            // Display OpenFileDialog by calling ShowDialog method 
            openFileDialog.ShowDialog();

            return openFileDialog.FileName;
        }

        /// <summary>
        /// The image chosen through the presenter is saved with the profile right away.
        /// </summary>
        public void ChangeImage(object sender, RoutedEventArgs e)
        {
            Presenter.SelectImage();
            _appPresenter.Save_MyProfile();
        }

        /// <summary>
        /// Shows the current user id, then starts the contact manager through the same process
        /// check as Start_ContactManager.
        /// </summary>
        public void AddAddress(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("You are logged in as: " + _appPresenter.MyProfileUserId +
                ", The Contact Manager will be launched to edit the address for your profile as " +
                _appPresenter.MyProfileUserId);
            Start_ContactManager(sender, e);
        }

        /// <summary>
        /// Re-reads DataContext on each access. After LaunchClientUI this is the same object as
        /// _appPresenter, and null if DataContext is replaced by a non-presenter.
        /// </summary>
        public ApplicationPresenter Presenter
        {
            get { return DataContext as ApplicationPresenter; }
        }

        private void foldertree_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void newmessage1_mouseclicked(object sender, RoutedEventArgs e)
        {
            Presenter.NewMessage();
        }

        /// <summary>
        /// Tab colouring: the selected mail tab turns white, the other two AliceBlue. The contact,
        /// junk and profile handlers set all three to AliceBlue because their tabs are not among
        /// these three.
        /// </summary>
        private void ib_selected(object sender, RoutedEventArgs e)
        {
            this.tabInbox.Background = Brushes.White;
            this.tabOutbox.Background = Brushes.AliceBlue;
            this.tabSent.Background = Brushes.AliceBlue;
        }

        private void og_selected(object sender, RoutedEventArgs e)
        {
            this.tabInbox.Background = Brushes.AliceBlue;
            this.tabOutbox.Background = Brushes.White;
            this.tabSent.Background = Brushes.AliceBlue;
        }

        private void st_selected(object sender, RoutedEventArgs e)
        {
            this.tabInbox.Background = Brushes.AliceBlue;
            this.tabOutbox.Background = Brushes.AliceBlue;
            this.tabSent.Background = Brushes.White;
        }

        private void cm_selected(object sender, RoutedEventArgs e)
        {
            this.tabInbox.Background = Brushes.AliceBlue;
            this.tabOutbox.Background = Brushes.AliceBlue;
            this.tabSent.Background = Brushes.AliceBlue;
        }

        private void jk_selected(object sender, RoutedEventArgs e)
        {
            this.tabInbox.Background = Brushes.AliceBlue;
            this.tabOutbox.Background = Brushes.AliceBlue;
            this.tabSent.Background = Brushes.AliceBlue;
        }
        

        private void mp_selected(object sender, RoutedEventArgs e)
        {
            this.tabInbox.Background = Brushes.AliceBlue;
            this.tabOutbox.Background = Brushes.AliceBlue;
            this.tabSent.Background = Brushes.AliceBlue;
        }

        
        /// <summary>
        /// Moves focus to the list's tab and raises the presenter's change notification so its
        /// bindings refresh.
        /// </summary>
        private void ViewOutbox_Click(object sender, RoutedEventArgs e)
        {
            this.tabOutbox.Focus();

            _appPresenter.NotifyOutboxChanged();
        }

        private void Sent_Click(object sender, RoutedEventArgs e)
        {
            this.tabSent.Focus();
            _appPresenter.NotifySentboxChanged();
        }

        private void ViewInbox_Click(object sender, RoutedEventArgs e)
        {
            this.tabInbox.Focus();

            _appPresenter.NotifyPOP3Changed();
        }

        /// <summary>
        /// Manual download. A nonzero return from DownloadPOP3 is treated as failure and shows a
        /// connection hint without refreshing. It runs on the UI thread and does not use the inPOP3
        /// flag.
        /// </summary>
        private void DownloadPOP3(object sender, RoutedEventArgs e)
        {
            int ret = 0;

            //check download pop3 result, to see if it is normal
            ret = Presenter.DownloadPOP3();
            if (ret != 0)
            {
                MessageBox.Show("Download POP3 failed! Are you connected to Internet and have correct credentials ? Go check under Tools->Account Settings");
                return;
            }

            _appPresenter.NotifyPOP3Changed();
        }


        private void PreViewPOP3Inbox(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Single click on an inbox row. It walks up the visual tree from the clicked element to
        /// its ListViewItem, so clicks on text or images inside a row count. Clicks outside any
        /// row, such as headers or empty space, find null and are ignored. The row's MessageMeta
        /// opens as a tab and gets the open bit set.
        /// </summary>
        private void InboxListMouseClicked(object sender, RoutedEventArgs e)
        {
            var item = (DependencyObject)e.OriginalSource;

            while (item != null && !(item is ListViewItem))
                item = System.Windows.Media.VisualTreeHelper.GetParent(item);

            if (item == null) return;

            var m = (item as ListViewItem).Content as MessageMeta;

            if (m != null)
            {
                Presenter.OpenInboxMessageAsTab(m);

                // The open flag is OR-ed in, so other status bits are kept and repeated opens
                // change nothing further.
                m.lastStatus |= (int)MessageStatus.open;
            }
        }

        /// <summary>
        /// Data-grid variants cast OriginalSource straight to MessageMeta; a source of another type
        /// throws InvalidCastException.
        /// </summary>
        private void InboxDataGridMouseClicked(object sender, SelectionChangedEventArgs e)
        {
            MessageMeta m = (MessageMeta)e.OriginalSource;
            if (m != null)
            {
                Presenter.OpenInboxMessageAsTab(m);

                m.lastStatus |= (int)MessageStatus.open;
            }
        }



        /// <summary>
        /// Double click opens the message itself rather than a tab and sets the same open bit.
        /// </summary>
        private void InboxListMouseDoubleClicked(object sender, RoutedEventArgs e)
        {
            var item = (DependencyObject)e.OriginalSource;

            while (item != null && !(item is ListViewItem))
                item = System.Windows.Media.VisualTreeHelper.GetParent(item);

            if (item == null) return;

            var m = (item as ListViewItem).Content as MessageMeta;

            if (m != null)
            {
                Presenter.OpenInboxMessage(m);
                m.lastStatus |= (int)MessageStatus.open;
            }
        }

        private void InboxDataGridMouseDoubleClicked(object sender, SelectionChangedEventArgs e)
        {
            MessageMeta m = (MessageMeta)e.OriginalSource;
            if (m != null)
            {
                Presenter.OpenInboxMessage(m);
                m.lastStatus |= (int)MessageStatus.open;
            }
        }

        /// <summary>
        /// Button rows carry their MessageMeta in DataContext; a non-message DataContext passes
        /// null to the presenter.
        /// </summary>
        private void OpenListItem(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as Button;

            if (button != null)
            {
                Presenter.OpenInboxMessage(button.DataContext as MessageMeta);
            }
        }

        /// <summary>
        /// Last outbox row opened by a single click. Clicking that same row again does nothing
        /// until a different row has been opened.
        /// </summary>
        private MessageMeta previousOutboxItem;
        private void OutboxListMouseClicked(object sender, RoutedEventArgs e)
        {
            var item = (DependencyObject)e.OriginalSource;

            while (item != null && !(item is ListViewItem))
                item = System.Windows.Media.VisualTreeHelper.GetParent(item);

            if (item == null) return;

            var m = (item as ListViewItem).Content as MessageMeta;

            // Reference comparison: only the very same MessageMeta object counts as a repeat.
            if (m != null && m != previousOutboxItem)
            {
                previousOutboxItem = m;
                Presenter.OpenOutgoingMessageAsTab(m);
                m.lastStatus |= (int)MessageStatus.open;
            }
        }

        private void OutboxListMouseDoubleClicked(object sender, RoutedEventArgs e)
        {
            var item = (DependencyObject)e.OriginalSource;

            while (item != null && !(item is ListViewItem))
                item = System.Windows.Media.VisualTreeHelper.GetParent(item);

            if (item == null) return;

            var m = (item as ListViewItem).Content as MessageMeta;

            if (m != null)
            {
                // The open bit is set before opening here, while the other handlers set it after.
                m.lastStatus |= (int)MessageStatus.open;

                Presenter.OpenOutgoingMessage(m);
            }
        }

        /// <summary>
        /// Last sent row opened by a single click; the same repeat rule as previousOutboxItem
        /// applies.
        /// </summary>
        private MessageMeta previousSentItem;

        private void SentListMouseClicked(object sender, RoutedEventArgs e)
        {
            var item = (DependencyObject)e.OriginalSource;

            while (item != null && !(item is ListViewItem))
                item = System.Windows.Media.VisualTreeHelper.GetParent(item);

            if (item == null) return;

            var m = (item as ListViewItem).Content as MessageMeta;


            if (m != null && m != previousSentItem)
            {
                previousSentItem = m;
                Presenter.OpenSentMessageAsTab(m);
                m.lastStatus |= (int)MessageStatus.open;
            }
        }

        private void SentListMouseDoubleClicked(object sender, RoutedEventArgs e)
        {
            var item = (DependencyObject)e.OriginalSource;

            while (item != null && !(item is ListViewItem))
                item = System.Windows.Media.VisualTreeHelper.GetParent(item);

            if (item == null) return;

            var m = (item as ListViewItem).Content as MessageMeta;

            if (m != null)
            {
                Presenter.OpenSentMessage(m);
                m.lastStatus |= (int)MessageStatus.open;
            }
        }

        /// <summary>
        /// Finds the clicked sent row the same way as the list handlers and asks the presenter to
        /// track that message.
        /// </summary>
        private void TrackingSentMessage_Clicked(object sender, RoutedEventArgs e)
        {
            var item = (DependencyObject)e.OriginalSource;

            while (item != null && !(item is ListViewItem))
                item = System.Windows.Media.VisualTreeHelper.GetParent(item);

            if (item == null) return;

            var m = (item as ListViewItem).Content as MessageMeta;

            if (m != null)
            {
                Presenter.TrackSentMessage(m);
            }
        }

        private void OpenOutgoingMessage_Click(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as Button;

            if (button != null)
            {
                Presenter.OpenOutgoingMessage(button.DataContext as MessageMeta);
            }
        }

        /// <summary>
        /// Unlike OpenOutgoingMessage_Click, the sent-message button opens a tab rather than the
        /// full message.
        /// </summary>
        private void OpenSentMessage_Click(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as Button;

            if (button != null)
            {
                Presenter.OpenSentMessageAsTab(button.DataContext as MessageMeta);
            }
        }

        /// <summary>
        /// Filled from the presenter in LaunchClientUI.
        /// </summary>
        private List<Contact> _contactList;

        public string SelectedImagePath { get; set; }

        /// <summary>
        /// Re-applies the 40 and 22 pixel margins to TopGrid, then gives all four grids the widest
        /// of their current widths. Example: widths 700, 820, 760 and 800 all become 820. Width is
        /// the set value, not the rendered one, so a grid with an unset (NaN) width does not win
        /// any comparison.
        /// </summary>
        private void AlignWindows()
        {
            TopGrid.Height = this.Height - 40.0;
            TopGrid.Width = this.Width - 22.0;

            double currWidthNeeded = this.Grid1.Width;

            if (this.Grid2.Width > currWidthNeeded)
                currWidthNeeded = this.Grid2.Width;
            if (this.Grid3.Width > currWidthNeeded)
                currWidthNeeded = this.Grid3.Width;
            if (this.Grid4.Width > currWidthNeeded)
                currWidthNeeded = this.Grid4.Width;
            
            this.Grid1.Width = currWidthNeeded;
            this.Grid2.Width = currWidthNeeded;
            this.Grid3.Width = currWidthNeeded;
            this.Grid4.Width = currWidthNeeded;
        }

        /// <summary>
        /// Placeholder child added to folder items so they can be expanded before their subfolders
        /// are read. folder_Expanded recognises it by reference; it is never assigned, so it stays
        /// null.
        /// </summary>
        private object dummyNode;

        /// <summary>
        /// Lists the maildir subfolders and builds a tree item for each, with the full path as
        /// header and tag, the placeholder child, and the expand and right-click handlers.
        /// Directory.GetDirectories throws if maildir is missing; CreateAppEnvironment creates it
        /// at startup.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            String[] folders;

            folders = Directory.GetDirectories(NorrefenGlobals.ClientPath() + @"\maildir");

            foreach (String folder in folders)
            {
                TreeViewItem item = new TreeViewItem();

                item.Header = folder;
                item.Tag = folder;
                item.FontWeight = FontWeights.Normal;
                item.Items.Add(dummyNode);
                item.Expanded += new RoutedEventHandler(folder_Expanded);
                item.MouseRightButtonDown += new MouseButtonEventHandler(item_MouseRightButtonDown);

            }
        }

        /// <summary>
        /// Builds a new context menu with three entries on every right click and sets it as the
        /// window's menu, replacing the previous one. The sender cast assumes a TreeViewItem.
        /// </summary>
        void item_MouseRightButtonDown(object sender, RoutedEventArgs e)
        {
            var item = (TreeViewItem)sender;

            ContextMenu contextMenu = new ContextMenu();
            this.ContextMenu = contextMenu;

            MenuItem newfolder = new MenuItem();
            newfolder.Header = "New Subfolder";
            contextMenu.Items.Add(newfolder);

            MenuItem renamefolder = new MenuItem();
            renamefolder.Header = "Rename";
            contextMenu.Items.Add(renamefolder);

            MenuItem deletefolder = new MenuItem();
            deletefolder.Header = "Delete";
            contextMenu.Items.Add(deletefolder);

            newfolder.Click += new RoutedEventHandler(newSubFolder);
            renamefolder.Click += new RoutedEventHandler(renameFolder);
            deletefolder.Click += new RoutedEventHandler(deleteFolder);
        }

        /// <summary>
        /// The three folder menu actions only show their action name through dbg.ShowUser; no
        /// folder is created, renamed or deleted.
        /// </summary>
        void newSubFolder(object sender, RoutedEventArgs e)
        {
            dbg.ShowUser("New Subfolder");
        }

        void renameFolder(object sender, RoutedEventArgs e)
        {
            dbg.ShowUser("rename folder");
        }

        void deleteFolder(object sender, RoutedEventArgs e)
        {
            dbg.ShowUser("delete folder");
        }

        /// <summary>
        /// Lazy loading: on the first expansion the lone placeholder is swapped for one child per
        /// subdirectory, each with its own placeholder and handler. Later expansions find real
        /// children and do nothing. Directory errors such as access denied are swallowed, which
        /// leaves the item empty.
        /// </summary>
        void folder_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)sender;

            if (item.Items.Count == 1 && item.Items[0] == dummyNode)
            {
                item.Items.Clear();

                try
                {
                    String[] subfolders = Directory.GetDirectories((item.Tag).ToString());                    

                    foreach (String subfolder in subfolders)
                    {
                        TreeViewItem newItem = new TreeViewItem();

                        // Child headers show only the last path segment. Example: a subfolder path
                        // ending in "\maildir\inbox" gets header "inbox", while the Tag keeps the
                        // full path.
                        newItem.Header = subfolder.Substring(subfolder.LastIndexOf("\\") + 1);
                        newItem.Tag = subfolder;
                        newItem.FontWeight = FontWeights.Normal;
                        newItem.Items.Add(dummyNode);
                        newItem.Expanded += new RoutedEventHandler(folder_Expanded);

                        item.Items.Add(newItem);
                    }
                }

                catch (Exception) { }
            }
        }

        /// <summary>
        /// Builds SelectedImagePath by prepending each header while walking from the selected item
        /// up to its parent, stopping once the parent is the TreeView itself, then shows the
        /// result. A null selection, as after the items are cleared, returns early.
        /// </summary>
        private void foldersItem_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeView tree = (TreeView)sender;

            TreeViewItem item = (TreeViewItem)tree.SelectedItem;

            if (null == item) return;

            SelectedImagePath = "";

            String header;

            string separator = "";

            while (true)
            {
                header = item.Header.ToString();
                if (header.Contains("\\")) separator = "";

                SelectedImagePath = header + separator + SelectedImagePath;

                // Stops at the top-level item. The cast below assumes each intermediate parent is
                // a TreeViewItem.
                if (item.Parent.GetType().Equals(typeof(TreeView)))
                    break;

                item = (TreeViewItem)item.Parent;
                separator = "\\";
            }

            MessageBox.Show(SelectedImagePath);
        }

        private void MyProfile(object sender, RoutedEventArgs e)
        {
            this.tabMyprofile.Focus();
            mp_selected(sender, e);
        }

        private void Junk_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Starts the contact manager only if no running process name contains its base name. The
        /// match is a substring check, so any process whose name includes it counts as running. The
        /// executable is started by bare file name, so it is resolved through the shell rather than
        /// the install folder.
        /// </summary>
        private void Start_ContactManager(object sender, RoutedEventArgs e)
        {
            try
            {
                string exeName = "ContactManager.exe";
                string exeName2 = "ContactManager";

                bool doneyet = false;

                foreach (Process p in Process.GetProcesses())
                {
                    if (p.ProcessName.Contains(exeName2))
                    {
                        doneyet = true;
                    }
                }

                if (doneyet == false)
                    new Process { StartInfo = { FileName = exeName } }.Start();

            }
            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "Contact manager error");
            }
        }

        /// <summary>
        /// Decides whether closing may proceed. With no network interface list or no presenter it
        /// returns true. With active send or receive transfers, or attachments being received, it
        /// asks the user and returns true only for Yes. The question text gives the transfer counts
        /// when there are any, and a generic receiving message otherwise.
        /// </summary>
        private bool AskConfirm()
        {
            string askString = string.Empty;


            if (dbg.nicArr == null)
            {
                return true;
            }

            // Sums the per-interface rates starting from index 0, assuming glUpRate and glDownRate
            // hold at least as many entries as nicArr.
            int upload = (int)dbg.glUpRate[0];
            int download = (int)dbg.glDownRate[0];

            for (int i = 1; i < dbg.nicArr.Count(); i++)
            {
                upload += (int)dbg.glUpRate[i];
                download += (int)dbg.glDownRate[i];
            }

            if (_appPresenter == null)
                return true;


            if (_appPresenter.ActiveTransmitCount() >= 1 || _appPresenter.ActiveReceiveCount()>=1 || dbg.activeReceiving)
            {
                if (_appPresenter.ActiveTransmitCount() >= 1 || _appPresenter.ActiveReceiveCount() >= 1)
                    askString = "You have " + _appPresenter.ActiveTransmitCount().ToString() + " active sending transfer(s) and "
                        + _appPresenter.ActiveReceiveCount().ToString() + " active receiving transfer(s). Are you sure to exit Norrefen?";
                else
                    askString = "You are receiving attachments. Are you sure to exit Norrefen?";

                if (MessageBox.Show(askString, "Confirm Exit", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Window closing handler. Cancelling through e.Cancel keeps the window open when the user
        /// declines. Otherwise it stops the dispatcher timers, saves mail state and preferences,
        /// waits for in-flight transmission and download work, kills the agent process and ends the
        /// process. Environment.Exit is reached on both the normal path and the error path.
        /// </summary>
        private void OnUnloaded1(object sender, CancelEventArgs e)
        {
            if (!(AskConfirm()))
            {
                e.Cancel = true;
                return;
            }


            try
            {
                if (null != dispatcherTimer1)
                {
                    dispatcherTimer1.Stop();
                }
                if (null != dispatcherTimer2)
                {
                    dispatcherTimer2.Stop();
                }

                SaveState();
                SaveUserPreference();

                // Busy-waits in 100 ms steps until the pool threads clear their flags. A flag that
                // is never cleared would block here.
                while (inTrans) { Thread.Sleep(100); }
                while (inPOP3) { Thread.Sleep(100); }

                // Only an agent process still running is killed; an exited one is left to the
                // runtime.
                if (dbg.AgentProcess != null)
                {
                    if (!dbg.AgentProcess.HasExited)
                    {
                        dbg.AgentProcess.Kill();
                        dbg.AgentProcess.Close();
                    }
                }

                dbg.Show("Client shutdown normally");

                System.Environment.Exit(0);
            }
            catch (System.Exception exc)
            {
                dbg.Show(exc.ToString(), "OnUnload1");
            }

            System.Environment.Exit(0);
        }

        /// <summary>
        /// Unload variant of the shutdown. It asks nothing and does not save user preferences, but
        /// saves mail state, waits on both flags and stops the agent the same way.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (null != dispatcherTimer1)
            {
                dispatcherTimer1.Stop();
            }
            if (null != dispatcherTimer2)
            {
                dispatcherTimer2.Stop();
            }

            SaveState();

            while (inTrans) { Thread.Sleep(100); }
            while (inPOP3) { Thread.Sleep(100); }

            if (dbg.AgentProcess != null)
            {
                if (!dbg.AgentProcess.HasExited)
                {
                    dbg.AgentProcess.Kill();
                    dbg.AgentProcess.Close();
                }
            }

            dbg.Show("Client shutdown normally");

            System.Environment.Exit(0);
        }

        /// <summary>
        /// Persists the POP3 state, then refreshes transmission info with both flags false.
        /// _appPresenter must already exist, so closing before LaunchClientUI succeeded throws
        /// here.
        /// </summary>
        private void SaveState()
        {
            _appPresenter.SavePOP3();
            _appPresenter.UpdateTransmissionInfo(false, false);
        }

        private void MyProfile_Close(object sender, RoutedEventArgs e)
        {
            this.tabInbox.Focus();
            ib_selected(sender, e);
        }

        /// <summary>
        /// Closes the matching list view (inbox, outbox or sent) on request from the presenter.
        /// </summary>
        public void CloseInboxView()
        {
            tabs.Close();
        }

        public void CloseOutboxView()
        {
            tabs2.Close();
        }

        public void CloseSentboxView()
        {
            tabs3.Close();
        }

        private void ViewAll_Click(object sender, RoutedEventArgs e)
        {
            Presenter.DisplayAllContacts();
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            Presenter.NewContact();
        }

        private void OpenContact_Click(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as Button;

            if (button != null)
            {
                Presenter.OpenContact(button.DataContext as Contact);
            }
        }

        /// <summary>
        /// Moves an existing contact tab for this presenter to the front, or creates one whose
        /// header is bound to presenter.TabHeaderPath and whose content is presenter.View. Either
        /// way the tab ends at index 0 and gets focus. Matching uses Equals on each tab's
        /// DataContext, so every item in cmtabs must be a TabItem with a non-null DataContext.
        /// </summary>
        public void AddTab<T>(PresenterBase<T> presenter)
        {
            TabItem tab = null;
            for (int i = 0; i < cmtabs.Items.Count; i++)
            {
                var item = (TabItem)cmtabs.Items[i];
                if (item.DataContext.Equals(presenter))
                {
                    cmtabs.Items.Remove(item);
                    tab = item;
                    break;
                }
            }
            if (tab == null)
            {
                tab = new TabItem();
                // The binding path is resolved against the tab's DataContext, set to the presenter
                // on the next lines.
                var binding = new Binding(presenter.TabHeaderPath);
                BindingOperations.SetBinding(tab, HeaderedContentControl.HeaderProperty, binding);
                tab.DataContext = presenter;
                tab.Content = presenter.View;
            }
            cmtabs.Items.Insert(0, tab);
            tab.Focus();
        }

        /// <summary>
        /// Removes only the first tab whose DataContext equals the presenter; a presenter without a
        /// tab is ignored.
        /// </summary>
        public void RemoveTab<T>(PresenterBase<T> presenter)
        {
            for (int i = 0; i < cmtabs.Items.Count; i++)
            {
                var item = (TabItem)cmtabs.Items[i];
                if (item.DataContext.Equals(presenter))
                {
                    cmtabs.Items.Remove(item);
                    return;
                }
            }
        }

        /// <summary>
        /// Queries the server about a user name and maps the reply to a code. HTTP 200 gives 2 and
        /// HTTP 421 gives 1. A WebException with no response, as on connection failure, gives 3; a
        /// null response gives -1; any other status leaves 0. Non-success statuses normally arrive
        /// as a WebException carrying the response, so the catch applies the same 200 and 421
        /// mapping.
        /// </summary>
        public int CheckUserNameByServer(String username)
        {
            HttpWebRequest request=null;
            HttpWebResponse response=null;
            int ret = 0;


            string url2 = "http://svr001.vendor.example:8080/SIE/rstm/UserExists";

            // The name is appended without URL encoding, so reserved characters in it change the
            // query.
            url2 = url2 + @"?norrefenId=" + username;
            
            try
            {
                request = WebRequest.Create(url2) as HttpWebRequest;
                response = request.GetResponse() as HttpWebResponse;

                if (response == null)
                {
                    ret = -1;
                    return ret;
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    ret = 2;  //NOT Available
                }
                else if (response.StatusCode == (HttpStatusCode) 421)
                {
                    ret = 1;  //available
                }
            }
            catch (WebException we)
            {
                if (we.Response == null)
                {
                    ret = 3;
                }

                    if (we.Response != null)
                    {
                        using (HttpWebResponse httpResponse = (HttpWebResponse)we.Response)
                        {
                            Console.WriteLine("The server returned '{0}' with the status code {1} ({2:d}).",
                                httpResponse.StatusDescription, httpResponse.StatusCode,
                                httpResponse.StatusCode);

                            // The status description is passed to dbg.Show, and the numeric code
                            // is mapped like in the success path.
                            int status = (int)httpResponse.StatusCode;
                            dbg.Show(httpResponse.StatusDescription, "Inquiry about availability of a New UserName");

                            if (status == 421)
                                ret =1;
                            else if (status == 200)
                                ret = 2;
                        }
                    }
            }
            finally
            {
                // Closes the response from the success path; the error-path response is disposed
                // by its using block.
                if (response != null) response.Close();
            }

            return ret;
        }


        /// <summary>
        /// Treats the server as reachable only when the user-name query for a fixed name returns 1,
        /// the HTTP 421 reply. Any other code, including a 200 or a failed connection, counts as
        /// offline.
        /// </summary>
        bool checkOnlineStatus()
        {
            int ret = -1;
            try
            {
                ret = CheckUserNameByServer("cndpost");
                
            }
            catch (System.Exception exc)
            {
                norrefen.Model.dbg.Show(exc.ToString(), "Failed at checkOnlineStatus");
            }

            if (ret == 1)
                return true;

            return false;
        }
    }
}
