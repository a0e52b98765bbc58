/*
 * Sets up the container that the wizard's views and view models draw from. The constructor first
 * points ServiceLocator at SimpleIoc, then maps each service interface to its class, then
 * registers the view models; the properties below only read back from the container.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using WebInstaller.Services;

namespace WebInstaller.ViewModel
{
    /// <summary>
    /// Registers the services and view models in SimpleIoc and hands the view models to the
    /// views, which bind to its properties through the Locator resource. The view models are
    /// created at once, so that each hears the messages meant for it before its page is shown.
    /// </summary>
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            // The properties below go through ServiceLocator.Current, which has no container to
            // answer from until this provider is set.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // A view model whose constructor takes one of these interfaces receives the class
            // mapped here, so swapping an implementation is a one-line change.
            SimpleIoc.Default.Register<ISNMPDiscoveryService, SNMPV1DiscoveryService>();
            SimpleIoc.Default.Register<IApiService, ApiService>();
            SimpleIoc.Default.Register<IComponentService, ComponentService>();
            SimpleIoc.Default.Register<IUtilityService, UtilityService>();
            SimpleIoc.Default.Register<IPortManagerService, PortManagerService>();
            SimpleIoc.Default.Register<IPackageService, PackageService>();

            // Creating at registration resolves each constructor's parameters from the services
            // above, which is why those are registered first.
            SimpleIoc.Default.Register<MainViewModel>(true);
            SimpleIoc.Default.Register<DeviceSelectionViewModel>(true);
            SimpleIoc.Default.Register<AddCustomDeviceViewModel>(true);
            SimpleIoc.Default.Register<ComponentSelectionViewModel>(true);
            SimpleIoc.Default.Register<UtilitySelectionViewModel>(true);
            SimpleIoc.Default.Register<InstallationProgressViewModel>(true);
            SimpleIoc.Default.Register<PackagingProgressViewModel>(true);
            SimpleIoc.Default.Register<UtilityPreperationProgressViewModel>(true);
        }

        /// <summary>
        /// SimpleIoc hands back the same default instance on each call, so every binding to Main
        /// shares one view model.
        /// </summary>
        public MainViewModel Main => ServiceLocator.Current.GetInstance<MainViewModel>();

        public DeviceSelectionViewModel DeviceSelection => ServiceLocator.Current.GetInstance<DeviceSelectionViewModel>();

        public AddCustomDeviceViewModel AddCustomDevice => ServiceLocator.Current.GetInstance<AddCustomDeviceViewModel>();

        public ComponentSelectionViewModel ComponentSelection => ServiceLocator.Current.GetInstance<ComponentSelectionViewModel>();

        public UtilitySelectionViewModel UtilitySelection => ServiceLocator.Current.GetInstance<UtilitySelectionViewModel>();

        public InstallationProgressViewModel InstallationProgress => ServiceLocator.Current.GetInstance<InstallationProgressViewModel>();

        public PackagingProgressViewModel PackagingProgress => ServiceLocator.Current.GetInstance<PackagingProgressViewModel>();

        public UtilityPreperationProgressViewModel UtilityPreperationProgress => ServiceLocator.Current.GetInstance<UtilityPreperationProgressViewModel>();
    }
}
