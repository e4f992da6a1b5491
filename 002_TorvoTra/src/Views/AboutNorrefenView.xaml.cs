/*
 * A window that shows the about content from its markup and closes itself when its button handler
 * runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using norrefen.Model;



namespace norrefen.Views
{
    public partial class AboutNorrefenView : Window
    {
        public AboutNorrefenView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Close also returns control to any ShowDialog caller.
            this.Close();
        }
    }
}
