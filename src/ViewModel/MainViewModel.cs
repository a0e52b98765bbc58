/*
 * Tracks which page the main window shows. It starts at DEVICESELECTION and switches whenever a
 * ChangePageMessage is broadcast.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;

namespace WebInstaller.ViewModel
{
    /// <summary>
    /// Backs the main window: the page it shows, changed by ChangePageMessage.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        public MainViewModel()
        {
            Messenger.Default.Register<ChangePageMessage>(this, message => CurrentPage = message.Page);
        }

        public const string CurrentPagePropertyName = "CurrentPage";
        private Page _currentPage = Page.DEVICESELECTION;
        public Page CurrentPage
        {
            get
            {
                return _currentPage;
            }
            set
            {
                // Set raises PropertyChanged only when the value differs, so re-sending the
                // current page notifies nothing.
                Set(CurrentPagePropertyName, ref _currentPage, value);
            }
        }
    }
}
