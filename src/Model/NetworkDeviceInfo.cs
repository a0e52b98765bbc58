/*
 * Plain record of a device found on the network; ToString shows model, IP address and Wi-Fi
 * support but leaves out HostName.
 */
namespace WebInstaller.Model
{
    public class NetworkDeviceInfo
    {
        public string ModelName { get; set; }

        public string IPAddress { get; set; }

        public string HostName { get; set; }
        
        public bool IsWifiSupported { get; set; }

        public override string ToString()
        {
            return string.Format("[ModelName]: {0} [IPAddress]: {1} [IsWifiSupported]: {2}",
                ModelName, IPAddress, IsWifiSupported);
        }
    }
}
