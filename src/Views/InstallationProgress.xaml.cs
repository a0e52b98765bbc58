using System.Windows.Controls;

namespace WebInstaller.Views
{
    /// <summary>
    /// Interaction logic for InstallationProgress.xaml
    /// </summary>
    public partial class InstallationProgress : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; progress values are expected to arrive through
        /// bindings.
        /// </summary>
        public InstallationProgress()
        {
            InitializeComponent();
        }
    }
}
