/*
 * Code-behind for an address dialog whose presenter is a MessageViewWin read from its DataContext
 * on each access. The To, CC, BCC and Close buttons call the matching presenter methods. Every
 * handler and AllContacts check for a null presenter, so they do nothing or return null when
 * DataContext is not a MessageViewWin.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using norrefen.Model;
using norrefen.Presenters;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for AddressDialog2.xaml
    /// </summary>
    public partial class AddressDialog2
    {
        public AddressDialog2()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Exposes the presenter's own contact collection rather than a copy, so bindings see its
        /// live changes.
        /// </summary>
        public ObservableCollection<Contact> AllContacts
        {
            get
            {
                if (Presenter != null)
                    return Presenter.AllContacts;
                return null;
            }
        }

        public MessageViewWin Presenter
        {
            get { return this.DataContext as MessageViewWin; }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter != null)
                Presenter.CloseAddressDialog();
        }

        /// <summary>
        /// Plain stored value that accepts any int, with no range check and no change notification.
        /// </summary>
        private int _To_CC_BCC;

        public int To_CC_BCC {
            get { return _To_CC_BCC; }
            set { _To_CC_BCC = value; }
        }

        /// <summary>
        /// Adds through the presenter, which decides which contacts become To recipients.
        /// </summary>
        public void ApplyTo_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter != null)
                Presenter.AddToRecipient();
        }

        public void ApplyCC_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter != null)
                Presenter.AddCCRecipient();
        }

        public void ApplyBCC_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter != null)
                Presenter.AddBCCRecipient();
        }
    }
}
