/*
 * Holds one utility that the catalogue offers for a device series, along with the selection and
 * preparation state the view binds to. IsSelected and Status are the only settable properties that
 * notify. Setting Status also refreshes the derived IsCheckable, IsInstallationOngoing and
 * StatusText and broadcasts TOGGLEINSTALLATIONSTATUS. Setting IsSelected broadcasts
 * TOGGLEUTILITYSELECTION. DeviceModel and IsSelected are left out of JSON, so a serialized copy
 * starts unselected and unbound.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using System.ComponentModel;
using WebInstaller.Messages;

namespace WebInstaller.Model
{
    /// <summary>
    /// A utility offered for a device series. Selection changes broadcast TOGGLEUTILITYSELECTION;
    /// status changes broadcast TOGGLEINSTALLATIONSTATUS while it is prepared.
    /// </summary>
    public class Utility : ViewModelBase
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string EnglishName { get; set; }
        public string Version { get; set; }
        public string PackageUrl { get; set; }
        public string EntryPoint { get; set; }
        [JsonIgnore]
        public DeviceModel DeviceModel { get; set; }

        /// <summary>
        /// Raises no change notice. StatusText reads this value, so the shown percent changes only
        /// when StatusText is raised, which happens when Status is set.
        /// </summary>
        public float DownloadPercentage { get; set; }

        bool _isSelected;
        public const string IsSelectedPropertyName = "IsSelected";
        [JsonIgnore]
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                Set(ref _isSelected, value);
                // Sent after every set, even when Set found the value unchanged.
                Messenger.Default.Send(GenericActionMessage.TOGGLEUTILITYSELECTION);
            }
        }

        public const string IsCheckablePropertyName = "IsCheckable";
        public bool IsCheckable
        {
            get
            {
                // Only an INSTALLED utility is locked. FAILED, UPGRADEABLE and every other status
                // leave it checkable.
                return Status != InstallationStatus.INSTALLED;
            }
        }

        InstallationStatus _status;
        public const string StatusPropertyName = "Status";
        public InstallationStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                // The derived properties have no setters, so this setter raises their notices
                // itself after storing the new status.
                Set(ref _status, value);
                RaisePropertyChanged(StatusTextPropertyName);
                RaisePropertyChanged(IsCheckablePropertyName);
                RaisePropertyChanged(IsInstallationOngoingPropertyName);
                Messenger.Default.Send(GenericActionMessage.TOGGLEINSTALLATIONSTATUS);
            }
        }

        public const string IsInstallationOngoingPropertyName = "IsInstallationOngoing";
        public bool IsInstallationOngoing
        {
            get
            {
                // PENDING counts as ongoing, so queued utilities are included.
                return Status == InstallationStatus.PENDING
                    || Status == InstallationStatus.DOWNLOADING
                    || Status == InstallationStatus.INSTALLING;
            }
        }

        public const string StatusTextPropertyName = "StatusText";
        public string StatusText
        {
            get
            {
                // Uses reflection to find the enum field named by the current status and read its
                // DescriptionAttribute.
                DescriptionAttribute[] attributes = (DescriptionAttribute[])Status.GetType()
                .GetField(Status.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false);

                string text = attributes.Length == 0 ? string.Empty : attributes[0].Description;

                if (Status == InstallationStatus.DOWNLOADING)
                {
                    // For example, description D with DownloadPercentage 42.5 gives "D 42.5%". The
                    // number follows the current culture, so some languages show "42,5".
                    return string.Format("{0} {1}%", text, DownloadPercentage);
                }
                return text;
            }
        }
    }
}
