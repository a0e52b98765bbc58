using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using Serilog;
using WebInstaller.Properties;

namespace WebInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Applies the language of the settings to texts and numbers, and starts the file log in
        /// the user's local application data.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            var culture = new CultureInfo(Settings.Default.Language);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebInstaller", "logs", "WebInstaller-.log");
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(logFile, rollingInterval: RollingInterval.Day)
                .CreateLogger();
            Log.Information("WebInstaller starting in {Language}", culture.Name);

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
