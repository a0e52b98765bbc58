using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using WebInstaller.Model;
using WebInstaller.Properties;

namespace WebInstaller.Services
{
    /// <summary>
    /// Reads the catalogue of supported models from Settings.ApiUrl: a JSON array of models, each
    /// with its series, components and utilities. WebClient serves http and file URLs alike.
    /// </summary>
    public class ApiService : IApiService
    {
        public async Task<IEnumerable<DeviceModel>> GetSupportedDevices()
        {
            Log.Debug("Retrieving supported devices from {ApiUrl}", Settings.Default.ApiUrl);
            using (var client = new WebClient())
            {
                var json = await client.DownloadStringTaskAsync(Settings.Default.ApiUrl);
                return JsonConvert.DeserializeObject<List<DeviceModel>>(json);
            }
        }
    }
}
