using System.Collections.Async;
using System.Net;
using System.Threading;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface ISNMPDiscoveryService
    {
        /// <summary>
        /// Yields the printers that answer SNMP in the /24 around address and in the additional
        /// ranges of the settings.
        /// </summary>
        IAsyncEnumerable<NetworkDeviceInfo> DiscoverAllAsync(IPAddress address, CancellationToken ct);
    }
}
