/*
 * Tests Component as the installer pages use it: how FullDriverName is classified against the
 * device model, how CompareVersion orders dotted versions, and how checkability, status text and
 * selection follow the status, unmet prerequisites, the prerequisite flag and the package-mode
 * broadcast. The package-mode part needs components built after the reset in the constructor,
 * because they react to messages sent on the default messenger.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;
using WebInstaller.Model;
using Xunit;

namespace WebInstaller.Tests
{
    public class ComponentTests
    {
        public ComponentTests()
        {
            // Reset swaps in a fresh default messenger, so components built by earlier tests no
            // longer react to the package-mode messages sent here.
            Messenger.Reset();
        }

        /// <summary>
        /// Builds a component bound to a model, since RetrieveType reads both FullDriverName and
        /// DeviceModel.
        /// </summary>
        static Component Driver(string fullDriverName, DeviceModel model)
        {
            return new Component { Name = "Driver", FullDriverName = fullDriverName, DeviceModel = model };
        }

        [Fact]
        public void RetrieveType_ClassifiesByDriverName()
        {
            var model = new DeviceModel("LP 2040 (B)", "127.0.0.9");

            // A name holding "Generic Series KX", even with a "(2)" copy suffix, or holding the
            // model's own name counts as a printer.
            Assert.Equal(ComponentType.PRINTER, Driver("Generic Series KX", model).RetrieveType());
            Assert.Equal(ComponentType.PRINTER, Driver("Generic Series KX (2)", model).RetrieveType());
            Assert.Equal(ComponentType.PRINTER, Driver("Vendor LP 2040 (B)", model).RetrieveType());
            // "TWAIN" and "WIA" mark scanners; any other name, such as "Status Monitor", is
            // expected to be APP.
            Assert.Equal(ComponentType.SCANNER, Driver("Generic TWAIN Driver", model).RetrieveType());
            Assert.Equal(ComponentType.SCANNER, Driver("LP 2040 (B) WIA Driver #2", model).RetrieveType());
            Assert.Equal(ComponentType.APP, Driver("Status Monitor", model).RetrieveType());
            // Without a model even a printer-looking name comes out as APP, and Type reads APP
            // afterwards.
            var app = Driver("Generic Series KX", null);
            Assert.Equal(ComponentType.APP, app.RetrieveType());
            Assert.Equal(ComponentType.APP, app.Type);
        }

        [Fact]
        public void CompareVersion_IgnoresATrailingZeroAndSignsFromTheArgument()
        {
            // A trailing ".0" is ignored: "2.0" against "2" and "1.2.0" against "1.2" both give 0.
            Assert.Equal(0, new Component { Version = "2.0" }.CompareVersion(new Component { Version = "2" }));
            Assert.Equal(0, new Component { Version = "1.2.0" }.CompareVersion(new Component { Version = "1.2" }));
            // Parts compare as numbers, so 10 is higher than 2; the result is positive when the
            // argument is higher and negative when it is lower, as "3.0.9" against "3.1" shows.
            Assert.True(new Component { Version = "1.2" }.CompareVersion(new Component { Version = "1.10" }) > 0);
            Assert.True(new Component { Version = "3.1" }.CompareVersion(new Component { Version = "3.0.9" }) < 0);
        }

        [Fact]
        public void IsCheckableAndStatusText_FollowStatusPrerequisitesAndPackageMode()
        {
            var installed = new Component { Status = InstallationStatus.INSTALLED };
            // Result 8 stands for a prerequisite that is not met, which blocks checking and
            // replaces the status text.
            var unmet = new Component { Prerequisites = new List<Prerequisite> { new Prerequisite { Name = "Driver", Result = 8 } } };
            var prerequisite = new Component { IsPrerequisite = true };
            var upgradeable = new Component { Status = InstallationStatus.UPGRADEABLE };

            Assert.False(installed.IsCheckable);
            Assert.True(installed.IsStatusTextShown);
            Assert.Equal("Installed", installed.StatusText);
            Assert.False(unmet.IsCheckable);
            Assert.Equal("Prerequisites not met", unmet.StatusText);
            Assert.False(prerequisite.IsCheckable);
            Assert.True(upgradeable.IsCheckable);
            Assert.True(upgradeable.IsStatusTextShown);
            Assert.Equal("Upgradeable", upgradeable.StatusText);
            Assert.Equal("Higher version installed", new Component { Status = InstallationStatus.HIGHERVERSIONINSTALLED }.StatusText);
            // A fresh component with no status shows no status text.
            Assert.False(new Component().IsStatusTextShown);

            installed.IsSelected = true;
            // In package mode installed and unmet components become checkable and installed ones
            // hide their status text, while a prerequisite stays locked and the selection made
            // before is kept.
            Messenger.Default.Send(new SetPackageModeMessage(true));
            Assert.True(installed.IsCheckable);
            Assert.True(unmet.IsCheckable);
            Assert.False(prerequisite.IsCheckable);
            Assert.False(installed.IsStatusTextShown);
            Assert.True(installed.IsSelected);

            // Leaving package mode locks the installed component again and also clears its
            // selection.
            Messenger.Default.Send(new SetPackageModeMessage(false));
            Assert.False(installed.IsCheckable);
            Assert.False(installed.IsSelected);
        }
    }
}
