/*
 * Presenters that sit between mail views and the message repositories or the shared
 * ApplicationPresenter. TransmitStatusPresenter loads the inbox, outbox, sent and POP3 lists into
 * observable collections when it is built. Searches and POP3 downloads replace those collections,
 * and the property setters raise change notifications for bound views. The five per-message
 * presenters each wrap one MessageMeta and copy its attachments into an observable collection.
 * They pass send, reply and forward actions to ApplicationPresenter, and some set its static dirty
 * flags so other lists know to reload.
 */
namespace norrefen.Presenters {
    using System;
    using System.Net.Sockets;
    using System.Windows.Forms;
    using System.Windows.Media.TextFormatting;
    using norrefen.Model;
    using System.Collections.Generic;
    using norrefen.Views;
    using System.Collections.ObjectModel;
    using System.Linq;


    /// <summary>
    /// Holds one cached collection per mailbox plus a status line. Each search or download builds a
    /// new collection instead of editing the existing one, so a view only sees the change if it
    /// reads the property again or listens to its notification.
    /// </summary>
    public class TransmitStatusPresenter : PresenterBase<TransmitStatus>
    {
        /// <summary>
        /// Set once in the constructor; every list property below is rebuilt from one of these
        /// repositories.
        /// </summary>
        readonly private InboxMessageRepository _InboxRepository;
        readonly private OutboxMessageRepository _OutboxRepository;
        readonly private SentMessageRepository _SentRepository;
        readonly private POP3Repository _pop3Repository;

        /// <summary>
        /// Writing one of these fields directly raises no change notification. DownloadPOP3 and
        /// DeleteInboxMessage do this with _pop3Messages; only the property setters notify bound
        /// views.
        /// </summary>
        private ObservableCollection<MessageMeta> _InboxMessages;
        private ObservableCollection<MessageMeta> _OutboxMessages;
        private ObservableCollection<MessageMeta> _SentMessages;
        private ObservableCollection<MessageMeta> _pop3Messages;

        /// <summary>
        /// Holds the last status message; every search, save, send and delete overwrites it through
        /// StatusText.
        /// </summary>
        private string _statusText;

        /// <summary>
        /// All four lists load eagerly here with FindAll, so each repository is read once before
        /// the view can bind.
        /// </summary>
        public TransmitStatusPresenter(TransmitStatus view,
            POP3Repository pop3Repository,
            InboxMessageRepository InboxRepository,
            OutboxMessageRepository OutboxRepository,
            SentMessageRepository SentRepository)
            : base(view) {

            _InboxRepository = InboxRepository;
            _OutboxRepository = OutboxRepository;
            _SentRepository = SentRepository;
            _pop3Repository = pop3Repository;
            
            _InboxMessages = new ObservableCollection<MessageMeta>(_InboxRepository.FindAll());
            _OutboxMessages = new ObservableCollection<MessageMeta>(_OutboxRepository.FindAll());
            _SentMessages = new ObservableCollection<MessageMeta>(_SentRepository.FindAll());
            _pop3Messages = new ObservableCollection<MessageMeta>(_pop3Repository.FindAll());           
        }

        /// <summary>
        /// Returns the sync result code unchanged. The POP3 list is reloaded from FindAll only when
        /// that code is 0; any other value keeps the old collection. The new collection goes into
        /// the field without a notification, so a view showing CurrentPOP3Messages needs
        /// DisplayInboxList called again to pick it up.
        /// </summary>
        public int DownloadPOP3() {
           int retval = 0;
           retval = _pop3Repository.SyncPOP3Repository5(false);
            if (retval == 0) {
                _pop3Messages = new ObservableCollection<MessageMeta>(_pop3Repository.FindAll());                
                return retval;
            } 
            else
            {                
                return retval;  
            }
        }

        

        /// <summary>
        /// The name passed to OnPropertyChanged must match the property name exactly, or bindings
        /// to it won't refresh; the same holds for the other notifying properties.
        /// </summary>
        public ObservableCollection<MessageMeta> InboxMessages
        {
            get
            {
                return _InboxMessages;
            }
            set
            {
                _InboxMessages = value;
                OnPropertyChanged("InboxMessages");
            }
        }

