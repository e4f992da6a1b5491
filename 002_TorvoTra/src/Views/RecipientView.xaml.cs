/*
 * WPF user control; the constructor just loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;


namespace norrefen.Views
{
    public partial class RecipientView : UserControl
    {
        public RecipientView()
        {
            InitializeComponent();
        }
    }
}
