/*
 * Code-behind that turns clicks in the inbox list into calls on the InboxListPresenter bound as
 * DataContext: closing calls CloseList, and both item handlers pass the clicked button's
 * MessageMeta to OpenMessageHeader.
 */
using System.Windows;
using System.Windows.Controls;
using norrefen.Presenters;
using norrefen.Model;

namespace norrefen
{
    /// <summary>
    /// Interaction logic for InboxListView.xaml
    /// </summary>
    public partial class InboxListView : UserControl
    {
        public InboxListView()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Null when DataContext is unset or of another type, and the handlers use it unchecked.
        /// </summary>
        public InboxListPresenter Presenter { get { return DataContext as InboxListPresenter; } }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Presenter.CloseList();
        }

        private void OpenInboxMessage_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button source is handled; a bound item that is not a MessageMeta arrives as
            // null.
            Button b = e.OriginalSource as Button;
            if (b != null)
            {
                Presenter.OpenMessageHeader(b.DataContext as MessageMeta);
            }
                
        }

        private void OpenListItem(object sender, RoutedEventArgs e)
        {
            Button b = e.OriginalSource as Button;
            if (b != null)
                Presenter.OpenMessageHeader(b.DataContext as MessageMeta);
        }
    }
}
