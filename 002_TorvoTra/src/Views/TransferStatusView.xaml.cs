using System.Windows.Controls;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for TransferStatusView.xaml: the transfer progress of one message.
    /// </summary>
    public partial class TransferStatusView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML; this control has no other code.
        /// </summary>
        public TransferStatusView()
        {
            InitializeComponent();
        }
    }
}
