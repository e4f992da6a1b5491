/*
 * A user control whose data context is a TransmitStatusPresenter built with new POP3, inbox,
 * outbox and sent repositories; its buttons forward to that presenter. AddTab and RemoveTab manage
 * the tab control by presenter: a presenter that already has a tab gets that tab moved to the
 * front instead of a duplicate, while a new tab binds its header to the presenter's TabHeaderPath
 * and shows the presenter's View. Opening a message, by double-click or by a button inside a list
 * item, passes that item's MessageMeta to the presenter.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using norrefen.Model;
using norrefen.Presenters;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for TransmitStatus.xaml
    /// </summary>

    public partial class TransmitStatus : UserControl
    {
        public TransmitStatus()
        {
            InitializeComponent();
            this.DataContext = new TransmitStatusPresenter(this,
                                                          new POP3Repository(),
                                                          new InboxMessageRepository(),
                                                          new OutboxMessageRepository(),
                                                          new SentMessageRepository());
        }
        
        public void DisplayList<T>(PresenterBase<T> presenter)
        {
        }

        public void AddTab<T>(PresenterBase<T> presenter)
        {
            TabItem tab = null;
            // Finds a tab by presenter equality. A match is removed so it can be reinserted at
            // index 0, keeping its existing header binding and content.
            for (int tabCnt = 0; tabCnt < tabs.Items.Count; tabCnt++)
            {
                TabItem sTab = (TabItem)tabs.Items[tabCnt];
                if (sTab.DataContext.Equals(presenter))
                {
                    tabs.Items.Remove(sTab);
                    tab = sTab;
                    break;
                }
            }
            if(tab == null)
            {
            tab = new TabItem();
            // The binding path resolves against the tab's DataContext, which is set to the
            // presenter on the next line.
            var headerBinding = new Binding(presenter.TabHeaderPath);
            tab.SetBinding(TabItem.HeaderProperty, headerBinding);
            tab.DataContext = presenter;
            tab.Content = presenter.View;
            }
            // New or existing, the tab ends up first and is focused.
            tabs.Items.Insert(0, tab);
            tab.Focus();
        }

        public void RemoveTab<T>(PresenterBase<T> presenter)
        {
            // Removes only the first tab whose DataContext equals the presenter; with no match the
            // tabs are left unchanged.
            for (int tabCnt = 0; tabCnt < tabs.Items.Count; tabCnt++)
            {
                var tabItem = (TabItem)tabs.Items[tabCnt];
                if (tabItem.DataContext.Equals(presenter))
                {
                    tabs.Items.Remove(tabItem);
                    return;
                }
            }
        }

        public TransmitStatusPresenter Presenter
        {
            // Null if DataContext holds anything other than a TransmitStatusPresenter.
            get { return DataContext as TransmitStatusPresenter; }
        }

        private void foldertree_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void ViewOutbox_Click(object sender, RoutedEventArgs e)
        {
            // The outbox button shows the sent-message list through the presenter.
            Presenter.DisplaySentMessages();
        }

        private void ViewInbox_Click(object sender, RoutedEventArgs e)
        {
            Presenter.DisplayInboxList();
        }
        private void DownloadPOP3(object sender, RoutedEventArgs e)
        {
            int result = 0;
            // A nonzero result from the presenter means the download failed; the inbox list is
            // refreshed only after a successful download.
            result = Presenter.DownloadPOP3();
            if (result != 0)
            {
                MessageBox.Show("Download POP3 failed! Are you connected to Internet and have correct credentials ? Go check under Tools->Account Settings");
                return;
            }
            Presenter.DisplayInboxList();

        }

        private void PreViewPOP3Inbox(object sender, RoutedEventArgs e)
        {

        }

        private void MouseDoubleClicked(object sender, RoutedEventArgs e)
        {
            // sender is the ListViewItem whose handler fired; items whose content is not a
            // MessageMeta are ignored.
            MessageMeta mm = ((ListViewItem)sender).Content as MessageMeta;

            if (mm != null)
            {
                Presenter.OpenReceiverMessageStatus(mm);
            }
        }

        private void OpenListItem(object sender, RoutedEventArgs e)
        {
            // Acts only when the click started on a Button; that button's DataContext is cast to
            // MessageMeta and passed on, or null if the cast fails.
            Button src = e.OriginalSource as Button;
            if (src != null)
            {
                Presenter.OpenReceiverMessageStatus(src.DataContext as MessageMeta);
            }
        }

        private void OpenMessage_Click(object sender, RoutedEventArgs e)
        {
            Button src = e.OriginalSource as Button;
            if (src != null)
            {
                Presenter.OpenReceiverMessageStatus(src.DataContext as MessageMeta);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
