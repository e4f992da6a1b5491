/*
 * A window that reports the delivery status of sent attachments. Construction only stamps
 * LastUpdate with the current time. Each refresh click stamps it again and calls
 * DoSendStatusRESTCall, which asks the ApplicationPresenter for send info and binds FileTracking
 * to the report filtered by Message. The caller sets AppPresenter and Message before refreshing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using norrefen.Model;
using norrefen.Presenters;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for PackageTracking3.xaml
    /// </summary>
    public partial class PackageTracking3 : Window
    {
        private ApplicationPresenter _applicationPresenter;
        private MessageMeta message = null;

        public PackageTracking3()
        {
            InitializeComponent();
            LastUpdate.Text = DateTime.Now.ToString();
        }

        public ApplicationPresenter AppPresenter
        {
            get
            {
                return _applicationPresenter;
            }
            set
            {
                _applicationPresenter = value;
            }
        }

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

        private List<AttachmentMeta> _attachmentList = new List<AttachmentMeta>();
        public List<AttachmentMeta> AttachmentListPendingDelivery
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

        private string _filePath = string.Empty;

        //if the user clicks on refresh it will update this view
        private void TrackRefresh_Clicked(object sender, RoutedEventArgs e)
        {
            // The timestamp is written before the call, so it shows when the refresh was asked for
            // even if the call fails.
            LastUpdate.Text = DateTime.Now.ToString();
            DoSendStatusRESTCall();
        }

        public void DoSendStatusRESTCall()
        {
            try
            {
                // With no presenter set, the grid is cleared and the title reads "All delivered",
                // the same display as a non-zero result below.
                if (_applicationPresenter == null)
                {
                    dbg.Show("_appPresenter is null", "DoSendStatusRESTCall");
                    FileTracking.ItemsSource = null;
                    StatusTitle.Content = "All delivered";
                    return;
                }

                // A return value of 0 from retrieveSendInfo is the only case that fills the grid;
                // any other value clears it.
                if (_applicationPresenter.retrieveSendInfo() != 0)
                {
                    FileTracking.ItemsSource = null;
                    StatusTitle.Content = "All delivered";
                }
                else
                {
                    FileTracking.ItemsSource = _applicationPresenter.FilteredTrackReport(message);
                }
            }
            catch (Exception ex)
            {
                // Errors are reported through dbg, and the grid keeps its previous contents.
                dbg.Show(ex.ToString(), "TrackRefresh_Clicked");
            }
        }
    }
}
