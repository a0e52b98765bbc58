using System.Windows.Controls;

namespace WebInstaller.Views
{
    /// <summary>
    /// Interaction logic for AddCustomDevice.xaml
    /// </summary>
    public partial class AddCustomDevice : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; the chosen model and port are held by its bound view
        /// model.
        /// </summary>
        public AddCustomDevice()
        {
            InitializeComponent();
        }
    }
}
