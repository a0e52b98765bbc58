/*
 * Tests DeviceModel: the select-all command over components or, when there are any, utilities; the
 * display name and address under the host-name-as-port toggle and the maintenance flow; which
 * addresses count as network ports; and equality by name, series and original address. Toggle
 * messages go through the default messenger, which each test starts fresh.
 */
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;
using WebInstaller.Model;
using Xunit;

namespace WebInstaller.Tests
{
    public class DeviceModelTests
    {
        public DeviceModelTests()
        {
            Messenger.Reset();
        }

        [Fact]
        public void SelectAllCommand_TogglesCheckableComponentsOnly()
        {
            // The installed component is not checkable, so select-all must skip it.
            var model = new DeviceModel("LP 2040", "127.0.0.9");
            var first = new Component { Name = "KX DRIVER" };
            var second = new Component { Name = "Status Monitor" };
            var installed = new Component { Name = "FONTS", Status = InstallationStatus.INSTALLED };
            model.Components.Add(first);
            model.Components.Add(second);
            model.Components.Add(installed);

            Assert.False(model.IsAllSelected);
            model.SelectAllCommand.Execute(null);
            Assert.True(first.IsSelected && second.IsSelected);
            Assert.False(installed.IsSelected);
            // Only checkable components count: all are reported selected although the installed
            // one is not.
            Assert.True(model.IsAllSelected);

            // A second run with everything ticked clears the selection.
            model.SelectAllCommand.Execute(null);
            Assert.False(first.IsSelected || second.IsSelected);

            // With both checkable components disabled it still reads true; once no component is
            // enabled at all, it reads false.
            first.IsEnabled = false;
            second.IsEnabled = false;
            Assert.True(model.IsAllSelected);
            installed.IsEnabled = false;
            Assert.False(model.IsAllSelected);
        }

        [Fact]
        public void SelectAllCommand_WithUtilities_LeavesComponentsAlone()
        {
            var model = new DeviceModel("LP 2040", "127.0.0.9");
            var component = new Component { Name = "KX DRIVER" };
            var utility = new Utility { Name = "Scan to SMB" };
            var installed = new Utility { Name = "Quick Network Setup", Status = InstallationStatus.INSTALLED };
            model.Components.Add(component);
            model.Utilities.Add(utility);
            model.Utilities.Add(installed);

            // When the model has utilities, select-all works on them alone and leaves the
            // component unticked.
            model.SelectAllCommand.Execute(null);

            Assert.True(utility.IsSelected);
            Assert.False(installed.IsSelected);
            Assert.False(component.IsSelected);
            Assert.True(model.IsAllSelected);

            var raised = 0;
            // Counts change notifications for IsAllSelected only, to show that unticking a utility
            // raises exactly one.
            model.PropertyChanged += (s, e) => raised += e.PropertyName == DeviceModel.IsAllSelectedPropertyName ? 1 : 0;
            utility.IsSelected = false;
            Assert.Equal(1, raised);
            Assert.False(model.IsAllSelected);
        }

        [Fact]
        public void DisplayAddress_ShowsTheHostNameOfASelectedDeviceWhileHostNameAsPortIsOn()
        {
            // The name is percent-encoded, "%20" being a space; the address set here becomes the
            // original address.
            var model = new DeviceModel("LP%202040", "127.0.0.9") { HostName = "printer-a" };
            // Moving the device changes Address but not the original address, which the display
            // name keeps showing.
            model.Address = "127.0.0.10";

            Assert.Equal("LP 2040 (127.0.0.9)", model.DisplayName);
            // With the toggle on, the host name appears only once the device is selected;
            // DisplayAddress keeps the original address both ways.
            Messenger.Default.Send(GenericActionMessage.TOGGLEUSEHOSTNAMEASPORTNAMEON);
            Assert.Equal("127.0.0.9", model.DisplayAddress);
            model.IsSelected = true;
            Assert.Equal("LP 2040 (printer-a)", model.DisplayName);
            Messenger.Default.Send(GenericActionMessage.TOGGLEUSEHOSTNAMEASPORTNAMEOFF);
            Assert.Equal("127.0.0.9", model.DisplayAddress);

            // The maintenance flow shows the current Address instead; the finally resets the
            // global, which every test shares.
            Globals.IsForMaintenanceFlow = true;
            try
            {
                Assert.Equal("127.0.0.10", model.DisplayAddress);
            }
            finally
            {
                Globals.IsForMaintenanceFlow = false;
            }
            // A model made without an address has no display name.
            Assert.Null(new DeviceModel { Name = "LP 2040" }.DisplayName);
        }

        [Fact]
        public void IsNetwork_AcceptsAddressesAndHostNamesOnlyWhileHostNameAsPortIsOn()
        {
            // An empty address and IPv4 or IPv6 literals are network ports; a host name is one
            // only while the toggle is on.
            Assert.True(new DeviceModel("LP 2040", "").IsNetwork);
            Assert.True(new DeviceModel("LP 2040", "127.0.0.9").IsNetwork);
            Assert.True(new DeviceModel("LP 2040", "::1").IsNetwork);
            var named = new DeviceModel("LP 2040", "printer-a");
            var usb = new DeviceModel("LP 2040", "USB001");
            var wsd = new DeviceModel("LP 2040", "WSD-1:2");
            Assert.False(named.IsNetwork);

            Messenger.Default.Send(GenericActionMessage.TOGGLEUSEHOSTNAMEASPORTNAMEON);
            Assert.True(named.IsNetwork);
            // USB and WSD port names stay non-network even with the toggle on.
            Assert.False(usb.IsNetwork);
            Assert.False(wsd.IsNetwork);
        }

        [Fact]
        public void Equals_ComparesNameSeriesAndOriginalAddress()
        {
            var series = new DeviceSeries { Name = "LP_20-40" };
            var model = new DeviceModel("LP 2040", "127.0.0.9") { Series = series };
            // Equal despite another Address and another series instance, because the original
            // address and the series name match.
            var moved = new DeviceModel("LP 2040", "127.0.0.9") { Series = new DeviceSeries { Name = "LP_20-40" }, Address = "127.0.0.10" };

            Assert.True(model.Equals(moved));
            // A different original address, a different series name, or a series missing on either
            // side makes them unequal, and so does null.
            Assert.False(model.Equals(new DeviceModel("LP 2040", "127.0.0.10") { Series = series }));
            Assert.False(model.Equals(new DeviceModel("LP 2040", "127.0.0.9") { Series = new DeviceSeries { Name = "LP_20" } }));
            Assert.False(model.Equals(new DeviceModel("LP 2040", "127.0.0.9")));
            Assert.False(model.Equals(null));
            Assert.False(new DeviceModel("LP 2040", "127.0.0.9").Equals(model));
            Assert.False(new DeviceModel { Name = "LP 2040", Series = series }.Equals(model));
            Assert.False(new DeviceModel().Equals(model));
            // Distinct keeps one of the two, so their hash codes agree as well as Equals.
            Assert.Single(new[] { model, moved }.Distinct());
        }
    }
}
