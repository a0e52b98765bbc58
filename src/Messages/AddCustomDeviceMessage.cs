using WebInstaller.Model;

namespace WebInstaller.Messages
{
    /// <summary>
    /// Carries the device configured in the custom device dialog.
    /// </summary>
    public class AddCustomDeviceMessage
    {
        public AddCustomDeviceMessage(DeviceModel device)
        {
            Device = device;
        }

        public DeviceModel Device { get; private set; }
    }
}