        public ObservableCollection<MessageMeta> OutboxMessages
        {
            get
            {
                return _OutboxMessages;
            }
            set
            {
                _OutboxMessages = value;
                OnPropertyChanged("OutboxMessages");
            }
        }

        public ObservableCollection<MessageMeta> SentMessages
        {
            get
            {
                return _SentMessages;
            }
            set
            {
                _SentMessages = value;
                OnPropertyChanged("SentMessages");
            }
        }

        /// <summary>
        /// Exposes the POP3 collection under a different name from its field; bindings must use
        /// CurrentPOP3Messages.
        /// </summary>
        public ObservableCollection<MessageMeta> CurrentPOP3Messages
        {
            get
            {
                return _pop3Messages;
            }
            set
            {
                _pop3Messages = value;
                OnPropertyChanged("CurrentPOP3Messages");
            }
        }

        /// <summary>
        /// Bound views learn of every status change through the notification raised in the setter.
        /// </summary>
        public string StatusText {
            get
            {
                return _statusText;
            }
            set
            {
                _statusText = value;
                OnPropertyChanged("StatusText");
            }
        }

        /// <summary>
        /// The filter runs only for criteria longer than two characters. For example, "ab" shows
        /// every inbox message and "abc" runs FindByLookup. Null and empty strings also fall back
        /// to FindAll. The count in the status comes from the new collection after assignment.
        /// </summary>
        public void SearchInbox(string criteria) {
            if (!string.IsNullOrEmpty(criteria) && criteria.Length > 2) {
                InboxMessages = new ObservableCollection<MessageMeta>(_InboxRepository.FindByLookup(criteria));
                StatusText = String.Format("{0} messages found.",InboxMessages.Count);
            }
            else {
                InboxMessages = new ObservableCollection<MessageMeta>(_InboxRepository.FindAll());
                StatusText = "Displaying all inbox messages.";
            }
        }

        /// <summary>
        /// Uses the same three-character threshold as SearchInbox, applied to the outbox
        /// repository.
        /// </summary>
        public void SearchOutbox(string criteria) {
            if (!string.IsNullOrEmpty(criteria) && criteria.Length > 2) {
                OutboxMessages = new ObservableCollection<MessageMeta>(_OutboxRepository.FindByLookup(criteria));
                StatusText = String.Format("{0} messages found.", OutboxMessages.Count);
            }
            else {
                OutboxMessages = new ObservableCollection<MessageMeta>(_OutboxRepository.FindAll());
                StatusText = "Displaying all Outbox messages.";
            }
        }

        /// <summary>
        /// Uses the same threshold rule, applied to the sent repository.
        /// </summary>
        public void SearchSent(string criteria) {
            if (!string.IsNullOrEmpty(criteria) && criteria.Length > 2) {
                SentMessages = new ObservableCollection<MessageMeta>(_SentRepository.FindByLookup(criteria));
                StatusText = String.Format("{0} messages found.", SentMessages.Count);
            }
            else {
                SentMessages = new ObservableCollection<MessageMeta>(_SentRepository.FindAll());
                StatusText = "Displaying all Sent messages.";
            }
        }

        /// <summary>
        /// The in-memory list gets the message only if Contains finds no equal item, which avoids
        /// duplicate rows. Save on the repository runs whether or not the message was already
        /// listed.
        /// </summary>
        public void SaveSentMessage(MessageMeta message) {            
            if (!SentMessages.Contains(message)) {
                SentMessages.Add(message);
            }
            _SentRepository.Save(message);
            StatusText = String.Format("Message '{0}' was saved.", message.LookupName);
        }

        /// <summary>
        /// Builds a new WPFEmailer for each send and copies the credentials, addresses, server,
        /// port and content from the message. The port conversion runs before the try block. A port
        /// that does not parse as an integer therefore throws to the caller instead of being
        /// reported in StatusText.
        /// </summary>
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

            // Any exception from SendEmail is caught, and its full ToString text, stack trace
            // included, becomes the status. Nothing is rethrown, so the caller can only learn of a
            // failure from StatusText.
            try
            {                
                email.SendEmail();
                StatusText = String.Format("Message '{0}'send successfully.", message.Subject);
            }
            catch (Exception e)
            {
                StatusText = String.Format("Message '{0}' had error during sending:{1}", message.Subject, e.ToString());

            }
        }

