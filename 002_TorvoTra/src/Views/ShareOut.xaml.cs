/*
 * Code-behind for a window whose constructor only loads its markup-defined content.
 */
namespace norrefen.Views
{
    using System.Windows;
    using System.Windows.Controls;

    using norrefen.Model;
    using norrefen.Presenters;

    public partial class ShareOut : System.Windows.Window
    {
        public ShareOut()
        {
            this.InitializeComponent();
        }
    }
}
