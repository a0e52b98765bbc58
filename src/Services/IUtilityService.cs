using System.Collections.Async;
using System.Threading;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    public interface IUtilityService
    {
        /// <summary>
        /// Yields a copy of each utility of the model's series, bound to the model.
        /// </summary>
        IAsyncEnumerable<Utility> GetUtilities(DeviceModel model, CancellationToken ct);
    }
}
