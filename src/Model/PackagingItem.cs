/*
 * Tracks one component's progress through packaging for display. Each Status assignment re-raises
 * StatusText and IsPackagingOngoing and broadcasts TOGGLEPACKAGINGSTATUS. ToString returns the
 * component's name.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using System.ComponentModel;
using WebInstaller.Messages;

namespace WebInstaller.Model
{
    public class PackagingItem : ViewModelBase
    {
        public Component Component { get; set; }

        /// <summary>
        /// Raises no notification of its own; it reaches the UI only when StatusText is re-read
        /// after a Status change.
        /// </summary>
        public float DownloadPercentage { get; set; }

        public PackagingItem(Component component, PackagingStatus status)
        {
            this.Component = component;
            // Assigning the field directly keeps construction free of notifications and messages.
            this._status = status;
        }

        public PackagingItem(Component component)
            : this(component, PackagingStatus.PENDING)
        {

        }

        PackagingStatus _status;
        public const string StatusPropertyName = "Status";
        public PackagingStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                // The packaging message is sent on every assignment, even when the status does not
                // change.
                Set(ref _status, value);
                RaisePropertyChanged(StatusTextPropertyName);
                RaisePropertyChanged(IsPackagingOngoingPropertyName);
                SendTogglePackagingStatusMessage();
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

                // While downloading the percentage is appended, e.g. "D 42.5%".
                if (Status == PackagingStatus.DOWNLOADING)
                {
                    return string.Format("{0} {1}%", text, DownloadPercentage);
                }
                else
                {
                    return text;
                }
            }
        }

        public const string IsPackagingOngoingPropertyName = "IsPackagingOngoing";
        public bool IsPackagingOngoing
        {
            get
            {
                // Pending, downloading and packaging count as ongoing; any other status ends it.
                return Status == PackagingStatus.PENDING
                    || Status == PackagingStatus.DOWNLOADING
                    || Status == PackagingStatus.PACKAGING;
            }
        }

        void SendTogglePackagingStatusMessage()
        {
            Messenger.Default.Send(GenericActionMessage.TOGGLEPACKAGINGSTATUS);
        }

        public override string ToString()
        {
            return this.Component.Name;
        }
    }
}
