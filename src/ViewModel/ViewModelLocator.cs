using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;

namespace WebInstaller.ViewModel
{
    /// <summary>
    /// Registers the services and view models in SimpleIoc and hands the view models to the
    /// views, which bind to its properties through the Locator resource.
    /// </summary>
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
        }
    }
}
