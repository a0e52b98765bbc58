/*
 * Tests the device, component and utility selection view models through the messages they send and
 * receive. The constructor records every page change and every selection message in _sent in
 * arrival order, so assertions index it by position. Model builds device models whose components
 * point back to them, and GatedUtilityService lets a test decide when each utility retrieval ends
 * and inspect the model and token of each request.
 */
using System.Collections.Async;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.Services;
using WebInstaller.ViewModel;
using Xunit;

namespace WebInstaller.Tests
{
    public class SelectionViewModelTests
    {
        /// <summary>
        /// Holds pages and selection lists mixed, in the order they arrived.
        /// </summary>
        readonly List<object> _sent = new List<object>();

        public SelectionViewModelTests()
        {
            Messenger.Reset();
            Messenger.Default.Register<ChangePageMessage>(this, m => _sent.Add(m.Page));
            // The selections are lazy: they are read as the receivers would, on arrival.
            Messenger.Default.Register<InstallComponentsMessage>(this, m => _sent.Add(m.Components.ToList()));
            Messenger.Default.Register<PackageComponentsMessage>(this, m => _sent.Add(m.Components.ToList()));
            Messenger.Default.Register<PrepareUtilitiesMessage>(this, m => _sent.Add(m.Utilities.ToList()));
        }

        static DeviceModel Model(string name, string address, params Component[] components)
        {
            // The series takes the model's name, and components get version "1.0" unless one is
            // given.
            var model = new DeviceModel(name, address) { Series = new DeviceSeries { Name = name } };
            foreach (var component in components)
            {
                component.DeviceModel = model;
                component.Version = component.Version ?? "1.0";
                model.Components.Add(component);
            }
            return model;
        }

        /// <summary>
        /// Serves empty utility sequences that end when the test opens their gate, or at once for a
        /// cancelled token; it records each request.
        /// </summary>
        class GatedUtilityService : IUtilityService
        {
            /// <summary>
            /// The three lists run in parallel: index n describes the n-th GetUtilities call.
            /// </summary>
            public readonly List<DeviceModel> Models = new List<DeviceModel>();
            public readonly List<CancellationToken> Tokens = new List<CancellationToken>();
            public readonly List<TaskCompletionSource<bool>> Gates = new List<TaskCompletionSource<bool>>();

            public IAsyncEnumerable<Utility> GetUtilities(DeviceModel model, CancellationToken ct)
            {
                var gate = new TaskCompletionSource<bool>();
                Models.Add(model);
                Tokens.Add(ct);
                Gates.Add(gate);
                return new AsyncEnumerable<Utility>(async yield =>
                {
                    // The token is checked when enumeration starts: a run that is already
                    // cancelled ends at once, without waiting at the gate.
                    if (!ct.IsCancellationRequested)
                    {
                        await gate.Task.ConfigureAwait(false);
                    }
                });
            }

            /// <summary>
            /// Opens a gate on a thread of its own, off the test's synchronization context, so the
            /// run waiting at it goes on there, up to its next wait, before this returns.
            /// </summary>
            public void Open(int request)
            {
                // The index is the request's position in Gates, starting from the first call.
                var thread = new Thread(() => Gates[request].SetResult(true));
                thread.Start();
                thread.Join();
            }
        }

        [Fact]
        public void AddCustomDeviceMessage_ListsTheConfiguredDeviceSelectedAndIgnoresAnEmptyOne()
        {
            // Null services are enough, as this test only sends the add-device message.
            var viewModel = new DeviceSelectionViewModel(null, null);
            var raised = new List<bool>();
            viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == DeviceSelectionViewModel.HasSelectedDevicesPropertyName)
                {
                    raised.Add(viewModel.HasSelectedDevices);
                }
            };

            // A model with no name or address is ignored.
            Messenger.Default.Send(new AddCustomDeviceMessage(new DeviceModel()));
            Assert.Empty(viewModel.Devices);

