/*
 * Runs the install, package and utility-preparation progress view models end to end with a
 * PackageService reading local file URLs that ServiceTests.MakePackage builds. A run starts when
 * its message arrives and goes on asynchronously, so each test polls with Until. Every component
 * id starts with this instance's _id, which lets Dispose remove just the folders this test made
 * under the installer's temp root and the package folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.Services;
using WebInstaller.ViewModel;
using Xunit;

namespace WebInstaller.Tests
{
    public class ProgressViewModelTests : IDisposable
    {
        /// <summary>
        /// Both are unique per test instance, so tests leave each other's files alone.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "progress-" + Guid.NewGuid().ToString("N"));
        readonly string _id = Guid.NewGuid().ToString("N");

        public ProgressViewModelTests()
        {
            Messenger.Reset();
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // After deleting this test's folders a root is removed only when nothing else is left
            // in it.
            Directory.Delete(_folder, true);
            foreach (var root in new[] { Path.Combine(Path.GetTempPath(), "WebInstaller"), PackagingProgressViewModel.PackageFolder })
            {
                foreach (var made in Directory.Exists(root) ? Directory.GetDirectories(root, _id + "*") : new string[0])
                {
                    Directory.Delete(made, true);
                }
                if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any())
                {
                    Directory.Delete(root);
                }
            }
        }

        /// <summary>
        /// The id is _id plus a suffix, so two components in one test get separate folders.
        /// </summary>
        Component Component(string suffix, string url)
        {
            return new Component { Id = _id + suffix, Name = "KX DRIVER", Version = "1.0", PackageUrl = url, EntryPoint = "setup.exe" };
        }

        /// <summary>
        /// Polls every 50 ms and fails the test once 30 seconds pass without done turning true.
        /// </summary>
        static async Task Until(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                await Task.Delay(50);
            }
        }

        [Fact]
        public async Task Install_RunsEachPackageAndFailsAMissingOne()
        {
            var installed = Component("a", ServiceTests.MakePackage(_folder, "driver", 0));
            // Points at a zip that is never written, so its install must fail.
            var missing = Component("b", new Uri(Path.Combine(_folder, "missing.zip")).AbsoluteUri);
            var viewModel = new InstallationProgressViewModel(new PackageService());

            Messenger.Default.Send(new InstallComponentsMessage(new[] { installed, missing }));
            // IsInstalling is already true when Send returns, and Finish stays disabled until the
            // run ends.
            Assert.True(viewModel.IsInstalling);
            Assert.False(viewModel.FinishCommand.CanExecute(null));
            await Until(() => !viewModel.IsInstalling);

            // Items keep the order of the message, and each status is written back to its
            // component too.
            Assert.Equal(new[] { InstallationStatus.INSTALLED, InstallationStatus.FAILED }, viewModel.InstallationItems.Select(i => i.Status).ToArray());
            Assert.Equal(InstallationStatus.INSTALLED, installed.Status);
            Assert.Equal(InstallationStatus.FAILED, missing.Status);
            Assert.True(viewModel.FinishCommand.CanExecute(null));
        }

        [Fact]
        public async Task Package_ExtractsEachComponentAndEachUtilityFromTheUtilityPageIntoThePackageFolder()
        {
            var url = ServiceTests.MakePackage(_folder, "driver", 0);
            var viewModel = new PackagingProgressViewModel(new PackageService());

            Messenger.Default.Send(new PackageComponentsMessage(new[] { Component("a", url) }));
            await Until(() => !viewModel.IsPackaging);
            Assert.Equal(PackagingStatus.PACKAGED, viewModel.PackagingItems.Single().Status);

            var model = new DeviceModel("LP 2040", "127.0.0.9");
            model.Utilities.Add(new Utility { Id = _id + "b", Name = "Scan to SMB", PackageUrl = url, EntryPoint = "setup.exe", IsSelected = true });
            // A null utility service is enough here: only the package command is used.
            var utilityPage = new UtilitySelectionViewModel(null);
            utilityPage.DeviceModels.Add(model);
            // The packaging view model built above receives this second message and replaces its
            // items, so only the utility is listed afterwards.
            utilityPage.PackagePageCommand.Execute(null);
            await Until(() => !viewModel.IsPackaging);

            Assert.Equal(new[] { "Scan to SMB" }, viewModel.PackagingItems.Select(i => i.Component.Name));
            Assert.Equal(PackagingStatus.PACKAGED, viewModel.PackagingItems.Single().Status);
            // Each package is unpacked into a folder named after its component id under the
            // package folder.
            Assert.True(File.Exists(Path.Combine(PackagingProgressViewModel.PackageFolder, _id + "a", "setup.exe")));
            Assert.True(File.Exists(Path.Combine(PackagingProgressViewModel.PackageFolder, _id + "b", "setup.exe")));
        }

        [Fact]
        public async Task Prepare_InstallsTheUtility()
        {
            var utility = new Utility { Id = _id, Name = "Scan to SMB", PackageUrl = ServiceTests.MakePackage(_folder, "smb", 0), EntryPoint = "setup.exe" };
            var viewModel = new UtilityPreperationProgressViewModel(new PackageService());

            Messenger.Default.Send(new PrepareUtilitiesMessage(new[] { utility }));
            await Until(() => !viewModel.IsPreparing);

            // A prepared utility is marked installed and can no longer be ticked.
            Assert.Equal(InstallationStatus.INSTALLED, utility.Status);
            Assert.False(utility.IsCheckable);
        }
    }
}
