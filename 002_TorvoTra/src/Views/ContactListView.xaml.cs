/*
 * Code-behind for a contact list control that passes its close and open-contact clicks to the
 * presenter held in its data context.
 */
namespace norrefen.Views
{
    using System.Windows;
    using System.Windows.Controls;

    using norrefen.Model;
    using norrefen.Presenters;

    public partial class ContactListView : UserControl
    {
        public ContactListView()
        {
            this.InitializeComponent();
        }

        public ContactlistPresenter Presenter
        {
            get
            {
                // The as cast gives null when the data context is not a ContactlistPresenter.
                return this.DataContext as ContactlistPresenter;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Presenter.Close();
        }

        private void OpenContact_Click(object sender, RoutedEventArgs e)
        {
            Button button = e.OriginalSource as Button;

            if (button != null)
            {
                // The clicked button's own data context is the contact passed on, or null if it is
                // not a Contact.
                this.Presenter.OpenContact(button.DataContext as Contact);
            }
        }
    }
}
