/*
 * Tracks one component's progress through uninstallation for display. Each Status assignment
 * re-raises StatusText and IsUninstallationOngoing and broadcasts TOGGLEUNINSTALLATIONSTATUS, so
 * listeners can follow every item.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using System.ComponentModel;
using WebInstaller.Messages;

namespace WebInstaller.Model
{
    public class UninstallationItem : ViewModelBase
    {
        public Component Component { get; set; }

        public UninstallationItem(Component component, UninstallationStatus status)
        {
            this.Component = component;
            // Writing the field directly means construction sends no notifications or messages.
            this._status = status;
        }

        public UninstallationItem(Component component)
            : this(component, UninstallationStatus.PENDING)
        {

        }

        UninstallationStatus _status;
        public const string StatusPropertyName = "Status";
        public UninstallationStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                // The uninstallation message is sent on every assignment, even when the status is
                // unchanged.
                Set(ref _status, value);
                RaisePropertyChanged(StatusTextPropertyName);
                RaisePropertyChanged(IsUninstallationOngoingPropertyName);
                SendToggleUninstallationStatusMessage();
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

                // An enum field without a Description attribute gives an empty string.
                return attributes.Length == 0 ? string.Empty : attributes[0].Description;
            }
        }

        public const string IsUninstallationOngoingPropertyName = "IsUninstallationOngoing";
        public bool IsUninstallationOngoing
        {
            get
            {
                // Only pending and uninstalling count as ongoing; every other status ends the
                // process.
                return Status == UninstallationStatus.PENDING
                    || Status == UninstallationStatus.UNINSTALLING;
            }
        }

        void SendToggleUninstallationStatusMessage()
        {
            Messenger.Default.Send(GenericActionMessage.TOGGLEUNINSTALLATIONSTATUS);
        }
    }
}
