/*
 * Stages of packaging a component, from queued through done or failed. Each stage names the
 * resource key of its localized text, and some keys are shared with InstallationStatus.
 */
using WebInstaller.LocalizationResources;

namespace WebInstaller.Model
{
    public enum PackagingStatus
    {
        [LocalizedDescription("PENDING", typeof(Resource))]
        PENDING,
        [LocalizedDescription("DOWNLOADING", typeof(Resource))]
        DOWNLOADING,
        [LocalizedDescription("PACKAGING", typeof(Resource))]
        PACKAGING,
        [LocalizedDescription("PACKAGED", typeof(Resource))]
        PACKAGED,
        [LocalizedDescription("FAILED", typeof(Resource))]
        FAILED
    }
}
