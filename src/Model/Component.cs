/*
 * Models one installable driver or application as a bindable view model that coordinates with
 * other objects through the MvvmLight default messenger. Each instance registers for
 * GenericActionMessage and SetPackageModeMessage when it is constructed. Package mode can only be
 * changed through a message, and it alters IsCheckable and IsStatusTextShown. Setting IsSelected
 * broadcasts selection messages, and DeviceModel uses these to refresh its IsAllSelected. Derived
 * properties such as IsInstalled, StatusText and IsCheckable are recomputed from Status,
 * Prerequisites and DeviceModel on each read. They raise change notification only when a message
 * handler raises them, because Status is a plain auto-property. RetrieveType classifies the driver
 * name with regular expressions and stores the result in Type.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using WebInstaller.Messages;

namespace WebInstaller.Model
{
    public class Component : ViewModelBase
    {
        /// <summary>
        /// ArePrerequisitesMet requires every entry here to have Result 1, so an empty list counts
        /// as met.
        /// </summary>
        public IList<Prerequisite> Prerequisites { get; set; } = new List<Prerequisite>();
        public IList<string> PrerequisiteComponents { get; set; } = new List<string>();
        public IDictionary<string, string> ConnectionMap { get; set; } = new Dictionary<string, string>();

        public Component()
        {
            RegisterReceivers();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string FullModelName { get; set; }
        public string FullDriverName { get; set; }
        public string Version { get; set; }
        public bool IsRecommended { get; set; }
        public string PackageUrl { get; set; }
        public ComponentType Type { get; set; }
        public string EntryPoint { get; set; }
        public string UninstallString { get; set; }
        public string RemoveCmd { get; set; }
        /// <summary>
        /// Not serialized; NameWithLocation, IsWifiAutoSetupCapable and RetrieveType all depend on
        /// it being set afterwards.
        /// </summary>
        [JsonIgnore]
        public DeviceModel DeviceModel { get; set; }
        public string PnfLocation { get; set; }
        public string PnfUrl { get; set; }
        public string Description { get; set; }
        public DeviceSeries Series { get; set; }
        public InstallationStatus Status { get; set; }
        public bool HasDataCollection { get; set; }
        public bool IsDuplexSupported { get; set; }
        public string ConnectionType { get; set; }
        public bool IsJapanese { get; set; }
        public string RegKeyName { get; set; }
        /// <summary>
        /// Set only by HandleSetPackageModeMessage, so it stays false until such a message arrives.
        /// </summary>
        bool _isPackageMode;

        public string NameWithLocation
        {
            get
            {
                if (DeviceModel == null)
                {
                    return Name;
                }

                if (!String.IsNullOrEmpty(FullModelName))
                {
                    return FullModelName + " (" + DeviceModel.DisplayAddress + ")";
                }

                return DeviceModel.CleanName + " " + Name + " (" + DeviceModel.DisplayAddress + ")";
            }
        }

        public bool IsWifiAutoSetupCapable
        {
            get
            {
                // Needs a non-network device (IsNetwork false) that reports auto setup, and a Name
                // containing "GX" or "KX"; Name must be non-null once the device checks pass.
                return DeviceModel != null
                    && DeviceModel.IsWifiAutoSetupCapable
                    && !DeviceModel.IsNetwork
                    && (Name.Contains("GX")
                    || Name.Contains("KX"));
            }
        }

        /// <summary>
        /// Returns false for every component, yet IsSelected and StatusText still consult it.
        /// </summary>
        public bool IsRequired
        {
            get
            {
                return false;
            }
        }

        public bool IsVersionHidden
        {
            get
            {
                // Exact, case-sensitive match on the name.
                return Name.Equals("FONTS");
            }
        }

        bool _isSelected;
        [JsonIgnore]
        public bool IsSelected
        {
            get
            {
                // While a component is required and not installed it reads as selected whatever
                // the backing field holds.
                if (IsRequired && !IsInstalled)
                {
                    return IsRequired;
                }

                return _isSelected;
            }
            set
            {
                // Set raises PropertyChanged only when the value differs, but the selection
                // messages below are sent on every assignment.
                Set(ref _isSelected, value);
                SendToggleComponentSelectionMessage();
            }
        }

        /// <summary>
        /// Updates the value and notifies bindings without sending the selection messages, so
        /// listeners such as DeviceModel do not react.
        /// </summary>
        public void SetIsSelectedWithoutToggle(bool value)
        {
            Set(IsSelectedPropertyName, ref _isSelected, value);
        }

        bool _isPrerequisite;
        public bool IsPrerequisite
        {
            get
            {
                return _isPrerequisite;
            }
            set
            {
                Set(ref _isPrerequisite, value);
            }
        }

        bool _isArmSupported;
        public bool IsArmSupported
        {
            get
            {
                return _isArmSupported;
            }
            set
            {
                Set(ref _isArmSupported, value);
            }
        }

        bool _isDuplexEnabled;
        public bool IsDuplexEnabled
        {
            get
            {
                return _isDuplexEnabled;
            }
            set
            {
                Set(ref _isDuplexEnabled, value);
            }
        }

        bool _isForTestPrint;
        public bool IsForTestPrint
        {
            get
            {
                return _isForTestPrint;
            }
            set
            {
                Set(ref _isForTestPrint, value);
            }
        }

        public bool IsPrintTestPageSupported
        {
            get
            {
                return Type == ComponentType.PRINTER && !Name.Contains("FAX");
            }
        }

        bool _isForClientToolOpen;
        public bool IsForClientToolOpen
        {
            get
            {
                return _isForClientToolOpen;
            }
            set
            {
                Set(ref _isForClientToolOpen, value);
            }
        }

        public bool IsInstalled
        {
            get
            {
                return Status == InstallationStatus.INSTALLED || Status == InstallationStatus.HIGHERVERSIONINSTALLED;
            }
        }

        bool _isEnabled = true;
        [JsonIgnore]
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                Set(ref _isEnabled, value);
            }
        }

        public bool IsCheckable
        {
            get
            {
                // The prerequisite flag is checked before package mode. In package mode any
                // non-prerequisite is checkable even if installed; otherwise it must be
                // uninstalled, enabled and have all prerequisites met.
                if (_isPrerequisite)
                {
                    return false;
                }

                if (_isPackageMode)
                {
                    return true;
                }

                return !IsInstalled && ArePrerequisitesMet && IsEnabled;
            }
        }

        public bool IsUpgradeable
        {
            get
            {
                return Status == InstallationStatus.UPGRADEABLE;
            }
        }

        public bool IsStatusTextShown
        {
            get
            {
                if (_isPackageMode)
                {
                    return false;
                }

                return IsInstalled || IsUpgradeable;
            }
        }

        public string StatusText
        {
            get
            {
                // Checked before IsInstalled because IsInstalled is also true for
                // HIGHERVERSIONINSTALLED and would hide this more specific text.
                if (Status == InstallationStatus.HIGHERVERSIONINSTALLED)
                {
                    return LocalizationResources.Resource.HIGHER_VERSION_INSTALLED;
                }

                if (IsInstalled)
                {
                    return LocalizationResources.Resource.INSTALLED;
                }

                if (!ArePrerequisitesMet)
                {
                    return LocalizationResources.Resource.PREREQUISITES_NOT_MET;
                }

                if (IsRequired)
                {
                    return LocalizationResources.Resource.REQUIRED;
                }

                // Fallback: the Description attribute on the Status enum field, or an empty string
                // when the field has none.
                DescriptionAttribute[] attributes = (DescriptionAttribute[])Status.GetType()
                    .GetField(Status.ToString())
                    .GetCustomAttributes(typeof(DescriptionAttribute), false);

                return attributes.Length == 0 ? string.Empty : attributes[0].Description;
            }
        }

        public bool ArePrerequisitesMet
        {
            get
            {
                return Prerequisites.All(p => p.Result == 1);
            }
        }

        public string PrerequisitesText
        {
            get
            {
                // Example: prerequisites "A" and "B" yield the localized PREREQUISITES text, a
                // space, then "A, B".
                string text = string.Join(", ", Prerequisites.Select(p => p.Name));
                return LocalizationResources.Resource.PREREQUISITES + " " + text;
            }
        }

        public ComponentType RetrieveType()
        {
            // Without a device every component counts as an application.
            if (DeviceModel == null)
            {
                Type = ComponentType.APP;
                return Type;
            }

            // Each pattern is anchored at the end and allows a trailing numeric suffix such as "
            // (2)"; e.g. "X KX (2)" matches the printer options and "X TWAIN Driver GX" the
            // scanner options.
            const String OPTIONS_FOR_PRINTER = "(FAX|NW-FAX|\\(KPDL\\)|KX \\(XPS\\)|GX \\(XPS\\)|KX|GX|\\(KX\\))(\\s\\(\\d+\\))?$";
            const String OPTIONS_FOR_SCANNER = "(TWAIN Driver( GX)?)(\\s\\(\\d+\\))?$";
            const String OPTIONS_FOR_WIA = "(WIA Driver|WIA Driver \\(USB\\)|WIA Driver \\(Network\\))(\\s#\\d+)?$";
            const String XPS_CLASS_DRIVER = "XPS Class Driver";

            // Regex.IsMatch throws on a null input, so FullDriverName must be set before this
            // call.
            bool isForPrinter = Regex.IsMatch(FullDriverName, OPTIONS_FOR_PRINTER);

            // The model name is escaped so it matches literally. "A (B)" becomes
            // "A\ \(B\)(\s\(\d+\))?$". There is no start anchor, so any driver name ending in the
            // model name matches.
            var patternForModelName = Regex.Escape(DeviceModel.CleanName) + "(\\s\\(\\d+\\))?$";
            bool isForModelName = Regex.IsMatch(FullDriverName, patternForModelName);

            // This test looks at the device's clean name, not at the driver name.
            bool isForXpsClassDriver = DeviceModel.CleanName.Contains(XPS_CLASS_DRIVER);

            bool isForWIA = Regex.IsMatch(FullDriverName, OPTIONS_FOR_WIA);

            // Printer checks run before scanner checks. WIA names are excluded from the model-name
            // match, so a WIA driver whose name ends in the model name is still classed as a
            // scanner.
            if (isForPrinter || (isForModelName && !isForWIA) || isForXpsClassDriver)
            {
                Type = ComponentType.PRINTER;
                return Type;
            }

            if (Regex.IsMatch(FullDriverName, OPTIONS_FOR_SCANNER)
                || isForWIA)
            {
                Type = ComponentType.SCANNER;
                return Type;
            }

            Type = ComponentType.APP;
            return Type;
        }

        /// <summary>
        /// Returns the argument's version compared to this one: positive when the argument is
        /// newer, zero when equal. Stripping a trailing ".0" makes "1.2.0" equal to "1.2";
        /// System.Version would otherwise rank 1.2.0 higher. Example: "2.0" becomes "2", then "2.0"
        /// again, because System.Version needs at least major.minor; malformed strings throw.
        /// </summary>
        public int CompareVersion(Component componentToBeChecked)
        {
            //remove a trailing .0
            string myComponentVersion = Regex.Replace(Version, "\\.0$", string.Empty);
            string componentToBeCheckedVersion = Regex.Replace(componentToBeChecked.Version, "\\.0$", string.Empty);

            //append .0 to entries without a dot ex: 1 -> 1.0
            if (!myComponentVersion.Contains("."))
            {
                myComponentVersion += ".0";
            }
            if (!componentToBeCheckedVersion.Contains("."))
            {
                componentToBeCheckedVersion += ".0";
            }

            System.Version myVersion = new System.Version(myComponentVersion);
            System.Version checkVersion = new System.Version(componentToBeCheckedVersion);
            return checkVersion.CompareTo(myVersion);
        }

        void RegisterReceivers()
        {
            Messenger.Default.Register<GenericActionMessage>(this, HandleGenericMessage);
            Messenger.Default.Register<SetPackageModeMessage>(this, HandleSetPackageModeMessage);
        }

        void HandleGenericMessage(GenericActionMessage message)
        {
            if (message == GenericActionMessage.TOGGLECOMPONENTCHECKABLE)
            {
                // Lets bindings re-read IsCheckable after another object's state, such as
                // prerequisites or enablement, has changed.
                RaisePropertyChanged(IsCheckablePropertyName);
            }
        }

        void HandleSetPackageModeMessage(SetPackageModeMessage message)
        {
            _isPackageMode = message.PackageMode;
            RaisePropertyChanged(IsCheckablePropertyName);
            RaisePropertyChanged(IsStatusTextShownPropertyName);
            // After a mode switch, a selected component that is no longer checkable is cleared,
            // e.g. an installed one when package mode ends. Prerequisites are left alone. Clearing
            // it goes through the setter, so the selection messages are sent.
            if (IsSelected && !IsCheckable && !IsPrerequisite)
            {
                IsSelected = false;
            }
        }

        void SendToggleComponentSelectionMessage()
        {
            // The generic toggle tells listeners such as DeviceModel to refresh, and
            // SelectComponentMessage carries this instance to whoever tracks the selection.
            Messenger.Default.Send(GenericActionMessage.TOGGLECOMPONENTSELECTION);
            Messenger.Default.Send(new SelectComponentMessage(this));
        }

        /// <summary>
        /// Property-name constants passed to Set and RaisePropertyChanged; each must match its
        /// property's name exactly or bindings will not update.
        /// </summary>
        public const string IsSelectedPropertyName = "IsSelected";
        public const string IsPrerequisitePropertyName = "IsPrerequisite";
        public const string IsArmSupportedPropertyName = "IsArmSupported";
        public const string IsDuplexEnabledPropertyName = "IsDuplexEnabled";
        public const string IsForTestPrintPropertyName = "IsForTestPrint";
        public const string IsForClientToolOpenPropertyName = "IsForClientToolOpen";
        public const string IsInstalledPropertyName = "IsInstalled";
        public const string IsEnabledPropertyName = "IsEnabled";
        public const string IsWifiAutoSetupCapablePropertyName = "IsWifiAutoSetupCapable";
        public const string IsCheckablePropertyName = "IsCheckable";
        public const string IsUpgradeablePropertyName = "IsUpgradeable";
        public const string IsStatusTextShownPropertyName = "IsStatusTextShown";
        public const string StatusTextPropertyName = "StatusText";
    }
}
