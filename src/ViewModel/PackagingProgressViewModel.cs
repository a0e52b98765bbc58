/*
 * Reacts to a PackageComponentsMessage by wrapping each component in a PackagingItem and packaging
 * the items strictly in turn, each awaited before the next starts. Each package is downloaded to a
 * temp folder and extracted into the package folder; nothing is run. The Finish command shuts the
 * application down and is enabled only while no item is ongoing.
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
    /// Packages the components handed on by PackageComponentsMessage, one after another: each is
    /// downloaded and extracted into the package folder, Documents\WebInstallerPackage\&lt;Id&gt;.
    /// </summary>
    public class PackagingProgressViewModel : ViewModelBase
    {
        private IPackageService _packageService;

        public ObservableCollection<PackagingItem> PackagingItems { get; } = new ObservableCollection<PackagingItem>();

        public static string PackageFolder
        {
            get
            {
                // Recomputed on each read from the user's Documents folder; component Id "tool"
                // ends up in Documents\WebInstallerPackage\tool.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WebInstallerPackage");
            }
        }

        public PackagingProgressViewModel(IPackageService packageService)
        {
            _packageService = packageService;
            Messenger.Default.Register<PackageComponentsMessage>(this, HandlePackageComponentsMessage);
            // Both handlers are bound to this instance through the shared default messenger.
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
        }

        public const string IsPackagingPropertyName = "IsPackaging";
        public bool IsPackaging
        {
            get
            {
                // Evaluated on each read and not stored, so it has no change notification of its
                // own; HandleGenericMessage raises it. It is false when the list is empty.
                return PackagingItems.Any(i => i.IsPackagingOngoing);
            }
        }

        RelayCommand _finishCommand;
        public RelayCommand FinishCommand
        {
            get
            {
                return _finishCommand ?? (_finishCommand = new RelayCommand(() => Application.Current.Shutdown(), () => !IsPackaging));
            }
        }

        void HandleGenericMessage(GenericActionMessage message)
        {
            if (message == GenericActionMessage.TOGGLEPACKAGINGSTATUS)
            {
                RaisePropertyChanged(IsPackagingPropertyName);
                // Finish's enabled state is re-checked only when a TOGGLEPACKAGINGSTATUS message
                // arrives.
                FinishCommand.RaiseCanExecuteChanged();
            }
        }

        async void HandlePackageComponentsMessage(PackageComponentsMessage message)
        {
            // Clearing first means a repeated message replaces the list rather than appending to
            // it.
            PackagingItems.Clear();
            foreach (var component in message.Components.ToList())
            {
                PackagingItems.Add(new PackagingItem(component));
            }
            // Iterates a copy, so the items added above are all worked through even if the
            // collection changes during an await.
            foreach (var item in PackagingItems.ToList())
            {
                await PackageAsync(item);
            }
        }

        async Task PackageAsync(PackagingItem item)
        {
            var component = item.Component;
            try
            {
                // Status is set only on the item here; unlike installation, the component's own
                // Status is left untouched.
                item.Status = PackagingStatus.DOWNLOADING;
                var file = await _packageService.DownloadAsync(component.PackageUrl, Path.Combine(Path.GetTempPath(), "WebInstaller", component.Id), percentage =>
                {
                    item.DownloadPercentage = percentage;
                    item.Status = PackagingStatus.DOWNLOADING;
                });
                item.Status = PackagingStatus.PACKAGING;
                _packageService.Extract(file, Path.Combine(PackageFolder, component.Id));
                item.Status = PackagingStatus.PACKAGED;
            }
            catch (Exception ex)
            {
                // Any failure in download or extraction is caught inside this method, so the
                // handler's loop continues with the next component.
                Log.Error(ex, "Error while packaging {Component}", component.Name);
                item.Status = PackagingStatus.FAILED;
            }
        }
    }
}
