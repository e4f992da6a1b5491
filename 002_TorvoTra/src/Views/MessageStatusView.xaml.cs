/*
 * Builds a user control whose StatusList is filled with two fresh TransferStatusView entries right
 * after its XAML components are initialized.
 */
using System.Windows;
using System.Windows.Controls;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for MessageStatusView.xaml
    /// </summary>
    public partial class MessageStatusView : System.Windows.Controls.UserControl
    {
        public MessageStatusView()
        {
            InitializeComponent();
            for (int i = 0; i < 2; i++)
            {
                StatusList.Items.Add(new TransferStatusView());          
            }

        }
    }
}
