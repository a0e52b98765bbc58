/*
 * Code-behind for a UserControl that only loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    /// <summary>
    /// Interaction logic for UtilityPreperationProgress.xaml
    /// </summary>
    public partial class UtilityPreperationProgress : UserControl
    {
        public UtilityPreperationProgress()
        {
            InitializeComponent();
        }
    }
}
