using System.Windows.Controls;

namespace WebInstaller.Views
{
    /// <summary>
    /// Interaction logic for LicenseAgreementDialog.xaml
    /// </summary>
    public partial class LicenseAgreementDialog : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; acceptance state is expected to live in a bound view
        /// model.
        /// </summary>
        public LicenseAgreementDialog()
        {
            InitializeComponent();
        }
    }
}
