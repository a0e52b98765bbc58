using System.Windows.Controls;

namespace WebInstaller.Views
{
    /// <summary>
    /// Interaction logic for ComponentSelection.xaml
    /// </summary>
    public partial class ComponentSelection : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; the chosen components are held by bindings.
        /// </summary>
        public ComponentSelection()
        {
            InitializeComponent();
        }
    }
}
