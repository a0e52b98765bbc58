using WebInstaller.Model;

namespace WebInstaller.Messages
{
    /// <summary>
    /// Carries a component whose selection has just changed.
    /// </summary>
    public class SelectComponentMessage
    {
        public SelectComponentMessage(Component component)
        {
            Component = component;
        }

        public Component Component { get; private set; }
    }
}
