/*
 * Loads the message header control's XAML layout through InitializeComponent and adds no behaviour
 * of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace norrefen
{
    /// <summary>
    /// Interaction logic for NorrefenEmailClientMessageHdr.xaml
    /// </summary>
    public partial class NorrefenEmailClientMessageHdr : UserControl
    {
        public NorrefenEmailClientMessageHdr()
        {
            InitializeComponent();
        }
    }
}
