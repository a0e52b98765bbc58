using System.Collections.Generic;
using WebInstaller.Model;

namespace WebInstaller.Messages
{
    /// <summary>
    /// Asks the utility page to list the utilities of these devices.
    /// </summary>
    public class RetrieveUtilitiesMessage
    {
        public RetrieveUtilitiesMessage(IEnumerable<DeviceModel> models)
        {
            Models = models;
        }

        public IEnumerable<DeviceModel> Models { get; private set; }
    }
}
