/*
 * Tests Prerequisite.IsInstalled: names other than a .NET Framework pass their result through,
 * while framework names are judged against the Release value under the framework's setup key in
 * the local machine registry. The test writes that value itself and puts the registry back
 * afterwards.
 */
using Microsoft.Win32;
using WebInstaller.Model;
using Xunit;

namespace WebInstaller.Tests
{
    public class PrerequisiteTests
    {
        const string FrameworkKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        [Fact]
        public void IsInstalled_KeepsOtherResultsAndChecksDotNetAgainstTheRegistry()
        {
            // A non-framework name returns the result it was given, here 5.
            Assert.Equal(5, Prerequisite.IsInstalled("KX DRIVER", 5));

            // Mono keeps an emulated registry, so the test writes the framework's release there.
            var existed = Registry.LocalMachine.OpenSubKey(FrameworkKey) != null;
            // CreateSubKey also opens an existing key; the old Release value is kept so it can be
            // restored.
            var key = Registry.LocalMachine.CreateSubKey(FrameworkKey);
            var previous = key.GetValue("Release");
            key.SetValue("Release", (int)DotNetUtils.DotNetRelease.NET48);
            try
            {
                // With a 4.8 release written, 4.8 and 4.7.2 count as met (1) whatever result is
                // passed, and 4.8.1 comes back as 8 even when 1 is passed.
                Assert.Equal(1, Prerequisite.IsInstalled("Microsoft .NET Framework 4.8", 8));
                Assert.Equal(1, Prerequisite.IsInstalled("Microsoft .NET Framework 4.7.2", 8));
                Assert.Equal(8, Prerequisite.IsInstalled("Microsoft .NET Framework 4.8.1", 1));
            }
            finally
            {
                // The key is deleted only when this test created it.
                if (previous != null)
                {
                    key.SetValue("Release", previous);
                }
                key.Close();
                if (!existed)
                {
                    Registry.LocalMachine.DeleteSubKey(FrameworkKey);
                }
            }
        }
    }
}