        /// <summary>
        /// Removes the message from the displayed inbox list, from both the inbox and POP3
        /// repositories, and from the cached POP3 collection. The dirty flags are static on
        /// ApplicationPresenter, so they are shared with every presenter that checks them.
        /// </summary>
        public void DeleteInboxMessage(MessageMeta message) {            
            if (InboxMessages.Contains(message)) {
                InboxMessages.Remove(message);
            }
            _InboxRepository.Delete(message);
            _pop3Repository.Delete(message);
            _pop3Messages.Remove(message);
            ApplicationPresenter.POP3UIDirty  = true;
            ApplicationPresenter.InboxUIDirty = true;         
            StatusText = String.Format("Message from '{0}' was deleted.", message.From);
        }

        /// <summary>
        /// Generic over the view type, so a tab of any PresenterBase can be removed through the
        /// view.
        /// </summary>
        public void CloseTab<T>(PresenterBase<T> presenter) {
            View.RemoveTab(presenter);
        }

        public void CloseList<T>(ListPresenter<T> presenter) {            
        }

        /// <summary>
        /// A null message is ignored. Otherwise each call builds a new MessageStatusPresenter with
        /// this presenter as its parent and adds it to the view as a tab.
        /// </summary>
        public void OpenReceiverMessageStatus(MessageMeta message)
        {
            if (message == null)
                return;
            View.AddTab(new MessageStatusPresenter(this, new MessageStatusView(), message));
        }

        /// <summary>
        /// Assigns the current SentMessages instance directly rather than binding. Because
        /// SearchSent replaces that instance, this must be called again after a search for the list
        /// to show the results.
        /// </summary>
        public void DisplaySentMessages()
        {
            View.Lv.ItemsSource = SentMessages;
        }

        /// <summary>
        /// Shows the POP3 collection, not InboxMessages; the inbox list on this view is fed from
        /// the POP3 cache.
        /// </summary>
        public void DisplayInboxList()
        {
            View.Lv.ItemsSource = CurrentPOP3Messages;                         
        }

