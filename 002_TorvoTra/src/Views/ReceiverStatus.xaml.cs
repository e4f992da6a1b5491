/*
 * A WPF control that shows message receive status and hands its user actions to a
 * ReceiveStatusPresenter built over POP3, inbox, outbox and sent-message repositories. The
 * presenter gets this control and calls back into AddTab and RemoveTab to show or drop its child
 * views as tabs, matched by each tab's DataContext. Every handler reaches the presenter through
 * DataContext, so it works only after the constructor has set it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using norrefen.Model;
using norrefen.Presenters;


namespace norrefen.Views
{
    public partial class ReceiverStatus : UserControl
    {
        
        public ReceiverStatus()
        {
            InitializeComponent();
            
            // The control passes itself so the presenter can call AddTab and RemoveTab, and the
            // same object becomes the binding source for the XAML.
            this.DataContext = new ReceiveStatusPresenter(this, new POP3Repository(), new InboxMessageRepository(), new OutboxMessageRepository(), new SentMessageRepository());
           
        }

        public void DisplayList<T>(PresenterBase<T> presenter)
        {
        }

        /// <summary>
        /// Brings the presenter's tab to the front: an existing tab whose DataContext equals the
        /// presenter is taken out and put back at index 0, so calling this twice never makes a
        /// second tab.
        /// </summary>
        public void AddTab<T>(PresenterBase<T> presenter)
        {
            //search and remove
            TabItem tab = null;
            for (int i = 0; i < tabs.Items.Count; i++)
            {
                TabItem ti = (TabItem)tabs.Items[i];
                if (ti.DataContext.Equals(presenter))
                {
                    tabs.Items.Remove(ti);
                    tab = ti;
                    break;
                }
            }
            //recreate
            if (tab == null)
            {
                tab = new TabItem();

                // The header path comes from the presenter and resolves against the tab's
                // DataContext, which is set just below.
                var b = new System.Windows.Data.Binding(presenter.TabHeaderPath);
                System.Windows.Data.BindingOperations.SetBinding(tab, TabItem.HeaderProperty, b);

                tab.DataContext = presenter;

                // The presenter supplies its own view, so the tab shows whatever that view is.
                tab.Content = presenter.View;
            }

            //insert
            tabs.Items.Insert(0, tab);
            tab.Focus();
        }

        /// <summary>
        /// Removes only the first tab bound to this presenter and does nothing if there is none.
        /// </summary>
        public void RemoveTab<T>(PresenterBase<T> presenter)
        {
            for (int i = 0; i < tabs.Items.Count; i++)
            {
                TabItem ti = (TabItem)tabs.Items[i];
                if (ti.DataContext.Equals(presenter))
                {
                    tabs.Items.Remove(ti);
                    break;
                }
            }
        }

        public ReceiveStatusPresenter Presenter
        {
            get
            {
                // Yields null if DataContext has been replaced by another type.
                return this.DataContext as ReceiveStatusPresenter;
            }
        }
        
       
        private void foldertree_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Shows the list of sent messages.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ViewOutbox_Click(object sender, RoutedEventArgs e)
        {
            // Lists sent messages, whatever the handler's name suggests.
            Presenter.DisplaySentMessages();
        }

        public void ViewInbox_Click(object sender, RoutedEventArgs e)
        {

            Presenter.DisplayInboxList();
            
        }
        
       

        private void DownloadPOP3(object sender, RoutedEventArgs e)
        {
            int hr = 0;
            
            // Any nonzero result counts as failure; the user is told and the inbox list is not
            // refreshed.
            hr = Presenter.DownloadPOP3();
            
            
            if (hr != 0)
            {
                MessageBox.Show("Download POP3 failed! Are you connected to Internet and have correct credentials ? Go check under Tools->Account Settings");
                return;
            }

            Presenter.DisplayInboxList();
        }

        private void PreViewPOP3Inbox(object sender, RoutedEventArgs e)
        {
        }
       
        /// <summary>
        /// Check if we have double-clicked on a meta message in the list and open its receiver status
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MouseDoubleClicked(object sender, RoutedEventArgs e)
        {
            
            // The sender must be a ListViewItem; items whose content is not a MessageMeta are
            // ignored.
            MessageMeta msg = ((ListViewItem)sender).Content as MessageMeta;

            if (msg != null)
            {
                Presenter.OpenReceiverMessageStatus(msg);
            }
        }
        private void OpenListItem(object sender, RoutedEventArgs e)
        {
            Button button = e.OriginalSource as Button;
            if (button != null)
            {
                // Unlike the double-click path, a null MessageMeta is passed on to the presenter
                // unchecked.
                Presenter.OpenReceiverMessageStatus(button.DataContext as MessageMeta); 
            }
        }
        private void OpenMessage_Click(object sender, RoutedEventArgs e)
        {
            Button button = e.OriginalSource as Button;
            if (button != null)
            {
                Presenter.OpenReceiverMessageStatus(button.DataContext as MessageMeta); 
            }
        }
        
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
        }


        
      
    }
}
