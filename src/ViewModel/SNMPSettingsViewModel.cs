using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MaterialDesignThemes.Wpf;
using WebInstaller.Properties;

namespace WebInstaller.ViewModel
{
    /// <summary>
    /// Backs the settings dialog: the SNMP read community and the extra address ranges to sweep,
    /// both kept in the user settings.
    /// </summary>
    public class SNMPSettingsViewModel : ViewModelBase
    {
        public const string ReadCommunityPropertyName = "ReadCommunity";
        public string ReadCommunity
        {
            get
            {
                return Settings.Default.ReadCommunity;
            }
            set
            {
                Settings.Default.ReadCommunity = value;
                RaisePropertyChanged(ReadCommunityPropertyName);
            }
        }

        /// <summary>
        /// Comma-separated ranges, e.g. "10.0.1.5-10.0.1.20,10.0.2.7-10.0.2.7".
        /// </summary>
        public const string AdditionalIPsPropertyName = "AdditionalIPs";
        public string AdditionalIPs
        {
            get
            {
                return Settings.Default.AdditionalIPs;
            }
            set
            {
                Settings.Default.AdditionalIPs = value;
                RaisePropertyChanged(AdditionalIPsPropertyName);
            }
        }

        RelayCommand _saveCommand;
        public RelayCommand SaveCommand
        {
            get
            {
                return _saveCommand ?? (_saveCommand = new RelayCommand(ExecuteSaveCommand));
            }
        }

        void ExecuteSaveCommand()
        {
            Settings.Default.Save();
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        RelayCommand _cancelCommand;
        /// <summary>
        /// Drops the edits: the settings return to those last saved, as they were when the dialog
        /// opened.
        /// </summary>
        public RelayCommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new RelayCommand(ExecuteCancelCommand));
            }
        }

        void ExecuteCancelCommand()
        {
            Settings.Default.Reload();
            DialogHost.CloseDialogCommand.Execute(null, null);
        }
    }
}
