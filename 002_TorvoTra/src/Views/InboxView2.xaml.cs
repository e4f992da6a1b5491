/*
 * Backs a WPF message view whose buttons, list rows and context menus act on the message and
 * attachments of an InboxMessagePresenter read from the DataContext. Each attachment handler turns
 * the stored FilePath into a disk path. A "urn_uuid" prefix goes under AgentPath()\incoming, a
 * "clt_uuid" prefix goes under ClientPath()\incoming, a rooted path is used as it stands, and
 * anything else is ignored. Open handlers pass the quoted path to Explorer.exe, while save
 * handlers ask for a destination through AskUserForSaveAsPath and copy via SaveAttachment and
 * CopyStream. Reply, reply-all and forward build a new MessageMeta and hand it to the presenter;
 * most handlers do nothing when no presenter is bound.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using norrefen.Model;
using norrefen.Presenters;
using Microsoft.Win32;
using System.Diagnostics;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for InboxView2.xaml
    /// </summary>
    public partial class InboxView2 : UserControl
    {
        /// <summary>
        /// Picks which completion markers to hide by comparing the bound presenter with the
        /// DataContext of the tabs and tabs3 controls on the application view. A match with tabs
        /// hides sendCompletion, and a match with tabs3 hides both receive markers. With no
        /// presenter or no match, every marker keeps the visibility given in XAML.
        /// </summary>
        public InboxView2()
        {
            InitializeComponent();
            this.Visibility = Visibility.Visible;
            if (Presenter != null)
            {
                if (Presenter == Presenter.AppPresenter.View.tabs.DataContext)
                {
                    sendCompletion.Visibility = Visibility.Hidden;
                }
                else if (Presenter == Presenter.AppPresenter.View.tabs3.DataContext)
                {
                    receiveCompletion1.Visibility = Visibility.Hidden;
                    receiveCompletion2.Visibility = Visibility.Hidden;
                }
            }
        }
        /// <summary>
        /// Shows both receive markers and hides the send marker, the reverse of
        /// HideReceiveCompletion, so after either call exactly one group is visible.
        /// </summary>
        public void HideSendCompletion()
        {
            receiveCompletion1.Visibility = Visibility.Visible;
            receiveCompletion2.Visibility = Visibility.Visible;
            sendCompletion.Visibility = Visibility.Hidden;
        }
        public void HideReceiveCompletion()
        {
            receiveCompletion1.Visibility = Visibility.Hidden;
            receiveCompletion2.Visibility = Visibility.Hidden;
            sendCompletion.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Source list for FilesAttached; the setter raises no change notification, so a bound view
        /// only sees a new list when FilesAttached is read again.
        /// </summary>
        private List<String> _attachmentList;
		public List<String> AttachmentList
		{
			get
			{
				return _attachmentList;
			}
			set
			{
				_attachmentList = value;
			}
		}
        ObservableCollection<String> _filesAttached;
        /// <summary>
        /// Builds a new ObservableCollection on every read from a copy of AttachmentList. Edits to
        /// a returned collection therefore never reach AttachmentList, and earlier copies do not
        /// see later list changes. Returns null while AttachmentList is null.
        /// </summary>
        public ObservableCollection<String> FilesAttached
        {
            get
            {
                if (AttachmentList != null)
                {
                     _filesAttached = new ObservableCollection<String>(new List<String>(this._attachmentList)); 
                }
                else
                {
                    _filesAttached = null;
                }
                return _filesAttached;
            }
        }
        /// <summary>
        /// Destination from the most recent save dialog, shared by all save handlers and
        /// overwritten on each save; it is compared with the suggested name to decide whether to
        /// copy.
        /// </summary>
        private string _filePath = string.Empty;
        /// <summary>
        /// Copies InPath to OutPath in 32768-byte chunks, creating OutPath or overwriting it if
        /// present. Read may return fewer bytes than requested, so only toRead bytes are written
        /// each pass. For a 70000-byte file the reads return 32768, 32768, 4464 and then 0, which
        /// ends the loop. Errors from opening, reading or writing propagate to the caller.
        /// </summary>
        public static void CopyStream(string InPath, string OutPath)
        {
            byte[] buffer = new byte[0x8000];
            using (Stream inStream = File.OpenRead(InPath))
            using (Stream outStream = new FileStream(OutPath, FileMode.Create))
            {
                while (true)
                {
                    int toRead = inStream.Read(buffer, 0, buffer.Length);
                    if (toRead <= 0)
                    {
                        break;
                    }
                    outStream.Write(buffer, 0, toRead);
                }
                inStream.Close();
                outStream.Flush();
                outStream.Close();
            }
        }
        /// <summary>
        /// Takes the destination first and the source second, the reverse of CopyStream's order.
        /// Any exception from the copy, such as a missing source or an unwritable destination, is
        /// caught here and shown to the user, so callers need no try block around the copy itself.
        /// </summary>
        public void SaveAttachment(string SaveAsfilePath, string RawLocation)
        {
            try
            {
                CopyStream(RawLocation, SaveAsfilePath);
            }
            catch (Exception e)
            {
                dbg.ShowUser(e.Message, "Cannot save the attachment");
            }
        }
        /// <summary>
        /// Context-menu open for list rows: acts only when the routed event's OriginalSource is a
        /// ListViewItem, and takes the attachment from that item's DataContext.
        /// </summary>
        public void ContextMenuOpenAttachment(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }
            var vItem = e.OriginalSource as ListViewItem;
            if (vItem == null)
            {
                return;
            }
            string FilePath = null;
            string usefilePath = "";
            AttachmentMeta selItem = vItem.DataContext as AttachmentMeta;
            FilePath = selItem.FilePath;
            try
            {
                // Prefixed names are stored relative to an incoming folder and are joined onto it.
                // Any other value is used only if Path.GetPathRoot finds a root, so a relative
                // name such as "a.txt" leaves usefilePath empty.
                if (FilePath.StartsWith("urn_uuid"))
                {
                    usefilePath = NorrefenGlobals.AgentPath() + "\\incoming\\" + FilePath;
                }
                else if (FilePath.StartsWith("clt_uuid"))
                {
                    usefilePath = NorrefenGlobals.ClientPath() + "\\incoming\\" + FilePath;
                }
                else
                {
                    string pathRoot = Path.GetPathRoot(FilePath);
                    if (pathRoot != "")
                    {
                        usefilePath = FilePath;
                    }
                }
                // An empty usefilePath means the name could not be resolved, and the request is
                // dropped without a message.
                if (usefilePath != "")
                {
                    if (File.Exists(usefilePath))
                    {
                        // Starts Explorer.exe with the path wrapped in quotes, so a path
                        // containing spaces stays a single argument.
                        Process p = new Process();
                        p.StartInfo.FileName = "Explorer.exe";
                        p.StartInfo.Arguments = "\"" + usefilePath + "\"";
                        p.Start();
                    }
                    else
                    {
                        // Chooses the name shown to the user. A path used as it stands is shown
                        // whole, while a prefixed name loses its first 46 characters, so a
                        // 50-character stored name is shown as its last 4.
                        FilePath = usefilePath == FilePath ? FilePath : FilePath.Substring(46, FilePath.Length - 46);
                        dbg.ShowUser("File " + FilePath + " has not arrived yet ", "Cannot open/view/play the file yet");
                    }
                }
            }
            catch (Exception error)
            {
                // Errors from resolving, checking or launching are shown in full through dbg.Show,
                // not the shorter ShowUser message.
                dbg.Show (error.ToString(),"Open/Play Attachment error");
            }
        }
        /// <summary>
        /// Save-as handler that accepts either an element whose DataContext is an AttachmentMeta or
        /// an AttachmentMeta passed as the OriginalSource itself.
        /// </summary>
        public void SaveAttachmentAs(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }
            var source = e.OriginalSource as FrameworkElement;
            var attachment = source != null ? source.DataContext as AttachmentMeta : e.OriginalSource as AttachmentMeta;
            if (attachment == null)
            {
                return;
            }
            string FilePath;
            FilePath = attachment.FilePath;
            // Trailing newline characters are removed before the prefix checks, so a stored value
            // "C:\x.txt\n" resolves to "C:\x.txt".
            FilePath = FilePath.TrimEnd('\n');
            string usefilePath = "";
            try
            {
                if (FilePath.StartsWith("urn_uuid"))
                {
                    usefilePath = NorrefenGlobals.AgentPath() + "\\incoming\\" + FilePath;
                }
                else if (FilePath.StartsWith("clt_uuid"))
                {
                    usefilePath = NorrefenGlobals.ClientPath() + "\\incoming\\" + FilePath;
                }
                else
                {
                    string pathRoot = Path.GetPathRoot(FilePath);
                    if (pathRoot != "")
                    {
                        usefilePath = FilePath;
                    }
                }
                if (usefilePath != "")
                {
                    // The display name is computed before the existence check, so it serves both
                    // as the dialog's suggested name and as the name in the not-arrived message.
                    FilePath = usefilePath == FilePath ? FilePath : FilePath.Substring(46, FilePath.Length - 46);
                    if (File.Exists(usefilePath))
                    {
                        // If the dialog hands back the suggested name unchanged, nothing is
                        // copied; any other name becomes the copy destination.
                        _filePath = AskUserForSaveAsPath(FilePath);
                        if (_filePath != FilePath)
                        {
                            SaveAttachment(_filePath, usefilePath);
                        }
                    }
                    else
                    {
                        dbg.ShowUser("File " + FilePath + " has not arrived yet ", "Cannot open/view/play the file yet"); 
                    }
                }
            }
            catch (Exception error)
            {
                dbg.Show(error.ToString(), "Open/Play Attachment error");
            }
        }
        /// <summary>
        /// Click handler for a Canvas. It reads the attachment from the sender rather than
        /// OriginalSource, so a click on any child of the Canvas still finds it through the
        /// Canvas's DataContext.
        /// </summary>
        public void OpenAttachment_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }
            var button = sender as Canvas;
            string usefilePath = "";
            if (button != null)
            {
                // find the path of the clicked button:
                AttachmentMeta attachment = button.DataContext as AttachmentMeta;
                // The Canvas's DataContext must be an AttachmentMeta; every later step uses its
                // FilePath.
                string FilePath = attachment.FilePath;
                try
                {
                    if (FilePath.StartsWith("urn_uuid"))
                    {
                        usefilePath = NorrefenGlobals.AgentPath() + "\\incoming\\" + FilePath;
                    }
                    else if (FilePath.StartsWith("clt_uuid"))
                    {
                        usefilePath = NorrefenGlobals.ClientPath() + "\\incoming\\" + FilePath;
                    }
                    else
                    {
                        string pathRoot = Path.GetPathRoot(FilePath);
                        if (pathRoot != "")
                        {
                            usefilePath = FilePath;
                        }
                    }
                    if (usefilePath != "")
                    {
                        if (File.Exists(usefilePath))
                        {
                            Process p = new Process();
                            p.StartInfo.FileName = "Explorer.exe";
                            p.StartInfo.Arguments = "\"" + usefilePath + "\"";
                            p.Start();
                        }
                        else
                        {
                            FilePath = usefilePath == FilePath ? FilePath : FilePath.Substring(46, FilePath.Length - 46);
                            dbg.ShowUser("File " + FilePath + " has not arrived yet ", "Cannot open/view/play the file yet"); 
                        }
                    }
                }
                catch (Exception error)
                {
                    dbg.Show(error.ToString(), "Open/Play Attachment error");
                }
            }
        }
        /// <summary>
        /// Double-click open, for a Button that is the OriginalSource. Once a presenter is bound,
        /// it marks the event handled even when OriginalSource is not a Button, so handlers further
        /// along the route are not invoked.
        /// </summary>
        public void DoubleClicked(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }
            var button = e.OriginalSource as Button;
            string usefilePath = "";
            if (button != null)
            {
                // find the path of the clicked button:
                AttachmentMeta attachment = button.DataContext as AttachmentMeta;
                string FilePath = attachment.FilePath;
                try
                {
                    if (FilePath.StartsWith("urn_uuid"))
                    {
                        usefilePath = NorrefenGlobals.AgentPath() + "\\incoming\\" + FilePath;
                    }
                    else if (FilePath.StartsWith("clt_uuid"))
                    {
                        usefilePath = NorrefenGlobals.ClientPath() + "\\incoming\\" + FilePath;
                    }
                    else
                    {
                        string pathRoot = Path.GetPathRoot(FilePath);
                        if (pathRoot != "")
                        {
                            usefilePath = FilePath;
                        }
                    }
                    if (usefilePath != "")
                    {
                        if (File.Exists(usefilePath))
                        {
                            Process p = new Process();
                            p.StartInfo.FileName = "Explorer.exe";
                            p.StartInfo.Arguments = "\"" + usefilePath + "\"";
                            p.Start();
                        }
                        else
                        {
                            FilePath = usefilePath == FilePath ? FilePath : FilePath.Substring(46, FilePath.Length - 46);
                            dbg.ShowUser("File " + FilePath + " has not arrived yet ", "Cannot open/view/play the file yet"); 
                        }
                    }
                }
                catch (Exception error)
                {
                    dbg.Show(error.ToString(), "Open/Play Attachment error");
                }
            }
            e.Handled = true;
        }
        /// <summary>
        /// Same resolution, existence check and Explorer launch as DoubleClicked, but it leaves
        /// e.Handled untouched, so the routed event continues to other handlers.
        /// </summary>
        public void OpenAttachment_Click2(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }
            var button = e.OriginalSource as Button;
            string usefilePath = "";
            if (button != null)
            {
                // find the path of the clicked button:
                AttachmentMeta attachment = button.DataContext as AttachmentMeta;
                string FilePath = attachment.FilePath;
                try
                {
                    if (FilePath.StartsWith("urn_uuid"))
                    {
                        usefilePath = NorrefenGlobals.AgentPath() + "\\incoming\\" + FilePath;
                    }
                    else if (FilePath.StartsWith("clt_uuid"))
                    {
                        usefilePath = NorrefenGlobals.ClientPath() + "\\incoming\\" + FilePath;
                    }
                    else
                    {
                        string pathRoot = Path.GetPathRoot(FilePath);
                        if (pathRoot != "")
                        {
                            usefilePath = FilePath;
                        }
                    }
                    if (usefilePath != "")
                    {
                        if (File.Exists(usefilePath))
                        {
                            Process p = new Process();
                            p.StartInfo.FileName = "Explorer.exe";
                            p.StartInfo.Arguments = "\"" + usefilePath + "\"";
                            p.Start();
                        }
                        else
                        {
                            FilePath = usefilePath == FilePath ? FilePath : FilePath.Substring(46, FilePath.Length - 46);
                            dbg.ShowUser("File " + FilePath + " has not arrived yet ", "Cannot open/view/play the file yet"); 
                        }
                    }
                }
                catch (Exception error)
                {
                    dbg.Show(error.ToString(), "Open/Play Attachment error");
                }
            }
        }
        /// <summary>
        /// Context-menu save for list rows. It checks existence only for prefixed names. A rooted
        /// path goes straight to the dialog, and if that file is missing, the failure surfaces as
        /// SaveAttachment's copy error.
        /// </summary>
        public void ContextMenuSaveAttachmentAs(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }
            var vItem = e.OriginalSource as ListViewItem;
            if (vItem == null)
            {
                return;
            }
            string FilePath;
            string usefilePath = string.Empty;
            AttachmentMeta selItem = vItem.DataContext as AttachmentMeta;
            FilePath = selItem.FilePath;
            if (FilePath.StartsWith("urn_uuid"))
            {
                usefilePath = NorrefenGlobals.AgentPath() + "\\incoming\\" + FilePath;
                // The display name drops the first 46 characters of the stored name and is used
                // both as the suggested file name and in the not-arrived message.
                FilePath = FilePath.Substring(46, FilePath.Length - 46);
                if (File.Exists(usefilePath))
                {
                    _filePath = AskUserForSaveAsPath(FilePath);
                    if (_filePath != FilePath)
                    {
                        SaveAttachment(_filePath, usefilePath);
                    }
                }
                else
                {
                    dbg.ShowUser("File " + FilePath + " has not arrived yet ", "Cannot open/view/play the file yet"); 
                }
            }
            else if (FilePath.StartsWith("clt_uuid"))
            {
                usefilePath = NorrefenGlobals.ClientPath() + "\\incoming\\" + FilePath;
                FilePath = FilePath.Substring(46, FilePath.Length - 46);
                if (File.Exists(usefilePath))
                {
                    _filePath = AskUserForSaveAsPath(FilePath);
                    if (_filePath != FilePath)
                    {
                        SaveAttachment(_filePath, usefilePath);
                    }
                }
                else
                {
                    dbg.ShowUser("File " + FilePath + " has not arrived yet ", "Cannot open/view/play the file yet"); 
                }
            }
            else
            {
                // Here usefilePath only holds the root, as a test that FilePath is absolute. The
                // copy source is FilePath itself, and the dialog is seeded with the whole path.
                usefilePath = Path.GetPathRoot(FilePath);
                if (usefilePath != "")
                {
                    _filePath = AskUserForSaveAsPath(FilePath);
                    if (_filePath != FilePath)
                    {
                        SaveAttachment(_filePath, FilePath);
                    }
                }
            }
        }
        /// <summary>
        /// Download button: same branches, dialog and copy as ContextMenuSaveAttachmentAs, but the
        /// attachment comes from a Button that is the OriginalSource.
        /// </summary>
        public void DownloadAttachment_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }
            var button = e.OriginalSource as Button;
            if (button == null)
            {
                return;
            }
            AttachmentMeta selItem = button.DataContext as AttachmentMeta;
            // Unlike SaveAttachmentAs, no newline trimming is done here, so the stored value is
            // matched and joined exactly as it is.
            string FilePath = selItem.FilePath;
            string usefilePath = string.Empty;
            if (FilePath.StartsWith("urn_uuid"))
            {
                usefilePath = NorrefenGlobals.AgentPath() + "\\incoming\\" + FilePath;
                FilePath = FilePath.Substring(46, FilePath.Length-46);
                if (File.Exists(usefilePath))
                {
                    _filePath = AskUserForSaveAsPath(FilePath);
                    if (_filePath != FilePath)
                    {
                        SaveAttachment(_filePath, usefilePath);
                    }
                }
                else
                {
                    dbg.ShowUser("File " + FilePath + " has not arrived yet ", "Cannot open/view/play the file yet"); 
                }
            }
            else if (FilePath.StartsWith("clt_uuid"))
            {
                usefilePath = NorrefenGlobals.ClientPath() + "\\incoming\\" + FilePath;
                FilePath = FilePath.Substring(46, FilePath.Length - 46);
                if (File.Exists(usefilePath))
                {
                    _filePath = AskUserForSaveAsPath(FilePath);
                    if (_filePath != FilePath)
                    {
                        SaveAttachment(_filePath, usefilePath);
                    }
                }
                else
                {
                    dbg.ShowUser("File " + FilePath + " has not arrived yet ", "Cannot open/view/play the file yet"); 
                }
            }
            else
            {
                usefilePath = Path.GetPathRoot(FilePath);
                if (usefilePath != "")
                {
                    _filePath = AskUserForSaveAsPath(FilePath);
                    if (_filePath != FilePath)
                    {
                        SaveAttachment(_filePath, FilePath);
                    }
                }
            }
        }
        /// <summary>
        /// Null when DataContext is unset or is not an InboxMessagePresenter. It is read again on
        /// each access, so it follows DataContext changes.
        /// </summary>
        public InboxMessagePresenter Presenter
        {
            get
            {
                return DataContext as InboxMessagePresenter;
            }
        }
        /// <summary>
        /// Only hides the control; it neither clears the DataContext nor notifies the presenter,
        /// which Close_Click does before calling it.
        /// </summary>
        public void Close()
        {
            this.Visibility = Visibility.Hidden;
        }
        #region Button Handlers
        /// <summary>
        /// Lets the presenter close first when one is bound, then hides the view in either case.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter != null)
            {
                Presenter.Close();
            }
            Close();
        }
        /// <summary>
        /// Decides whether the presenter belongs to the tabs or tabs3 view by comparing
        /// DataContexts. It deletes the message from the matching repository, then opens the next
        /// message of that kind as a tab or hides this view when there is none. If the presenter
        /// matches neither view nothing happens, and with no presenter the view is simply hidden.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter != null)
            {
                if (Presenter == Presenter.AppPresenter.View.tabs.DataContext)
                {
                    Presenter.AppPresenter.DeleteFromInboxRepo(Presenter.Message);
                    if (Presenter.AppPresenter.NextInboxMessage != null)
                    {
                        Presenter.AppPresenter.OpenInboxMessageAsTab(Presenter.AppPresenter.NextInboxMessage);
                    }
                    else
                    {
                        Close();
                    }
                }
                else if (Presenter == Presenter.AppPresenter.View.tabs3.DataContext)
                {
                    Presenter.AppPresenter.DeleteFromSentRepo(Presenter.Message);
                    if (Presenter.AppPresenter.NextSentMessage != null)
                    {
                        Presenter.AppPresenter.OpenSentMessageAsTab(Presenter.AppPresenter.NextSentMessage);
                    }
                    else
                    {
                        Close();
                    }
                }
            }
            else
            {
                Close();
            }
        }
        /// <summary>
        /// Builds a reply from the configured SMTP user, addressed to the original sender only. The
        /// prefix has no space and is added even when one exists, so "Hello" becomes "Re:Hello" and
        /// replying again gives "Re:Re:Hello".
        /// </summary>
        private void reply_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }
            try
            {
                MessageMeta m = Presenter.Message;
                MessageMeta reply = new MessageMeta();
                reply.From = NorrefenGlobals.SMTPUser();

				reply.To = m.From;

                reply.Subject = "Re:" + m.Subject;
                // m.Date is parsed with Convert.ToDateTime under the current culture and printed
                // in the "G" general date/long time format. An unparsable date throws, the catch
                // below reports it, and no reply is passed to the presenter.
                DateTime date = System.Convert.ToDateTime(m.Date);
                // Quoted body layout: two blank lines, a rule of underscores, an "On <date>
                // <sender> wrote:" line, then the original body unchanged.
                reply.Body = "\n\n______________________________________________\nOn " + date.ToString("G") + " " + m.From.ToString() + " wrote:\n" + m.Body;
                Presenter.reply(reply);
            }
            catch (Exception b)
            {
                dbg.Show(b.ToString(), "reply error");
            }
        }
        /// <summary>
        /// Reply-all puts the original sender ahead of the original recipients, joined by a
        /// semicolon: From "x" with To "y;z" gives "x;y;z". CC is copied unchanged, and subject and
        /// quoted body follow reply_Click.
        /// </summary>
        private void reply_all_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }
            try
            {
                MessageMeta m = Presenter.Message;
                MessageMeta reply = new MessageMeta();
                reply.From = NorrefenGlobals.SMTPUser();
                reply.To = ((m.From + ";") + m.To);
                reply.CC = m.CC;
                reply.Subject = ("Re:" + m.Subject);
                DateTime date = Convert.ToDateTime(m.Date);
                reply.Body = ((((("\n\n______________________________________________\nOn " + date.ToString("G"))
                            + " ")
                            + (m.From.ToString() + " wrote:\n"))
                            + m.Body));
                this.Presenter.reply_all(reply);
            }
            catch (Exception b)
            {
                dbg.Show(b.ToString(), "reply error");
            }
        }
        /// <summary>
        /// Refuses to forward while the message's Completion is below 100. Otherwise it copies the
        /// subject with a "Fwd:" prefix and the same quoted body as a reply, leaving To unset.
        /// </summary>
        private void forward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Presenter == null)
                {
                    return;
                }
                if (Presenter.Message.Completion < 100)
                {
                    dbg.ShowUser("You cannot forward an attachment that is still downloading.", "Warning: Cannot forward");
                    return;
                }
                MessageMeta m = Presenter.Message;
                MessageMeta forward = new MessageMeta();
                forward.From = NorrefenGlobals.SMTPUser();

                forward.Subject = "Fwd:" + m.Subject;
                DateTime date = System.Convert.ToDateTime(m.Date);
                forward.Body = "\n\n______________________________________________\nOn " + date.ToString("G") + " " + m.From.ToString() + " wrote:\n" + m.Body;

                if ((m.Attachments != null) && (m.Attachments.Count > 0))
                {
                    AttachmentMeta forwardattach;
                    string PathRoot;
                    foreach (AttachmentMeta attach in m.Attachments)
                    {
                        forwardattach = new AttachmentMeta();

                        // Attachment paths resolve in a different order than in the open handlers.
                        // A rooted path is kept first, and "clt_uuid" names go under
                        // ClientPath()\incoming. Every other name, "urn_uuid" ones included, is
                        // cut to its file name and placed under AgentIncomingPath().
                        PathRoot = Path.GetPathRoot(attach.FilePath);
                        if (PathRoot != "")
                        {
                            forwardattach.FilePath = attach.FilePath;
                        }
                        else if (attach.FilePath.StartsWith("clt_uuid"))
                        {
                            forwardattach.FilePath = NorrefenGlobals.ClientPath() + "\\incoming\\" + attach.FilePath;
                        }
                        else
                        {
                            forwardattach.FilePath = NorrefenGlobals.AgentIncomingPath() + "\\" + Path.GetFileName(attach.FilePath);
                        }
                        // Size is copied from the original, not measured from the resolved file.
                        forwardattach.size = attach.size;
                        // check if it exists:
                        if (File.Exists(forwardattach.FilePath))
                        {
                            // Only attachments found on disk are added. Missing ones are reported
                            // and skipped, and the forward still goes to the presenter with the
                            // rest.
                            forward.Attachments.Add(forwardattach);
                        }
                        else
                        {
                            dbg.Show("Trying to attachment a non-exist file at " + forwardattach.FilePath);
                        }
                    }
                }
                this.Presenter.forward(forward);
            }
            catch (Exception newex)
            {
                dbg.Show(newex.ToString(), "failed at forward");
            }
        }
        /// <summary>
        /// Archive and junk are carried out by the presenter; the view only checks that one is
        /// bound.
        /// </summary>
        private void archive_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }
            Presenter.archive_Click();
        }
        private void junk_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter == null)
            {
                return;
            }
            Presenter.junk_Click();
        }
        #endregion
        /// <summary>
        /// Forces a synchronous layout pass, so pending size and position changes are applied
        /// before the call returns.
        /// </summary>
        public void RefreshData()
        {
            this.UpdateLayout();
        }
        /// <summary>
        /// Shows a modal save dialog seeded with the suggested name and returns whatever FileName
        /// holds afterwards. ShowDialog's result is not checked, so callers treat an unchanged name
        /// as no choice.
        /// </summary>
        public string AskUserForSaveAsPath(string initialFileName)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = initialFileName;
            dlg.AddExtension = true;
            dlg.ShowDialog();
            return dlg.FileName;
        }
        public void InboxView2SizeChanged(object sender, RoutedEventArgs e)
        {
        }
    }
}
