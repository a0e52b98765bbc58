using System.Windows.Controls;

namespace WebInstaller.Views
{
    /// <summary>
    /// Interaction logic for PackagingProgress.xaml
    /// </summary>
    public partial class PackagingProgress : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; packaging progress arrives through bindings.
        /// </summary>
        public PackagingProgress()
        {
            InitializeComponent();
        }
    }
}
