/*
 * Stages of removing an item, each with a resource key for its localized text. FAILED and PENDING
 * share keys with the other status enums.
 */
using WebInstaller.LocalizationResources;

namespace WebInstaller.Model
{
    public enum UninstallationStatus
    {
        [LocalizedDescription("PENDING", typeof(Resource))]
        PENDING,
        [LocalizedDescription("UNINSTALLING", typeof(Resource))]
        UNINSTALLING,
        [LocalizedDescription("UNINSTALLED", typeof(Resource))]
        UNINSTALLED,
        [LocalizedDescription("FAILED", typeof(Resource))]
        FAILED
    }
}
