/*
 * Code-behind for a WPF message composition view. It offers To-field suggestions drawn from the
 * contacts' primary and secondary emails, and keeps a private list of attachment metadata, filled
 * by picking one file or a whole folder tree; after each change AttachList is bound to a fresh
 * copy of that list. The To, CC and BCC fields can be filled from an address-book tab placed at
 * the front of the tabs control, which joins the selected contacts' primary emails. Sending copies
 * the text boxes and attachment list into a NorrefenEmailer, maps nonzero return codes to messages
 * for the user, and on a zero result asks the MessagePresenter to save to the outbox and close.
 * The presenter comes from DataContext, so after Close clears DataContext, Presenter is null for
 * the later null checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using norrefen.Model;
using norrefen.Presenters;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;

namespace norrefen.Views
{
	public partial class MessageView : UserControl
	{
        /// <summary>
        /// Rebuilt on every read of FilesAttached as a snapshot of _attachmentList, so it never
        /// carries its own edits.
        /// </summary>
        private ObservableCollection<AttachmentMeta> _filesAttached;
        /// <summary>
        /// Master attachment list: Addfiles, Attach_Click and RemoveAttachment_Click change it, and
        /// both send paths copy it into the emailer.
        /// </summary>
        private List<AttachmentMeta> _attachmentList = new List<AttachmentMeta>();
        private string _filePath = string.Empty;
        private string _fileFolder = string.Empty;
        /// <summary>
        /// Replaced with a new collection on every AddRecipient call, so it holds only the latest
        /// selection.
        /// </summary>
        private ObservableCollection<Contact> _selectedContacts;
        private ContactRepository _contactRepository;
        private ObservableCollection<Contact> _allContacts;
        /// <summary>
        /// Set by OpenAddressDialog; CloseAddressDialog does not reset it.
        /// </summary>
        private bool _addressBookOpened = false;
        /// <summary>
        /// Null means no address-book tab is showing; AddRecipient uses that to decide whether to
        /// open one.
        /// </summary>
        private TabItem AddressBookTab;
        private ObservableCollection<AttachmentMeta> _currentAttachments;
        ApplicationPresenter _applicationPresenter;
        private MessageMeta message;
        /// <summary>
        /// Built once in the constructor, so contacts added later do not appear in suggestions.
        /// </summary>
        private List<string> AddressList = new List<string>();
        /// <summary>
        /// Text of the To box up to and including its last ';', kept by txtTo_Changed so a chosen
        /// suggestion can be appended after the earlier addresses.
        /// </summary>
        private string savedString;
        /// <summary>
        /// When true, Send_Click swaps in the stored message's own attachment list before sending.
        /// </summary>
        private bool _OpenFromOutbox = false;

        public MessageView() 
		{
			this.InitializeComponent();
            this._selectedContacts = new ObservableCollection<Contact>();
            this._contactRepository = new ContactRepository();
            // Contacts are read from the repository once here; AllContacts and AddRecipient work
            // on this snapshot.
            this._allContacts = new ObservableCollection<Contact>(this._contactRepository.FindAll());

            //to extract all email addresses from contacts and add them to the suggest list at the To recipient
            AddressList.Clear();
            // Both addresses of each contact are added when present, and duplicates across
            // contacts are kept.
            foreach (Contact c in this._allContacts)
            {
                if (c.PrimaryEmail != null)
                {
                    AddressList.Add(c.PrimaryEmail);
                }
                if (c.SecondaryEmail != null)
                {
                    AddressList.Add(c.SecondaryEmail);
                }
            }
            
            // To check texts entered in the To recipient and give address suggestions from the addresses stored in the List<string> AddressList
            this.txtTo.TextChanged += new TextChangedEventHandler(txtTo_Changed);

            // To set selected address in the suggest list into the To recipient
            this.txtTo.KeyUp += new System.Windows.Input.KeyEventHandler(txtTo_KeyUp);
            // Makes the view visible on creation; Close hides it again.
            this.Visibility = Visibility.Visible;
        }

        private void txtTo_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            string inputString = txtTo.Text;
        }

        // to provide email suggestions under To recipient text box
        private void txtTo_Changed(object sender, TextChangedEventArgs e)
        {
            // to deal with multiple email addresses and set appropriate saved string for the rest of this event handler
            string inputString = txtTo.Text;
            int charIndex = inputString.IndexOf(';', 0);
            int lastCharIndex = -1;
            while (charIndex != -1)
            {
                lastCharIndex = charIndex;
                charIndex = inputString.IndexOf(';', lastCharIndex+1);
            }
            if (lastCharIndex != -1)
            {
                savedString = txtTo.Text.Substring(0, lastCharIndex+1);
                inputString = txtTo.Text.Substring(lastCharIndex+1);
            }
            else
            {
                savedString = string.Empty;
                inputString = txtTo.Text;
            }

            // to find out relevant addresses to be suggested
            List<string> suggestList = new List<string>();
            suggestList.Clear();
            foreach (var address in AddressList)
            {
                // even empty string equals the beginning of every string!
                if (inputString!= string.Empty && address.StartsWith(inputString))
                {
                    suggestList.Add(address);
                }
            }
            // A new list is built on every keystroke and set as ItemsSource, which replaces any
            // earlier suggestions.
            if (suggestList.Count > 0)
            {
                this.toSuggestion.ItemsSource = suggestList;
                this.toSuggestion.Visibility = Visibility.Visible;
            }
            else //to cater for deletion of existing characters making the To recipient become blank
            {
                // Both branches clear and hide the list, so it disappears whenever nothing
                // matches.
                if (txtTo.Text.Equals(""))
                {
                    this.toSuggestion.ItemsSource = null;
                    this.toSuggestion.Visibility = Visibility.Hidden;
                }
                else
                {
                    // to disable suggest list
                    this.toSuggestion.ItemsSource = null;
                    this.toSuggestion.Visibility = Visibility.Hidden;
                }
            }
        }

        // to set selected email address (in the suggest list) into the To recipient
        private void toSuggestion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the handler when ItemsSource is null, the state txtTo_Changed leaves behind
            // when it hides the list.
            if (this.toSuggestion.ItemsSource != null)
            {
                this.toSuggestion.Visibility = Visibility.Hidden;
                // TextChanged is detached while Text is written so txtTo_Changed does not run on
                // the inserted address and reopen the list. Removing a new delegate works because
                // delegates compare by target and method.
                this.txtTo.TextChanged -= new TextChangedEventHandler(txtTo_Changed);
                if (this.toSuggestion.SelectedIndex != -1)
                {
                    this.txtTo.Text = savedString + this.toSuggestion.SelectedItem.ToString();
                }
                this.txtTo.TextChanged += new TextChangedEventHandler(txtTo_Changed);
            }
        }

        public ApplicationPresenter AppPresenter
        {
            get { return this._applicationPresenter; }
            set { this._applicationPresenter = value; }
        }

        public bool OpenFromOutbox
        {
            get { return this._OpenFromOutbox; }
            set { this._OpenFromOutbox = value; }
        }

        public MessageMeta Message
        {
            get { return message; }
            set{
                this.message = value;
            }
        }

        /// <summary>
        /// The setter replaces the list reference itself, so later attachment edits change the
        /// assigned list.
        /// </summary>
        public List<AttachmentMeta> AttachmentList
        {
            get { return _attachmentList; }
            set { _attachmentList = value; }
        }

        public ObservableCollection<AttachmentMeta> FilesAttached
        {
            get
            {
                // A new collection is made on each get; because the underlying List raises no
                // change notifications, callers reassign AttachList.ItemsSource after every change
                // to refresh the display.
                this._filesAttached = new ObservableCollection<AttachmentMeta>(new List<AttachmentMeta>(this._attachmentList));                
                
                return this._filesAttached;
            }
        }

        public void AttachFolder_Click(object sender, RoutedEventArgs e)
        {
            // to call the folder browser dialog
            _fileFolder = AskUserForAttachmentFolder();
            // If the dialog is cancelled, SelectedPath is empty and Addfiles adds nothing, but the
            // list is still rebound. Picking folders more than once appends their files again.
            Addfiles(_fileFolder);
            AttachList.ItemsSource = FilesAttached;
        }

        // to call the folder browser dialog
        public string AskUserForAttachmentFolder()
        {
            System.Windows.Forms.FolderBrowserDialog openFileDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            openFileDialog1.ShowDialog();
            return openFileDialog1.SelectedPath;
        }

        // to retrieve every file in the selected folder recursively and add the meta data of the file to attachment list
        public void Addfiles(string subdir)
        {
            string file = string.Empty;
            // Guards against a cancelled dialog (empty path) and against folders that no longer
            // exist.
            if (subdir != null && subdir != string.Empty && Directory.Exists(subdir))
            {
                // Files in this folder are added first, then each subfolder is walked depth-first,
                // so the order is folder by folder.
                foreach (string f in Directory.GetFiles(subdir))
                {
                    file = f;
                    AttachmentMeta am = new AttachmentMeta();
                    am.FilePath = file;
                    FileInfo inf = new FileInfo(file);
                    // FileInfo.Length gives the size in bytes.
                    am.size = inf.Length;
                    _attachmentList.Add(am);
                }
                string[] subdirectoryArray = Directory.GetDirectories(subdir);
                if (subdirectoryArray != null)
                {
                    for (int counter = 0; counter < subdirectoryArray.Length; counter++)
                    {
                        // recursive calls
                        Addfiles(subdirectoryArray[counter]);
                    }
                }
            }            
        }

        // to call the file browser dialog
        public void Attach_Click(object sender, RoutedEventArgs e)
        {
            _filePath = AskUserForAttachmentPath();
            // OpenFileDialog returns an empty FileName when cancelled, so nothing is added in that
            // case.
            if (_filePath != string.Empty)
            {
                AttachmentMeta am = new AttachmentMeta();
                am.FilePath = _filePath;
                FileInfo inf = new FileInfo(_filePath);
                am.size = inf.Length;
                _attachmentList.Add(am);                //to display in message view
            }
            AttachList.ItemsSource = FilesAttached;
        }

        // to remove an attachment from attachment list
        public void RemoveAttachment_Click(object sender, RoutedEventArgs e)
        {
            // The remove button sits inside an AttachList item, so its DataContext is that row's
            // AttachmentMeta.
            Button button = e.OriginalSource as Button;
            if (button != null)
            {
                AttachmentMeta selectedAttach = button.DataContext as AttachmentMeta;
                // List.Remove drops only the first equal entry and does nothing if none is found.
                _attachmentList.Remove(selectedAttach);
            }
            AttachList.ItemsSource = FilesAttached;
        }

       	public void OnInit()
		{
		}

        public ObservableCollection<AttachmentMeta> CurrentAttachments
        {
            get
            {
                // Copies the presenter's attachments on each get, so Presenter must be non-null
                // here.
                this._currentAttachments = new ObservableCollection<AttachmentMeta>(new List<AttachmentMeta>(Presenter.CurrentAttachments));                
                return this._currentAttachments;
            }
            set { this._currentAttachments = value; }
        }

        public MessagePresenter Presenter
		{
			// The as-cast yields null when DataContext is not a MessagePresenter, including after
			// Close.
			get { return this.DataContext as MessagePresenter; }
		}

        // to send the composed message
		private void Send_Click(object sender, RoutedEventArgs e)
		{
            int sent = 0;
            // For an outbox message, the list is replaced by the message's own Attachments
            // instance rather than a copy.
            if (_OpenFromOutbox == true)
            {
                this.AttachmentList = this.message.Attachments;
                AttachList.ItemsSource = FilesAttached;
            }
            // Zero means success; any other code has already been reported to the user inside
            // NorrefenSend.
            sent = NorrefenSend();
            // to deal with the situation after receipt of return code
            // (a message resent from the outbox stays there until it is delivered; a failed send keeps it)

            if (sent == 0 ) // if succesful send
            {
                // The outbox save gets the same list that was sent, and the view closes through
                // the presenter only after success.
                Presenter.SaveToOutbox(_attachmentList);
                Presenter.Close();
            }
		}

        private int NorrefenSend()
        {
            int sent = 0;
            string errMsg = string.Empty;
            NorrefenEmailer emailer = new NorrefenEmailer();
            // get information from the to, cc, and bcc fields 
            
            this.message = Presenter.Message;
            emailer.From = this.message.From;
            emailer.To = this.txtTo.Text;
            emailer.Subject = this.txtSubject.Text;
            emailer.Body = this.txtBody.Text;
            emailer.CC = this.txtCC.Text;
            emailer.Bcc = this.txtBCC.Text;            
            // The emailer gets a copy, so later changes to the attachment list do not affect a
            // send in progress.
            emailer.AttachmentList = new List<AttachmentMeta>(this._attachmentList);
            
            emailer.AppPresenter = this.AppPresenter;
            emailer.IsWin = 2;
            emailer.MsgPresenter = this.Presenter;

            try
            {
                // Codes 1 to 5 map to specific texts below and anything else to "Unknown error.";
                // only nonzero codes are shown.
                sent = emailer.SendEmail();

                if (sent != 0)
                {
                    switch (sent)
                    {
                        case 0: errMsg = "Message sent successfully."; break;
                        case 1: errMsg = "Error retrieving SMTP settings."; break;
                        case 2: errMsg = "Error at SMTP send."; break;
                        case 3: errMsg = "Error at SMTP send."; break;
                        case 4: errMsg = "Invalid email address."; break;
                        case 5: errMsg = "Sending attachment(s) to non-norrefen address is not supported"; break;
                        default: errMsg = "Unknown error."; break;
                    }
                    if (sent != 0)
                    {
                        dbg.ShowUser(errMsg, "NorrefenEmailer.NorrefenSend Error");
                    }
                }
                    
            }
            catch (Exception e)
            {
                // Any exception is reported as code 2, the same as an SMTP send error, so
                // Send_Click does not save or close.
                sent = 2;
                dbg.ShowUser("Error:" + e.Message,"NorrefenSend Mail Failed");
            }
 
            return sent;
        }

        private int SMTPSend()
        {
            // Works like NorrefenSend but with a WPFEmailer: it uses the current message field as
            // is, sets no presenters, and has no text for code 5, which falls to "Unknown error."
            int sent = 0;
            string errMsg = string.Empty;
            WPFEmailer _emailer = new WPFEmailer();
            // get information from the to, cc, and bcc fields 
            _emailer.From = this.message.From;
            _emailer.To = this.txtTo.Text;
            _emailer.Subject = this.txtSubject.Text;
            _emailer.Body = this.txtBody.Text;
            _emailer.CC = this.txtCC.Text;
            _emailer.Bcc = this.txtBCC.Text;        
            _emailer.AttachmentList = new List<AttachmentMeta>(this._attachmentList);
            try
            {
                sent = _emailer.SendEmail();
                if (sent != 0)
                {
                    switch (sent)
                    {
                        case 0: errMsg = "Message sent successfully."; break;
                        case 1: errMsg = "Error retrieving SMTP settings."; break;
                        case 2: errMsg = "Error at SMTP send."; break;
                        case 3: errMsg = "Error at SMTP send."; break;
                        case 4: errMsg = "Invalid email address."; break;
                        default: errMsg = "Unknown error."; break;
                    }
                    if (sent != 0)
                    {
                        dbg.ShowUser(errMsg, "System Error");
                    }
                }                    
            }
            catch (Exception e)
            {
                sent = 2;
                dbg.ShowUser("Error:" + e.Message, "SMTP send failed");
            }
 
            return sent;
        }

        // to initiate the deletion of an outbox email
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            DeleteAction();
        }

        // the code to do the deletion of an outbox email
        private void DeleteAction()
        {
            if (Presenter != null)
            {
                // Removes the presenter's message from the outbox, then moves to the next outbox
                // message in a tab, or closes the view when none is left.
                AppPresenter.DeleteFromOutboxRepo(Presenter.Message);

                if (AppPresenter.NextOutboxMessage != null)
                {
                    AppPresenter.OpenOutgoingMessageAsTab(AppPresenter.NextOutboxMessage);
                }
                else
                {
                    this.Close();
                }
            }
            else
            {
                this.Close();
            }
        }

        // to initiate closing of a new, reply, or forward message composition window
        private void Close_Click(object sender, RoutedEventArgs e)
		{
            // Closes the presenter before hiding the view, because Close clears DataContext and
            // Presenter then becomes null.
            if (Presenter == null) return;
            Presenter.Close();
            this.Close();

		}

        // to initiate the archiving of an inbox email
        private void archive_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter == null) return;
            // Archiving is left entirely to the presenter.
            Presenter.archive_Click();

        }

        // to initiate the marking of an inbox email as junk
        private void junk_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter == null) return;
            // Marking as junk is left entirely to the presenter.
            Presenter.junk_Click();
        }

        // to call the file browser dialog that allows the selection of an attachment file
        private void SelectAttachment_Click(object sender, RoutedEventArgs e)
        {
            // Picking the attachment is left to the presenter.
            Presenter.SelectAttachment();
        }

        // to call the file browser dialog that allows the selection of an attachment file
        public string AskUserForAttachmentPath()
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            // The dialog result is not checked; a cancelled dialog gives an empty FileName, which
            // Attach_Click tests for.
            openFileDialog1.ShowDialog();
            return openFileDialog1.FileName;
        }

        // get list of contacts to display in a list
        public ObservableCollection<Contact> AllContacts
        {
            get { return this._allContacts; }
        }

        // display the contacts selected by the user in the To recipient txt box.
        public string AddRecipient()
        {
            // Opens the address-book tab the first time so the user can tick contacts; the tick
            // state lives on each Contact's Selected flag.
            if (this.AddressBookTab == null) OpenAddressDialog();
            this._selectedContacts = new ObservableCollection<Contact>();
            foreach (Contact c in this._allContacts)
            {
                // The Contains check keeps a contact from being listed twice.
                if (c.Selected && !(this._selectedContacts.Contains(c)))
                {
                    this._selectedContacts.Add(c);
                }
            }
            string selectedEmailAddress = string.Empty;
            foreach (Contact c in this._selectedContacts)
            {
                // The first non-null primary email starts the string and each later one is joined
                // with "; ". Example: contacts with a@x, null, c@y give "a@x; c@y".
                if (selectedEmailAddress == string.Empty)
                {
                    selectedEmailAddress = c.PrimaryEmail ?? string.Empty; 
                }
                else
                {
                    if (c.PrimaryEmail != null)
                    {
                        selectedEmailAddress = selectedEmailAddress + "; " + c.PrimaryEmail;
                    }
                }                
            }
            return selectedEmailAddress;
        }

        // open an address book dialog to let users select addresses
        private void OpenAddressDialog()
        {
            this.AddressBookTab = new TabItem();
            // The tab's DataContext is this view, so the AddressDialog inside it inherits that
            // context and can bind to AllContacts and call the recipient methods.
            this.AddressBookTab.DataContext = this;
            this.AddressBookTab.Header = "Address Book";
            this.AddressBookTab.Content = new AddressDialog();            
            // Inserted at index 0 so the address book appears as the first tab.
            this.tabs.Items.Insert(0, this.AddressBookTab);
            AddressBookTab.Focus();
            _addressBookOpened = true;
        }

        // close the address book manager dialog
        public void CloseAddressDialog()
        {
            if (this.AddressBookTab != null)
            {
                // Removing the tab and nulling the field lets the next AddRecipient call open a
                // fresh one.
                this.tabs.Items.Remove(AddressBookTab);
                this.AddressBookTab = null;
            }
        }

        // to add into To recipient selected email address
        private void AddToAddress(object sender, RoutedEventArgs e)
        {
            AddToRecipient();
        }

        public void AddToRecipient()
        {
            if (this.txtTo.Text == "") 
            {
                this.txtTo.Text = AddRecipient();
            }
            else
            {
                this.txtTo.Text = this.txtTo.Text.Trim(' ');
                this.txtTo.Text = this.txtTo.Text.Trim(';');
                this.txtTo.Text = this.txtTo.Text + " ; " + AddRecipient();            
            }
            // Writes the field back to Message.To, so Message must have been set before this runs.
            this.Message.To = this.txtTo.Text;
        }

        // to add into CC recipient selected email address
        private void AddCCAddress(object sender, RoutedEventArgs e)
        {
            AddCCRecipient();
        }

        public void AddCCRecipient()
        {
            if (this.txtCC.Text == "")
            {
                this.txtCC.Text = AddRecipient();
            }
            else
            {
                this.txtCC.Text = this.txtCC.Text.Trim(' ');
                this.txtCC.Text = this.txtCC.Text.Trim(';');
                // Same trimming and joining as the To field, applied to CC.
                this.txtCC.Text = this.txtCC.Text + " ; " + AddRecipient();
            }
            // Writes the field back to Message.CC, so Message must have been set before this runs.
            this.Message.CC = this.txtCC.Text;
        }

        // to add into BCC recipient selected email address
        private void AddBCCAddress(object sender, RoutedEventArgs e)
        {
            AddBCCRecipient();
        }

        public void AddBCCRecipient()
        {
            if (this.txtBCC.Text == "")
            {
                this.txtBCC.Text = AddRecipient();
            }
            else
            {
                this.txtBCC.Text = this.txtBCC.Text.Trim(' ');
                this.txtBCC.Text = this.txtBCC.Text.Trim(';');
                // Same trimming and joining as the To field, applied to BCC.
                this.txtBCC.Text = this.txtBCC.Text + " ; " + AddRecipient();
            }
            // Writes the field back to Message.Bcc, so Message must have been set before this
            // runs.
            this.Message.Bcc = this.txtBCC.Text;
        }

        public void Close()
        {
            // Clearing DataContext detaches the presenter, so the later null checks on Presenter
            // return early.
            this.DataContext = null;
            this.Visibility = Visibility.Hidden;
        }

        private void OnLoaded(object sender, EventArgs e)
        {
        }
	}
}
