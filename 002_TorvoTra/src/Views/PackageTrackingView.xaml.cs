/*
 * Runs a tracking window that shows attachment and recipient status for one message and hands the
 * data work to an ApplicationPresenter, which the caller must assign through AppPresenter before
 * any click handler runs. Status is fetched by asking the presenter to retrieve send info and,
 * only on a zero result, to parse the track status. The refresh button and the early list clicks
 * both go through that fetch and stamp LastUpdate with the local time. A list click then passes
 * the current item position to the presenter to refresh recipients, and open buttons resolve an
 * attachment's stored path to a local file and open it with Explorer.exe.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using norrefen.Presenters;
using norrefen.Model;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for PackageTrackingView.xaml
    /// </summary>
    public partial class PackageTrackingView : System.Windows.Window
    {    
        /// <summary>
        /// Rebuilt on every read of FilesAttached; holds only the last copy handed out.
        /// </summary>
        private ObservableCollection<string> _filesAttached;
        private List<string> _attachmentList = new List<string>();

        private string _filePath = string.Empty;

        private ApplicationPresenter _applicationPresenter;
        private MessageMeta message;

        public PackageTrackingView()
        {
            InitializeComponent();
            LastUpdate.Text = System.DateTime.Now.ToString();
        }

       

        public ApplicationPresenter AppPresenter
        {
            get { return _applicationPresenter; }
            set { _applicationPresenter = value; }
        }

        public MessageMeta Message
        {
            get { return this.message; }
            set { message = value; }
        }

        public List<string> AttachmentList
        {
            get { return _attachmentList; }
            set { _attachmentList = value; }
        }

        private void TrackRefresh_Clicked(object sender, RoutedEventArgs e)
        {
            //when the user clicks on 'refresh' button the track status will be refreshed
            LastUpdate.Text = System.DateTime.Now.ToString();
            DoSendStatusRESTCall();
            InitialRESTCallForSendStatusDone = true;
        }

        /// <summary>
        /// Set only by the refresh button handler, so until that button has been clicked once,
        /// every list click first fetches the status again.
        /// </summary>
        bool InitialRESTCallForSendStatusDone=false;

        private void DoSendStatusRESTCall()
        {
            try
            {
                // ParseTrackStatus runs only when retrieveSendInfo returns 0; any other value
                // leaves the shown status unchanged, and exceptions from either call go to
                // dbg.Show instead of leaving the handler.
                if (_applicationPresenter.retrieveSendInfo() == 0)
                {
                    _applicationPresenter.ParseTrackStatus();
                }
            }
            catch (Exception ex)
            {
                dbg.Show(ex.ToString(),"TrackRefresh_Clicked");
            }
        }

        private void TrackListMouseClicked(object sender, RoutedEventArgs e)
        {
            if (InitialRESTCallForSendStatusDone == false)
            {
                LastUpdate.Text = System.DateTime.Now.ToString();
                DoSendStatusRESTCall();
            }
            int selectedIndex = 0;
            DependencyObject originalSource = (DependencyObject)e.OriginalSource;
            // Climbs the visual tree from the clicked element, so clicks on headers or empty list
            // space end at null and return without touching recipients.
            while ((originalSource != null) && !(originalSource is ListViewItem))
            {
                originalSource = VisualTreeHelper.GetParent(originalSource);
            }
            if (originalSource == null)
            {
                return;
            }
            // The index comes from the collection view's current position, not from the
            // ListViewItem found above, which only shows that an item was hit.
            selectedIndex = FileTracking.Items.CurrentPosition;
            
            _applicationPresenter.RefreshRecipientsInTrack(selectedIndex);
        }

        public ObservableCollection<string> FilesAttached
        {
            get
            {
                if (this.AttachmentList != null)
                {
                    // Each read copies the list into a new collection, so later changes to
                    // AttachmentList appear only after the property is read again.
                    _filesAttached = new ObservableCollection<string>(new List<string>(_attachmentList));
                }
                else
                {
                    _filesAttached = null;
                }
                return _filesAttached;
            }
        }

        private void RecipeintCountListHeaderClicked(object sender, RoutedEventArgs e)
        {
        }
        private void FileListHeaderClicked(object sender, RoutedEventArgs e)
        {
        }


        public void TrackAttachment_Click2(object sender, RoutedEventArgs e)
        {
        }

        public void OpenAttachment_Click2(object sender, RoutedEventArgs e)
        {
            Button btnOpen = sender as Button;
            String filePath = "";

            if (btnOpen != null)
            {
                AttachmentMeta attachment = btnOpen.DataContext as AttachmentMeta;
                string myfile = attachment.FilePath;
                try // if the file path begins with a special prefix, it has no normal path on any drive, so build it from the incoming folder
                {
                    if (myfile.StartsWith("urn_uuid"))
                    {
                        filePath = NorrefenGlobals.AgentPath() + @"\incoming\" + myfile;
                    }
                    else if (myfile.StartsWith("clt_uuid"))
                    {
                        filePath = NorrefenGlobals.ClientPath() + @"\incoming\" + myfile;
                    }
                    else
                    {
                        string drivepath = System.IO.Path.GetPathRoot(myfile);
                        // A relative path such as docs\a.txt has an empty root, so filePath stays
                        // empty and the click does nothing; C:\docs\a.txt has root C:\ and is used
                        // as it stands.
                        if (drivepath != "")
                        {
                            // we have a fixed (non-special) file path now which can be used for read
                            filePath = myfile;
                        }
                    }
                    if (filePath != "")
                    {
                        if (System.IO.File.Exists(filePath))
                        {
                            // The path is wrapped in quotes so that spaces in folder names reach
                            // Explorer.exe as one argument.
                            System.Diagnostics.Process.Start("Explorer.exe", "\"" + filePath + "\"");
                        }
                        else
                        {
                            MessageBox.Show("File " + myfile + " has not arrived yet ", "Cannot open/view/play the file yet");
                        }
                    }
                }
                catch (Exception ex)
                {
                    dbg.Show(ex.ToString(), "Open/Play Attachment error");
                }
            }
        }
    }
}
