using System.Windows.Controls;

namespace WebInstaller.Views
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; setting values are expected to come through data
        /// binding.
        /// </summary>
        public SettingsDialog()
        {
            InitializeComponent();
        }
    }
}
