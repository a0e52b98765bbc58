/*
 * Stages of installing a component or utility. Each stage except NOTINSTALLED has a
 * LocalizedDescription naming the resource key of its display text.
 */
using WebInstaller.LocalizationResources;

namespace WebInstaller.Model
{
    public enum InstallationStatus
    {
        /// <summary>
        /// NOTINSTALLED has no description, so Utility.StatusText finds no attribute for it and
        /// shows an empty string.
        /// </summary>
        NOTINSTALLED,
        [LocalizedDescription("PENDING", typeof(Resource))]
        PENDING,
        [LocalizedDescription("DOWNLOADING", typeof(Resource))]
        DOWNLOADING,
        [LocalizedDescription("INSTALLING", typeof(Resource))]
        INSTALLING,
        [LocalizedDescription("INSTALLED", typeof(Resource))]
        INSTALLED,
        [LocalizedDescription("HIGHER_VERSION_INSTALLED", typeof(Resource))]
        HIGHERVERSIONINSTALLED,
        [LocalizedDescription("UPGRADEABLE", typeof(Resource))]
        UPGRADEABLE,
        [LocalizedDescription("FAILED", typeof(Resource))]
        FAILED
    }
}
