/*
 * Reacts to a PrepareUtilitiesMessage by putting the message's own Utility objects in the list and
 * preparing them strictly in turn. Each utility is downloaded into %TEMP%\WebInstaller\<Id>,
 * extracted there, and has its entry point run from that folder. Status is set directly on each
 * utility. The Finish command shuts the application down and is enabled only while none is
 * ongoing.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Serilog;
using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.Services;

namespace WebInstaller.ViewModel
{
    /// <summary>
    /// Prepares the utilities handed on by PrepareUtilitiesMessage, one after another, as
    /// components are installed: download, extract, run the entry point; exit code 0 means
    /// installed. Each utility carries its own status.
    /// </summary>
    public class UtilityPreperationProgressViewModel : ViewModelBase
    {
        private IPackageService _packageService;

        public ObservableCollection<Utility> Utilities { get; } = new ObservableCollection<Utility>();

        public UtilityPreperationProgressViewModel(IPackageService packageService)
        {
            _packageService = packageService;
            Messenger.Default.Register<PrepareUtilitiesMessage>(this, HandlePrepareUtilitiesMessage);
            // Both handlers are bound to this instance through the shared default messenger.
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
        }

        public const string IsPreparingPropertyName = "IsPreparing";
        public bool IsPreparing
        {
            get
            {
                // Evaluated on each read and not stored; HandleGenericMessage raises its change
                // notification. It is false when the list is empty.
                return Utilities.Any(u => u.IsInstallationOngoing);
            }
        }

        RelayCommand _finishCommand;
        public RelayCommand FinishCommand
        {
            get
            {
                return _finishCommand ?? (_finishCommand = new RelayCommand(() => Application.Current.Shutdown(), () => !IsPreparing));
            }
        }

        void HandleGenericMessage(GenericActionMessage message)
        {
            // This is the same TOGGLEINSTALLATIONSTATUS message the installation view model
            // listens for, so one broadcast refreshes both.
            if (message == GenericActionMessage.TOGGLEINSTALLATIONSTATUS)
            {
                RaisePropertyChanged(IsPreparingPropertyName);
                FinishCommand.RaiseCanExecuteChanged();
            }
        }

        async void HandlePrepareUtilitiesMessage(PrepareUtilitiesMessage message)
        {
            // Clearing first means a repeated message replaces the list rather than appending to
            // it.
            Utilities.Clear();
            foreach (var utility in message.Utilities.ToList())
            {
                // The utilities are not copied, so resetting each to PENDING also clears any
                // status left on these objects by an earlier run.
                utility.Status = InstallationStatus.PENDING;
                Utilities.Add(utility);
            }
            // Iterates a copy, so all utilities added above are processed even if the collection
            // changes during an await.
            foreach (var utility in Utilities.ToList())
            {
                await PrepareAsync(utility);
            }
        }

        async Task PrepareAsync(Utility utility)
        {
            try
            {
                var folder = Path.Combine(Path.GetTempPath(), "WebInstaller", utility.Id);
                utility.Status = InstallationStatus.DOWNLOADING;
                var file = await _packageService.DownloadAsync(utility.PackageUrl, folder, percentage =>
                {
                    utility.DownloadPercentage = percentage;
                    // The status is set again on each progress report, so it reads DOWNLOADING
                    // whenever a new percentage arrives.
                    utility.Status = InstallationStatus.DOWNLOADING;
                });
                utility.Status = InstallationStatus.INSTALLING;
                _packageService.Extract(file, folder);
                // EntryPoint is resolved inside the extraction folder; Id "tool" with "setup.exe"
                // runs %TEMP%\WebInstaller\tool\setup.exe.
                var exitCode = await _packageService.RunAsync(Path.Combine(folder, utility.EntryPoint));
                utility.Status = exitCode == 0 ? InstallationStatus.INSTALLED : InstallationStatus.FAILED;
            }
            catch (Exception ex)
            {
                // Download, extraction and run failures all land here. Because they are caught in
                // this method, the remaining utilities are still prepared.
                Log.Error(ex, "Error while preparing {Utility}", utility.Name);
                utility.Status = InstallationStatus.FAILED;
            }
        }
    }
}
