/*
 * Represents a detected device and the components and utilities offered for it, as a bindable view
 * model. It listens on the default messenger. Component and utility selection or checkability
 * changes make it re-raise IsAllSelected, and host-name-as-port toggles switch how DisplayAddress
 * and IsNetwork behave. Its own selection changes broadcast TOGGLEDEVICESELECTION. Equality uses
 * Name, Series and OriginalAddress, so changing Address leaves a device equal to its earlier self.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using WebInstaller.Messages;

namespace WebInstaller.Model
{
    public class DeviceModel : ViewModelBase, ICloneable, IEquatable<DeviceModel>
    {
        public DeviceModel(string name, string address, string hardwareId = "", string image = "", bool isSelected = false)
        {
            Name = name;
            Address = address;
            // OriginalAddress keeps the first address, so later Address edits leave
            // DisplayAddress's fallback and equality unchanged.
            OriginalAddress = address;
            HardwareId = hardwareId;
            IsSelected = isSelected;
            Image = image;

            RegisterReceivers();
        }

        public DeviceModel()
        {
            RegisterReceivers();
        }

        public string Name { get; set; }
        public string DeviceId { get; set; }
        public string Address { get; set; }
        public string OriginalAddress { get; set; }
        public string HostName { get; set; }
        public string HardwareId { get; set; }
        public string Image { get; set; }
        public DeviceType Type { get; set; }
        public bool IsWifiAutoSetupCapable { get; set; }
        public bool IsWifiSupported { get; set; }
        public DeviceSeries Series { get; set; }
        public RelayCommand IsSelectedCommand { get; private set; }
        /// <summary>
        /// Switched only by the TOGGLEUSEHOSTNAMEASPORTNAMEON/OFF messages; it starts false.
        /// </summary>
        bool _isUseHostNameAsPortChecked = false;

        public ObservableCollection<Component> Components { get; set; } = new ObservableCollection<Component>();
        public ObservableCollection<Utility> Utilities { get; set; } = new ObservableCollection<Utility>();

        public bool ShowSeries
        {
            get
            {
                return false;
            }
        }

        public string DisplayName
        {
            get
            {
                return string.IsNullOrEmpty(DisplayAddress) ? null : CleanName + " (" + DisplayAddress + ")";
            }
        }

        public string DisplayAddress
        {
            get
            {
                // Maintenance flow shows the current Address, ignoring the host name and
                // OriginalAddress. Otherwise HostName is shown if the option is on, the device is
                // selected and a host name exists. Arabic culture then shows Address in Indic
                // digits, and any other culture shows OriginalAddress, falling back to Address.
                if (Globals.IsForMaintenanceFlow)
                {
                    if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ar")
                    {
                        return ToIndicDigits(Address);
                    }

                    return Address;
                }
                if (_isUseHostNameAsPortChecked == true && IsSelected == true && !String.IsNullOrEmpty(HostName))
                {
                    return HostName;
                }

                if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ar")
                {
                    return ToIndicDigits(Address);
                }

                if (String.IsNullOrEmpty(OriginalAddress))
                {
                    return Address;
                }

                return OriginalAddress;
            }
        }

        public const string DisplayAddressPropertyName = "DisplayAddress";

        public string CleanName
        {
            get
            {
                // Decodes percent-escapes, e.g. "%20" becomes a space; Uri.UnescapeDataString
                // throws on a null Name.
                return Uri.UnescapeDataString(Name);
            }
        }

        public bool IsNetwork
        {
            get
            {
                //port will be blank for WIA devices and some models.
                if (String.IsNullOrEmpty(Address))
                {
                    return true;
                }

                IPAddress ipAddress;
                // Any IPv4 or IPv6 literal counts as network; a parsed address of another family
                // does not.
                if (IPAddress.TryParse(Address, out ipAddress))
                {
                    switch (ipAddress.AddressFamily)
                    {
                        case AddressFamily.InterNetwork:
                            return true;
                        case AddressFamily.InterNetworkV6:
                            return true;
                        default:
                            return false;
                    }
                }

                // A non-IP address counts as network only when the host-name option is on, the
                // address does not start with "USB" and has no colon; e.g. "PRNHOST" qualifies,
                // "USB001" and "COM1:" do not.
                if (!Address.StartsWith("USB", StringComparison.CurrentCultureIgnoreCase) && !Address.Contains(":") && _isUseHostNameAsPortChecked == true)
                {
                    return true;
                }
                return false;
            }
        }

        bool _isSelected;
        public const string IsSelectedPropertyName = "IsSelected";
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                Set(ref _isSelected, value);
                SendToggleDeviceSelectionMessage();
                // DisplayAddress depends on IsSelected through the host-name branch, so it is
                // re-raised here.
                RaisePropertyChanged(DisplayAddressPropertyName);
            }
        }

        public const string IsAllSelectedPropertyName = "IsAllSelected";
        RelayCommand _selectCommand;
        RelayCommand _selectAllCommand;

        public bool IsAllSelected
        {

            get
            {
                // When any utilities exist they decide the state and components are ignored.
                if (Utilities.Count() == 0)
                {

                    bool areAllComponentsDisabled = Components.All(c => !c.IsEnabled);

                    // Every component must be selected or uncheckable, there must be at least one,
                    // and not all may be disabled.
                    return Components.All(c => c.IsSelected || !c.IsCheckable) && Components.Count() > 0 && !areAllComponentsDisabled;
                }
                else
                {
                    return Utilities.All(u => u.IsSelected || !u.IsCheckable) && (Utilities.Count() > 0);
                }
            }
            // The assigned value is ignored; assigning only raises change notification.
            set
            {
                RaisePropertyChanged(IsAllSelectedPropertyName);
            }
        }
        public RelayCommand SelectCommand
        {
            get
            {
                return _selectCommand ?? (_selectCommand = new RelayCommand(ExecuteSelectCommand));
            }
        }

        void ExecuteSelectCommand()
        {
            IsSelected = !IsSelected;
        }

        public RelayCommand SelectAllCommand
        {
            get
            {
                return _selectAllCommand ?? (_selectAllCommand = new RelayCommand(ExecuteSelectAllCommand));
            }
        }

        public void ExecuteSelectAllCommand()
        {
            // The target is computed once before any change, so the command toggles: everything
            // checkable is selected unless all already were, in which case it is cleared.
            bool selectAll = !IsAllSelected;

            if (Utilities.Count() == 0)
            {
                foreach (var component in Components)
                {
                    if (component.IsCheckable)
                    {
                        // Each assignment sends a selection message that makes this device
                        // re-raise IsAllSelected; the raise after the loop covers the final state.
                        component.IsSelected = selectAll;
                    }
                }
            }
            else
            {
                foreach (var utility in Utilities)
                {
                    if (utility.IsCheckable)
                    {
                        utility.IsSelected = selectAll;
                    }
                }
            }

            RaisePropertyChanged(IsAllSelectedPropertyName);
        }

        void RegisterReceivers()
        {
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
        }

        void HandleGenericMessage(GenericActionMessage message)
        {
            // Any component or utility selection, or component checkability change, can alter
            // IsAllSelected.
            if (message == GenericActionMessage.TOGGLECOMPONENTSELECTION
                || message == GenericActionMessage.TOGGLECOMPONENTCHECKABLE
                || message == GenericActionMessage.TOGGLEUTILITYSELECTION)
            {
                RaisePropertyChanged(IsAllSelectedPropertyName);
            }
            else if (message == GenericActionMessage.TOGGLEUSEHOSTNAMEASPORTNAMEON)
            {
                _isUseHostNameAsPortChecked = true;
                RaisePropertyChanged(DisplayAddressPropertyName);
            }
            else if (message == GenericActionMessage.TOGGLEUSEHOSTNAMEASPORTNAMEOFF)
            {
                _isUseHostNameAsPortChecked = false;
                RaisePropertyChanged(DisplayAddressPropertyName);
            }
        }

        void SendToggleDeviceSelectionMessage()
        {
            Messenger.Default.Send(GenericActionMessage.TOGGLEDEVICESELECTION);
        }

        string ToIndicDigits(string input)
        {
            return input.Replace('0', '٠')
                .Replace('1', '١')
                .Replace('2', '٢')
                .Replace('3', '٣')
                .Replace('4', '٤')
                .Replace('5', '٥')
                .Replace('6', '٦')
                .Replace('7', '٧')
                .Replace('8', '٨')
                .Replace('9', '٩')
                .Replace('.', '٫');
        }

        public object Clone()
        {
            // The clone shares the same Components and Utilities collection instances. It does not
            // copy IsSelected, IsWifiSupported or the host-name flag, which start at their
            // defaults, and it registers its own message receivers.
            DeviceModel clone = new DeviceModel()
            {
                Name = Name,
                Address = Address,
                OriginalAddress = OriginalAddress,
                HostName = HostName,
                HardwareId = HardwareId,
                DeviceId = DeviceId,
                Series = Series,
                Type = Type,
                Image = Image,
                IsWifiAutoSetupCapable = IsWifiAutoSetupCapable,
                Utilities = this.Utilities,
                Components = this.Components
            };
            return clone;
        }

        public bool Equals(DeviceModel other)
        {
            // If parameter is null, return false.  
            if (Object.ReferenceEquals(other, null))
            {
                return false;
            }

            // Equality uses Name, Series and OriginalAddress only. Address changes do not affect
            // it, nor the hash below.
            return other.Name != null && other.Name.Equals(Name) && other.Series != null && other.Series.Equals(Series) && other.OriginalAddress != null && other.OriginalAddress.Equals(OriginalAddress);
        }

        public override int GetHashCode()
        {
            // Combines only Name and OriginalAddress, a subset of the fields Equals compares, so
            // equal devices always share a hash.
            return (Name != null ? Name.GetHashCode() : 0) * 397
                   ^ (OriginalAddress != null ? OriginalAddress.GetHashCode() : 0);
        }
    }
}
