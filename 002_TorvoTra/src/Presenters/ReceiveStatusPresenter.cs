/*
 * Drives a mail status view. It loads inbox, outbox, sent and POP3 message metadata from their
 * repositories into observable collections ordered by SortableDate. The view can then search and
 * save sent messages, send a message over SMTP, delete inbox messages and open per-message status
 * tabs. Each action reports its outcome through StatusText, which raises a property change. The
 * sent and POP3 collections are replaced rather than edited when searched or reloaded. The Display
 * methods point the view's list control at one of them.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using norrefen.Views;
using norrefen.Model;
using System.Windows;

namespace norrefen.Presenters
{
    public class ReceiveStatusPresenter : PresenterBase<ReceiverStatus>
    {
        /// <summary>
        /// The repositories are kept for the presenter's lifetime, and every load, save and delete
        /// goes through them.
        /// </summary>
        private readonly InboxMessageRepository _InboxRepository;
        private readonly OutboxMessageRepository _OutboxRepository;
        private readonly SentMessageRepository _SentRepository;
        private readonly POP3Repository _pop3Repository;

        private ObservableCollection<MessageMeta> _InboxMessages;
        private ObservableCollection<MessageMeta> _OutboxMessages;
        private ObservableCollection<MessageMeta> _SentMessages;
        private ObservableCollection<MessageMeta> _pop3Messages;
        private string _statusText;

        public ReceiveStatusPresenter(ReceiverStatus view,POP3Repository pop3Repository,
                                          InboxMessageRepository InboxRepository,
                                          OutboxMessageRepository OutboxRepository,
                                          SentMessageRepository SentRepository)
            : base(view)
        {
            _InboxRepository = InboxRepository;
            _OutboxRepository = OutboxRepository;
            _SentRepository = SentRepository;
            _pop3Repository = pop3Repository;

            // Each collection is built twice: once from the repository's FindAll result, then
            // again from that collection ordered by SortableDate, so the view first sees the
            // oldest message.
            _InboxMessages = new ObservableCollection<MessageMeta>(_InboxRepository.FindAll());
            _InboxMessages = new ObservableCollection<MessageMeta>(_InboxMessages.OrderBy(MessageMeta => MessageMeta.SortableDate));
            _OutboxMessages = new ObservableCollection<MessageMeta>(_OutboxRepository.FindAll());
            _OutboxMessages = new ObservableCollection<MessageMeta>(_OutboxMessages.OrderBy(MessageMeta => MessageMeta.SortableDate));

            _SentMessages = new ObservableCollection<MessageMeta>(_SentRepository.FindAll());
            _SentMessages = new ObservableCollection<MessageMeta>(_SentMessages.OrderBy(MessageMeta => MessageMeta.SortableDate));

            _pop3Messages = new ObservableCollection<MessageMeta>(_pop3Repository.FindAll());
            _pop3Messages = new ObservableCollection<MessageMeta>(_pop3Messages.OrderBy(MessageMeta => MessageMeta.SortableDate));
        }

        /// <summary>
        /// Returns the sync result unchanged. Only a result of 0 reloads the POP3 list, re-sorting
        /// it by date. Any other value leaves the current list in place.
        /// </summary>
        public int DownloadPOP3()
        {
            int result=0;

            result = _pop3Repository.SyncPOP3Repository5(false);

            if (result==0)
            {
                // This assigns the field, not CurrentPOP3Messages, so no change notification for
                // that property is raised here.
                _pop3Messages = new ObservableCollection<MessageMeta>(_pop3Repository.FindAll());
                _pop3Messages = new ObservableCollection<MessageMeta>(_pop3Messages.OrderBy(MessageMeta => MessageMeta.SortableDate));
                return result;
            }
            else
                return result;
        }

        public ObservableCollection<MessageMeta> SentMessages
        {
            get {return _SentMessages;}
            set
            {
                _SentMessages = value ;
                OnPropertyChanged("SentMessages");

            }
        }

        public ObservableCollection<MessageMeta> CurrentPOP3Messages
        {
            get { return _pop3Messages; }
            set
            {
                _pop3Messages = value;
                OnPropertyChanged("CurrentPOP3Messages");
            }
        }

        public string StatusText
        {
            get { return _statusText; }
            set
            {
                _statusText = value;
                OnPropertyChanged("StatusText");
            }
        }

        /// <summary>
        /// Any null, empty, one-character or two-character criteria shows every sent message. For
        /// example, "ab" (length 2) lists all, while "abc" runs a lookup. Unlike the constructor,
        /// neither branch orders the result by SortableDate.
        /// </summary>
        public void SearchSent(string criteria)
        {
            if (!String.IsNullOrEmpty(criteria) && criteria.Length > 2)
            {
                // Going through the property raises SentMessages, so bound views pick up the new
                // collection before the count is read for the status text.
                SentMessages = new ObservableCollection<MessageMeta>(_SentRepository.FindByLookup(criteria));
                StatusText = string.Format("{0} messages found.", SentMessages.Count);
            }
            else
            {
                SentMessages = new ObservableCollection<MessageMeta>(_SentRepository.FindAll());
                StatusText = "Displaying all sent messages.";
            }
        }

        public void SaveSentMessage(MessageMeta message)
        {
            // The Contains check keeps a message already shown from appearing twice. The
            // repository save still runs either way.
            if (!SentMessages.Contains(message))
            {
                SentMessages.Add(message);
            }

            _SentRepository.Save(message);
            StatusText = string.Format("Message '{0}' was saved.", message.LookupName);
        }

        public void SMTPSendMessage(MessageMeta message)
        {
            WPFEmailer emailer = new WPFEmailer();
            emailer.User = message.User;
            emailer.Password = message.Password;
            emailer.From = message.From;
            emailer.To = message.To;
            emailer.Host = message.SMTPServer;
            // The port is converted before the try block, so a conversion failure here is not
            // turned into status text.
            emailer.Port = Convert.ToInt32(message.SMTPPort);
            emailer.Subject = message.Subject;
            emailer.Body = message.Body;
            try
            {
                emailer.SendEmail();
                StatusText = string.Format("Message '{0}'send successfully.", message.Subject);
            }
            catch (Exception ex)
            {
                // Any exception from sending is caught and its full text, stack trace included, is
                // shown as the status.
                StatusText = string.Format("Message '{0}' had error during sending:{1}", message.Subject, ex.ToString());
            }
        }

        public void DeleteInboxMessage(MessageMeta message)
        {
            // Removing an absent item from an ObservableCollection just returns false, so the
            // checked and unchecked removals below behave alike.
            if (_InboxMessages.Contains(message))
            {
                _InboxMessages.Remove(message);
            }

            _InboxRepository.Delete(message);
            _pop3Repository.Delete(message); 
            _pop3Messages.Remove(message);
            StatusText = string.Format("Message from '{0}' was deleted.", message.From);
        }

        /// <summary>
        /// Reloads the sent and POP3 lists without date ordering and raises both property names by
        /// hand, since the fields are assigned directly.
        /// </summary>
        public void RefreshList()
        {
            _SentMessages = new ObservableCollection<MessageMeta>(_SentRepository.FindAll());
            _pop3Messages = new ObservableCollection<MessageMeta>(_pop3Repository.FindAll());
            OnPropertyChanged("SentMessages");
            OnPropertyChanged("CurrentPOP3Messages");
        }

        public void CloseTab<T>(PresenterBase<T> presenter)
        {
            View.RemoveTab<T>(presenter);
        }

        public void CloseList<T>(ListPresenter<T> presenter)
        {
        }

        /// <summary>
        /// A null selection is ignored. Otherwise a new status presenter, given this presenter and
        /// the message, is opened as a tab.
        /// </summary>
        public void OpenReceiverMessageStatus(MessageMeta message)
        {
            if (message == null)
                return;
            View.AddTab<MessageStatusView>(new MessageStatusPresenter(this, new MessageStatusView(), message));
        }

        public void DisplaySentMessages()
        {
            // ItemsSource takes the collection current at this moment. A later replacement of
            // SentMessages does not reach the list until this is called again.
            View.Lv.ItemsSource = SentMessages;
        }

        public void DisplayInboxList()
        {
            View.Lv.ItemsSource = CurrentPOP3Messages;
        }
        /// <summary>
        /// Shows the same list as DisplayInboxList.
        /// </summary>
        public void DisplayPOP3InboxList()
        {
            DisplayInboxList();
		}
	}
}
