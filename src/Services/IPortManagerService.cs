using System.Collections.Generic;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IPortManagerService
    {
        /// <summary>
        /// The printer ports of this machine's spooler.
        /// </summary>
        IEnumerable<PortInfo> GetInstalledPorts();

        /// <summary>
        /// Adds a standard TCP/IP port named name that prints to address.
        /// </summary>
        Task AddNetworkPort(string name, string address);
    }
}
