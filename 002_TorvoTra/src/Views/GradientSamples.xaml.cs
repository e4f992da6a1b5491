using System.Windows.Controls;

namespace norrefen.Views
{
    /// <summary>
    /// Interaction logic for GradientSamples.xaml
    /// </summary>
    public partial class GradientSamples : UserControl
    {
        /// <summary>
        /// Holds no logic beyond loading its XAML-defined content.
        /// </summary>
        public GradientSamples()
        {
            InitializeComponent();
        }
    }
}
