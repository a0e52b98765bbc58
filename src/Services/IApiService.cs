using System.Collections.Generic;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IApiService
    {
        /// <summary>
        /// The catalogue of supported models, each with its series' components and utilities.
        /// </summary>
        Task<IEnumerable<DeviceModel>> GetSupportedDevices();
    }
}
