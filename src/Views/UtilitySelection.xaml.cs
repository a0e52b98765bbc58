using System.Windows;
using System.Windows.Controls;

namespace WebInstaller.Views
{
    /// <summary>
    /// Interaction logic for UtilitySelection.xaml
    /// </summary>
    public partial class UtilitySelection : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; the chosen utilities are expected to be held by
        /// bindings.
        /// </summary>
        public UtilitySelection()
        {
            InitializeComponent();
        }
    }
}
