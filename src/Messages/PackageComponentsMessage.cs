using System.Collections.Generic;
using WebInstaller.Model;

namespace WebInstaller.Messages
{
    /// <summary>
    /// Hands the components chosen for packaging to the packaging page.
    /// </summary>
    public class PackageComponentsMessage
    {
        public PackageComponentsMessage(IEnumerable<Component> components)
        {
            Components = components;
        }

        public IEnumerable<Component> Components { get; private set; }
    }
}
