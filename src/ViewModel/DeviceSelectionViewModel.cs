/*
 * Drives the device page and keeps its Devices list. DiscoverCommand fetches the supported
 * catalogue, sweeps the subnet of each IPv4 address on the machine's working interfaces through
 * the discovery service, and adds each responder whose model matches a catalogue entry. Custom
 * devices arrive as an AddCustomDeviceMessage from the dialog that AddCustomDeviceCommand opens.
 * The next-page commands send a page change and then a snapshot of the selected devices for the
 * component or utility page. TOGGLEDEVICESELECTION broadcasts keep HasSelectedDevices current.
 */
using System.Collections.Async;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;
using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.Services;
using WebInstaller.Views;

namespace WebInstaller.ViewModel
{
    /// <summary>
    /// The first page: finds the supported printers on the networks of this machine, adds
    /// devices configured by hand, and hands the selected devices on to the component or utility
    /// page.
    /// </summary>
    public class DeviceSelectionViewModel : ViewModelBase
    {
        private ISNMPDiscoveryService _discoveryService;
        private IApiService _apiService;

        /// <summary>
        /// Discovery adds items through the dispatcher, because its callbacks can run off the UI
        /// thread.
        /// </summary>
        public ObservableCollection<DeviceModel> Devices { get; set; } = new ObservableCollection<DeviceModel>();

        public DeviceSelectionViewModel(ISNMPDiscoveryService discoveryService, IApiService apiService)
        {
            _discoveryService = discoveryService;
            _apiService = apiService;
            // Registers in the constructor so that selection toggles and custom devices are heard
            // as soon as the view model exists.
            RegisterReceivers();
        }

        public const string IsDiscoveringPropertyName = "IsDiscovering";
        private bool _isDiscovering;
        public bool IsDiscovering
        {
            get
            {
                return _isDiscovering;
            }
            set
            {
                Set(IsDiscoveringPropertyName, ref _isDiscovering, value);
            }
        }

        public const string IsUseHostNameAsPortCheckedPropertyName = "IsUseHostNameAsPortChecked";
        private bool _isUseHostNameAsPortChecked;
        /// <summary>
        /// Tells every device to name its port after its host name rather than its address.
        /// </summary>
        public bool IsUseHostNameAsPortChecked
        {
            get
            {
                return _isUseHostNameAsPortChecked;
            }
            set
            {
                Set(IsUseHostNameAsPortCheckedPropertyName, ref _isUseHostNameAsPortChecked, value);
                // The broadcast value itself carries the new state, because GenericActionMessage
                // has no payload.
                Messenger.Default.Send(value ? GenericActionMessage.TOGGLEUSEHOSTNAMEASPORTNAMEON : GenericActionMessage.TOGGLEUSEHOSTNAMEASPORTNAMEOFF);
            }
        }

        public IEnumerable<DeviceModel> SelectedDevices
        {
            get
            {
                // Lazy: each read rescans Devices. The next-page commands call ToList to freeze
                // the selection at the moment of the click.
                return Devices.Where(d => d.IsSelected);
            }
        }

        public const string HasSelectedDevicesPropertyName = "HasSelectedDevices";
        public bool HasSelectedDevices
        {
            get
            {
                // Has no change notice of its own. It is raised when a TOGGLEDEVICESELECTION
                // broadcast arrives.
                return SelectedDevices.Any();
            }
        }

        RelayCommand _discoverCommand;
        public RelayCommand DiscoverCommand
        {
            get
            {
                // Created on first read and reused afterwards.
                return _discoverCommand ?? (_discoverCommand = new RelayCommand(ExecuteDiscoverCommand));
            }
        }

