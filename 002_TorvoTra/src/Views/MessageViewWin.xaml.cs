/*
 * Code-behind for a message compose window. It loads every contact once and builds a flat list of
 * their email addresses, which supplies prefix suggestions for the To, CC and BCC boxes. Files and
 * folders collect in _attachmentList from dialogs or drag-and-drop, and AttachList is rebound to a
 * fresh copy after each change. Send_Click copies the boxes into a NorrefenEmailer, calls
 * ReSendEmail when OpenFromOutbox is set and SendEmail otherwise, and closes only on a zero
 * result. Address-book buttons open an AddressDialog2 tab and append the checked contacts' primary
 * emails to a recipient box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using norrefen.Model;
using norrefen.Presenters;
using System.IO;
using Microsoft.Win32;
using System.Security;
using System.Net.Mail;
using System.Windows.Threading;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for MessageViewWin.xaml
    /// </summary>
    public partial class MessageViewWin : System.Windows.Window
    {
         /// <summary>
         /// Holds the collection most recently built by the FilesAttached getter; it is replaced on
         /// every read.
         /// </summary>
         ObservableCollection<AttachmentMeta> _filesAttached;
         /// <summary>
         /// Rebuilt from scratch on each AddRecipient call from the contacts whose Selected flag is
         /// set.
         /// </summary>
         ObservableCollection<Contact> _selectedContacts;
         /// <summary>
         /// Queried once, in the constructor, to load the contact snapshot.
         /// </summary>
         ContactRepository _contactRepository;
         /// <summary>
         /// Snapshot taken at construction. AddressList and AddRecipient both read this same
         /// collection, so later repository changes do not reach the suggestions.
         /// </summary>
         ObservableCollection<Contact> _allContacts;
        /// <summary>
        /// Set to true each time OpenAddressDialog adds the address book tab.
        /// </summary>
        bool _addressBookOpened;
        

        public MessageViewWin()
        {
            // InitializeComponent must run before the handler hookups below, because it creates
            // txtTo, toSuggestion and the other named controls; without it those references would
            // be null.
            InitializeComponent();
            _selectedContacts = new ObservableCollection<Contact>();
            _contactRepository = new ContactRepository();
            _allContacts = new ObservableCollection<Contact>(_contactRepository.FindAll());
            AddressList.Clear();

            txtTo.TextChanged += new System.Windows.Controls.TextChangedEventHandler(txtTo_Changed);
            toSuggestion.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(toSuggestion_SelectionChanged);
            toSuggestion.GotFocus += new RoutedEventHandler(toSuggestion_GotFocus);

            txtCC.TextChanged += new System.Windows.Controls.TextChangedEventHandler(txtCC_Changed);
            ccSuggestion.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(ccSuggestion_SelectionChanged);
            ccSuggestion.GotFocus += new RoutedEventHandler(ccSuggestion_GotFocus);

            txtBCC.TextChanged += new System.Windows.Controls.TextChangedEventHandler(txtBCC_Changed);
            bccSuggestion.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(bccSuggestion_SelectionChanged);
            bccSuggestion.GotFocus += new RoutedEventHandler(bccSuggestion_GotFocus);

            // Each contact adds up to two addresses, and null emails are skipped. Duplicates are
            // kept, so an address shared by two contacts shows twice in the suggestions.
            foreach (Contact x in _allContacts)
            {
                if (x.PrimaryEmail != null)
                {
                    AddressList.Add(x.PrimaryEmail);
                }
                if (x.SecondaryEmail != null)
                {
                    AddressList.Add(x.SecondaryEmail);
                }
            }
        }

        void txtTo_Changed(object sender, RoutedEventArgs e)
        {
            string last_item = "";
            string str = txtTo.Text;
            int index = str.IndexOf(';', 0);
            int org_index = -1;
            // Each pass jumps to the next semicolon after the previous one, so org_index ends on
            // the last semicolon, or stays -1 if there is none.
            while (index != -1)
            {
                org_index = index;
                index = str.IndexOf(';', org_index + 1);
            }
            if (org_index != -1)
            {
                last_item = txtTo.Text.Substring(org_index + 1);
                savedString = txtTo.Text.Substring(0, org_index);
                last_item = last_item.Trim();
            }
            else
            {
                savedString = "";
                // With no semicolon the whole text is the fragment and is not trimmed, so a
                // leading space prevents any match.
                last_item = txtTo.Text;
            }
            List<string> results = new List<string>();
            results.Clear();
            foreach (string address in AddressList)
            {
                // An empty fragment matches nothing. Right after typing "; " the suggestion list
                // therefore collapses.
                if (!String.IsNullOrEmpty(last_item) && address.StartsWith(last_item))
                {
                    results.Add(address);
                }
            }

            if (results.Count > 0)
            {
                // A new list is assigned on every keystroke, so the ListBox always shows only the
                // current matches.
                this.toSuggestion.ItemsSource = results;
                this.toSuggestion.Visibility = Visibility.Visible;
            }
            else
            {
                if (txtTo.Text.Equals(""))
                {
                    this.toSuggestion.ItemsSource = null; this.toSuggestion.Visibility = Visibility.Collapsed;
                }
                else { this.toSuggestion.ItemsSource = null; this.toSuggestion.Visibility = Visibility.Collapsed; }
            }
        }

        void toSuggestion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.toSuggestion.ItemsSource != null)
            {
                this.toSuggestion.Visibility = Visibility.Collapsed;
                txtTo.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(txtTo_Changed);
                if (this.toSuggestion.SelectedItem != null)
                {
                    // savedString is one field shared by the To, CC and BCC handlers. It holds the
                    // prefix from whichever box last raised TextChanged.
                    if (!String.IsNullOrEmpty(savedString))
                    {
                        txtTo.Text = savedString + "; " + this.toSuggestion.SelectedItem.ToString();
                    }
                    else
                    {
                        txtTo.Text = this.toSuggestion.SelectedItem.ToString();
                    }
                    txtTo.Text += "; ";
                    txtTo.Focus();
                    // Putting the caret at the end lets the user type the next recipient straight
                    // after the appended "; ".
                    txtTo.CaretIndex = txtTo.Text.Length;
                }
                txtTo.TextChanged += new System.Windows.Controls.TextChangedEventHandler(txtTo_Changed);
            }
        }

        /// <summary>
        /// Focusing the list commits its current selection through the same path. The handler
        /// ignores its event args, so passing null is fine; with nothing selected, the call only
        /// collapses the list.
        /// </summary>
        void toSuggestion_GotFocus(object sender, RoutedEventArgs e)
        {
            toSuggestion_SelectionChanged(sender, null);
        }

        /// <summary>
        /// Same fragment matching as txtTo_Changed, applied to the CC box and its ccSuggestion
        /// list. It overwrites the shared savedString.
        /// </summary>
        void txtCC_Changed(object sender, RoutedEventArgs e)
        {
            string last_item = "";
            string str = txtCC.Text;
            int index = str.IndexOf(';', 0);
            int org_index = -1;
            while (index != -1)
            {
                org_index = index;
                index = str.IndexOf(';', org_index + 1);
            }
            if (org_index != -1)
            {
                last_item = txtCC.Text.Substring(org_index + 1);
                savedString = txtCC.Text.Substring(0, org_index);
                last_item = last_item.Trim();
            }
            else
            {
                savedString = "";
                last_item = txtCC.Text;
            }
            List<string> results = new List<string>();
            results.Clear();
            foreach (string address in AddressList)
            {
                if (!String.IsNullOrEmpty(last_item) && address.StartsWith(last_item))
                {
                    results.Add(address);
                }
            }

            if (results.Count > 0)
            {
                this.ccSuggestion.ItemsSource = results;
                this.ccSuggestion.Visibility = Visibility.Visible;
            }
            else
            {
                if (txtCC.Text.Equals(""))
                {
                    this.ccSuggestion.ItemsSource = null; this.ccSuggestion.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.ccSuggestion.ItemsSource = null; this.ccSuggestion.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// CC counterpart of toSuggestion_SelectionChanged. It detaches txtCC_Changed around the
        /// rewrite and reattaches it afterwards.
        /// </summary>
        void ccSuggestion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.ccSuggestion.ItemsSource != null)
            {
                this.ccSuggestion.Visibility = Visibility.Collapsed;
                txtCC.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(txtCC_Changed);
                if (this.ccSuggestion.SelectedItem != null)
                {
                    if (!String.IsNullOrEmpty(savedString))
                    {
                        txtCC.Text = savedString + "; " + this.ccSuggestion.SelectedItem.ToString();
                    }
                    else
                    {
                        txtCC.Text = this.ccSuggestion.SelectedItem.ToString();
                    }
                    txtCC.Text += "; ";
                    txtCC.Focus();
                    txtCC.CaretIndex = txtCC.Text.Length;
                }
                txtCC.TextChanged += new System.Windows.Controls.TextChangedEventHandler(txtCC_Changed);
            }
        }

        /// <summary>
        /// Commits the CC list's current selection when the list gains focus.
        /// </summary>
        void ccSuggestion_GotFocus(object sender, RoutedEventArgs e)
        {
            ccSuggestion_SelectionChanged(sender, null);
        }

        /// <summary>
        /// Same fragment matching as txtTo_Changed, applied to the BCC box and its bccSuggestion
        /// list. It overwrites the shared savedString.
        /// </summary>
        void txtBCC_Changed(object sender, RoutedEventArgs e)
        {
            string last_item = "";
            string str = txtBCC.Text;
            int index = str.IndexOf(';', 0);
            int org_index = -1;
            while (index != -1)
            {
                org_index = index;
                index = str.IndexOf(';', org_index + 1);
            }
            if (org_index != -1)
            {
                last_item = txtBCC.Text.Substring(org_index + 1);
                savedString = txtBCC.Text.Substring(0, org_index);
                last_item = last_item.Trim();
            }
            else
            {
                savedString = "";
                last_item = txtBCC.Text;
            }
            List<string> results = new List<string>();
            results.Clear();
            foreach (string address in AddressList)
            {
                if (!String.IsNullOrEmpty(last_item) && address.StartsWith(last_item))
                {
                    results.Add(address);
                }
            }
            if (results.Count > 0)
            {
                this.bccSuggestion.ItemsSource = results;
                this.bccSuggestion.Visibility = Visibility.Visible;
            }
            else
            {
                if (txtBCC.Text.Equals(""))
                {
                    this.bccSuggestion.ItemsSource = null; this.bccSuggestion.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.bccSuggestion.ItemsSource = null; this.bccSuggestion.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// BCC counterpart of toSuggestion_SelectionChanged. It rebuilds the box as savedString, ";
        /// ", the pick, then "; ".
        /// </summary>
        void bccSuggestion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.bccSuggestion.ItemsSource != null)
            {
                this.bccSuggestion.Visibility = Visibility.Collapsed;
                txtBCC.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(txtBCC_Changed);
                if (this.bccSuggestion.SelectedItem != null)
                {
                    if (!String.IsNullOrEmpty(savedString))
                    {
                        txtBCC.Text = savedString + "; " + this.bccSuggestion.SelectedItem.ToString();
                    }
                    else
                    {
                        txtBCC.Text = this.bccSuggestion.SelectedItem.ToString();
                    }
                    txtBCC.Text += "; ";
                    txtBCC.Focus();
                    txtBCC.CaretIndex = txtBCC.Text.Length;
                }
                txtBCC.TextChanged += new System.Windows.Controls.TextChangedEventHandler(txtBCC_Changed);
            }
        }

        /// <summary>
        /// Commits the BCC list's current selection when the list gains focus.
        /// </summary>
        void bccSuggestion_GotFocus(object sender, RoutedEventArgs e)
        {
            bccSuggestion_SelectionChanged(sender, null);
        }


        /// <summary>
        /// Passed to the emailer on send and used directly by DeleteAction, so it must be assigned
        /// before the Delete button is used.
        /// </summary>
        ApplicationPresenter _applicationPresenter;
        public ApplicationPresenter AppPresenter
        {
            get { return this._applicationPresenter; }
            set { this._applicationPresenter = value; }
        }

        /// <summary>
        /// NorrefenSend reads Message.From, the Add*Recipient methods write To, CC and Bcc, and
        /// messageSize reads Body and Attachments. All of these require a non-null message.
        /// </summary>
        MessageMeta message;
        public MessageMeta Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
            }
        }

        /// <summary>
        /// The list every attach and remove path edits, and the one the send methods copy.
        /// </summary>
        List<AttachmentMeta> _attachmentList = new List<AttachmentMeta>();
        public List<AttachmentMeta> AttachmentList
        {
            get
            {
                return _attachmentList;
            }
            set { _attachmentList = value; }
        }
        /// <summary>
        /// The recipients typed before the last semicolon in the most recently edited address box.
        /// </summary>
        string savedString;
        /// <summary>
        /// Result of the last file dialog; an empty value means no file was chosen.
        /// </summary>
        string _filePath = string.Empty;
        string _fileFolder = string.Empty;

        /// <summary>
        /// Each read returns a new collection holding the same AttachmentMeta references as
        /// _attachmentList. That is why callers reassign AttachList.ItemsSource after every change.
        /// Edits to the returned collection do not reach _attachmentList.
        /// </summary>
        public ObservableCollection<AttachmentMeta> FilesAttached
        {
             get
            {
                this._filesAttached = new ObservableCollection<AttachmentMeta>(new List<AttachmentMeta>(_attachmentList));
                return this._filesAttached;
            }
        }

        /// <summary>
        /// Adds dropped items to the attachment list. Folders are walked recursively through
        /// Addfiles. Files get their current length and a fresh GUID as TrackID. Paths that are
        /// neither a file nor a folder are skipped. Dropping the same file twice creates two
        /// entries with different TrackIDs.
        /// </summary>
        public  void OnDrop(object sender, DragEventArgs e)
        {
           
            try
            {

                if (e == null)
                    return;
                DataObject dataObject = e.Data as DataObject;
                if (dataObject.ContainsFileDropList())
                {
                    foreach (String filename in dataObject.GetFileDropList())
                    {
                        if (Directory.Exists(filename))
                        {
                            Addfiles(filename);
                        }

                        else if (File.Exists(filename))
                        {
                            AttachmentMeta attachment = new AttachmentMeta();
                            attachment.FilePath = filename;
                            FileInfo info = new FileInfo(filename);
                            attachment.size = info.Length;
                            attachment.TrackID = Guid.NewGuid().ToString();
                            _attachmentList.Add(attachment);
                        }
                    }
                    // The list is rebound once, after every dropped item has been processed.
                    AttachList.ItemsSource = FilesAttached;
                }

            }
            catch (Exception ex)
            {
                // Any failure during the drop is shown in a message rather than propagated to WPF.
                dbg.Show(ex.ToString(), "Drag and Drop got an exception");
            }
        }

        /// <summary>
        /// A cancelled file dialog returns an empty path, so nothing is added, but the list is
        /// still rebound.
        /// </summary>
        public void Attach_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // attach file
                _filePath = AskUserForAttachmentPath();
                

                // if file is valid, add file to list
                if (_filePath != string.Empty)
                {
                    AttachmentMeta att = new AttachmentMeta();
                    att.FilePath = _filePath;
                    // The size is read when the file is attached; later changes to the file on
                    // disk are not reflected.
                    FileInfo info = new FileInfo(_filePath);
                    att.size = info.Length;
                    att.TrackID = Guid.NewGuid().ToString();
                    _attachmentList.Add(att);
                }

                AttachList.ItemsSource = FilesAttached;
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "Exception at Attach_Click");
            }

        }

        /// <summary>
        /// Walks a folder depth-first: its own files first, then each subfolder in turn. Example:
        /// root with a.txt and sub/b.txt adds a.txt, then b.txt. Null, empty or missing paths add
        /// nothing. Each recursive call has its own try, so a failing subfolder is reported and
        /// skipped, while files already added stay in the list.
        /// </summary>
        public void Addfiles(string subdir)
        {
            try
            {
                string filename = String.Empty;
                if (subdir != null && subdir != string.Empty && Directory.Exists(subdir))
                {
                    foreach (string file in Directory.GetFiles(subdir))
                    {
                        filename = file;
                        AttachmentMeta attachment = new AttachmentMeta();
                        attachment.FilePath = filename;
                        FileInfo info = new FileInfo(filename);
                        attachment.size = info.Length;
                        attachment.TrackID = Guid.NewGuid().ToString();
                        _attachmentList.Add(attachment);

                    }
                    foreach (string d in Directory.GetDirectories(subdir))
                    {
                        Addfiles(d);
                    }
                }
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "Exception in Addfiles at " + subdir);
            }
        }


        /// <summary>
        /// A cancelled folder dialog yields an empty path, which Addfiles ignores. The list is
        /// rebound either way.
        /// </summary>
        public void AttachFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _fileFolder = AskUserForAttachmentFolder();

                Addfiles(_fileFolder);

                AttachList.ItemsSource = FilesAttached;
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "Exception at AttachFolder_Click");
            }

        }

        /// <summary>
        /// The clicked button's DataContext is the attachment item it is bound to. FilesAttached
        /// copies references rather than objects, so Remove finds the same instance in
        /// _attachmentList.
        /// </summary>
        public void RemoveAttachment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // locate the button that was clicked and get the attachment
                Button source = e.OriginalSource as Button;
                if (source != null)
                {
                    if (source != null)
                    {
                        // remove the attachment
                        AttachmentMeta file = source.DataContext as AttachmentMeta;
                        _attachmentList.Remove(file);                      
                    }
                }
                // Rebinding is required because the displayed collection is a copy; removing from
                // _attachmentList alone would not update the list on screen.
                AttachList.ItemsSource = FilesAttached;
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "Exception at RemoveAttachment_Click");
            }
        }

        public void OnInit() { }

        /// <summary>
        /// Each get copies Presenter.CurrentAttachments, so a value assigned through the setter is
        /// replaced on the next read. Reading it requires DataContext to be a
        /// MessageViewWinPresenter.
        /// </summary>
        ObservableCollection<AttachmentMeta> _currentAttachments;
        public ObservableCollection<AttachmentMeta> CurrentAttachments
        {
            get
            {
                this._currentAttachments = new ObservableCollection<AttachmentMeta>(new List<AttachmentMeta>(Presenter.CurrentAttachments));
                return this._currentAttachments;
            }
            set { this._currentAttachments = value; }
        }

        /// <summary>
        /// When true, Send_Click takes the resend path instead of a first send.
        /// </summary>
        bool _OpenFromOutbox;
        public bool OpenFromOutbox
        {
            get
            {
                return this._OpenFromOutbox;
            }
            set { _OpenFromOutbox = value; }
        }

        /// <summary>
        /// Null whenever DataContext is not a MessageViewWinPresenter.
        /// </summary>
        public MessageViewWinPresenter Presenter
        { get { return this.DataContext as MessageViewWinPresenter; } }
        //------------------------button functions on  Menu--------------------------
        private long messageSize()
        {
            long totalsize = 0;

            // The total is the body's character count plus each attachment's recorded size, with
            // null entries skipped. Example: a 120-character body with attachments of 2000 and 500
            // gives 2620. It reads message.Attachments, not _attachmentList.
            totalsize = message.Body.Length;
            foreach (AttachmentMeta att in message.Attachments)
            {
                if (att != null)
                {
                    totalsize += att.size;
                }
            }
            return totalsize;
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            int swsend = 0;

            // a message resent from the outbox stays there until it is delivered; a failed send keeps it
            swsend = OpenFromOutbox ? NorrefenReSend() : NorrefenSend();
            
            // A nonzero code leaves the window open with its contents so the user can retry; the
            // send methods already showed the error.
            if (swsend == 0)
            {
                Presenter.Close();
                this.Close();
            }
        }

        //***********
        private int NorrefenSend()
        {
            // Builds a NorrefenEmailer from the current box contents and a copy of the attachment
            // list, so later edits in the window do not alter what is sent. Nonzero codes map to
            // messages: 1 settings, 2 send, 3 attachment, 4 address, 5 attachments to non-norrefen
            // addresses, 6 recipient cap. Any other code shows "Unknown error".
            int retval = 0;
            string errormsg = string.Empty;

            NorrefenEmailer send = new NorrefenEmailer();
            send.From = Message.From;
            send.To = txtTo.Text;
            send.Subject = txtSubject.Text;
            send.Body = txtBody.Text;
            send.CC = txtCC.Text;
            send.Bcc = txtBCC.Text;
            send.AttachmentList = new List<AttachmentMeta>(_attachmentList);
            send.AppPresenter = AppPresenter;
            send.IsWin = 1;
            send.MsgWinPresenter = Presenter;
            try
            {
                retval = send.SendEmail();
                if (retval != 0)
                {
                    switch (retval)
                    {
                        case 0:
                            errormsg = "Message sent successfully.";
                            break;
                        case 1:
                            errormsg = "Error retrieving SMTP settings.";
                            break;
                        case 2:
                            errormsg = "Error at SMTP send.";
                            break;
                        case 5:
                            errormsg = "Sending attachment(s) to non-norrefen address is not supported";
                            break;
                        case 3:
                            errormsg = "Attachment failed.";
                            break;
                        case 4:
                            errormsg = "Invalid email address.";
                            break;
                        case 6:
                            errormsg = "Exceeded max recipients (20) for free accounts.";
                            break;
                        default:
                            errormsg = "Unknown error.";
                            break;
                    }
                    if (retval != 0)
                        dbg.ShowUser(errormsg, "System Error");
                }
                return retval;
            }
            catch (Exception ex)
            {
                // An exception is reported as code 2, which Send_Click treats like any failure and
                // keeps the window open.
                retval = 2;
                dbg.ShowUser("Error:" + ex.Message, "NorrefenSend Mail Failed");
            }
            return retval;
        }

        //***********
        private int NorrefenReSend()
        {
            // Same setup as NorrefenSend but calls ReSendEmail. Here code 5 shows the generic SMTP
            // send message, and code 6 has no case, so it falls to "Unknown error".
            int retval = 0;
            string errormsg = string.Empty;

            NorrefenEmailer send = new NorrefenEmailer();
            send.From = Message.From;
            send.To = txtTo.Text;
            send.Subject = txtSubject.Text;
            send.Body = txtBody.Text;
            send.CC = txtCC.Text;
            send.Bcc = txtBCC.Text;

            send.AttachmentList = new List<AttachmentMeta>(_attachmentList);
            send.AppPresenter = AppPresenter;
            send.IsWin = 1;
            send.MsgWinPresenter = Presenter;
            try
            {
                retval = send.ReSendEmail();
                if (retval != 0)
                {
                    switch (retval)
                    {
                        case 0:
                            errormsg = "Message sent successfully.";
                            break;
                        case 1:
                            errormsg = "Error retrieving SMTP settings.";
                            break;
                        case 2:
                        case 5:
                            errormsg = "Error at SMTP send.";
                            break;
                        case 3:
                            errormsg = "Attachment failed.";
                            break;
                        case 4:
                            errormsg = "Invalid email address.";
                            break;
                        default:
                            errormsg = "Unknown error.";
                            break;
                    }
                    if (retval != 0)
                        dbg.ShowUser(errormsg, "System Error");
                }
                return retval;
            }
            catch (Exception ex)
            {
                // An exception is reported as code 2, so the window stays open for another
                // attempt.
                retval = 2;
                dbg.ShowUser("Error:" + ex.Message, "NorrefenSend Mail Failed");
            }
            return retval;
        }
        //**************
        private int SMTPSend()
        {
            // Sends through WPFEmailer with the same box contents and a copied attachment list. It
            // sets none of the presenter or IsWin fields. Codes 1 to 4 get specific messages; 5, 6
            // and others show "Unknown error".
            int retval = 0;
            string errormsg = string.Empty;

            WPFEmailer send = new WPFEmailer();
            send.From = Message.From;
            send.To = txtTo.Text;
            send.Subject = txtSubject.Text;
            send.Body = txtBody.Text;
            send.CC = txtCC.Text;
            send.Bcc = txtBCC.Text;
            send.AttachmentList = new List<AttachmentMeta>(_attachmentList);

            try
            {
                retval = send.SendEmail();
                if (retval != 0)
                {
                    switch (retval)
                    {
                        case 0:
                            errormsg = "Message sent successfully.";
                            break;
                        case 1:
                            errormsg = "Error retrieving SMTP settings.";
                            break;
                        case 2:
                            errormsg = "Error at SMTP send.";
                            break;
                        case 3:
                            errormsg = "Attachment failed.";
                            break;
                        case 4:
                            errormsg = "Invalid email address.";
                            break;
                        default:
                            errormsg = "Unknown error.";
                            break;
                    }
                    if (retval != 0)
                        dbg.ShowUser(errormsg, "System Error");
                }
                return retval;
            }
            catch (Exception ex)
            {
                // Exceptions become code 2, the same value the emailer uses for a send error.
                retval = 2;
                dbg.ShowUser("Error:" + ex.Message, "SMTP send failed");
            }
            return retval;
        }

        //--------------
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            DeleteAction();
        }

        /// <summary>
        /// Removes Message from the outbox store and refreshes the outbox list. NextOutboxMessage
        /// is read after that refresh. If a next message exists it is opened and this window stays
        /// open; otherwise the window closes.
        /// </summary>
        private void DeleteAction()
        {
            _applicationPresenter.DeleteFromOutboxRepo(this.Message);
            _applicationPresenter.SafeRefreshOutboxlist();

            if (_applicationPresenter.NextOutboxMessage != null)
            {
                _applicationPresenter.OpenOutgoingMessage(_applicationPresenter.NextOutboxMessage);                
            }
            else
                this.Close();
        }

        public void Close_Click(object sender, RoutedEventArgs e)
        {
           Close();
        }

        //reply

        private void reply_Click(object sender, RoutedEventArgs e)
        {

        }

        private void reply_all_Click(object sender, RoutedEventArgs e)
        {

        }

        private void forward_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void junk_Click(object sender, RoutedEventArgs e)
        {
           // Junk handling lives in the presenter, so this requires DataContext to be a
           // MessageViewWinPresenter.
           Presenter.junk_Click();
        }

        private void SelectAttachment_Click(object sender, RoutedEventArgs e)
        {
            // Attachment selection is handed to the presenter, so this requires DataContext to be
            // a MessageViewWinPresenter.
            Presenter.SelectAttachment();
        }

        public  string AskUserForAttachmentPath()
        {
            string fileselected = string.Empty;
            OpenFileDialog dlg = new OpenFileDialog();

            // The dialog's result is not checked. On cancel FileName stays empty, and Attach_Click
            // treats an empty string as nothing chosen.
            dlg.ShowDialog();
            fileselected = dlg.FileName;

            return fileselected;
        }

        public string AskUserForAttachmentFolder()
        {
            // The WinForms dialog is disposed by the using block after SelectedPath is read. A
            // fresh dialog cancelled by the user returns an empty path.
            using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderBrowserDialog.ShowDialog(); return folderBrowserDialog.SelectedPath;  // selected path
            }

        }

        /// <summary>
        /// The same collection whose Selected flags AddRecipient reads to build recipient strings.
        /// </summary>
        public ObservableCollection<Contact> AllContacts
        {
            get { return _allContacts; }
        }
        //--- Address to, cc, bcc functions ---

         List<string> AddressList = new List<string>();

        /// <summary>
        /// Gathers contacts marked Selected and joins their primary emails with "; ". Example: A
        /// (a@x), B (no primary) and C (c@y) give "a@x; c@y". If the first selected contact has no
        /// primary email, the string stays empty and the next address becomes the first. No
        /// selection returns "". Opening the tab here does not wait for the user, so only existing
        /// flags count.
        /// </summary>
        public string AddRecipient()
        {
            if (AddressBookTab == null)
            {
                OpenAddressDialog();
            }
            _selectedContacts = new ObservableCollection<Contact>();
            foreach (Contact c in _allContacts)
            {
                // Contains stops the same contact from being added twice.
                if (c.Selected && !_selectedContacts.Contains(c))
                {
                    _selectedContacts.Add(c);
                }
            }

            string retstr = string.Empty;

            foreach (Contact c in _selectedContacts)
            {
                if (retstr == string.Empty)
                {
                    retstr = c.PrimaryEmail ?? string.Empty;
                    continue;
                }
                if (c.PrimaryEmail != null)
                {
                    retstr = retstr + "; " + c.PrimaryEmail;
                    continue;
                }
            }
            return retstr;
        }

        /// <summary>
        /// Null whenever the address book tab is not shown; AddRecipient opens it again when null.
        /// </summary>
        TabItem AddressBookTab;

        private void OpenAddressDialog()
        {
            AddressBookTab = new TabItem();
            // Content inside the tab inherits this window as its DataContext.
            AddressBookTab.DataContext = this;
            AddressBookTab.Header = "Address Book";
            AddressBookTab.Content = new AddressDialog2();
            // Inserting at index 0 places the address book ahead of the existing tabs.
            tabs.Items.Insert(0, AddressBookTab);
            AddressBookTab.Focus();
            _addressBookOpened = true;
        }

        /// <summary>
        /// Does nothing when no tab is open. Clearing the reference lets the next AddRecipient call
        /// open a new tab.
        /// </summary>
        public void CloseAddressDialog()
        {
            if (AddressBookTab != null)
            {
                tabs.Items.Remove(AddressBookTab);
                AddressBookTab = null;
            }
        }


        /// <summary>
        /// Appends the selected contacts to txtTo. Existing text is stripped of outer spaces, then
        /// of outer semicolons, before " ; " and the new addresses are added. Example: "a@x; "
        /// becomes "a@x", then "a@x ; b@y". The result is also stored in Message.To, so Message
        /// must be set. Setting the text raises txtTo_Changed.
        /// </summary>
        public void AddToRecipient()
        {
            if (txtTo.Text == "")
            {
                this.txtTo.Text = this.AddRecipient();
            }
            else
            {
                txtTo.Text = txtTo.Text.Trim(' ');
                txtTo.Text = txtTo.Text.Trim(';');
                this.txtTo.Text = this.txtTo.Text + " ; " + this.AddRecipient();
            }
            this.Message.To = this.txtTo.Text;
        }

        /// <summary>
        /// CC counterpart of AddToRecipient; the result is stored in Message.CC.
        /// </summary>
        public void AddCCRecipient()
        {
            if (txtCC.Text == "")
            {
                this.txtCC.Text = this.AddRecipient();
            }
            else
            {
                txtCC.Text = txtCC.Text.Trim(' ');
                txtCC.Text = txtCC.Text.Trim(';');
                this.txtCC.Text = this.txtCC.Text + " ; " + this.AddRecipient();
            }
            this.Message.CC = this.txtCC.Text;
        }

        /// <summary>
        /// BCC counterpart of AddToRecipient; the result is stored in Message.Bcc.
        /// </summary>
        public void AddBCCRecipient()
        {
            if (txtBCC.Text == "")
            {
                this.txtBCC.Text = this.AddRecipient();
            }
            else
            {
                txtBCC.Text = txtBCC.Text.Trim(' ');
                txtBCC.Text = txtBCC.Text.Trim(';');
                this.txtBCC.Text = this.txtBCC.Text + " ; " + this.AddRecipient();
            }
            this.Message.Bcc = this.txtBCC.Text;
        }

        /// <summary>
        /// Button handler for the To address book action.
        /// </summary>
        private void AddToAddress(object sender, RoutedEventArgs e)
        {
            this.AddToRecipient();
        }

        /// <summary>
        /// Button handler for the CC address book action.
        /// </summary>
        private void AddCCAddress(object sender, RoutedEventArgs e)
        {
            this.AddCCRecipient();
        }

        /// <summary>
        /// Button handler for the BCC address book action.
        /// </summary>
        private void AddBCCAddress(object sender, RoutedEventArgs e)
        {
            this.AddBCCRecipient();
        }
    }
}
