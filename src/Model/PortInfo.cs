/*
 * Plain holder for a port's name and description.
 */
namespace WebInstaller.Model
{
    public class PortInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
