/*
 * Code-behind for a WPF user control that sends its button clicks to a MessageListPresenter taken
 * from its DataContext, either closing the list or opening the header of the message tied to the
 * clicked button.
 */
using System.Windows;
using System.Windows.Controls;
using norrefen.Presenters;
using norrefen.Model;

namespace norrefen {
    /// <summary>
    /// Interaction logic for NorrefenEmailClientFolderList.xaml
    /// </summary>
    public partial class NorrefenEmailClientFolderList : UserControl {
        public NorrefenEmailClientFolderList() {
            this.InitializeComponent();
        }

        public MessageListPresenter Presenter {
            // Yields null when DataContext is not a MessageListPresenter.
            get { return DataContext as MessageListPresenter; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) {
            Presenter.CloseList();
        }

        private void OpenMessage_Click(object sender, RoutedEventArgs e) {
            // OriginalSource is the element that raised the routed click, so only clicks coming
            // from a Button are handled.
            Button button = e.OriginalSource as Button;

            if (button != null) {
                // The button's DataContext is the data item it is bound to; the cast gives null if
                // that item is not a MessageMeta.
                Presenter.OpenMessageHeader(button.DataContext as MessageMeta);
            }
        }
        
    }
}
