/*
 * Runs a stand-alone message window whose handlers open, save, forward and delete the attachments
 * and message behind its InboxView2WinPresenter DataContext. Each attachment handler reads an
 * AttachmentMeta from the clicked element and maps its FilePath to a file on disk. Names starting
 * "urn_uuid" go under the agent path's incoming folder, names starting "clt_uuid" go under the
 * client path's, and rooted paths are used as they are. The handler then either passes that file
 * to Explorer.exe or copies it to a place picked in a save dialog. Delete works through the
 * application presenter, so the caller must set AppPresenter and Message before the user can
 * delete.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using norrefen.Presenters;
using norrefen.Model;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for InboxView2Win.xaml
    /// </summary>
   
    public partial class InboxView2Win : Window
    {
       
   
      /// <summary>
      /// Replaced by a new copy on every read of FilesAttached.
      /// </summary>
      private ObservableCollection<string> _filesAttached;
 
      /// <summary>
      /// Starts as an empty list, so FilesAttached returns an empty collection rather than null
      /// unless a caller assigns null.
      /// </summary>
      private List<string> _attachmentList = new List<string>();
      
      /// <summary>
      /// Set only through AppPresenter. Delete_Click uses it to update the repositories and tabs.
      /// </summary>
      private ApplicationPresenter _applicationPresenter;
     
      /// <summary>
      /// The message Delete_Click removes. It is set through Message, separately from the
      /// presenter's own message.
      /// </summary>
      private MessageMeta message;
     
      /// <summary>
      /// Holds the last save dialog result and is shared by the download branches.
      /// </summary>
      private string _filePath = string.Empty;

        public InboxView2Win()
        {
            InitializeComponent();
        }

       /// <summary>
       /// Shows both receive-completion elements and collapses the send one. HideReceiveCompletion
       /// does the reverse, so after either call only one group is visible.
       /// </summary>
       public void HideSendCompletion(){
        receiveCompletion1.Visibility = Visibility.Visible;
        receiveCompletion2.Visibility = Visibility.Visible;
        sendCompletion.Visibility = Visibility.Collapsed;
       }
      public void HideReceiveCompletion(){
        receiveCompletion1.Visibility = Visibility.Collapsed;
        receiveCompletion2.Visibility = Visibility.Collapsed;
        sendCompletion.Visibility = Visibility.Visible;
       }
       
     
        public ApplicationPresenter AppPresenter
        {
            get
            {

                return _applicationPresenter;
            }

            set { _applicationPresenter = value; }
        }

        public MessageMeta Message
        {
            get
            {

                return message;
            }

            set { message = value; }
        }

        public List<string> AttachmentList
        {
            get
            {
               return _attachmentList;
            }
            set { _attachmentList = value; }
        }

        /// <summary>
        /// Returns a new collection copied from AttachmentList on each read, or null when the list
        /// has been set to null.
        /// </summary>
        public ObservableCollection<string> FilesAttached
        {
            get
            {
                if (AttachmentList != null)
                {
                    _filesAttached = new ObservableCollection<string>(new List<string>(_attachmentList));
                }
                else
                {
                    _filesAttached = null;
                }

                return _filesAttached;
            }


        }

        /// <summary>
        /// Copies InPath to OutPath through a 32768-byte buffer until Read returns 0.
        /// FileMode.Create truncates an existing destination. Exceptions propagate to the caller.
        /// </summary>
        public static void CopyStream(string InPath, string OutPath)
        {
            int bufferSize = short.MaxValue + 1;
            var buffer = new byte[bufferSize];
            using (Stream src = File.OpenRead(InPath))
            using (var dest = new FileStream(OutPath, FileMode.Create))
            {
                while (true)
                {
                    int len = src.Read(buffer, 0, buffer.Length);
                    if (len <= 0) break;
                    dest.Write(buffer, 0, len);
                }
                src.Close();
                dest.Flush();
                dest.Close();
            }
        }

        /// <summary>
        /// Destination comes first and source second. A copy failure is caught, and its message
        /// goes to dbg.ShowUser.
        /// </summary>
        public void SaveAttachment(string SaveAsfilePath, string RawLocation)
        {
            try
            {
                CopyStream(RawLocation, SaveAsfilePath);
            }
            catch (Exception ex)
            {
                dbg.ShowUser(ex.Message, "Cannot save the attachment");
            }
           
        }

        /// <summary>
        /// Resolves fileName inside basePath's incoming folder. It returns "" when the normalised
        /// result leaves that folder or the path is invalid. For example, "C:\a" with "x.txt" gives
        /// "C:\a\incoming\x.txt".
        /// </summary>
        private static string IncomingFilePath(string basePath, string fileName)
        {
            try
            {
                string folder = Path.GetFullPath(basePath + "\\incoming\\");
                string full = Path.GetFullPath(folder + fileName);
                return full.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? full : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        public void OpenAttachment(object sender, RoutedEventArgs e)
        {
            Button attachmentButton = e.OriginalSource as Button;
            if (attachmentButton != null)
            {
                string filePath = attachmentButton.DataContext as string;
             }

        }
        /// <summary>
        /// Opens the attachment behind a clicked Canvas. It sits next to OpenAttachment_Click2 and
        /// DoubleClicked, which run the same lookup for a Button sender.
        /// </summary>
        public void OpenAttachment_Click(object sender, RoutedEventArgs e)
        {
            Canvas attachmentButton = sender as Canvas;
            string fullPath = "";
            if (attachmentButton != null)
            {
                AttachmentMeta attach = attachmentButton.DataContext as AttachmentMeta;
                string filePath = attach.FilePath;
                try
                {
                    // The prefix picks the base folder. A relative name with neither prefix leaves
                    // fullPath empty, and the handler then does nothing visible.
                    if (filePath.StartsWith("urn_uuid"))
                    {
                        fullPath = IncomingFilePath(NorrefenGlobals.AgentPath(), filePath);
                    }
                    else if (filePath.StartsWith("clt_uuid"))
                    {
                        fullPath = IncomingFilePath(NorrefenGlobals.ClientPath(), filePath);
                    }
                    else
                    {
                        string root = Path.GetPathRoot(filePath);
                        if (root != "")
                        {
                            fullPath = filePath;
                        }
                    }
                    // An empty fullPath, from an unknown relative name or a name IncomingFilePath
                    // rejected, skips both the launch and the message.
                    if (fullPath != "")
                    {
                        if (File.Exists(fullPath))
                        {
                            System.Diagnostics.Process procAttach = new System.Diagnostics.Process();
                            procAttach.StartInfo.FileName = "Explorer.exe";
                            // The quotes keep a path that contains spaces together as one argument
                            // to Explorer.exe.
                            procAttach.StartInfo.Arguments = "\"" + fullPath + "\"";
                            procAttach.Start();

                        }
                        else
                        {
                            // For a rooted path, fullPath equals filePath, so the full path is
                            // shown. A resolved name instead shows filePath without its first 46
                            // characters.
                            filePath = fullPath == filePath ? filePath : filePath.Substring(46, filePath.Length - 46);
                            dbg.ShowUser("File " + filePath + " has not arrived yet ", "Cannot open/view/play the file yet");

                        }
                    }
                }
                catch (Exception ex)
                {

                    // Any exception from resolving, the existence check or starting the process is
                    // caught here. It goes to dbg.Show, so the handler never rethrows.
                    dbg.Show(ex.ToString(), "Open/Play Attachment error");

                }
            }

        }
        /// <summary>
        /// Does the same as OpenAttachment_Click, but for a Button sender.
        /// </summary>
        public void OpenAttachment_Click2(object sender, RoutedEventArgs e)
        {
            Button buttonCaller = sender as Button;
            string fullPath = "";
            if (buttonCaller != null)
            {
                AttachmentMeta attach = buttonCaller.DataContext as AttachmentMeta;
                string filePath = attach.FilePath;
                try
                {
                    if (filePath.StartsWith("urn_uuid"))
                    {
                        fullPath = IncomingFilePath(NorrefenGlobals.AgentPath(), filePath);
                    }
                    else if (filePath.StartsWith("clt_uuid"))
                    {
                        fullPath = IncomingFilePath(NorrefenGlobals.ClientPath(), filePath);
                    }
                    else
                    {
                        string root = Path.GetPathRoot(filePath);
                        if (root != "")
                        {
                            fullPath = filePath;
                        }
                    }
                    if (fullPath != "")
                    {
                        if (File.Exists(fullPath))
                        {
                            System.Diagnostics.Process procAttach = new System.Diagnostics.Process();
                            procAttach.StartInfo.FileName = "Explorer.exe";
                            procAttach.StartInfo.Arguments = "\"" + fullPath + "\"";
                            procAttach.Start();

                        }
                        else
                        {
                            filePath = fullPath == filePath ? filePath : filePath.Substring(46, filePath.Length - 46);
                            dbg.ShowUser("File " + filePath + " has not arrived yet ", "Cannot open/view/play the file yet");

                        }
                    }
                }
                catch (Exception ex)
                {

                    dbg.Show(ex.ToString(), "Open/Play Attachment error");

                }
            }

        }
        /// <summary>
        /// Opens the attachment on a button double-click, using the same resolution and messages as
        /// OpenAttachment_Click.
        /// </summary>
        public void DoubleClicked(object sender, RoutedEventArgs e)
        {
            Button attachmentButton = sender as Button;
            string fullPath = "";
            if (attachmentButton != null)
            {
                AttachmentMeta attach = attachmentButton.DataContext as AttachmentMeta;
                string filePath = attach.FilePath;
                try
                {
                    if (filePath.StartsWith("urn_uuid"))
                    {
                        fullPath = IncomingFilePath(NorrefenGlobals.AgentPath(), filePath);
                    }
                    else if (filePath.StartsWith("clt_uuid"))
                    {
                        fullPath = IncomingFilePath(NorrefenGlobals.ClientPath(), filePath);
                    }
                    else
                    {
                        string root = Path.GetPathRoot(filePath);
                        if (root != "")
                        {
                            fullPath = filePath;
                        }
                    }
                    if (fullPath != "")
                    {
                        if (File.Exists(fullPath))
                        {
                            System.Diagnostics.Process procAttach = new System.Diagnostics.Process();
                            procAttach.StartInfo.FileName = "Explorer.exe";
                            procAttach.StartInfo.Arguments = "\"" + fullPath + "\"";
                            procAttach.Start();

                        }
                        else
                        {
                            filePath = fullPath == filePath ? filePath : filePath.Substring(46, filePath.Length - 46);
                            dbg.ShowUser("File " + filePath + " has not arrived yet ", "Cannot open/view/play the file yet");

                        }
                    }
                }
                catch (Exception ex)
                {

                    dbg.Show(ex.ToString(), "Open/Play Attachment error");

                }
            }
            // Marks the routed event handled, so elements further up the tree do not also react to
            // the double-click.
            e.Handled = true;
        }
        /// <summary>
        /// Delegates with the same arguments. It therefore works only when e.OriginalSource is a
        /// Button.
        /// </summary>
        public void SaveAttachmentAs(object sender, RoutedEventArgs e)
        {
            DownloadAttachment_Click(sender, e);

        }

        /// <summary>
        /// Saves a copy of the attachment behind the clicked button. It returns at once when the
        /// original source is not a Button.
        /// </summary>
        public void DownloadAttachment_Click(object sender, RoutedEventArgs e)
        {
            Button attachmentButton = e.OriginalSource as Button;
            if (attachmentButton == null)
            {
                return;
            }
            AttachmentMeta attach = attachmentButton.DataContext as AttachmentMeta;
            string filePath = attach.FilePath;
            // Removes all trailing newline characters before the prefix tests and path building.
            filePath = filePath.TrimEnd('\n');
            string fullPath = String.Empty;
            if (filePath.StartsWith("urn_uuid"))
            {
                fullPath = IncomingFilePath(NorrefenGlobals.AgentPath(), filePath);
                filePath = filePath.Substring(46, filePath.Length - 46);
                // Unlike the rooted branch, the resolved branches check that the file exists
                // before the dialog opens. A file not found yet only produces a message.
                if (File.Exists(fullPath))

                {
                    _filePath = AskUserForSaveAsPath(filePath);
                    // A name the dialog returns unchanged, as happens when it is cancelled, is
                    // taken as no new destination.
                    if (_filePath != filePath)
                    {
                        SaveAttachment(_filePath, fullPath);
                    }
                }
                else
                {
                    dbg.ShowUser("File " + filePath + " has not arrived yet ", "Cannot open/view/play the file yet");

                }

            }
            else if (filePath.StartsWith("clt_uuid"))
            {
                fullPath = IncomingFilePath(NorrefenGlobals.ClientPath(), filePath);
                // Does the same as the agent branch, except that the base folder is the client
                // path.
                filePath = filePath.Substring(46, filePath.Length - 46);
                if (File.Exists(fullPath))
                {
                    _filePath = AskUserForSaveAsPath(filePath);
                    if (_filePath != filePath)
                    {
                        SaveAttachment(_filePath, fullPath);
                    }
                }
                else
                {
                    dbg.ShowUser("File " + filePath + " has not arrived yet ", "Cannot open/view/play the file yet");
                }
            }
            else
            {
                // A rooted path goes straight to the dialog with no existence check. If the copy
                // fails, SaveAttachment catches it.
                fullPath = System.IO.Path.GetPathRoot(filePath);
                if (fullPath != "")
                {
                    _filePath = AskUserForSaveAsPath(filePath);
                    if (_filePath != filePath)
                    {
                        SaveAttachment(_filePath, filePath);
                    }
                }
            }

        }

        /// <summary>
        /// Null whenever the DataContext is not an InboxView2WinPresenter.
        /// </summary>
        public InboxView2WinPresenter Presenter
        {
            get { return this.DataContext as InboxView2WinPresenter; }
        }

        /// <summary>
        /// Only closes this window and does not call the presenter.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();

        }

        /// <summary>
        /// Deletes Message through the application presenter and always closes the window
        /// afterwards.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {

            // InOut 1 takes the inbox branch and 3 the sent branch. Any other value does nothing
            // and leaves the window open.
            if (Presenter.InOut == 1)
            {
                _applicationPresenter.DeleteFromInboxRepo(Message);
                // Moves the main window on to the next message if one exists. Otherwise it closes
                // the inbox tab, or the sent view in the other branch.
                if (_applicationPresenter.NextInboxMessage != null)
                {
                    _applicationPresenter.OpenInboxMessageAsTab(_applicationPresenter.NextInboxMessage);
                }
                else
                {
                    _applicationPresenter.CloseInboxMessageTab();
                }
                Close();


            }
            else if (Presenter.InOut == 3)
            {
                _applicationPresenter.DeleteFromSentRepo(Message);
                if (_applicationPresenter.NextSentMessage != null)
                {
                    _applicationPresenter.OpenSentMessageAsTab(_applicationPresenter.NextSentMessage);
                }
                else
                {
                    _applicationPresenter.View.CloseSentboxView();
                }
                Close();
                
            }
        }

        /// <summary>
        /// Builds a reply from the configured SMTP user to the original sender. Any exception goes
        /// to dbg.Show.
        /// </summary>
        private void reply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageMeta receivedmessage = Presenter.Message;
                MessageMeta newmessage = new MessageMeta();

                newmessage.From = NorrefenGlobals.SMTPUser();
                newmessage.To = receivedmessage.From;
                newmessage.Subject = "Re:" + receivedmessage.Subject;
                // The quoted body starts with an "On <date> <sender> wrote:" line below the
                // separator. Date and From come from the received message.
                newmessage.Body = "\n\n______________________________________________\nOn "+ receivedmessage.Date.ToString() +" "+receivedmessage.From.ToString()+" wrote:\n" + receivedmessage.Body;
                Presenter.reply(newmessage);        
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "reply error");
            }
         
        }


        /// <summary>
        /// Sends to the sender followed by the original To list, joined by "; ". This handler has
        /// no try block, so exceptions escape it.
        /// </summary>
        private void reply_all_Click(object sender, RoutedEventArgs e)
        {
            MessageMeta receivedmessage = Presenter.Message;
            MessageMeta newmessage = new MessageMeta();
            newmessage.From = NorrefenGlobals.SMTPUser();
            newmessage.To = receivedmessage.From +"; "+ receivedmessage.To;
            newmessage.CC = receivedmessage.CC;
            newmessage.Subject = "Re:" + receivedmessage.Subject;
            newmessage.Body = "\n\n______________________________________________\nOn " + receivedmessage.Date.ToString() + " " + receivedmessage.From.ToString() + " wrote:\n" + receivedmessage.Body;
            Presenter.reply_all(newmessage);

        }

        /// <summary>
        /// Forwards with To left empty and the attachments remapped to existing disk paths. Any
        /// exception goes to dbg.Show.
        /// </summary>
        private void forward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageMeta receivedmessage = Presenter.Message;

                MessageMeta newmessage = new MessageMeta();

                newmessage.From = NorrefenGlobals.SMTPUser();
                newmessage.Subject = "Fwd:" + receivedmessage.Subject;
                newmessage.Body = "\n\n______________________________________________\nOn " + receivedmessage.Date.ToString() + " " + receivedmessage.From.ToString() + " wrote:\n" + receivedmessage.Body;

                if (receivedmessage.Attachments != null && receivedmessage.Attachments.Count > 0) {

                    foreach (AttachmentMeta attach in receivedmessage.Attachments) {
                        AttachmentMeta attach2 = new AttachmentMeta();
                        // Checks in this order: a rooted path is kept, "clt_uuid" resolves under
                        // the client path, and every other relative name, "urn_uuid" or not,
                        // resolves under the agent path.
                        string root = System.IO.Path.GetPathRoot(attach.FilePath);
                        if (root != "") { 
                            attach2.FilePath = attach.FilePath;
                        }
                        else if (attach.FilePath.StartsWith("clt_uuid"))
                        {
                            attach2.FilePath = IncomingFilePath(NorrefenGlobals.ClientPath(), attach.FilePath);
                        }
                        else
                        {
                            attach2.FilePath = IncomingFilePath(NorrefenGlobals.AgentPath(), attach.FilePath);
                        }
                        attach2.size = attach.size;

                        // Only attachments whose resolved file exists are added. The others,
                        // including names IncomingFilePath turned into "", are reported through
                        // dbg.Show and left out.
                        if (File.Exists(attach2.FilePath))
                        {
                            newmessage.Attachments.Add(attach2);
                        }
                        else
                        {
                            dbg.Show("Trying to attachment a non-exist file at " + attach2.FilePath);
                        }
                    }
                }
                Presenter.forward(newmessage);
           
            }
            catch(Exception ex)
            {
                dbg.Show(ex.ToString(), "failed at forward");
            }

        }

        private void archive_Click(object sender, RoutedEventArgs e)
        {
            Presenter.archive_Click();
        }

        private void junk_Click(object sender, RoutedEventArgs e)
        {
            Presenter.junk_Click();
        }

          /// <summary>
          /// Returns the dialog's FileName whatever the dialog result. Callers compare it with
          /// initialFileName to decide whether to copy.
          /// </summary>
          public string AskUserForSaveAsPath(string initialFileName)
        {
            Microsoft.Win32.SaveFileDialog saveDialog = new Microsoft.Win32.SaveFileDialog();
            saveDialog.FileName = initialFileName;
            // AddExtension is set here but not in InboxView's version of this dialog.
            saveDialog.AddExtension = true;
           saveDialog.ShowDialog();
           
            return saveDialog.FileName;

        }
    }
}
