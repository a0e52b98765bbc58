using System.Collections.Generic;
using WebInstaller.Model;

namespace WebInstaller.Messages
{
    /// <summary>
    /// Hands the chosen utilities to the preparation page.
    /// </summary>
    public class PrepareUtilitiesMessage
    {
        public PrepareUtilitiesMessage(IEnumerable<Utility> utilities)
        {
            Utilities = utilities;
        }

        public IEnumerable<Utility> Utilities { get; private set; }
    }
}
