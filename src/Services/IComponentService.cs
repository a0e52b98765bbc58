using System.Collections.Async;
using System.Threading;
using System.Threading.Tasks;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IComponentService
    {
        /// <summary>
        /// Reads again what is installed on this machine, which GetComponents compares against.
        /// </summary>
        Task RefreshInstalledList(CancellationToken ct);

        /// <summary>
        /// Yields a fresh copy of each component of the model's series, bound to the model.
        /// </summary>
        IAsyncEnumerable<Component> GetComponents(DeviceModel model, CancellationToken ct);
    }
}
