/*
 * Code-behind for a WPF user control whose constructor only loads its XAML-defined content.
 */
namespace norrefen
{
	namespace Views
	{
		using System.Windows.Controls;
		public partial class SendingStatus : UserControl {
			public SendingStatus()
			{
				InitializeComponent();
			}
		}
	}
}
