namespace WebInstaller.Messages
{
    /// <summary>
    /// Switches every component between install and package mode.
    /// </summary>
    public class SetPackageModeMessage
    {
        public SetPackageModeMessage(bool packageMode)
        {
            PackageMode = packageMode;
        }

        public bool PackageMode { get; private set; }
    }
}
