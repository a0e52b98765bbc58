/*
 * Tests for the installer's services, run against local file URLs, a scratch folder and uninstall
 * entries written to the registry. Each test gets its own temporary folder. Dispose deletes that
 * folder, resets the shared ApiUrl setting and removes every registry entry that Install recorded.
 * ComponentService needs RefreshInstalledList called before GetComponents so that statuses reflect
 * the registry. MakePackage builds a real executable so that PackageService can be tested through
 * download, extraction and running.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Async;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp;
using Microsoft.Win32;
using WebInstaller.Model;
using WebInstaller.Properties;
using WebInstaller.Services;
using Xunit;

namespace WebInstaller.Tests
{
    /// <summary>
    /// xUnit builds a fresh instance for each test, so the constructor and Dispose bracket every
    /// single test.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// A GUID in "N" form makes the folder name unique, so tests never share or clobber each
        /// other's files.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "services-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the registry entry names created by Install, so Dispose can delete exactly those
        /// keys.
        /// </summary>
        readonly List<string> _entries = new List<string>();

        public ServiceTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
            // Settings.Default is shared across tests, and the catalogue test points ApiUrl at a
            // temp file, so it is put back here.
            Settings.Default.ApiUrl = "http://localhost:8080/devices.json";
            foreach (var entry in _entries)
            {
                Registry.LocalMachine.DeleteSubKey(UninstallKey + entry);
            }
        }

        /// <summary>
        /// Writes an installed entry into Mono's emulated registry; Dispose removes it.
        /// </summary>
        void Install(string entry, string version)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey + entry))
            {
                key.SetValue("DisplayVersion", version);
            }
            _entries.Add(entry);
        }

        /// <summary>
        /// Drains an async sequence into a list, keeping the order in which items were yielded.
        /// </summary>
        static async Task<List<T>> Collect<T>(IAsyncEnumerable<T> items)
        {
            var result = new List<T>();
            await items.ForEachAsync(item => result.Add(item));
            return result;
        }

        [Fact]
        public async Task GetSupportedDevices_ReadsTheModelsWithTheirSeries()
        {
            // The second model omits Id, DeviceId, Image and the Wi-Fi flag, so the service must
            // also accept models with missing fields.
            var catalogue = Path.Combine(_folder, "devices.json");
            File.WriteAllText(catalogue, @"[
                { ""Name"": ""LP 2040"", ""DeviceId"": ""lp-2040"", ""Image"": ""lp.png"", ""IsWifiAutoSetupCapable"": true,
                  ""Series"": { ""Id"": ""lp"", ""Name"": ""LP_Series"", ""Components"": [ { ""Name"": ""KX DRIVER"", ""Version"": ""2.1"" } ],
                                ""Utilities"": [ { ""Name"": ""Scan to SMB"", ""Version"": ""2.0"" } ] } },
                { ""Name"": ""MF 2554"", ""Series"": { ""Name"": ""MF_Series"", ""Components"": [], ""Utilities"": [] } } ]");
            // A file URI lets ApiService read the catalogue from disk instead of over HTTP.
            Settings.Default.ApiUrl = new Uri(catalogue).AbsoluteUri;

            var models = (await new ApiService().GetSupportedDevices()).ToList();

            Assert.Equal(new[] { "LP 2040", "MF 2554" }, models.Select(m => m.Name));
            Assert.True(models[0].IsWifiAutoSetupCapable);
            Assert.Equal("lp.png", models[0].Image);
            // The series name "LP_Series" is expected to come out with its underscore turned into
            // a space.
            Assert.Equal("LP Series", models[0].Series.CleanName);
            Assert.Equal("KX DRIVER", models[0].Series.Components.Single().Name);
            Assert.Equal("Scan to SMB", models[0].Series.Utilities.Single().Name);
        }

        [Fact]
        public async Task GetComponents_YieldsCopiesBoundToTheModelWithTypeAndInstalledStatus()
        {
            // Against the offered versions: 2.1 vs 2.1.0 should count as equal, 3.0 vs 2.0 as
            // higher installed, 1.9.5 vs 2.0 as upgradeable, and "WI Test Absent" as not
            // installed.
            Install("WI Test Same", "2.1");
            Install("WI Test Newer", "3.0");
            Install("WI Test Older", "1.9.5");
            var offered = new[]
            {
                new Component { Name = "KX DRIVER", FullDriverName = "LP Series KX", Version = "2.1.0", RegKeyName = "WI Test Same" },
                new Component { Name = "TWAIN Driver", FullDriverName = "LP Series TWAIN Driver", Version = "2.0", RegKeyName = "WI Test Newer" },
                new Component { Name = "Status Monitor", Type = ComponentType.UTIL, Version = "2.0", RegKeyName = "WI Test Older",
                    Prerequisites = new List<Prerequisite> { new Prerequisite { Name = "KX DRIVER", Result = 5 } } },
                new Component { Name = "Print Center", Version = "1.0", RegKeyName = "WI Test Absent" }
            };
            var model = new DeviceModel("LP 2040", "127.0.0.9") { Series = new DeviceSeries { Name = "LP_Series", Components = offered } };
            var service = new ComponentService();

            // Loads the registry state that GetComponents uses to set each component's Status.
            await service.RefreshInstalledList(CancellationToken.None);
            var components = await Collect(service.GetComponents(model, CancellationToken.None));

            Assert.Equal(offered.Select(c => c.Name), components.Select(c => c.Name));
            Assert.All(components, c => Assert.Same(model, c.DeviceModel));
            // Every yielded component must be a new object, not one of the offered instances.
            Assert.DoesNotContain(components, c => offered.Contains(c));
            // The expected types: a KX driver name gives PRINTER, a TWAIN driver name gives
            // SCANNER, an explicit UTIL is kept, and a component with no driver name becomes APP.
            Assert.Equal(new[] { ComponentType.PRINTER, ComponentType.SCANNER, ComponentType.UTIL, ComponentType.APP }, components.Select(c => c.Type).ToArray());
            Assert.Equal(new[] { InstallationStatus.INSTALLED, InstallationStatus.HIGHERVERSIONINSTALLED, InstallationStatus.UPGRADEABLE, InstallationStatus.NOTINSTALLED },
                components.Select(c => c.Status).ToArray());
            // The copy must keep its prerequisites, including their Result values.
            Assert.Equal(5, components[2].Prerequisites.Single().Result);
        }

        [Fact]
        public async Task GetUtilities_YieldsCopiesBoundToTheModel()
        {
            var offered = new List<Utility> { new Utility { Name = "Scan to SMB", EnglishName = "Scan to SMB", Version = "2.0" } };
            var model = new DeviceModel("MF 2554", "127.0.0.9") { Series = new DeviceSeries { Name = "MF_Series", Utilities = offered } };

            var utilities = await Collect(new UtilityService().GetUtilities(model, CancellationToken.None));

            Assert.Equal("Scan to SMB", utilities.Single().EnglishName);
            Assert.Same(model, utilities.Single().DeviceModel);
            // The service must hand back a copy rather than the series' own Utility object.
            Assert.NotSame(offered[0], utilities.Single());
        }

        /// <summary>
        /// Zips a program compiled here that exits with exitCode as setup.exe, and gives the zip's URL.
        /// </summary>
        internal static string MakePackage(string folder, string name, int exitCode)
        {
            var content = Path.Combine(folder, name);
            Directory.CreateDirectory(content);
            // The exit code is spliced into the source, so exitCode 3 compiles to "return 3;".
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(content, "setup.exe") },
                "static class Setup { static int Main() { return " + exitCode + "; } }");
            // Fails fast with the compiler's messages instead of a later missing-file error.
            Assert.Empty(compiled.Errors);
            var zip = Path.Combine(folder, name + ".zip");
            ZipFile.CreateFromDirectory(content, zip);
            // The source folder is removed so that only the zip remains to be downloaded.
            Directory.Delete(content, true);
            return new Uri(zip).AbsoluteUri;
        }

        [Fact]
        public async Task PackageService_DownloadsExtractsAndRunsAProgram()
        {
            var url = MakePackage(_folder, "package", 3);
            var service = new PackageService();
            var progress = new List<float>();

            var file = await service.DownloadAsync(url, Path.Combine(_folder, "downloads"), progress.Add);
            service.Extract(file, Path.Combine(_folder, "extracted"));
            // Extracting a second time over existing files must not throw.
            service.Extract(file, Path.Combine(_folder, "extracted"));

            // Progress is reported as percentages and must finish at 100.
            Assert.Equal(100, progress.Last());
            // RunAsync must return the program's exit code, the 3 given to MakePackage.
            Assert.Equal(3, await service.RunAsync(Path.Combine(_folder, "extracted", "setup.exe")));
            // A URL to a file that does not exist must make the download fail.
            await Assert.ThrowsAnyAsync<Exception>(() => service.DownloadAsync(new Uri(Path.Combine(_folder, "missing.zip")).AbsoluteUri, _folder, progress.Add));
        }
    }
}
