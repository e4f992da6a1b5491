using System.Collections.Generic;
using norrefen.Model;
using norrefen.Views;

namespace norrefen.Presenters
{
    /// <summary>
    /// The inbox as a list of message headers (InboxListView, InboxListView2).
    /// </summary>
    public class InboxListPresenter
    {
        private readonly ApplicationPresenter _applicationPresenter;
        private readonly POP3Repository _pop3Repository;

        public InboxListPresenter(ApplicationPresenter applicationPresenter, POP3Repository pop3Repository)
        {
            _applicationPresenter = applicationPresenter;
            _pop3Repository = pop3Repository;
        }

        public List<MessageMeta> Messages
        {
            // Each read calls FindAll again, so every binding refresh gets a fresh list from the
            // repository.
            get { return _pop3Repository.FindAll(); }
        }

        public void OpenMessageHeader(MessageMeta message)
        {
            // The inbox list and the folder list open a header the same way, as an inbox message
            // tab.
            _applicationPresenter.OpenInboxMessageAsTab(message);
        }

        public void CloseList()
        {
            // This closes the inbox message tab, not the list view.
            _applicationPresenter.CloseInboxMessageTab();
        }
    }

    /// <summary>
    /// A mail folder as a list of message headers (NorrefenEmailClientFolderList).
    /// </summary>
    public class MessageListPresenter
    {
        private readonly ApplicationPresenter _applicationPresenter;

        public MessageListPresenter(ApplicationPresenter applicationPresenter)
        {
            _applicationPresenter = applicationPresenter;
        }

        public void OpenMessageHeader(MessageMeta message)
        {
            _applicationPresenter.OpenInboxMessageAsTab(message);
        }

        public void CloseList()
        {
            _applicationPresenter.CloseInboxMessageTab();
        }
    }

    /// <summary>
    /// All contacts, shown in a tab of the Contacts page.
    /// </summary>
    public class ContactlistPresenter : PresenterBase<ContactListView>
    {
        private readonly ApplicationPresenter _applicationPresenter;

        public ContactlistPresenter(ApplicationPresenter applicationPresenter, ContactListView view)
            : base(view)
        {
            _applicationPresenter = applicationPresenter;
        }

        public List<Contact> Contacts
        {
            // Read from the application presenter on every access, so this is never a stale
            // snapshot held here.
            get { return _applicationPresenter.ContactList; }
        }

        public void OpenContact(Contact contact)
        {
            _applicationPresenter.OpenContact(contact);
        }

        public void Close()
        {
            // Only this presenter's tab is removed from the main view.
            _applicationPresenter.View.RemoveTab(this);
        }

        // the tab header
        public override string ToString()
        {
            // The base gets no tab header path from this constructor, so the tab shows this text.
            return "Contacts";
        }
    }

    /// <summary>
    /// The transfer status of one message, shown by the status panels.
    /// </summary>
    public class MessageStatusPresenter : PresenterBase<MessageStatusView>
    {
        private readonly MessageMeta _message;

        // owner: the TransmitStatusPresenter or ReceiveStatusPresenter that opens it
        public MessageStatusPresenter(object owner, MessageStatusView view, MessageMeta message)
            : base(view)
        {
            _message = message;
        }

        public MessageMeta Message
        {
            get { return _message; }
        }
    }
}
