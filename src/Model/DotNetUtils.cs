using Microsoft.Win32;

namespace WebInstaller.Model
{
    public static class DotNetUtils
    {
        /// <summary>
        /// .NET Framework 4.5 and later, valued by the lowest Release number each one writes.
        /// </summary>
        public enum DotNetRelease
        {
            NET45 = 378389,
            NET451 = 378675,
            NET452 = 379893,
            NET46 = 393295,
            NET461 = 394254,
            NET462 = 394802,
            NET47 = 460798,
            NET471 = 461308,
            NET472 = 461808,
            NET48 = 528040,
            NET481 = 533320
        }

        /// <summary>
        /// True when the installed framework's Release is at least the wanted one; false when no
        /// 4.5 or later framework is recorded.
        /// </summary>
        public static bool IsCompatible(DotNetRelease release)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                object installed = key?.GetValue("Release");
                return installed is int && (int)installed >= (int)release;
            }
        }
    }
}
