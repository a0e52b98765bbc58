/*
 * Tracks one component's progress through installation for display. Each Status assignment
 * re-raises StatusText and IsInstallationOngoing and broadcasts TOGGLEINSTALLATIONSTATUS, so
 * listeners can react to any item's progress.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using System.ComponentModel;
using WebInstaller.Messages;

namespace WebInstaller.Model
{
    public class InstallationItem : ViewModelBase
    {
        public Component Component { get; set; }

        /// <summary>
        /// Raises no notification of its own; the percentage only reaches the UI when StatusText is
        /// re-read, e.g. after a Status assignment.
        /// </summary>
        public float DownloadPercentage { get; set; }

        public InstallationItem(Component component, InstallationStatus status)
        {
            this.Component = component;
            // Writing the field directly means construction sends no notifications or messages.
            this._status = status;
        }

        public InstallationItem(Component component)
            : this(component, InstallationStatus.PENDING)
        {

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
                // The message is sent on every assignment, even when the status is unchanged.
                Set(ref _status, value);
                RaisePropertyChanged(StatusTextPropertyName);
                RaisePropertyChanged(IsInstallationOngoingPropertyName);
                SendToggleInstallationStatusMessage();
            }
        }

        public const string StatusTextPropertyName = "StatusText";
        public string StatusText
        {
            get
            {
                DescriptionAttribute[] attributes = (DescriptionAttribute[])Status.GetType()
                .GetField(Status.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false);

                string text = attributes.Length == 0 ? string.Empty : attributes[0].Description;

                // While downloading the percentage is appended, e.g. a description "D" and 42.5
                // give "D 42.5%".
                if (Status == InstallationStatus.DOWNLOADING)
                {
                    return string.Format("{0} {1}%", text, DownloadPercentage);
                }
                else
                {
                    return text;
                }
            }
        }

        public const string IsInstallationOngoingPropertyName = "IsInstallationOngoing";
        public bool IsInstallationOngoing
        {
            get
            {
                // Pending counts as ongoing, so an item is ongoing from creation until it reaches
                // another status.
                return Status == InstallationStatus.PENDING
                    || Status == InstallationStatus.DOWNLOADING
                    || Status == InstallationStatus.INSTALLING;
            }
        }

        void SendToggleInstallationStatusMessage()
        {
            Messenger.Default.Send(GenericActionMessage.TOGGLEINSTALLATIONSTATUS);
        }
    }
}
