/*
 * Drives the main mail window by reading the POP3, outbox, sent and inbox repositories, sorting
 * each list by the column and direction the view last used, and pushing the result into the three
 * list views through the view's Dispatcher. Transfer progress comes from files on disk. Receive
 * completion counts the bytes of each tracked attachment found in the agent's incoming folder.
 * Send completion checks which spool names still appear in the submit folder, as captured by
 * retrieveSendInfo. Fully sent messages move from the outbox to the sent repository and raise the
 * static dirty flags. Deletes record a neighbouring message before removing, so the view can show
 * it next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using norrefen.Model;
using norrefen.Properties;
using norrefen.Views;

namespace norrefen.Presenters
{
    /// <summary>
    /// The presenter of the main window Shell3: the Inbox (the POP3 list Lv), Outgoing (Lv2) and Sent (Lv3)
    /// lists and the views that show their messages, sending, the transfer state read from the agent's
    /// folders, the agent process, the contacts and the user's profile.
    /// The timers and the startup worker call in from other threads: view access goes through the Dispatcher.
    /// </summary>
    public class ApplicationPresenter : PresenterBase<Shell3>
    {
        // set when a list changed; SystemTimer1 then redisplays it
        public static volatile bool POP3UIDirty;
        public static volatile bool OutboxUIDirty;
        public static volatile bool SentUIDirty;
        /// <summary>
        /// Within this class InboxUIDirty is set only by DeleteFromInboxRepo; the other three flags
        /// are set by downloads and by outbox-to-sent moves.
        /// </summary>
        public static volatile bool InboxUIDirty;

        /// <summary>
        /// An alias of POP3UIDirty alone: reading or setting it leaves the outbox, sent and inbox
        /// flags untouched.
        /// </summary>
        public static bool UIDirty
        {
            get { return POP3UIDirty; }
            set { POP3UIDirty = value; }
        }

        private readonly POP3Repository _pop3Repository;
        private readonly OutboxMessageRepository _outboxRepository;
        private readonly SentMessageRepository _sentRepository;
        private readonly InboxMessageRepository _inboxRepository;
        /// <summary>
        /// The only repository built here rather than passed in; the other four are shared with
        /// whoever constructed the presenter.
        /// </summary>
        private readonly ProfileRepository _profileRepository = new ProfileRepository();
        private readonly Profile _profile;
        private string _connectionStatus;
        private MessageMeta _nextInboxMessage;
        private MessageMeta _nextOutboxMessage;
        private MessageMeta _nextSentMessage;
        private MessageViewWin _mvWin;
        private MessageMeta _trackedMessage;
        /// <summary>
        /// Holds bare file names from the submit folder as of the last successful retrieveSendInfo.
        /// It is replaced by a new set rather than edited. Until the first read it is empty, so
        /// every tracked file counts as not waiting and every message as 100 percent sent.
        /// </summary>
        private HashSet<string> _waitingInSubmit = new HashSet<string>();

        public ApplicationPresenter(Shell3 view, POP3Repository pop3Repository, OutboxMessageRepository outboxRepository,
            SentMessageRepository sentRepository, InboxMessageRepository inboxRepository)
            : base(view)
        {
            _pop3Repository = pop3Repository;
            _outboxRepository = outboxRepository;
            _sentRepository = sentRepository;
            _inboxRepository = inboxRepository;
            // The first stored profile, or a blank one that exists only in memory until
            // Save_MyProfile stores it.
            _profile = _profileRepository.FindAll().FirstOrDefault() ?? new Profile();
            // the Outgoing composer stays closed until a message is opened in it
            view.CloseOutboxView();
        }

        #region Properties

        public string ConnectionStatus
        {
            get { return _connectionStatus; }
            set
            {
                _connectionStatus = value;
                OnPropertyChanged("ConnectionStatus");
            }
        }

        public string UserAcknowledgmentText { get; set; }

        // the one profile of the user, shared with Shell3
        public Profile MyProfile
        {
            get { return _profile; }
        }

        public List<Contact> ContactList
        {
            // A new repository is read on every get, so raising PropertyChanged for ContactList
            // (as NewContact does) makes bindings fetch a fresh list.
            get { return new ContactRepository().FindAll(); }
        }

        public string MyBirthDate
        {
            get { return _profile.BirthDate; }
            set { _profile.BirthDate = value; }
        }

        public string MyProfileUserId
        {
            // Falls back to the SMTP user when the profile has no primary address, whether it is
            // null or empty.
            get { return string.IsNullOrEmpty(_profile.PrimaryEmail) ? NorrefenGlobals.SMTPUser() : _profile.PrimaryEmail; }
        }

        // the compose window NewMessage opened last
        public MessageViewWin MVWin
        {
            get { return _mvWin; }
        }

        // the message to show after a delete: the one that followed it in the list, else the one before
        public MessageMeta NextInboxMessage
        {
            get { return _nextInboxMessage; }
        }

        public MessageMeta NextOutboxMessage
        {
            get { return _nextOutboxMessage; }
        }

        public MessageMeta NextSentMessage
        {
            get { return _nextSentMessage; }
        }

        public void NotifyUserAcknowledgementChanged()
        {
            OnPropertyChanged("UserAcknowledgmentText");
        }

        private void Acknowledge(string text)
        {
            UserAcknowledgmentText = text;
            NotifyUserAcknowledgementChanged();
        }

        #endregion

        #region Lists

        /// <summary>
        /// Unrecognised column names, null included, sort by SortableDate. Null texts sort as "",
        /// so subjects "b", null, "a" ascending give null, "a", "b". OrderBy is stable, so equal
        /// keys keep the repository's order.
        /// </summary>
        private static List<MessageMeta> Sorted(IEnumerable<MessageMeta> messages, string sortBy, ListSortDirection direction)
        {
            Func<MessageMeta, object> key;
            switch (sortBy)
            {
                case "Size": key = m => m.Size; break;
                case "Subject": key = m => m.Subject ?? ""; break;
                case "From": key = m => m.From ?? ""; break;
                case "To": key = m => m.To ?? ""; break;
                default: key = m => m.SortableDate; break;
            }
            // Always returns a new list, which Display relies on: the list it compares against is
            // never changed by a later sort.
            return direction == ListSortDirection.Ascending ? messages.OrderBy(key).ToList() : messages.OrderByDescending(key).ToList();
        }

        private List<MessageMeta> InboxList()
        {
            return Sorted(_pop3Repository.FindAll(), View.InboxLastSortBy, View.InboxLastSortDirection);
        }

        private List<MessageMeta> OutboxList()
        {
            return Sorted(_outboxRepository.FindAll(), View.OutboxLastSortBy, View.OutboxLastSortDirection);
        }

        private List<MessageMeta> SentList()
        {
            return Sorted(_sentRepository.FindAll(), View.SentLastSortBy, View.SentLastSortDirection);
        }

        private void OnView(Action action)
        {
            // On the UI thread the action runs at once; from a timer or worker thread it is
            // queued, and the caller returns before the view has changed.
            if (View.Dispatcher.CheckAccess())
                action();
            else
                View.Dispatcher.BeginInvoke(action);
        }

        // shows the list, or only refreshes the rows when it holds the same messages in the same order
        private void Display(ListView list, List<MessageMeta> messages)
        {
            OnView(() =>
            {
                List<MessageMeta> shown = list.ItemsSource as List<MessageMeta>;
                // SequenceEqual compares element by element with MessageMeta's Equals. When
                // nothing was added, removed or reordered, the existing source is kept and only
                // the row values, such as Completion, are re-read.
                if (shown != null && shown.SequenceEqual(messages))
                    list.Items.Refresh();
                else
                    list.ItemsSource = messages;
            });
        }

        public void ReSortPOP3()
        {
            Display(View.Lv, InboxList());
        }

        public void ReSortOutbox()
        {
            Display(View.Lv2, OutboxList());
        }

        public void ReSortSentbox()
        {
            Display(View.Lv3, SentList());
        }

        public void DisplayInboxList()
        {
            ReSortPOP3();
        }

        public void NotifyPOP3Changed()
        {
            ReSortPOP3();
        }

        public void NotifyOutboxChanged()
        {
            ReSortOutbox();
        }

        public void NotifySentboxChanged()
        {
            ReSortSentbox();
        }

        public void SafeRefreshPOP3list()
        {
            ReSortPOP3();
        }

        public void SafeRefreshOutboxlist()
        {
            ReSortOutbox();
        }

        public void SafeRefreshSentlist()
        {
            ReSortSentbox();
        }

        public void SearchInbox(string criteria)
        {
            // Criteria of up to two characters, such as "ab", list every message. Three or more,
            // such as "abc", go through FindByLookup. The acknowledged count is the number found,
            // before sorting.
            List<MessageMeta> found = !string.IsNullOrEmpty(criteria) && criteria.Length > 2 ? _pop3Repository.FindByLookup(criteria) : _pop3Repository.FindAll();
            Display(View.Lv, Sorted(found, View.InboxLastSortBy, View.InboxLastSortDirection));
            Acknowledge(string.Format("{0} messages found.", found.Count));
        }

        #endregion

        #region POP3 download and transfer state

        public int DownloadPOP3()
        {
            // Counts before and after the sync so the list is marked dirty only on success (0)
            // with a changed size. For example, 10 messages before and 12 after set the flag. A
            // sync that swaps messages but keeps the count does not.
            int count = _pop3Repository.FindAll().Count;
            int result = _pop3Repository.SyncPOP3Repository5(false);
            if (result == 0 && _pop3Repository.FindAll().Count != count)
                POP3UIDirty = true;
            return result;
        }

        public void FastDownloadPOP3()
        {
            DownloadPOP3();
        }

        public void SavePOP3()
        {
            _pop3Repository.Save();
        }

        private static int Percent(long done, long total)
        {
            // A total of zero or less counts as complete, so a message with no tracked files shows
            // 100. The product is taken in long before dividing: 250 of 1000 gives 25, truncated
            // toward zero.
            return total <= 0 ? 100 : (int)(100 * done / total);
        }

        /// <summary>
        /// Receive completion: the share of a message's listed bytes present in the agent's incoming folder.
        /// When agentReady is false (every serialization period, and at exit) the lists are also saved.
        /// </summary>
        public void UpdateTransmissionInfo(bool agentReady, bool arg2)
        {
            foreach (MessageMeta m in _pop3Repository.FindAll())
            {
                long total = 0, present = 0;
                // Only attachments whose FilePath starts with "urn_uuid" count; the rest neither
                // add to the total nor hold the message below 100.
                foreach (AttachmentMeta a in m.Attachments.Where(a => a.FilePath != null && a.FilePath.StartsWith("urn_uuid")))
                {
                    FileInfo file = new FileInfo(Path.Combine(NorrefenGlobals.AgentIncomingPath(), a.FilePath));
                    total += a.size;
                    // A file longer than its listed size adds at most that size, so Completion
                    // cannot pass 100. For example, listed sizes 400 and 600, with the first fully
                    // present and 150 bytes of the second, give 550 of 1000, which is 55.
                    present += file.Exists ? Math.Min(file.Length, a.size) : 0;
                }
                m.Completion = Percent(present, total);
            }
            // Sets dbg.activeReceiving whenever any POP3 message is below 100 percent after this
            // pass.
            dbg.activeReceiving = ActiveReceiveCount() > 0;
            // Persists only on the non-ready calls; UpdateAllTransmissionInfo passes true, so it
            // never saves.
            if (!agentReady)
                SavePOP3();
        }

        /// <summary>
        /// Counts only attachments with a TrackID. A file is waiting while its spool name is in the
        /// last submit-folder snapshot. For example, sizes 300 and 700 with the 700 still waiting
        /// give 300 of 1000, which is 30.
        /// </summary>
        private int SendCompletion(MessageMeta m)
        {
            long total = 0, waiting = 0;
            foreach (AttachmentMeta a in m.Attachments.Where(a => a.TrackID != null))
            {
                total += a.size;
                waiting += _waitingInSubmit.Contains(NorrefenEmailer.SpoolName(a)) ? a.size : 0;
            }
            return Percent(total - waiting, total);
        }

        /// <summary>
        /// Send completion: the share of a message's files no longer waiting in the agent's submit folder.
        /// A message moves from Outgoing to Sent when nothing of it waits.
        /// </summary>
        public void UpdateSendTransmissionInfo2(bool agentReady, bool arg2)
        {
            // The snapshot must be refreshed before completion is computed. If the read fails, the
            // previous set stays in use.
            retrieveSendInfo();
            foreach (MessageMeta m in _outboxRepository.FindAll())
            {
                m.Completion = SendCompletion(m);
                // At 100 the message is written to Sent and removed from Outgoing, and both lists
                // are flagged for redisplay.
                if (m.Completion == 100)
                {
                    _sentRepository.Save(m);
                    _outboxRepository.Delete(m);
                    OutboxUIDirty = true;
                    SentUIDirty = true;
                }
            }
            // The outbox and sent repositories are saved together, only on the non-ready calls.
            if (!agentReady)
            {
                _outboxRepository.Save();
                _sentRepository.Save();
            }
        }

        public void UpdateAllTransmissionInfo()
        {
            UpdateTransmissionInfo(true, false);
            UpdateSendTransmissionInfo2(true, false);
        }

        /// <summary>
        /// Counts messages below 100 as of the last completion update; it does not recompute
        /// anything.
        /// </summary>
        public int ActiveTransmitCount()
        {
            return _outboxRepository.FindAll().Count(m => m.Completion < 100);
        }

        public int ActiveReceiveCount()
        {
            return _pop3Repository.FindAll().Count(m => m.Completion < 100);
        }

        /// <summary>
        /// Starts the agent when it is not running, as "agent properties-file" with its output going to the agent log.
        /// </summary>
        public void UpdateNodeStatus()
        {
            try
            {
                // Returns without starting anything while the agent this presenter started is
                // alive, or while any process runs under the configured name. This keeps a second
                // agent from being launched.
                if ((dbg.AgentProcess != null && !dbg.AgentProcess.HasExited) || Process.GetProcessesByName(Settings.Default.AgentProcessName).Length > 0)
                    return;
                string location = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Settings.Default.ExecutableLocation);
                string properties = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Settings.Default.AgentFilesLocation, Settings.Default.AgentPropertiesFileName);
                // The properties path is wrapped in quotes so a folder name with spaces stays one
                // argument.
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(location, Settings.Default.AgentExecutableName), "\"" + properties + "\"");
                start.WorkingDirectory = location;
                // Redirecting standard output and error requires UseShellExecute to be false.
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                // EnableRaisingEvents must be true for the Exited handler to fire; that handler
                // sets the disconnected status.
                Process agent = new Process { StartInfo = start, EnableRaisingEvents = true };
                agent.Exited += (sender, e) => ConnectionStatus = "You are : Disconnected.";
                agent.Start();
                ConnectionStatus = "You are : Connecting... ";
                dbg.AgentProcess = agent;
                dbg.Show(start.FileName + " " + start.Arguments, "Agent started");
                // at startup Shell3 begins reading its output; a restart later reads it here
                if (dbg.POP3Ready)
                {
                    agent.BeginOutputReadLine();
                    agent.BeginErrorReadLine();
                }
            }
            catch (Exception exc)
            {
                // Any failure, such as a missing executable, is only shown through dbg.Show, and
                // ConnectionStatus keeps its previous value.
                dbg.Show(exc.Message, "UpdateNodeStatus");
            }
        }

        #endregion

        #region Package tracking

        public void TrackSentMessage(MessageMeta message)
        {
            PackageTracking3 tracking = new PackageTracking3();
            tracking.AppPresenter = this;
            tracking.Message = message;
            // The REST status call is made before the window is shown.
            tracking.DoSendStatusRESTCall();
            tracking.Show();
        }

        // reads which files still wait in the agent's submit folder; 0 when it could
        public int retrieveSendInfo()
        {
            try
            {
                // Only file names are kept, so they match SpoolName's output directly. Returns 0
                // on success and -1 on any error.
                _waitingInSubmit = new HashSet<string>(Directory.GetFiles(Path.Combine(NorrefenGlobals.AgentPath(), "submit")).Select(Path.GetFileName));
                return 0;
            }
            catch (Exception exc)
            {
                dbg.Show(exc.Message, "retrieveSendInfo");
                return -1;
            }
        }

        // one line a file of the message: delivered, or still waiting to be transferred
        public List<string> FilteredTrackReport(MessageMeta message)
        {
            // Remembered so RefreshRecipientsInTrack can rebuild this report by index.
            _trackedMessage = message;
            // Uses the snapshot from the last retrieveSendInfo without refreshing it. An
            // attachment with no TrackID is always reported as delivered.
            return message.Attachments.Select(a => string.Format("{0} ({1} bytes) to {2}: {3}", Path.GetFileName(a.FilePath), a.size, message.To,
                a.TrackID != null && _waitingInSubmit.Contains(NorrefenEmailer.SpoolName(a)) ? "waiting to be transferred" : "delivered")).ToList();
        }

        public void ParseTrackStatus()
        {
            UpdateSendTransmissionInfo2(true, false);
        }

        public void RefreshRecipientsInTrack(int selectedIndex)
        {
            // The bounds match the report, which has exactly one line per attachment; out-of-range
            // indexes, such as -1 for no selection, are ignored.
            if (_trackedMessage != null && selectedIndex >= 0 && selectedIndex < _trackedMessage.Attachments.Count)
                Acknowledge(FilteredTrackReport(_trackedMessage)[selectedIndex]);
        }

        #endregion

        #region Message views

        public void OpenInboxMessageAsTab(MessageMeta message)
        {
            OnView(() =>
            {
                // Each call replaces the tab's presenter with a new one for the given message.
                View.tabs.DataContext = new InboxMessagePresenter(this, View.tabs, message);
                View.tabs.HideSendCompletion();
                View.tabs.Visibility = Visibility.Visible;
            });
        }

        public void OpenSentMessageAsTab(MessageMeta message)
        {
            OnView(() =>
            {
                View.tabs3.DataContext = new InboxMessagePresenter(this, View.tabs3, message);
                View.tabs3.HideReceiveCompletion();
                View.tabs3.Visibility = Visibility.Visible;
            });
        }

        public void OpenOutgoingMessageAsTab(MessageMeta message)
        {
            ShowInComposerTab(message, true);
        }

        // the composer embedded in the Outgoing tab
        private void ShowInComposerTab(MessageMeta message, bool fromOutbox)
        {
            OnView(() =>
            {
                MessageView composer = View.tabs2;
                composer.DataContext = new MessagePresenter(this, composer, message);
                composer.AppPresenter = this;
                composer.Message = message;
                composer.OpenFromOutbox = fromOutbox;
                // A new list holding the same attachment objects, so adding or removing files in
                // the composer does not change message.Attachments.
                composer.AttachmentList = new List<AttachmentMeta>(message.Attachments);
                composer.AttachList.ItemsSource = composer.FilesAttached;
                composer.Visibility = Visibility.Visible;
            });
        }

        public void OpenInboxMessage(MessageMeta message)
        {
            OpenReader(message, 1);
        }

        public void OpenSentMessage(MessageMeta message)
        {
            OpenReader(message, 3);
        }

        // the reader window; inOut 1 for a received message, 3 for a sent one
        private void OpenReader(MessageMeta message, int inOut)
        {
            OnView(() =>
            {
                InboxView2Win reader = new InboxView2Win();
                reader.DataContext = new InboxView2WinPresenter(this, reader, message) { InOut = inOut };
                reader.AppPresenter = this;
                reader.Message = message;
                // Any inOut other than 1 hides the receive completion, as for a sent message.
                if (inOut == 1)
                    reader.HideSendCompletion();
                else
                    reader.HideReceiveCompletion();
                reader.Show();
            });
        }

        public void OpenOutgoingMessage(MessageMeta message)
        {
            OpenComposer(message, true);
        }

        // the compose window; MessageViewWin binds nothing, so its fields are filled here
        private MessageViewWin OpenComposer(MessageMeta message, bool fromOutbox)
        {
            // Runs directly rather than through OnView, so the window is created on the caller's
            // thread.
            MessageViewWin composer = new MessageViewWin();
            composer.DataContext = new MessageViewWinPresenter(this, composer, message);
            composer.AppPresenter = this;
            composer.Message = message;
            composer.OpenFromOutbox = fromOutbox;
            composer.AttachmentList = new List<AttachmentMeta>(message.Attachments);
            composer.AttachList.ItemsSource = composer.FilesAttached;
            composer.txtTo.Text = message.To;
            composer.txtCC.Text = message.CC;
            composer.txtBCC.Text = message.Bcc;
            composer.txtSubject.Text = message.Subject;
            composer.txtBody.Text = message.Body;
            composer.Show();
            return composer;
        }

        // an attachment given on the command line
        public void OpenAttachment(MessageMeta message)
        {
            foreach (AttachmentMeta attachment in message.Attachments)
            {
                // Each attachment path is quoted and handed to Explorer, one process per
                // attachment.
                Process.Start("Explorer.exe", "\"" + attachment.FilePath + "\"");
            }
        }

        public void CloseInboxMessageTab()
        {
            OnView(View.CloseInboxView);
        }

        public void CloseOutboxMessageTab()
        {
            OnView(View.CloseOutboxView);
        }

        public void CloseOutgoingTab(MessagePresenter presenter)
        {
            // Closes only when the tab still shows this presenter, so a presenter whose tab has
            // since been given another message cannot close it.
            if (View.tabs2.DataContext == presenter)
                View.CloseOutboxView();
        }

        public void CloseSentTab(MessagePresenter presenter)
        {
            if (View.tabs3.DataContext == presenter)
                View.CloseSentboxView();
        }

        #endregion

        #region Compose and send

        public void NewMessage()
        {
            // The window is kept in _mvWin, replacing any composer opened earlier.
            _mvWin = OpenComposer(new MessageMeta { From = NorrefenGlobals.SMTPUser() }, false);
        }

        // a draft built by a reader (Re:/Fwd:), in the composer of the Outgoing tab
        public void NewMessageAsReply(MessageMeta message)
        {
            ShowInComposerTab(message, false);
            // Selects the Outgoing tab so the draft placed in its composer is visible.
            OnView(() => View.tabOutbox.IsSelected = true);
        }

        public void NewMessageAsForward(MessageMeta message)
        {
            // A forward uses the same path as a reply; the draft arrives already built.
            NewMessageAsReply(message);
        }

        public void SMTPSendMessage(MessageMeta message)
        {
            WPFEmailer email = new WPFEmailer();
            email.User = message.User;
            email.Password = message.Password;
            email.From = message.From;
            email.To = message.To;
            email.Host = message.SMTPServer;
            email.Port = Convert.ToInt32(message.SMTPPort);
            email.Subject = message.Subject;
            email.Body = message.Body;
            // A return of 0 from SendEmail means success; any other code is reported as a sending
            // error.
            Acknowledge(email.SendEmail() == 0
                ? string.Format("Message '{0}' sent successfully.", message.Subject)
                : string.Format("Message '{0}' had an error during sending.", message.Subject));
        }

        #endregion

        #region Repository edits

        // the neighbour of a message in a shown list, once the message is gone from it
        private static MessageMeta Neighbour(List<MessageMeta> shown, MessageMeta message)
        {
            // Works on a fresh sorted copy, so removing the entry changes neither the repository
            // nor the view. For example, in [A, B, C] deleting B returns C, and deleting C returns
            // B. A lone message, or one not in the list, gives null.
            int i = shown.IndexOf(message);
            if (i < 0)
                return null;
            shown.RemoveAt(i);
            return shown.Count == 0 ? null : shown[Math.Min(i, shown.Count - 1)];
        }

        public void DeleteFromInboxRepo(MessageMeta message)
        {
            // The neighbour is taken before deletion, from the list in the order the view shows
            // it.
            _nextInboxMessage = Neighbour(InboxList(), message);
            _inboxRepository.Delete(message);
            // The message is removed from both the inbox and the POP3 repositories.
            _pop3Repository.Delete(message);
            InboxUIDirty = true;
            ReSortPOP3();
        }

        public void DeleteFromOutboxRepo(MessageMeta message)
        {
            _nextOutboxMessage = Neighbour(OutboxList(), message);
            _outboxRepository.Delete(message);
            ReSortOutbox();
        }

        public void DeleteFromSentRepo(MessageMeta message)
        {
            _nextSentMessage = Neighbour(SentList(), message);
            _sentRepository.Delete(message);
            ReSortSentbox();
        }

        public void SaveToOutboxRepo(MessageMeta message)
        {
            // Refreshes the submit snapshot so the saved Completion reflects the folder as it is
            // now.
            retrieveSendInfo();
            message.Completion = SendCompletion(message);
            _outboxRepository.Save(message);
            ReSortOutbox();
        }

        public void SaveToSentRepo(MessageMeta message)
        {
            // Messages saved to Sent are always marked complete, whatever their files' state.
            message.Completion = 100;
            _sentRepository.Save(message);
            ReSortSentbox();
        }

        #endregion

        #region Contacts and profile

        public void DisplayAllContacts()
        {
            // Each call adds a new Contacts tab with its own presenter.
            View.AddTab(new ContactlistPresenter(this, new ContactListView()));
        }

        // contacts are edited by the Contact Manager
        public void NewContact()
        {
            try
            {
                Process manager = new Process { StartInfo = new ProcessStartInfo("ContactManager.exe"), EnableRaisingEvents = true };
                // When the manager exits, ContactList is raised so bindings re-read the contacts
                // it may have changed.
                manager.Exited += (sender, e) => OnPropertyChanged("ContactList");
                manager.Start();
            }
            catch (Exception exc)
            {
                dbg.Show(exc.ToString(), "Contact manager error");
            }
        }

        // a new message to the contact
        public void OpenContact(Contact contact)
        {
            _mvWin = OpenComposer(new MessageMeta { From = NorrefenGlobals.SMTPUser(), To = contact.PrimaryEmail }, false);
        }

        public void SelectImage()
        {
            // A null or empty path, as when the user cancels, leaves the image unchanged.
            string path = View.AskUserForImagePath();
            if (!string.IsNullOrEmpty(path))
                _profile.ImagePath = path;
        }

        public void Save_MyProfile()
        {
            // Changes from MyBirthDate and SelectImage stay in memory until this is called.
            _profileRepository.Save(_profile);
        }

        #endregion
    }
}
