/*
 * A user control that forwards clicks to the MessageView found in its DataContext: closing the
 * dialog or adding recipients as To, CC or BCC. Every handler does nothing when the DataContext is
 * not a MessageView.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using norrefen.Model;
using norrefen.Views;

namespace norrefen.Views
{
    public partial class AddressDialog : UserControl
    {
        public AddressDialog()
        {
            InitializeComponent();
        }

        public ObservableCollection<Contact> AllContacts
        {
            // This gives null when there is no presenter, so a binding gets no list instead of an
            // exception.
            get { return Presenter == null ? null : Presenter.AllContacts; }
        }

        public MessageView Presenter
        {
            // The as cast yields null for any other DataContext type, and also when none is set.
            get { return DataContext as MessageView; }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (Presenter != null)
                Presenter.CloseAddressDialog();
        }

        public int To_CC_BCC
        {
            get;
            set;
        }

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
