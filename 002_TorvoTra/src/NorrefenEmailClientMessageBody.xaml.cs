/*
 * WPF user control code-behind whose constructor only loads the control's XAML markup.
 */
using System.Windows;
using System.Windows.Controls;


namespace norrefen
{
    public partial class NorrefenEmailClientMessageBody : UserControl
    {
        public NorrefenEmailClientMessageBody()
        {
            InitializeComponent();
        }
    }
}
