/*
 * Reacts to an InstallComponentsMessage by wrapping each component in an InstallationItem and
 * installing the items strictly in turn, each awaited before the next starts. Every status change
 * is written to both the item and its component. The Finish command shuts the application down and
 * is enabled only while no item is ongoing.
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
    /// Installs the components handed on by InstallComponentsMessage, one after another: each is
    /// downloaded, extracted and its entry point run; exit code 0 means installed.
    /// </summary>
    public class InstallationProgressViewModel : ViewModelBase
    {
        private IPackageService _packageService;

        public ObservableCollection<InstallationItem> InstallationItems { get; } = new ObservableCollection<InstallationItem>();

        public InstallationProgressViewModel(IPackageService packageService)
        {
            _packageService = packageService;
            // Both handlers are bound to this instance through the shared default messenger, so
            // any sender that broadcasts these message types reaches it.
            Messenger.Default.Register<InstallComponentsMessage>(this, HandleInstallComponentsMessage);
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
        }

        public const string IsInstallingPropertyName = "IsInstalling";
        public bool IsInstalling
        {
            get
            {
                // Computed on each read rather than stored, so it raises no change notification of
                // its own; HandleGenericMessage raises it. With no items it is false.
                return InstallationItems.Any(i => i.IsInstallationOngoing);
            }
        }

        RelayCommand _finishCommand;
        public RelayCommand FinishCommand
        {
            get
            {
                return _finishCommand ?? (_finishCommand = new RelayCommand(() => Application.Current.Shutdown(), () => !IsInstalling));
            }
        }

        void HandleGenericMessage(GenericActionMessage message)
        {
            if (message == GenericActionMessage.TOGGLEINSTALLATIONSTATUS)
            {
                RaisePropertyChanged(IsInstallingPropertyName);
                // The command's enabled state is re-checked only here, when a
                // TOGGLEINSTALLATIONSTATUS message arrives, not when an item's status changes.
                FinishCommand.RaiseCanExecuteChanged();
            }
        }

        async void HandleInstallComponentsMessage(InstallComponentsMessage message)
        {
            // Clearing first means a second message replaces the list instead of appending to it.
            InstallationItems.Clear();
            foreach (var component in message.Components.ToList())
            {
                InstallationItems.Add(new InstallationItem(component));
            }
            // Loops over a copy, so the items added above are still worked through if the
            // collection changes during an await.
            foreach (var item in InstallationItems.ToList())
            {
                await InstallAsync(item);
            }
        }

        async Task InstallAsync(InstallationItem item)
        {
            var component = item.Component;
            try
            {
                // Download and extraction share this per-component folder, for example
                // %TEMP%\WebInstaller\tool for Id "tool".
                var folder = Path.Combine(Path.GetTempPath(), "WebInstaller", component.Id);
                SetStatus(item, InstallationStatus.DOWNLOADING);
                var file = await _packageService.DownloadAsync(component.PackageUrl, folder, percentage =>
                {
                    item.DownloadPercentage = percentage;
                    SetStatus(item, InstallationStatus.DOWNLOADING);
                });
                SetStatus(item, InstallationStatus.INSTALLING);
                _packageService.Extract(file, folder);
                // The entry point is taken relative to the extraction folder, so EntryPoint
                // "setup.exe" runs %TEMP%\WebInstaller\tool\setup.exe.
                var exitCode = await _packageService.RunAsync(Path.Combine(folder, component.EntryPoint));
                SetStatus(item, exitCode == 0 ? InstallationStatus.INSTALLED : InstallationStatus.FAILED);
            }
            catch (Exception ex)
            {
                // Download, extraction and run failures all land here. Because the exception is
                // caught inside this method, the handler's loop goes on with the next item.
                Log.Error(ex, "Error while installing {Component}", component.Name);
                SetStatus(item, InstallationStatus.FAILED);
            }
        }

        static void SetStatus(InstallationItem item, InstallationStatus status)
        {
            // The status is set on the component as well as on the item, keeping the two in step
            // for anything else that holds the component.
            item.Component.Status = status;
            item.Status = status;
        }
    }
}
