/*
 * Code-behind for a WPF window whose constructor only loads its XAML-defined content.
 */
namespace norrefen
{
	namespace Views
	{
		using System.Windows;
		using System.Windows.Controls;
		public partial class Links : Window
		{
			public Links()
			{
				InitializeComponent();
			}
		}
	}
}
