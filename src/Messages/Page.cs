namespace WebInstaller.Messages
{
    /// <summary>
    /// The wizard's pages, as named by ChangePageMessage.
    /// </summary>
    public enum Page
    {
        DEVICESELECTION,
        COMPONENTSELECTION,
        UTILITYSELECTION,
        INSTALLATIONPROGRESS,
        PACKAGINGPROGRESS,
        UTILITYPREPERATIONPROGRESS
    }
}
