/*
 * Backs a message-reading user control whose buttons act on the InboxMessagePresenter held in its
 * DataContext. The attachment handlers take a path string from the clicked element's DataContext
 * and turn a relative name into a file under an incoming folder below the agent or client path.
 * They then ask the user for a destination in a save dialog and copy the bytes there. Reply,
 * reply-all and forward build a new MessageMeta from the presenter's current message and hand it
 * back to the presenter, while close, delete, archive and junk call the presenter directly. The
 * _filePath field carries the last dialog result from one handler to the next.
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
    public partial class InboxView : UserControl
    {
        public InboxView()
        {
            InitializeComponent();
        }

        #region Attachment
        /// <summary>
        /// Stays null until a caller assigns AttachmentList, and while it is null FilesAttached
        /// returns null.
        /// </summary>
        private List<string> _attachmentList; 

        public List<string> AttachmentList
        {
            get
            {
               return _attachmentList;
            }
            set { _attachmentList = value; }
        }

        /// <summary>
        /// Rebuilt on every read of FilesAttached, so it only ever holds the latest copy.
        /// </summary>
        private ObservableCollection<string> _filesAttached;


        /// <summary>
        /// Shared by DownloadAttachment_Click and OpenAttachment_Click and overwritten by each
        /// dialog result. OpenAttachment_Click falls back to this earlier value when its event
        /// source is not an Image.
        /// </summary>
        private string _filePath = string.Empty;

     
        /// <summary>
        /// Copies the whole file through a fixed buffer. Any I/O exception is left to the caller,
        /// and SaveAttachment catches it.
        /// </summary>
        public static void CopyStream(string InPath, string OutPath)
        {
            // short.MaxValue + 1 gives a 32768-byte buffer.
            int bufferSize = short.MaxValue + 1;
            var buffer = new byte[bufferSize];

            // The source is opened before the destination, so a missing source throws before
            // anything is created. FileMode.Create truncates an existing destination file.
            using (Stream src = File.OpenRead(InPath))
            using (var dest = new FileStream(OutPath, FileMode.Create))
            {
                while (true)
                {
                    int len = src.Read(buffer, 0, buffer.Length);
                    // Read returns 0 only at end of stream. A short read just writes the len bytes
                    // it got.
                    if (len <= 0) break;
                    dest.Write(buffer, 0, len);
                }
                src.Close();
                dest.Flush();
                dest.Close();
            }
        }

        /// <summary>
        /// Each read returns a new collection copied from AttachmentList, so editing the result
        /// does not change the list.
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
        /// Takes the destination first and the source second, which is the reverse of CopyStream. A
        /// failed copy is caught here, and its message goes to dbg.ShowUser instead of being
        /// rethrown.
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
        /// Joins basePath with "\incoming\" and the name, then normalises both paths. It returns
        /// the result only if it still lies inside that folder, ignoring case. For example, "C:\a"
        /// with "x.txt" gives "C:\a\incoming\x.txt", while "..\y" resolves to "C:\a\y" and returns
        /// "". Any exception from an invalid path also gives "".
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
        /// <summary>
        /// Saves the attachment behind the clicked button. A rooted path is copied as it is. A
        /// relative name is first resolved under the agent or client incoming folder.
        /// </summary>
        public void DownloadAttachment_Click(object sender, RoutedEventArgs e)
        {
            Button attachmentButton = e.OriginalSource as Button;
            if (attachmentButton != null)
            {
                string filePath = attachmentButton.DataContext as string;
                string fullPath = String.Empty;
                // GetPathRoot gives "" for a relative name and a root such as "C:\" for
                // "C:\x.txt". That choice decides which branch runs.
                fullPath = System.IO.Path.GetPathRoot(filePath);
                if (fullPath != "")
                {
                    _filePath = AskUserForSaveAsPath(filePath);
                    // An unchanged name means the dialog produced no new destination, which covers
                    // a cancelled dialog, so nothing is copied.
                    if (_filePath != filePath)
                    {
                        SaveAttachment(_filePath, filePath);
                    }
                }
                else
                {
                    // The "urn_uuid" prefix chooses the agent path as the base. Every other
                    // relative name uses the client path.
                    if (filePath.Substring(0, 8) == "urn_uuid")
                    {
                        fullPath = IncomingFilePath(NorrefenGlobals.AgentPath(), filePath);
                        // The name shown in the dialog drops its first 46 characters. A
                        // 50-character name, for example, offers only its last 4.
                        filePath = filePath.Substring(46, filePath.Length - 46);
                        // An empty result from IncomingFilePath ends the handler with no dialog
                        // and no message.
                        if (fullPath != "")
                        {
                            _filePath = AskUserForSaveAsPath(filePath);
                            if (_filePath != filePath)
                            {
                                SaveAttachment(_filePath, fullPath);
                            }
                        }

                    }
                    else
                    {
                        fullPath = IncomingFilePath(NorrefenGlobals.ClientPath(), filePath);
                        filePath = filePath.Substring(46, filePath.Length - 46);
                        if (fullPath != "")
                        {
                            _filePath = AskUserForSaveAsPath(filePath);
                            if (_filePath != filePath)
                            {
                                SaveAttachment(_filePath, fullPath);
                            }
                        }

                    }
                }
            }
         
        }
        /// <summary>
        /// Despite its name, this handler saves rather than opens. It copies the Image's
        /// DataContext path, taken as-is without incoming-folder resolution, to a location the user
        /// picks.
        /// </summary>
        public void OpenAttachment_Click(object sender, RoutedEventArgs e)
        {
            Image attachmentButton = e.OriginalSource as Image;
            if (attachmentButton != null)
            {
                _filePath = attachmentButton.DataContext as string;
            }
            string rawLocation = _filePath;
            _filePath = AskUserForSaveAsPath(_filePath);
            if (_filePath != rawLocation)
            {
                SaveAttachment(_filePath, rawLocation);
            }

        }
        #endregion
        /// <summary>
        /// Null whenever the DataContext is not an InboxMessagePresenter. Every handler below calls
        /// through it.
        /// </summary>
        public InboxMessagePresenter Presenter
        {
            get { return this.DataContext as InboxMessagePresenter; }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Presenter.Close();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            Presenter.Delete();
        }

        /// <summary>
        /// Addresses the reply to the original sender from the configured SMTP user. It prefixes
        /// "Re:" to the subject and quotes the old body below a separator line.
        /// </summary>
        private void reply_Click(object sender, RoutedEventArgs e)
        {

            MessageMeta receivedmessage= Presenter.Message;

            MessageMeta newmessage = new MessageMeta();

            newmessage.From = NorrefenGlobals.SMTPUser();
            newmessage.To = receivedmessage.From;
            newmessage.Subject = "Re:" + receivedmessage.Subject;
            newmessage.Body = "\n\n______________________________________________\n" + receivedmessage.Body;
            Presenter.reply(newmessage);



        }


        /// <summary>
        /// Sends to the original sender plus its To list, joined by ";", and copies CC unchanged.
        /// </summary>
        private void reply_all_Click(object sender, RoutedEventArgs e)
        {

            MessageMeta receivedmessage = Presenter.Message;

            MessageMeta newmessage = new MessageMeta();

            newmessage.From = NorrefenGlobals.SMTPUser();
            newmessage.To = receivedmessage.From + ";" + receivedmessage.To;
            newmessage.CC = receivedmessage.CC;
            newmessage.Subject = "Re:" + receivedmessage.Subject;
            newmessage.Body = "\n\n______________________________________________\n" + receivedmessage.Body;
            Presenter.reply_all(newmessage);



        }

        /// <summary>
        /// Leaves To empty and copies each attachment's size. Any exception goes to dbg.Show
        /// instead of escaping the handler.
        /// </summary>
        private void forward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageMeta receivedmessage = Presenter.Message;

                MessageMeta newmessage = new MessageMeta();

                newmessage.From = NorrefenGlobals.SMTPUser();
                newmessage.Subject = "Fwd:" + receivedmessage.Subject;
                newmessage.Body = "\n\n______________________________________________\n" + receivedmessage.Body;

                if (receivedmessage.Attachments != null && receivedmessage.Attachments.Count > 0) {

                    foreach (AttachmentMeta attach in receivedmessage.Attachments) {
                        AttachmentMeta attach2 = new AttachmentMeta();
                        // Every attachment name is resolved under the agent path, whatever its
                        // prefix. A name that escapes the folder is added with an empty FilePath.
                        attach2.FilePath = IncomingFilePath(NorrefenGlobals.AgentPath(), attach.FilePath);
                        attach2.size = attach.size;
                        newmessage.Attachments.Add(attach2);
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
          /// Returns the dialog's FileName whether or not the user confirmed. Callers compare it
          /// with initialFileName to decide whether to copy.
          /// </summary>
          public string AskUserForSaveAsPath(string initialFileName)
        {
            Microsoft.Win32.SaveFileDialog saveDialog = new Microsoft.Win32.SaveFileDialog();
            saveDialog.FileName = initialFileName;
            saveDialog.ShowDialog();
            return saveDialog.FileName;

        }
    }
}