        /// <summary>
        /// Same effect as DisplayInboxList.
        /// </summary>
        public void DisplayPOP3InboxList() {
            DisplayInboxList();           
        }
    }

    /// <summary>
    /// Presenter for one outgoing message shown in a MessageView tab, with "Message.TabHeader"
    /// passed to the base as the header key. Saving, sending, closing, replying and forwarding are
    /// all passed on to the ApplicationPresenter given at construction.
    /// </summary>
    public class MessagePresenter : PresenterBase<MessageView>
    {
        readonly private ApplicationPresenter _applicationPresenter;

        readonly private MessageMeta _message;
        /// <summary>
        /// Null when the message had no attachments at construction, so views bound to
        /// CurrentAttachments see null rather than an empty list.
        /// </summary>
        private ObservableCollection<AttachmentMeta> _currentAttachments;

        /// <summary>
        /// A new GUID for each presenter instance, so two presenters for the same message compare
        /// unequal under Equals unless Id is set.
        /// </summary>
        private string _id;


        public MessagePresenter(ApplicationPresenter applicationPresenter, MessageView view, MessageMeta message)
            : base(view, "Message.TabHeader")
        {
            _applicationPresenter = applicationPresenter;
            _message = message;
            if (message.Attachments != null)
            {
                _currentAttachments = new ObservableCollection<AttachmentMeta>(message.Attachments);
            }
            else
            {
                _currentAttachments = null;
            }
            this._id = System.Guid.NewGuid().ToString();
        }

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public ObservableCollection<AttachmentMeta> CurrentAttachments
        {
            get
            {
                return _currentAttachments;
            }
            set
            {
                _currentAttachments = value;
                OnPropertyChanged("CurrentAttachments");
            }
        }

        public MessageMeta Message
        {
            get { return _message; }
        }

        /// <summary>
        /// An empty or null path from the view leaves AttachmentPath unchanged.
        /// </summary>
        public void SelectAttachment() {
            var filePath = View.AskUserForAttachmentPath();
            if (!string.IsNullOrEmpty(filePath)) {
                Message.AttachmentPath = filePath;
            }            
        }

        /// <summary>
        /// The caller's list replaces the message's attachments before the save, so the stored copy
        /// carries them.
        /// </summary>
        public void SaveToOutbox(List<AttachmentMeta> attachmentList) {
            Message.Attachments = attachmentList;            
            _applicationPresenter.SaveToOutboxRepo(Message);
        }

        /// <summary>
        /// Attachments are assigned before the delete call, in the same order as SaveToOutbox.
        /// </summary>
        public void RemoveFromOutbox(List<AttachmentMeta> attachmentList)
        {
            Message.Attachments = attachmentList;            
            _applicationPresenter.DeleteFromOutboxRepo(Message);
        }
        /// <summary>
        /// Sums the body's character count and the size of each non-null attachment. For example, a
        /// 120-character body with attachments of 2048 and null gives 2168. A total of zero or less
        /// builds a listing of the non-null attachments and passes it to dbg.Show, and the total is
        /// still returned.
        /// </summary>
        private long messageSize(MessageMeta message) {
            long size = 0;
            if (message != null) {
                size = message.Body.Length;
                foreach(var attach in message.Attachments) {
                    if (attach != null) {
                        size += attach.size;  
                    }                
                }
            }
            // Reached for an empty body with no attachments or only zero-sized ones. The counter i
            // numbers only non-null entries, so a null attachment uses no number.
            if (size <= 0) {
                string msg = "msgSize <= 0 \n";
                int i = 0;
                foreach(var attach in message.Attachments) {
                    if (attach != null) {
                        ++i;
                        msg += "attachment " + i + ":  size = " + attach.size + "name = " + attach.FilePath + "\n"; 
                    }
                }
                dbg.Show(msg, "bug");
            }       
            return size;
        }
        
        
        /// <summary>
        /// Attachments must be set first because messageSize sums them. TotalSize is stored before
        /// SaveToSentRepo, so the saved message carries the computed size.
        /// </summary>
        public void SaveToSent(List<AttachmentMeta> attachmentList) {            
            Message.Attachments = attachmentList;
            Message.TotalSize = messageSize(Message);
            _applicationPresenter.SaveToSentRepo(Message);         
        }

        public void SMTPSend() {
            _applicationPresenter.SMTPSendMessage(Message);
        }

        /// <summary>
        /// Both close calls run on every close, one for the outgoing tabs and one for the sent
        /// tabs.
        /// </summary>
        public void Close() {
            _applicationPresenter.CloseOutgoingTab(this);                        
            _applicationPresenter.CloseSentTab(this);           
        }

        /// <summary>
        /// reply and reply_all both call NewMessageAsReply, so here they do the same thing.
        /// </summary>
        public void reply(MessageMeta ReplyMsg) {            
            _applicationPresenter.NewMessageAsReply(ReplyMsg);
        }

        public void reply_all(MessageMeta ReplyMsg) {
            _applicationPresenter.NewMessageAsReply(ReplyMsg);
        }

        public void forward_Click(MessageMeta ReplyMsg) {
            _applicationPresenter.NewMessageAsForward(ReplyMsg);            
        }

        public void archive_Click() {
        }

        public void junk_Click() {
        }

        /// <summary>
        /// Equality depends only on Id, not on the wrapped message.
        /// </summary>
        public override bool Equals(Object obj)
        {
            var other = obj as MessagePresenter;
            return (other != null) && this.Id == other.Id;           
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
  
   
    /// <summary>
    /// Presenter for one received message in an InboxView2. The attachment collection is readonly
    /// and has no setter, so it is fixed at construction. Equality compares the wrapped messages
    /// rather than Ids.
    /// </summary>
    public class InboxMessagePresenter : PresenterBase<InboxView2> {

        readonly private ApplicationPresenter _applicationPresenter;

        readonly private MessageMeta _message;
        readonly private ObservableCollection<AttachmentMeta> _currentAttachments;
 
        private string _id;

        public InboxMessagePresenter(ApplicationPresenter applicationPresenter, InboxView2 view, MessageMeta message)
            : base(view, "Message.TabHeader") {
            _applicationPresenter = applicationPresenter;
            _message = message;
            if (message.Attachments != null) {
                _currentAttachments = new ObservableCollection<AttachmentMeta>(message.Attachments);
            }
            else {
                _currentAttachments = null;
            }
            _id = System.Guid.NewGuid().ToString();
             
        }

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Exposes the shared ApplicationPresenter so the view can call it directly.
        /// </summary>
        public ApplicationPresenter AppPresenter {
            get { return _applicationPresenter; }
        }

        public ObservableCollection<AttachmentMeta> CurrentAttachments
        {
            get
            {
                return _currentAttachments;
            }                    
        }

        public MessageMeta Message {
            get { return _message; }
        }

        public void SMTPSend() {
            _applicationPresenter.SMTPSendMessage(Message);
        }

        public void reply(MessageMeta ReplyMessage) {
            _applicationPresenter.NewMessageAsReply(ReplyMessage);                        
        }

        public void reply_all(MessageMeta ReplyMessage) {
            _applicationPresenter.NewMessageAsReply(ReplyMessage);
        }

        public void forward(MessageMeta ReplyMessage) {
            _applicationPresenter.NewMessageAsForward(ReplyMessage);
        }

        public void Close() {
            View.Close();
        }

        /// <summary>
        /// The delete runs first, so NextInboxMessage is read afterwards. If it is non-null that
        /// message opens as a tab; otherwise this view closes.
        /// </summary>
        public void Delete() {
            _applicationPresenter.DeleteFromInboxRepo(Message);
            if (_applicationPresenter.NextInboxMessage != null) {
                _applicationPresenter.OpenInboxMessageAsTab(_applicationPresenter.NextInboxMessage);
            }
            else {
                Close();
            }
        }

        public void archive_Click() {
        }

        public void junk_Click() {
        }

        /// <summary>
        /// Two presenters wrapping equal messages compare equal whatever their Ids; Id plays no
        /// part here.
        /// </summary>
        public override bool Equals(Object obj) {
            var other = obj as InboxMessagePresenter;
            return other != null && other.Message.Equals(Message);
        }
    }

    /// <summary>
    /// Presenter for a received message in an InboxView3, with the same fields and equality as
    /// InboxMessagePresenter. Reply and forward here also move keyboard focus around the call, and
    /// there is no Close or Delete.
    /// </summary>
    public class InboxMessagePresenter3 : PresenterBase<InboxView3> {

        readonly private ApplicationPresenter _applicationPresenter;

        readonly private MessageMeta _message;
        readonly private ObservableCollection<AttachmentMeta> _currentAttachments;

        private string _id;

        public InboxMessagePresenter3(ApplicationPresenter applicationPresenter, InboxView3 view, MessageMeta message)
            : base(view, "Message.TabHeader") {
            _applicationPresenter = applicationPresenter;
            _message = message;
            if (message.Attachments != null) {
                _currentAttachments = new ObservableCollection<AttachmentMeta>(message.Attachments);
            }
            else {
                _currentAttachments = null;
            }
            _id = System.Guid.NewGuid().ToString();
        }

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public ApplicationPresenter AppPresenter {
            get { return _applicationPresenter; }
        }

        public ObservableCollection<AttachmentMeta> CurrentAttachments {
            get {
                return _currentAttachments;
            }
        }

        public MessageMeta Message {
            get { return _message; }
        }

        public void SMTPSend() {
            _applicationPresenter.SMTPSendMessage(Message);
        }

        /// <summary>
        /// Focus moves to tabOutbox before the reply is created and to tabs2 afterwards. Reordering
        /// these lines changes which tab holds focus while NewMessageAsReply runs.
        /// </summary>
        public void reply(MessageMeta ReplyMessage) {
            _applicationPresenter.View.tabOutbox.Focus();            
            _applicationPresenter.NewMessageAsReply(ReplyMessage);
            _applicationPresenter.View.tabs2.Focus();
        }

        /// <summary>
        /// Same focus order as reply, around the same NewMessageAsReply call.
        /// </summary>
        public void reply_all(MessageMeta ReplyMessage) {
            _applicationPresenter.View.tabOutbox.Focus();
            _applicationPresenter.NewMessageAsReply(ReplyMessage);
            _applicationPresenter.View.tabs2.Focus();
        }

        /// <summary>
        /// Same focus order as reply, around NewMessageAsForward.
        /// </summary>
        public void forward(MessageMeta ReplyMessage) {
            _applicationPresenter.View.tabOutbox.Focus();
            _applicationPresenter.NewMessageAsForward(ReplyMessage);
            _applicationPresenter.View.tabs2.Focus();
        }

        public void archive_Click() {
        }

        public void junk_Click() {
        }

        /// <summary>
        /// Compares wrapped messages, as InboxMessagePresenter does.
        /// </summary>
        public override bool Equals(Object obj) {
            var other = obj as InboxMessagePresenter3;
            return other != null && other.Message.Equals(Message);
        }
    }

    /// <summary>
    /// Window counterpart of MessagePresenter. Its save and remove actions catch every exception
    /// and pass the text to dbg.Show. On success they set the static outbox or sent dirty flag, and
    /// the outbox actions also ask for an outbox list refresh.
    /// </summary>
    public class MessageViewWinPresenter : PresenterBase<MessageViewWin>
    {
        readonly private ApplicationPresenter _applicationPresenter;

        readonly private MessageMeta _message;
        private ObservableCollection<AttachmentMeta> _currentAttachments;
        /// <summary>
        /// Plain stored flag with no change notification; nothing in this class sets it.
        /// </summary>
        private bool _LastSendSuccessful;
         
        private string _id;


        public MessageViewWinPresenter(ApplicationPresenter applicationPresenter, MessageViewWin view, MessageMeta message)
            : base(view, "Message.TabHeader")
        {
            _applicationPresenter = applicationPresenter;
            _message = message;
            if (message.Attachments != null)
            {
                _currentAttachments = new ObservableCollection<AttachmentMeta>(message.Attachments);
            }
            else
            {
                _currentAttachments = null;
            }
            this._id = System.Guid.NewGuid().ToString();
        }

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public ObservableCollection<AttachmentMeta> CurrentAttachments
        {
            get
            {
                return _currentAttachments;
            }
            set
            {
                _currentAttachments = value;
                OnPropertyChanged("CurrentAttachments");
            }
        }

        public MessageMeta Message
        {
            get { return _message; }
        }

        public bool LastSendSuccessful {
            get {
                return _LastSendSuccessful;
            }
            set {
                _LastSendSuccessful = value;
            }
        }
        
        public void SelectAttachment() {
            var filePath = View.AskUserForAttachmentPath();
            if (!string.IsNullOrEmpty(filePath)) {
                Message.AttachmentPath = filePath;
            }            
        }

        /// <summary>
        /// Same sizing rule as MessagePresenter.messageSize: body characters plus non-null
        /// attachment sizes.
        /// </summary>
        private long messageSize(MessageMeta message) {
            long size = 0;
            if (message != null) {
                size = message.Body.Length;
                foreach (var attach in message.Attachments) {
                    if (attach != null) {
                        size += attach.size;
                    }
                }
            }
            if (size <= 0) {
                string msg = "msgSize <= 0 \n";
                int i = 0;
                foreach (var attach in message.Attachments) {
                    if (attach != null) {
                        ++i;
                        msg += "attachment " + i + ":  size = " + attach.size + "name = " + attach.FilePath + "\n";
                    }
                }
                dbg.Show(msg, "bug");
            }            
            return size;
        }
                
        /// <summary>
        /// SentUIDirty is set only if sizing and saving finish without throwing. Any exception goes
        /// to dbg.Show instead of the caller, so the flag stays as it was.
        /// </summary>
        public void SaveToSent(List<AttachmentMeta> attachmentList) {
            try {
                Message.Attachments = attachmentList;
                Message.TotalSize = messageSize(Message);
                _applicationPresenter.SaveToSentRepo(Message);
                ApplicationPresenter.SentUIDirty = true;
            }
            catch (Exception ex) {
                dbg.Show(ex.ToString(), "SaveToSent");
            }            
        }

        /// <summary>
        /// Saves, marks the outbox dirty, then asks for a refresh. An exception at any step skips
        /// the steps after it.
        /// </summary>
        public void SaveToOutbox(List<AttachmentMeta> attachmentList) {
            try {
                Message.Attachments = attachmentList;
                _applicationPresenter.SaveToOutboxRepo(Message);
                ApplicationPresenter.OutboxUIDirty = true;
                _applicationPresenter.SafeRefreshOutboxlist();
            }
            catch (Exception ex) {
                dbg.Show(ex.ToString(), "SavetoOutBox");
            }           
        }

        /// <summary>
        /// Deletes the message, marks the outbox dirty and refreshes the outbox list. Exceptions
        /// are handled the same way as in SaveToOutbox.
        /// </summary>
        public void RemoveFromOutbox(List<AttachmentMeta> attachmentList)
        {
            try
            {                
                _applicationPresenter.DeleteFromOutboxRepo(Message);
                ApplicationPresenter.OutboxUIDirty = true;
                _applicationPresenter.SafeRefreshOutboxlist();
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "RemoveFromOutbox");
            }
        }

        public void SMTPSend() {
            _applicationPresenter.SMTPSendMessage(Message);
        }

        public void Close() {
        }

        public void reply(MessageMeta ReplyMsg) {            
            _applicationPresenter.NewMessageAsReply(ReplyMsg);
        }

        public void reply_all(MessageMeta ReplyMsg) {
            _applicationPresenter.NewMessageAsReply(ReplyMsg);
        }

        public void forward_Click(MessageMeta ReplyMsg) {
            _applicationPresenter.NewMessageAsForward(ReplyMsg);            
        }

        public void archive_Click() {
        }

        public void junk_Click() {
        }

        /// <summary>
        /// Equality depends only on Id, as in MessagePresenter.
        /// </summary>
        public override bool Equals(Object obj)
        {
            var other = obj as MessageViewWinPresenter;
            return (other != null) && this.Id == other.Id;           
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
    /// <summary>
    /// Window presenter for one received message. Its Id is read-only, so equality by Id holds only
    /// for the same instance. The fixed attachment collection and the notifying InOut value are
    /// exposed for binding.
    /// </summary>
    public class InboxView2WinPresenter : PresenterBase<InboxView2Win> {

        readonly private ApplicationPresenter _applicationPresenter;

        readonly private MessageMeta _message;
        readonly private ObservableCollection<AttachmentMeta> _currentAttachments;

        private string _id;
        /// <summary>
        /// Starts at 0 and is changed only from outside through InOut.
        /// </summary>
        private int _InOut;
        public InboxView2WinPresenter(ApplicationPresenter applicationPresenter, InboxView2Win view, MessageMeta message)
            : base(view, "Message.TabHeader") {
            _applicationPresenter = applicationPresenter;
            _message = message;
            if (message.Attachments != null) {
                _currentAttachments = new ObservableCollection<AttachmentMeta>(message.Attachments);
            }
            else {
                _currentAttachments = null;
            }
            _id = System.Guid.NewGuid().ToString();
        }

        public string Id
        {
            get { return _id; }            
        }

        public ApplicationPresenter AppPresenter
        {
            get { return _applicationPresenter; }
        }

        public ObservableCollection<AttachmentMeta> CurrentAttachments
        {
            get
            {
                return _currentAttachments;
            }
        }

        /// <summary>
        /// The setter raises a notification so views bound to InOut update.
        /// </summary>
        public int InOut {
            get { return _InOut; }
            set {
                _InOut = value;                
                OnPropertyChanged("InOut");
            }
        }

        public MessageMeta Message
        {
            get { return _message; }
        }

        public void SMTPSend()
        {
            _applicationPresenter.SMTPSendMessage(Message);
        }

        public void Close() {
        }
        
        public void reply(MessageMeta ReplyMessage) {
            _applicationPresenter.NewMessageAsReply(ReplyMessage);
        }

        public void reply_all(MessageMeta ReplyMessage) {
            _applicationPresenter.NewMessageAsReply(ReplyMessage);
        }

        public void forward(MessageMeta ReplyMessage) {
            _applicationPresenter.NewMessageAsForward(ReplyMessage);
        }

        public void archive_Click() {
        }

        public void junk_Click() {
        }

        /// <summary>
        /// Compares Ids; since Id has no setter here, only the same instance matches.
        /// </summary>
        public override bool Equals(Object obj) {
            var other = obj as InboxView2WinPresenter;
            return (other != null) && this.Id == other.Id;
        }

        public override int GetHashCode() {

            return base.GetHashCode();
        }
    }
}
