/*
 * Backs a dialog where the user picks a device model, fetched through the API service, and a port,
 * listed by the port service, then builds a custom device from the pair. Device models load when a
 * RETRIEVECUSTOMDEVICES message arrives, and that message also resets the dialog. Ports load on a
 * RETRIEVEPORTS message or after a network port is added. Typing three or more characters in the
 * filter switches FilteredDeviceModels from the full list to a copy matched by name. Selecting a
 * model clones it and stores the chosen port name as its address, and closing sends the result in
 * an AddCustomDeviceMessage before shutting the dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using MaterialDesignThemes.Wpf;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using WebInstaller.Services;
using WebInstaller.Model;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;

namespace WebInstaller.ViewModel
{
    public class AddCustomDeviceViewModel : ViewModelBase
    {
        /// <summary>
        /// Both services are injected through the constructor: the API service supplies the
        /// supported device models, and the port service lists installed ports and adds network
        /// ones.
        /// </summary>
        private IApiService _apiService;
        private IPortManagerService _portService;

        private bool _isClickable;
        private string _displayImage;
        private string _ipAddress;

        /// <summary>
        /// This is the bound port selection, and both select commands read it rather than their
        /// parameters. When it is null, the port command does nothing and the item command leaves
        /// the address null.
        /// </summary>
        public PortInfo SelectedPortInfo
        {
            get;
            set;
        } = new PortInfo();

        public ObservableCollection<PortInfo> DevicePorts
        {
            get;
            set;
        } = new ObservableCollection<PortInfo>();


        /// <summary>
        /// This is the template for CustomDevice: the item command clones it rather than editing
        /// it, so the list entry itself stays unchanged.
        /// </summary>
        public DeviceModel SelectedDeviceModel
        {
            get;
            set;
        } = new DeviceModel();


        public ObservableCollection<DeviceModel> DeviceModels
        {
            get;
            set;
        } = new ObservableCollection<DeviceModel>();

        /// <summary>
        /// This is the result sent when the dialog closes; a RETRIEVECUSTOMDEVICES message replaces
        /// it with a fresh instance.
        /// </summary>
        public DeviceModel CustomDevice
        {
            get;
            set;
        } = new DeviceModel();
     


        public AddCustomDeviceViewModel(IPortManagerService portService, IApiService apiService)
        {
            _portService = portService;
            _apiService = apiService;
            // Add stays disabled until a model and a port name have both reached CustomDevice.
            IsClickable = false;
            // With the "ar" language setting the content aligns right; every other setting aligns
            // it left.
            if (WebInstaller.Properties.Settings.Default.Language == "ar")
            {
                HorizontalAlignChecker = HorizontalAlignment.Right;
            }
            else
            {
                HorizontalAlignChecker = HorizontalAlignment.Left;
            }
            // This subscribes to GenericActionMessage, so other parts of the app can start loading
            // ports and models here.
            RegisterReceivers();
        }

        public const string IsRetrievingPropertyName = "IsRetrieving";

        private bool _isRetrieving = false;

        private RelayCommand<ObservableCollection<PortInfo>> _retrievePorts;

        private RelayCommand _retrieveModels;


        /// <summary>
        /// This is true while the supported-device request is running, for the view to bind to.
        /// </summary>
        public bool IsRetrieving
        {
            get
            {
                return _isRetrieving;
            }

            set
            {
                Set(IsRetrievingPropertyName, ref _isRetrieving, value);
            }
        }


        /// <summary>
        /// Each command is created on first read and then cached, so every binding and every
        /// Execute call reaches the same instance.
        /// </summary>
        public RelayCommand<ObservableCollection<PortInfo>> RetrievePorts
        {
            get
            {
                return _retrievePorts
                    ?? (_retrievePorts = new RelayCommand<ObservableCollection<PortInfo>>(ExecuteRetrievePorts));
            }
        }

        /// <summary>
        /// The parameter is ignored: the list is emptied in place and refilled from the port
        /// service, so bound views keep the same collection.
        /// </summary>
        public void ExecuteRetrievePorts(ObservableCollection<PortInfo> portinfos)
        {
            DevicePorts.Clear();
            foreach (var port in _portService.GetInstalledPorts())
            {
                DevicePorts.Add(port);
            }
        }

        public RelayCommand RetrieveModels
        {
            get
            {
                return _retrieveModels
                    ?? (_retrieveModels = new RelayCommand(ExecuteRetrieveModels));
            }
        }

        private async void ExecuteRetrieveModels()
        {
            IsRetrieving = true;
            // Emptied in place, as DevicePorts is, because DeviceModels raises no change
            // notification: the bound list keeps the same instance.
            DeviceModels.Clear();
            try
            {
                var devices = await _apiService.GetSupportedDevices();
                foreach (var device in devices)
                {
                    DeviceModels.Add(device);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error while retrieving the supported devices");
            }
            // Exceptions from the request or from the add loop are caught above, so the busy flag
            // is cleared after failure as well as success; on failure, DeviceModels keeps any
            // devices added before the fault.
            IsRetrieving = false;
            
        }

        public const string IsFilteringPropertyName = "IsFiltering";
        private bool _isFiltering;

        public const string FilterKeyPropertyName = "FilterKey";
        private string _filterKey = "";
        /// <summary>
        /// This holds the key last used to build a filtered list. The FilteredDeviceModels getter
        /// sets it, and the FilterKey setter compares against it, ignoring case.
        /// </summary>
        private string _previousFilterKey = "";

        public const string FilteredDeviceModelsPropertyName = "FilteredDeviceModels";
        private ObservableCollection<DeviceModel> _filteredDeviceModels = new ObservableCollection<DeviceModel>();

        public const string HorizontalAlignCheckerPropertyName = "HorizontalAlignChecker";
        private HorizontalAlignment _horizontalAlignChecker;

        private RelayCommand _filterCommand;

        public const string DisplayImagePropertyName = "DisplayImage";

        public const string IsClickablePropertyName = "IsClickable";

        private RelayCommand _selectItemCommand;

        public const string IPAddressPropertyName = "IPAddress";

        public string IPAddress
        {
            get
            {
                return _ipAddress;
            }
            set
            {
                Set(IPAddressPropertyName, ref _ipAddress, value);
            }
        }

        private RelayCommand _addPortCommand;

        private RelayCommand<PortInfo> _selectPortCommand;

        private RelayCommand _closeCommand;

        public bool IsFiltering
        {
            get
            {
                return _isFiltering;
            }
            set
            {
                Set(IsFilteringPropertyName, ref _isFiltering, value);
            }
        }

        public string FilterKey
        {
            get
            {
                return _filterKey;
            }
            set
            {

                Set(FilterKeyPropertyName, ref _filterKey, value);
                
                
                // A key under three characters turns filtering off and raises a change only if a
                // filtered list was showing. A key of three or more first forces IsFiltering to
                // false, so the toggle in ExecuteFilterCommand always lands on true. Example: "ab"
                // shows the full list; "abc" filters and records "abc" as the previous key; going
                // back to "ab" differs from "abc", so filtering switches off and the full list
                // returns.
                if (_previousFilterKey.ToLower() != _filterKey.ToLower() && _filterKey.Length < 3)
                {
                    if (IsFiltering)
                    {
                        IsFiltering = false;
                        RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                    }
                    else
                    {
                        IsFiltering = false;
                    }
                }
                else if (_filterKey.Length >= 3)
                {
                    IsFiltering = false;
                    ExecuteFilterCommand();
                    
                }
                // An empty key always raises a change, so the view re-reads the unfiltered list
                // even when the branches above raised nothing.
                if (string.IsNullOrEmpty(_filterKey))
                {
                    IsFiltering = false;
                    RaisePropertyChanged(FilteredDeviceModelsPropertyName);
                }
            }
        }

        public ObservableCollection<DeviceModel> FilteredDeviceModels
        {
            get
            {
                // While filtering, each read builds a new collection of the models whose CleanName
                // contains the key, ignoring case. Otherwise it returns DeviceModels itself.
                if (IsFiltering)
                {
                    string searchKey = FilterKey.ToLower();
                    List<DeviceModel> filteredItems =
                        DeviceModels
                        .Where(m => m.CleanName.ToLower().Contains(searchKey))
                        .ToList();
                    _previousFilterKey = _filterKey;
                    return new ObservableCollection<DeviceModel>(filteredItems);
                }
                return DeviceModels;
            }
            set
            {
                Set(FilteredDeviceModelsPropertyName, ref _filteredDeviceModels, value);
            }
        }

        public HorizontalAlignment HorizontalAlignChecker
        {
            get
            {
                return _horizontalAlignChecker;
            }
            set
            {
                Set(HorizontalAlignCheckerPropertyName, ref _horizontalAlignChecker, value);
            }
        }

        public RelayCommand FilterCommand
        {
            get
            {
                return _filterCommand
                    ?? (_filterCommand = new RelayCommand(ExecuteFilterCommand));
            }
        }

        /// <summary>
        /// This toggles filtering, and both FilterCommand and the FilterKey setter reach it.
        /// Turning filtering off while a key is present clears the key through the setter, whose
        /// empty-key branch keeps IsFiltering false and raises the list change.
        /// </summary>
        private void ExecuteFilterCommand()
        {
            IsFiltering = !IsFiltering;
            if (!IsFiltering && !string.IsNullOrEmpty(FilterKey))
            {
                FilterKey = "";
            }
            RaisePropertyChanged(FilteredDeviceModelsPropertyName);
        }

        public string DisplayImage
        {
            get
            {
                return _displayImage;
            }
            set
            {
                Set(DisplayImagePropertyName, ref _displayImage, value);
            }
        }

        public bool IsClickable
        {
            get
            {
                return _isClickable;
            }
            set
            {
                Set(IsClickablePropertyName, ref _isClickable, value);
            }
        }

        public RelayCommand SelectItemCommand
        {
            get
            {
                return _selectItemCommand
                    ?? (_selectItemCommand = new RelayCommand(ExecuteSelectItemCommand));
            }
        }

        private void ExecuteSelectItemCommand()
        {
            if (SelectedDeviceModel == null)
            {
                return;
            }
            // The clone leaves the list entry unchanged. Address and OriginalAddress start equal:
            // both take the selected port's name, or null when no port is selected.
            CustomDevice = SelectedDeviceModel.Clone() as DeviceModel;
            CustomDevice.Address = SelectedPortInfo?.Name;
            CustomDevice.OriginalAddress = SelectedPortInfo?.Name;
            DisplayImage = CustomDevice.Image;

            // Add is enabled only when a port name was copied in.
            IsClickable = CustomDevice.Address != null;

        }

        public RelayCommand AddPortCommand
        {
            get
            {
                return _addPortCommand
                    ?? (_addPortCommand = new RelayCommand(ExecuteAddPort));
            }
        }

        /// <summary>
        /// The IP address is passed as both arguments to AddNetworkPort. The port list reloads only
        /// after the add completes, and the input is cleared whether or not it was empty.
        /// </summary>
        private async void ExecuteAddPort()
        {
            if (!string.IsNullOrEmpty(IPAddress))
            {
                await _portService.AddNetworkPort(IPAddress, IPAddress);
                RetrievePorts.Execute(null);
            }
            IPAddress = "";
        }


        public RelayCommand<PortInfo> SelectPortCommand
        {
            get
            {
                return _selectPortCommand
                    ?? (_selectPortCommand = new RelayCommand<PortInfo>(ExecuteSelectPortCommand));
            }
        }


        /// <summary>
        /// This uses the bound SelectedPortInfo, not the parameter. It can enable Add once
        /// CustomDevice has a name and an image, but it never disables Add.
        /// </summary>
        private void ExecuteSelectPortCommand(PortInfo portInfo)
        {
            
            if (SelectedPortInfo == null)
            {
                return;
            }
            CustomDevice.Address = SelectedPortInfo.Name;
            CustomDevice.OriginalAddress = SelectedPortInfo.Name;
            if (CustomDevice.Name != null && CustomDevice.Image != null)
                IsClickable = true;
            
        }

        public RelayCommand CloseCommand
        {
            get
            {
                return _closeCommand
                    ?? (_closeCommand = new RelayCommand(ExecuteCloseCommand));
            }
        }

        private void ExecuteCloseCommand()
        {
            // Receivers get the CustomDevice instance itself before the dialog closes through the
            // host's close command, which is given no parameter.
            Messenger.Default.Send(new AddCustomDeviceMessage(CustomDevice));
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        private void RegisterReceivers()
        {
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
        }

        /// <summary>
        /// Message values other than the two cases below are ignored.
        /// </summary>
        private void HandleGenericMessage(GenericActionMessage message)    {
        switch (message)
            {
                case GenericActionMessage.RETRIEVEPORTS:
                    RetrievePorts.Execute(null);
                    break;
                case GenericActionMessage.RETRIEVECUSTOMDEVICES:
                    // The dialog opens again on the same instance: it starts afresh each time.
                    CustomDevice = new DeviceModel();
                    IsClickable = false;
                    DisplayImage = null;
                    FilterKey = "";
                    RetrieveModels.Execute(null);
                    break;
              
            }
        }

        private void UnregisterReceivers()
        {
            Messenger.Default.Unregister<GenericActionMessage>(this);
        }

    }
}
