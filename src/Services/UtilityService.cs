/*
 * Turns each utility the catalogue lists for a model's series into a fresh copy for that model,
 * yielded one at a time. Cancellation is checked before each copy.
 */
using System.Collections.Async;
using System.Threading;
using Newtonsoft.Json;
using WebInstaller.Model;

namespace WebInstaller.Services
{
    /// <summary>
    /// Offers the utilities of a model's series, each a copy bound to that model.
    /// </summary>
    public class UtilityService : IUtilityService
    {
        public IAsyncEnumerable<Utility> GetUtilities(DeviceModel model, CancellationToken ct)
        {
            return new AsyncEnumerable<Utility>(async yield =>
            {
                foreach (var offered in model.Series.Utilities)
                {
                    if (ct.IsCancellationRequested)
                    {
                        yield.Break();
                    }

                    // The JSON round trip gives each device its own IsSelected and Status.
                    // DeviceModel is ignored by JSON, so it is set again on the copy.
                    var utility = JsonConvert.DeserializeObject<Utility>(JsonConvert.SerializeObject(offered));
                    utility.DeviceModel = model;
                    await yield.ReturnAsync(utility);
                }
            });
        }
    }
}
