/*
 * Keeps three observable lists of message metadata for the outbox, sent and POP3 messages, each
 * filled from its repository when the control is built. The host assigns a Shell3 through View,
 * and the two view buttons point that shell's Lv list at the outbox list or the POP3 list. Both
 * DownloadPOP3 methods sync the POP3 repository and then refill the existing POP3 list in place,
 * so a view already bound to it updates without being reassigned. View must be set before either
 * view button is clicked.
 */
using System.Windows.Controls;
using norrefen.Model;
using norrefen.Views;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using norrefen.Presenters;

namespace norrefen
{
    public partial class NorrefenEmailClientFolderTree2 : UserControl
    {
        readonly OutboxMessageRepository _OutboxRepository;
        readonly SentMessageRepository _SentRepository;
        readonly POP3Repository _pop3Repository;
        private ObservableCollection<MessageMeta> _OutboxMessages;
        private ObservableCollection<MessageMeta> _SentMessages;
        private ObservableCollection<MessageMeta> _pop3Messages;
        private Shell3 _view;

        public NorrefenEmailClientFolderTree2()
        {
            InitializeComponent();
            _OutboxRepository = new OutboxMessageRepository();
            _SentRepository = new SentMessageRepository();
            _pop3Repository = new POP3Repository(); 

            // Each list is a snapshot of FindAll taken at construction; later repository changes
            // reach the POP3 list only through a DownloadPOP3 refill.
            _OutboxMessages = new ObservableCollection<MessageMeta>(_OutboxRepository.FindAll());
            _SentMessages = new ObservableCollection<MessageMeta>(_SentRepository.FindAll());
            _pop3Messages = new ObservableCollection<MessageMeta>(_pop3Repository.FindAll());
        }

        public Shell3 View
        {
            get
            {
                return _view;
            }
            set
            {
                _view = value;
            }
        }

        public void DownloadPOP3()
        {
            _pop3Repository.SyncPOP3Repository();
            // Clearing and re-adding keeps the same collection instance, so an ItemsSource already
            // pointing at it receives the change notifications, which assigning a new collection
            // would not give it.
            _pop3Messages.Clear();
            foreach (MessageMeta m in _pop3Repository.FindAll())
                _pop3Messages.Add(m);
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
            }
        }

        public ObservableCollection<MessageMeta> CurrentPOP3Messages
        {
            get
            {
                return _pop3Messages;
            }
            set
            {
                _pop3Messages = value;
            }
        }

        private void ViewOutbox_Click(object sender, RoutedEventArgs e)
        {
            // Replaces whatever list Lv was showing; _view stays null until View is assigned.
            _view.Lv.ItemsSource = this.OutboxMessages;
        }

        private void ViewInbox_Click(object sender, RoutedEventArgs e)
        {
            _view.Lv.ItemsSource = CurrentPOP3Messages;
        }
        /// <summary>
        /// Click-handler overload of DownloadPOP3 that runs the same sync-then-refill steps as the
        /// public method.
        /// </summary>
        private void DownloadPOP3(object sender, RoutedEventArgs e)
        {
            _pop3Repository.SyncPOP3Repository();
            _pop3Messages.Clear();
            foreach (MessageMeta m in _pop3Repository.FindAll())
                _pop3Messages.Add(m);
        }
    }
}
