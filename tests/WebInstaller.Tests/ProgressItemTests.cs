/*
 * Tests installation, packaging and uninstallation progress items: their status text, their
 * ongoing flag, and that each Status assignment, a repeated one included, broadcasts one
 * GenericActionMessage. The invariant culture keeps "42.5" printed with a dot.
 */
using System.Globalization;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;
using WebInstaller.Model;
using Xunit;

namespace WebInstaller.Tests
{
    public class ProgressItemTests
    {
        /// <summary>
        /// Both are shared between Count and the handler it registers, which counts only messages
        /// equal to the expected one.
        /// </summary>
        int _broadcasts;
        GenericActionMessage _expected;

        public ProgressItemTests()
        {
            Messenger.Reset();
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        void Count(GenericActionMessage expected)
        {
            _expected = expected;
            // The test object is the recipient, so the messenger reset in the next test's
            // constructor drops this handler.
            Messenger.Default.Register<GenericActionMessage>(this, message => _broadcasts += message == _expected ? 1 : 0);
        }

        [Fact]
        public void InstallationItem_ShowsThePercentageWhileDownloadingAndBroadcastsEveryAssignment()
        {
            Count(GenericActionMessage.TOGGLEINSTALLATIONSTATUS);
            // Setting the percentage in the initializer broadcasts nothing; a new item reads
            // "Pending" and counts as ongoing.
            var item = new InstallationItem(new Component { Name = "KX DRIVER" }) { DownloadPercentage = 42.5f };
            Assert.Equal(0, _broadcasts);
            Assert.True(item.IsInstallationOngoing);
            Assert.Equal("Pending", item.StatusText);

            // Two identical assignments give two broadcasts, so a repeat is not filtered out.
            item.Status = InstallationStatus.DOWNLOADING;
            item.Status = InstallationStatus.DOWNLOADING;
            Assert.Equal("Downloading 42.5%", item.StatusText);
            Assert.Equal(2, _broadcasts);
            item.Status = InstallationStatus.INSTALLING;
            Assert.True(item.IsInstallationOngoing);
            // FAILED ends the ongoing state, while INSTALLING keeps it.
            item.Status = InstallationStatus.FAILED;
            Assert.False(item.IsInstallationOngoing);
            Assert.Equal("Failed", item.StatusText);
            // A NOTINSTALLED item shows empty text, even with no component.
            Assert.Equal("", new InstallationItem(null, InstallationStatus.NOTINSTALLED).StatusText);
        }

        [Fact]
        public void PackagingItem_ShowsThePercentageWhileDownloadingAndBroadcastsEveryAssignment()
        {
            Count(GenericActionMessage.TOGGLEPACKAGINGSTATUS);
            // A whole percentage prints without decimals, "7%".
            var item = new PackagingItem(new Component { Name = "KX DRIVER" }) { DownloadPercentage = 7 };
            Assert.True(item.IsPackagingOngoing);

            item.Status = PackagingStatus.DOWNLOADING;
            Assert.Equal("Downloading 7%", item.StatusText);
            item.Status = PackagingStatus.PACKAGING;
            Assert.True(item.IsPackagingOngoing);
            item.Status = PackagingStatus.PACKAGED;
            item.Status = PackagingStatus.PACKAGED;
            Assert.False(item.IsPackagingOngoing);
            Assert.Equal("Packaged", item.StatusText);
            // Four assignments, the repeated PACKAGED included, give four broadcasts.
            Assert.Equal(4, _broadcasts);
            // ToString returns the component's name.
            Assert.Equal("KX DRIVER", item.ToString());
        }

        [Fact]
        public void UninstallationItem_TracksItsStatusAndBroadcastsEveryAssignment()
        {
            Count(GenericActionMessage.TOGGLEUNINSTALLATIONSTATUS);
            // A new uninstallation item counts as ongoing until UNINSTALLED; three assignments
            // here give three broadcasts.
            var item = new UninstallationItem(new Component { Name = "KX DRIVER" });
            Assert.True(item.IsUninstallationOngoing);

            item.Status = UninstallationStatus.UNINSTALLING;
            Assert.True(item.IsUninstallationOngoing);
            Assert.Equal("Uninstalling", item.StatusText);
            item.Status = UninstallationStatus.UNINSTALLED;
            item.Status = UninstallationStatus.UNINSTALLED;
            Assert.False(item.IsUninstallationOngoing);
            Assert.Equal("Uninstalled", item.StatusText);
            Assert.Equal(3, _broadcasts);
        }
    }
}
