using System.Windows;
using MaterialDesignThemes.Wpf;
using WebInstaller.Views;

namespace WebInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The licence agreement comes first: declining it closes the program.
        /// </summary>
        async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var accepted = await DialogHost.Show(new LicenseAgreementDialog());
            if (!true.Equals(accepted))
            {
                Close();
            }
        }
    }
}
