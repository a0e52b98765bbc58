using System.Collections.Generic;
using WebInstaller.Model;

namespace WebInstaller.Messages
{
    /// <summary>
    /// Asks the component page to list the components of these devices.
    /// </summary>
    public class RetrieveComponentsMessage
    {
        public RetrieveComponentsMessage(IEnumerable<DeviceModel> models)
        {
            Models = models;
        }

        public IEnumerable<DeviceModel> Models { get; private set; }
    }
}
