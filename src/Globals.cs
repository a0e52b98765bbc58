using WebInstaller.ViewModel;

namespace WebInstaller
{
    /// <summary>
    /// Program-wide state shared by models, services and view models.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// True when the program runs to maintain what is installed rather than to install.
        /// </summary>
        public static bool IsForMaintenanceFlow { get; set; }

        /// <summary>
        /// The SNMP settings that discovery reads and the settings dialog edits.
        /// </summary>
        public static SNMPSettingsViewModel SNMPSettingsVM { get; } = new SNMPSettingsViewModel();
    }
}
