using System.Collections.Generic;
using WebInstaller.Model;

namespace WebInstaller.Messages
{
    /// <summary>
    /// Hands the components chosen for installation to the installation page.
    /// </summary>
    public class InstallComponentsMessage
    {
        public InstallComponentsMessage(IEnumerable<Component> components)
        {
            Components = components;
        }

        public IEnumerable<Component> Components { get; private set; }
    }
}
