namespace WebInstaller.Model
{
    /// <summary>
    /// NETWORK for a device found by discovery, CUSTOM for one configured by hand.
    /// </summary>
    public enum DeviceType
    {
        NETWORK,
        CUSTOM
    }
}
