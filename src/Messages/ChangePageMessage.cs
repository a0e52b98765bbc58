namespace WebInstaller.Messages
{
    /// <summary>
    /// Asks the main window to show another page.
    /// </summary>
    public class ChangePageMessage
    {
        public ChangePageMessage(Page page)
        {
            Page = page;
        }

        public Page Page { get; private set; }
    }
}
