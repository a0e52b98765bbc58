using System.Windows.Controls;

namespace WebInstaller.Views
{
    /// <summary>
    /// Interaction logic for DeviceSelection.xaml
    /// </summary>
    public partial class DeviceSelection : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; screen state and behaviour come from its bound view
        /// model.
        /// </summary>
        public DeviceSelection()
        {
            InitializeComponent();
        }
    }
}