        /// <summary>
        /// Sweeps the subnet of each IPv4 address of this machine's working interfaces and keeps
        /// the devices whose model name is a supported model's.
        /// </summary>
        async void ExecuteDiscoverCommand()
        {
            // Set before the catalogue fetch, so the busy state covers the whole run.
            IsDiscovering = true;
            try
            {
                // The catalogue is fetched again on every run. If the fetch fails, the run is
                // logged and ends before any sweep.
                var supportedModels = (await _apiService.GetSupportedDevices()).ToList();
                // Keeps only IPv4 unicast addresses of interfaces that are up and not loopback. A
                // machine with a wired and a wireless adapter up gets two sweeps.
                var addresses = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork);
                foreach (var address in addresses)
                {
                    // Sweeps run one after another. CancellationToken.None means a run cannot be
                    // stopped once started.
                    await _discoveryService.DiscoverAllAsync(address, CancellationToken.None).ForEachAsync(info =>
                    {
                        // Matches the reported model name against CleanName exactly and
                        // case-sensitively. Responders that match no entry are logged and dropped.
                        var supported = supportedModels.FirstOrDefault(m => m.CleanName == info.ModelName);
                        if (supported == null)
                        {
                            Serilog.Log.Information("Skipping unsupported device {Device}", info);
                            return;
                        }
                        // Name and address come from the SNMP reply. Image, series, device id and
                        // Wi-Fi auto-setup come from the catalogue entry.
                        var device = new DeviceModel(info.ModelName, info.IPAddress, image: supported.Image)
                        {
                            HostName = info.HostName,
                            IsWifiSupported = info.IsWifiSupported,
                            IsWifiAutoSetupCapable = supported.IsWifiAutoSetupCapable,
                            DeviceId = supported.DeviceId,
                            Series = supported.Series,
                            Type = DeviceType.NETWORK
                        };
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Duplicates are judged by DeviceModel.Equals, so a printer that
                            // answers in two sweeps is added once when Equals matches it.
                            if (!Devices.Any(d => d.Equals(device)))
                            {
                                Devices.Add(device);
                            }
                        });
                    });
                }
            }
            catch (System.Exception ex)
            {
                // Any error ends the whole run, but devices already added stay in the list.
                Serilog.Log.Error(ex, "Error while discovering devices");
            }
            // Placed after the catch, so the busy state clears even when discovery fails.
            IsDiscovering = false;
        }

        RelayCommand _addCustomDeviceCommand;
        public RelayCommand AddCustomDeviceCommand
        {
            get
            {
                return _addCustomDeviceCommand ?? (_addCustomDeviceCommand = new RelayCommand(async () =>
                {
                    // Both are broadcast before the dialog opens, so any receivers of them run
                    // first.
                    Messenger.Default.Send(GenericActionMessage.RETRIEVEPORTS);
                    Messenger.Default.Send(GenericActionMessage.RETRIEVECUSTOMDEVICES);
                    await DialogHost.Show(new AddCustomDevice());
                }));
            }
        }

        RelayCommand _settingsCommand;
        public RelayCommand SettingsCommand
        {
            get
            {
                return _settingsCommand ?? (_settingsCommand = new RelayCommand(async () => await DialogHost.Show(new SettingsDialog())));
            }
        }

        RelayCommand _nextPageCommand;
        public RelayCommand NextPageCommand
        {
            get
            {
                return _nextPageCommand ?? (_nextPageCommand = new RelayCommand(() =>
                {
                    // Sends the page change first and then the devices for that page.
                    Messenger.Default.Send(new ChangePageMessage(Page.COMPONENTSELECTION));
                    Messenger.Default.Send(new RetrieveComponentsMessage(SelectedDevices.ToList()));
                }));
            }
        }

        RelayCommand _utilitiesPageCommand;
        public RelayCommand UtilitiesPageCommand
        {
            get
            {
                return _utilitiesPageCommand ?? (_utilitiesPageCommand = new RelayCommand(() =>
                {
                    Messenger.Default.Send(new ChangePageMessage(Page.UTILITYSELECTION));
                    Messenger.Default.Send(new RetrieveUtilitiesMessage(SelectedDevices.ToList()));
                }));
            }
        }

        void RegisterReceivers()
        {
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
            Messenger.Default.Register<AddCustomDeviceMessage>(this, HandleAddCustomDeviceMessage);
        }

        void HandleGenericMessage(GenericActionMessage message)
        {
            // Only selection toggles concern this page. Every other value is ignored.
            if (message == GenericActionMessage.TOGGLEDEVICESELECTION)
            {
                RaisePropertyChanged(HasSelectedDevicesPropertyName);
            }
        }

        /// <summary>
        /// The dialog also sends an empty device when it is closed without a model and port: only
        /// a configured one is added.
        /// </summary>
        void HandleAddCustomDeviceMessage(AddCustomDeviceMessage message)
        {
            var device = message.Device;
            if (device.Name == null || string.IsNullOrEmpty(device.Address))
            {
                return;
            }
            device.Type = DeviceType.CUSTOM;
            // Unlike discovery, this adds the device without a duplicate check. A custom device
            // starts selected.
            Devices.Add(device);
            device.IsSelected = true;
        }
    }
}