            var device = new DeviceModel { Name = "LP 2040", Address = "127.0.0.9", OriginalAddress = "127.0.0.9" };
            // The configured device is listed as the same instance, ticked and typed CUSTOM, and
            // HasSelectedDevices is raised with true.
            Messenger.Default.Send(new AddCustomDeviceMessage(device));
            Assert.Same(device, viewModel.Devices.Single());
            Assert.True(device.IsSelected);
            Assert.Equal(DeviceType.CUSTOM, device.Type);
            Assert.True(raised.Last());
        }

        [Fact]
        public void SelectingAComponent_DisablesItsSameNamedSiblingsAndTheUtilityUnderOtherModels()
        {
            var monitor = new Component { Name = "Status Monitor", Type = ComponentType.UTIL };
            var olderMonitor = new Component { Name = "Status Monitor", Type = ComponentType.UTIL, Version = "0.9" };
            var printer = new Component { Name = "KX DRIVER", Type = ComponentType.PRINTER };
            var otherPrinter = new Component { Name = "KX DRIVER", Type = ComponentType.PRINTER };
            var monitorElsewhere = new Component { Name = "Status Monitor", Type = ComponentType.UTIL };
            var viewModel = new ComponentSelectionViewModel(null);
            viewModel.DeviceModels.Add(Model("LP 2040", "127.0.0.9", monitor, olderMonitor, printer, otherPrinter));
            viewModel.DeviceModels.Add(Model("MF 2554", "127.0.0.10", monitorElsewhere));

            // Ticking a UTIL disables same-named ones in its own model and in other models;
            // ticking a PRINTER leaves its same-named sibling enabled.
            monitor.IsSelected = true;
            printer.IsSelected = true;
            Assert.False(olderMonitor.IsEnabled);
            Assert.False(monitorElsewhere.IsEnabled);
            Assert.True(otherPrinter.IsEnabled);
            Assert.True(viewModel.HasSelectedComponents);

            // Unticking the utility enables its same-named siblings again.
            monitor.IsSelected = false;
            Assert.True(olderMonitor.IsEnabled);
            Assert.True(monitorElsewhere.IsEnabled);
        }

        [Fact]
        public void Prerequisites_AreTickedAndLockedThenReleased_AndInstalledOnesOnlyInPackageMode()
        {
            var driver = new Component { Name = "KX DRIVER", Type = ComponentType.PRINTER };
            var scan = new Component { Name = "Scan Utility", PrerequisiteComponents = new List<string> { "KX DRIVER" } };
            var monitor = new Component { Name = "Status Monitor", PrerequisiteComponents = new List<string> { "KX DRIVER" } };
            var viewModel = new ComponentSelectionViewModel(null);
            viewModel.DeviceModels.Add(Model("LP 2040", "127.0.0.9", driver, scan, monitor));

            // Both components need the driver; it stays ticked, locked and marked as prerequisite
            // while either of them is still ticked.
            scan.IsSelected = true;
            monitor.IsSelected = true;
            scan.IsSelected = false;
            Assert.True(driver.IsSelected && driver.IsPrerequisite);
            Assert.False(driver.IsEnabled);
            Assert.False(driver.IsCheckable);

            // Once the last component that needs it is unticked, the driver is released and
            // enabled again.
            monitor.IsSelected = false;
            Assert.False(driver.IsSelected || driver.IsPrerequisite);
            Assert.True(driver.IsEnabled);

            // An installed prerequisite is not ticked, until package mode is on and scan is
            // assigned as ticked again.
            driver.Status = InstallationStatus.INSTALLED;
            scan.IsSelected = true;
            Assert.False(driver.IsSelected);
            viewModel.IsPackageModeEnabled = true;
            scan.IsSelected = true;
            Assert.True(driver.IsSelected && driver.IsPrerequisite);
        }

        [Fact]
        public void FilterKey_FiltersModelsAndComponentsFromThreeCharacters()
        {
            var viewModel = new ComponentSelectionViewModel(null);
            viewModel.DeviceModels.Add(Model("LP 2040", "127.0.0.9", new Component { Name = "KX DRIVER" }, new Component { Name = "Status Monitor" }));
            viewModel.DeviceModels.Add(Model("MF 2554", "127.0.0.10", new Component { Name = "TWAIN Driver", Version = "2.5" }));

            // Keys shorter than three characters leave the very same list in place.
            viewModel.FilterKey = "lp";
            Assert.Same(viewModel.DeviceModels, viewModel.FilteredDeviceModels);
            // A key matching a model name keeps all its components; the count 2 is LP 2040's.
            viewModel.FilterKey = "2040";
            Assert.Equal(new[] { 2 }, viewModel.FilteredDeviceModels.Select(m => m.Components.Count));
            // Matching ignores case and picks components from every model.
            viewModel.FilterKey = "driver";
            Assert.Equal(new[] { "KX DRIVER", "TWAIN Driver" }, viewModel.FilteredDeviceModels.SelectMany(m => m.Components).Select(c => c.Name));
            // Filtering builds new models, so the original keeps both components.
            Assert.Equal(2, viewModel.DeviceModels[0].Components.Count);
            viewModel.FilterKey = "";
            Assert.Same(viewModel.DeviceModels, viewModel.FilteredDeviceModels);
        }

        [Fact]
        public void NextAndPackagePage_SendThePageAndTheSelection()
        {
            var driver = new Component { Name = "KX DRIVER" };
            var installed = new Component { Name = "FONTS", Status = InstallationStatus.INSTALLED };
            var viewModel = new ComponentSelectionViewModel(null);
            viewModel.DeviceModels.Add(Model("LP 2040", "127.0.0.9", driver, installed, new Component { Name = "Status Monitor" }));
            // The driver is ticked normally; the installed one through SetIsSelectedWithoutToggle
            // and flagged as prerequisite.
            driver.IsSelected = true;
            installed.SetIsSelectedWithoutToggle(true);
            installed.IsPrerequisite = true;

            viewModel.NextPageCommand.Execute(null);
            viewModel.IsPackageModeEnabled = true;
            viewModel.PackagePageCommand.Execute(null);

            // The page goes out before its selection; installing sends only the driver, while
            // packaging also takes the installed component and clears its prerequisite flag.
            Assert.Equal(Page.INSTALLATIONPROGRESS, _sent[0]);
            Assert.Equal(new[] { driver }, _sent[1]);
            Assert.Equal(Page.PACKAGINGPROGRESS, _sent[2]);
            Assert.Equal(new[] { driver, installed }, _sent[3]);
            Assert.False(installed.IsPrerequisite);
        }

        [Fact]
        public void UtilitySelection_FiltersAndSendsTheSelectedUtilities()
        {
            var model = new DeviceModel("LP 2040", "127.0.0.9");
            var smb = new Utility { Name = "Scan to SMB", Version = "1.0" };
            model.Utilities.Add(smb);
            model.Utilities.Add(new Utility { Name = "Quick Network Setup", Version = "2.1" });
            var viewModel = new UtilitySelectionViewModel(null);
            viewModel.DeviceModels.Add(model);

            // Filtering matches utility names and ignores case; a key that matches nothing leaves
            // no models at all.
            viewModel.FilterKey = "smb";
            Assert.Equal(new[] { "Scan to SMB" }, viewModel.FilteredDeviceModels.Single().Utilities.Select(u => u.Name));
            viewModel.FilterKey = "zzz";
            Assert.Empty(viewModel.FilteredDeviceModels);
            viewModel.FilterKey = "";
            Assert.Same(viewModel.DeviceModels, viewModel.FilteredDeviceModels);

            smb.IsSelected = true;
            Assert.True(viewModel.HasSelectedUtilities);
            // Next sends the utilities to prepare; packaging sends the same selection as a list of
            // components.
            viewModel.NextPageCommand.Execute(null);
            Assert.Equal(Page.UTILITYPREPERATIONPROGRESS, _sent[0]);
            Assert.Equal(new[] { smb }, _sent[1]);
            viewModel.PackagePageCommand.Execute(null);
            Assert.Equal(Page.PACKAGINGPROGRESS, _sent[2]);
            Assert.Equal(new[] { "Scan to SMB" }, ((List<Component>)_sent[3]).Select(c => c.Name));
        }

        [Fact]
        public void UtilityRetrieval_RestartsOnTheListedModels_AndACancelledRunStaysOutOfTheNext()
        {
            var service = new GatedUtilityService();
            var viewModel = new UtilitySelectionViewModel(service);
            var first = Model("LP 2040", "127.0.0.9");
            var second = Model("MF 2554", "127.0.0.10");
            viewModel.DeviceModels.Add(first);
            viewModel.DeviceModels.Add(second);

            // The start message asks only for the first model, whose request waits at gate 0, and
            // leaves DeviceModels as it is.
            Messenger.Default.Send(GenericActionMessage.STARTRETRIEVEUTILITIES);
            Assert.Equal(new[] { first, second }, viewModel.DeviceModels);
            // Going back, then asking for both models, starts a second run at request 1 while the
            // first still waits.
            viewModel.PrevPageCommand.Execute(null);
            Messenger.Default.Send(new RetrieveUtilitiesMessage(new[] { first, second }));
            // Released, the first run moves on to the second model with its token already
            // cancelled, so request 2 ends at once.
            service.Open(0);

            Assert.Equal(new[] { first, first, second }, service.Models);
            Assert.True(service.Tokens[2].IsCancellationRequested);
            // The cancelled run's end does not clear IsRetrieving, since the second run still
            // waits at gate 1.
            Assert.True(viewModel.IsRetrieving);
            // The second run reaches the second model as request 3, with a live token, and
            // retrieval is over once that gate opens.
            service.Open(1);
            service.Open(3);
            Assert.False(service.Tokens[3].IsCancellationRequested);
            Assert.False(viewModel.IsRetrieving);
        }
    }
}
