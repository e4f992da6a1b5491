/*
 * Code-behind for a search bar that passes the search box's full text to an ApplicationPresenter
 * held in its DataContext each time that text changes.
 */
using System.Windows;
using System.Windows.Controls;
using norrefen.Presenters;

namespace norrefen.UserControls {
    /// <summary>
    /// Interaction logic for SearchBar.xaml
    /// </summary>
    public partial class SearchBar {

        public SearchBar() {
            this.InitializeComponent();
        }

        public ApplicationPresenter Presenter {
            get { return DataContext as ApplicationPresenter; }
        }

        private void SearchInbox_Changed(object sender, TextChangedEventArgs e) {
            // Fires on every edit, so each keystroke runs the search again with the whole current
            // text.
            Presenter.SearchInbox(searchText.Text);
        }
    }
}
