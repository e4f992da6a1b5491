/*
 * Shows one inbox message and acts on it. Reply, reply-all and forward each build a new
 * MessageMeta from the presenter's current message and hand it back to the presenter, while a
 * toggle switches between the body and the attachment panel. The attachment handlers for open,
 * save as and delete map AttachmentMeta.FilePath to a disk location by a shared rule: a "urn_uuid"
 * prefix points into the agent's incoming folder, a "clt_uuid" prefix into the client's, and any
 * other rooted path is used unchanged. Open hands the resolved path to Explorer.exe, save copies
 * it through CopyStream to a path chosen in a save dialog, and delete removes both the file and
 * the list entry. The presenter is read from DataContext on each use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using norrefen.Model;
using norrefen.Presenters;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for InboxView3.xaml
    /// </summary>
    public partial class InboxView3 : UserControl
    {
        /// <summary>
        /// Holds the last path returned by a save dialog; every save-as attempt overwrites it,
        /// whether or not a copy follows.
        /// </summary>
        private string _filePath = string.Empty;
        /// <summary>
        /// Records which panel is showing; it starts false, so the first toggle switches to the
        /// message body.
        /// </summary>
        private bool Toggled = false;
                 
        private List<string> _attachmentList = null;
        private ObservableCollection<string> _filesAttached = null;

        public InboxView3()
        {
            InitializeComponent();
        }

        public InboxMessagePresenter3 Presenter
        {
            get
            {
                // Returns null when DataContext is not an InboxMessagePresenter3, so the handlers
                // that need it check for null before use.
                return DataContext as InboxMessagePresenter3;
            }
        }

        public void Close()
        {
            // Collapsing hides the view and frees its layout space; DataContext is left as it is.
            Visibility = Visibility.Collapsed;
        }        

        private void MailView_Toggled(object sender, RoutedEventArgs e)
        {
            // Each toggle flips the flag, so the two panels alternate: true shows the body and
            // hides the attachments, false does the reverse.
            Toggled = !Toggled;
            if (Toggled)
            {
                MsgBody.Visibility = System.Windows.Visibility.Visible;
                MsgAttachment.Visibility = System.Windows.Visibility.Collapsed;               
            }
            else
            {
                MsgBody.Visibility = System.Windows.Visibility.Collapsed;
                MsgAttachment.Visibility = System.Windows.Visibility.Visible;                
            }
        }

        private void reply_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }

            try
            {
                var msg = Presenter.Message;

                // The reply goes from the configured SMTP user back to the original sender, with
                // "Re:" prefixed and the old body placed after two line breaks so new text can go
                // above it.
                var reply = new MessageMeta();
                reply.From = NorrefenGlobals.SMTPUser();
                reply.To = msg.From;
                reply.Subject = ("Re:" + msg.Subject);
                reply.Body = ("\n\n" + msg.Body);

                Presenter.reply(reply);
            }
            catch (Exception ex)
            {
                // Any failure while building or handing over the reply is shown through dbg and
                // does not escape the click handler.
                dbg.Show(ex.ToString(), "reply error");
            }
        }

        private void reply_all_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }

            var msg = Presenter.Message;

            var reply = new MessageMeta();
            reply.From = NorrefenGlobals.SMTPUser();
            // Sender and recipients are joined with ';', e.g. From "a@x" and To "b@y" give
            // "a@x;b@y".
            reply.To = msg.From + ";" + msg.To;
            reply.Subject = ("Re:" + msg.Subject);
            reply.Body = ("\n\n" + msg.Body);

            Presenter.reply_all(reply);
        }

        private void forward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Presenter == null)
                {
                    return;
                }

                // Forwarding is refused until the message reports 100 percent completion, so the
                // attachments are only copied into the forward once they have fully arrived.
                if (Presenter.Message.Completion < 100)
                {
                    dbg.ShowUser("Attachments not completed downloading. Cannot forward", "Warning: Cannot forward");
                    return;
                }

                var msg = Presenter.Message;

                var fwd = new MessageMeta();

                fwd.From = NorrefenGlobals.SMTPUser();
                fwd.Subject = ("Fwd:" + msg.Subject);
                fwd.Body = ("\n\n" + msg.Body);

                // Attachments are resolved here by a rule that differs from the open and save
                // handlers: a rooted path is kept, a "clt_uuid" name goes under the client's
                // incoming folder, and anything else is cut to its file name under
                // AgentIncomingPath().
                if (msg.Attachments != null && msg.Attachments.Count > 0)
                {
                    foreach (var a in msg.Attachments)
                    {                        
                        var nA = new AttachmentMeta();
                        // GetPathRoot gives an empty string for a relative name such as
                        // "report.pdf" and "C:\" for "C:\docs\report.pdf".
                        var root = Path.GetPathRoot(a.FilePath);
                        if (root != "")
                        {
                            nA.FilePath = a.FilePath;
                        }
                        else if (a.FilePath.StartsWith("clt_uuid"))
                            nA.FilePath = NorrefenGlobals.ClientPath() + "\\incoming\\" + a.FilePath;
                        else
                            nA.FilePath = NorrefenGlobals.AgentIncomingPath() + "\\" + Path.GetFileName(a.FilePath);

                        // The size is copied from the source entry as it is and is not read again
                        // from disk.
                        nA.size = a.size;
                        // A missing file is left out and reported, but the forward is still sent
                        // with whatever attachments do exist.
                        if (File.Exists(nA.FilePath))
                        {
                            fwd.Attachments.Add(nA);
                        }
                        else
                        {
                            dbg.Show("Trying to attachment a non-exist file at " + nA.FilePath);
                        }
                    }
                }
                Presenter.forward(fwd);
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "failed at forward");
            }
        }

        /// <summary>
        /// Opens the attachment behind the clicked button, whose DataContext must be an
        /// AttachmentMeta; a path that is neither prefixed nor rooted leaves p empty, and nothing
        /// is opened.
        /// </summary>
        public void DoubleClicked(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }

            // OriginalSource is the element actually clicked; if it is not itself a Button,
            // nothing opens, but the event is still marked handled.
            var btn = e.OriginalSource as Button;
            var p = "";
            if (btn != null)
            {
                var i = btn.DataContext as AttachmentMeta;
                var filePath = i.FilePath;
                try
                {
                    if (filePath.StartsWith("urn_uuid"))
                    {
                        //it is a file located in the agents incoming folder
                        p = NorrefenGlobals.AgentPath() + "\\incoming\\" + filePath;
                    }
                    else if (filePath.StartsWith("clt_uuid"))
                    {
                        //it is a file located in the clients incoming folder
                        p = NorrefenGlobals.ClientPath() + "\\incoming\\" + filePath;
                    }
                    else
                    {
                        //it is a file the user want us to add to this message
                        var root = Path.GetPathRoot(filePath);
                        if (root != "")
                        {
                            p = filePath;
                        }
                    }

                    if (p != "")
                    {
                        if (File.Exists(p))
                        {
                            // Explorer.exe gets the path in quotes so that spaces stay inside one
                            // argument; Explorer then opens the file with its associated program.
                            var Proc1 = new Process();
                            Proc1.StartInfo.FileName = "Explorer.exe";
                            Proc1.StartInfo.Arguments = "\"" + p + "\"";
                            Proc1.Start();
                        }
                        else
                        {
                            // The message names the stored FilePath, not the resolved location
                            // that was checked.
                            MessageBox.Show("File " + filePath + " has not arrived yet ", "Cannot open/view/play the file yet");
                        }
                    }
                }
                catch (Exception ex)
                {
                    dbg.Show(ex.ToString(), "Open/Play Attachment error");
                }
            }
            // Marking the event handled stops it from routing on to parent elements.
            e.Handled = true;
        }

        /// <summary>
        /// Uses the same lookup and launch as DoubleClicked, but leaves the routed event unhandled,
        /// so it keeps bubbling.
        /// </summary>
        public void OpenAttachment_Click2(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }

            var btn = e.OriginalSource as Button;
            var p = "";
            if (btn != null)
            {
                var i = btn.DataContext as AttachmentMeta;
                var filePath = i.FilePath;
                try
                {
                    if (filePath.StartsWith("urn_uuid"))
                    {
                        //it is a file located in the agents incoming folder
                        p = NorrefenGlobals.AgentPath() + "\\incoming\\" + filePath;
                    }
                    else if (filePath.StartsWith("clt_uuid"))
                    {
                        //it is a file located in the clients incoming folder
                        p = NorrefenGlobals.ClientPath() + "\\incoming\\" + filePath;
                    }
                    else
                    {
                        //it is a file the user want us to add to this message
                        var root = Path.GetPathRoot(filePath);
                        if (root != "")
                        {
                            p = filePath;
                        }
                    }

                    if (p != "")
                    {
                        if (File.Exists(p))
                        {
                            var Proc1 = new Process();
                            Proc1.StartInfo.FileName = "Explorer.exe";
                            Proc1.StartInfo.Arguments = "\"" + p + "\"";
                            Proc1.Start();
                        }
                        else
                        {
                            MessageBox.Show("File " + filePath + " has not arrived yet ", "Cannot open/view/play the file yet");
                        }
                    }
                }
                catch (Exception ex)
                {
                    dbg.Show(ex.ToString(), "Open/Play Attachment error");
                }
            }
        }

        //if the user selects to open attachment, this will handle it
        public void ContextMenuOpenAttachment(Object sender, RoutedEventArgs e)
        {
            // Acts only when the original source is the ListViewItem itself, and that item's
            // DataContext must be an AttachmentMeta.
            var item = e.OriginalSource as ListViewItem;

            if (item == null)
            {
                return;
            }                

            string filePath;
            var p = "";
            var i = item.DataContext as AttachmentMeta;
            filePath = i.FilePath;
            try
            {
                if (filePath.StartsWith("urn_uuid"))
                {
                    //it is a file located in the agents incoming folder
                    p = NorrefenGlobals.AgentPath() + "\\incoming\\" + filePath;
                }
                else if (filePath.StartsWith("clt_uuid"))
                {
                    //it is a file located in the clients incoming folder
                    p = NorrefenGlobals.ClientPath() + "\\incoming\\" + filePath;
                }
                else
                {
                    //it is a file the user want us to add to this message
                    var root = Path.GetPathRoot(filePath);
                    if (root != "")
                    {
                        p = filePath;
                    }
                }

                if (p != "")
                {
                    if (File.Exists(p))
                    {
                        var Proc1 = new Process();
                        Proc1.StartInfo.FileName = "Explorer.exe";
                        Proc1.StartInfo.Arguments = "\"" + p + "\"";
                        Proc1.Start();
                    }
                    else
                    {
                        MessageBox.Show("File " + filePath + " has not arrived yet ", "Cannot open/view/play the file yet");
                    }
                }
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "Open/Play Attachment error");
            }
        }

        /// <summary>
        /// Offers a save dialog for the list item's attachment; this handler does not check that
        /// the file exists first, so a missing source shows up as the copy error reported by
        /// SaveAttachment.
        /// </summary>
        public void ContextMenuSaveAttachmentAs(Object sender, RoutedEventArgs e)
        {
            var item = e.OriginalSource as ListViewItem;

            if (item == null)
            {
                return;
            }
            string filePath;
            var p = "";

            var i = item.DataContext as AttachmentMeta;
            filePath = i.FilePath;
            if (filePath.StartsWith("urn_uuid"))
            {
                //it is a file located in the agents incoming folder
                p = NorrefenGlobals.AgentPath() + "\\incoming\\" + filePath;
                // For prefixed names, only the characters after the first 46 are kept as the
                // suggested file name; for a 50-character name, the last 4 remain.
                filePath = filePath.Substring(46, filePath.Length - 46);
                _filePath = AskUserForSaveAsPath(filePath);
                // A returned name equal to the suggestion counts as no choice made, so nothing is
                // copied.
                if (_filePath != filePath)
                    SaveAttachment(_filePath, p);
            }
            else if (filePath.StartsWith("clt_uuid"))
            {
                //it is a file located in the clients incoming folder
                p = NorrefenGlobals.ClientPath() + "\\incoming\\" + filePath;
                filePath = filePath.Substring(46, filePath.Length - 46);
                _filePath = AskUserForSaveAsPath(filePath);
                if (_filePath != filePath)
                    SaveAttachment(_filePath, p);
            }
            else
            {
                //it is a file the user want us to add to this message
                var root = Path.GetPathRoot(filePath);
                // A rooted user file is suggested under its full path and is copied only if the
                // user picks a different path.
                if (root != "")
                { 
                    //first ask the user for new file name and location                    
                    _filePath = AskUserForSaveAsPath(filePath);                    
                    if (_filePath != filePath)                    
                        SaveAttachment(_filePath, filePath);
                }               
            }
        }

        public static void CopyStream(string InPath, string OutPath)
        {
            // Copying in 32 KiB chunks keeps memory use the same whatever the attachment size.
            const int bufferSize = 1024 * 32;
            var buffer = new byte[bufferSize];
           
            using (var readstream = File.OpenRead(InPath))
            using (var writestream = new FileStream(OutPath, FileMode.Create))
            {
                while (true)
                {
                    // Read returns 0 at the end of the stream, and only the bytes actually read
                    // are written, so a final partial chunk of 1000 bytes writes 1000, not 32768.
                    var bytesRead = readstream.Read(buffer, 0, buffer.Length);
                    if (bytesRead <= 0)
                        break;
                    writestream.Write(buffer, 0, bytesRead);
                }
                readstream.Close();
                writestream.Flush();
                writestream.Close();
            }
        }

        public void SaveAttachment(string SaveAsfilePath, string RawLocation)
        {
            try
            {             
                // CopyStream takes the source first, so RawLocation is read and SaveAsfilePath is
                // written.
                CopyStream(RawLocation, SaveAsfilePath);
            }
            catch (Exception ex)
            {
                // Copy failures, such as a missing source or a target that cannot be opened, are
                // shown to the user and not thrown.
                MessageBox.Show(ex.Message, "Cannot save the attachment");
            }
        }

        /// <summary>
        /// Accepts either an element whose DataContext is the AttachmentMeta or an AttachmentMeta
        /// raised directly as the source; anything else returns at once.
        /// </summary>
        public void SaveAttachmentAs(Object sender, RoutedEventArgs e)
        {
            var source = e.OriginalSource as FrameworkElement;
            var i = source != null ? source.DataContext as AttachmentMeta : e.OriginalSource as AttachmentMeta;

            if (i == null)
            {
                return;
            }                

            string filePath;
            var p = "";

            filePath = i.FilePath;
            try
            {
                if (filePath.StartsWith("urn_uuid"))
                {
                    //it is a file located in the agents incoming folder
                    p = NorrefenGlobals.AgentPath() + "\\incoming\\" + filePath;
                }
                else if (filePath.StartsWith("clt_uuid"))
                {
                    //it is a file located in the clients incoming folder
                    p = NorrefenGlobals.ClientPath() + "\\incoming\\" + filePath;
                }
                else
                {
                    //it is a file the user want us to add to this message
                    var root = Path.GetPathRoot(filePath);
                    if (root != "")
                    {
                        p = filePath;
                    }
                }

                if (p != "")
                {
                    if (File.Exists(p))
                    {
                        // For a rooted user file, p equals filePath and the whole path is
                        // suggested; prefixed names drop their first 46 characters, as in
                        // ContextMenuSaveAttachmentAs.
                        var name = p == filePath ? filePath : filePath.Substring(46, filePath.Length - 46);
                        _filePath = AskUserForSaveAsPath(name);
                        if (_filePath != name)
                            SaveAttachment(_filePath, p);
                    }
                    else
                    {
                        MessageBox.Show("File " + filePath + " has not arrived yet ", "Cannot open/view/play the file yet");
                    }
                }
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "Open/Play Attachment error");
            }
        }

        /// <summary>
        /// Returns whatever FileName holds after the dialog closes, and callers compare it with
        /// initialFileName, so an unchanged value means nothing is saved; if the dialog throws, the
        /// error is reported and the initial name comes back.
        /// </summary>
        public string AskUserForSaveAsPath(string initialFileName)
        {
            var SaveAsDialog = new SaveFileDialog();
            SaveAsDialog.FileName = initialFileName;
            try
            {
                SaveAsDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "crashed when user selecting save as file name for attachment");
            }
            return SaveAsDialog.FileName;
        }        

        /// <summary>
        /// Deletes the attachment's file and then drops its entry from the presenter's message, so
        /// the list stops showing it.
        /// </summary>
        public void Delete_Attachment(Object sender, RoutedEventArgs e)
        {
            var source = e.OriginalSource as FrameworkElement;
            var i = source != null ? source.DataContext as AttachmentMeta : e.OriginalSource as AttachmentMeta;

            if (i == null)
            {
                return;
            }                

            var filePath = i.FilePath;
            var p = "";
            try
            {
                // The prefix test compares the first eight characters, which is the length of both
                // "urn_uuid" and "clt_uuid".
                if (filePath.Substring(0, 8) == "urn_uuid")
                {
                    //it is a file located in the agents incoming folder
                    p = NorrefenGlobals.AgentPath() + "\\incoming\\" + filePath;
                }
                else if (filePath.Substring(0, 8) == "clt_uuid")
                {
                    //it is a file located in the clients incoming folder
                    p = NorrefenGlobals.ClientPath() + "\\incoming\\" + filePath;
                }
                else
                {
                    //it is a file the user want us to add to this message
                    var root = Path.GetPathRoot(filePath);
                    if (root != "")
                    {
                        p = filePath;
                    }
                }

                if (p != "")
                {
                    // The entry is removed from the list only after File.Delete returns; if the
                    // delete throws, the catch reports it and the entry stays.
                    File.Delete(p);
                    //now remove it from the message attachment list so it does not get displayed any more
                    Presenter.Message.Attachments.Remove(i);
                }
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(), "Open/Play Attachment error");
            }
        }
    }
}
