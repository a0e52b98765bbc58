using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using WebInstaller.Model;
using WebInstaller.Properties;
using WebInstaller.Services;
using Xunit;
using SnmpMessenger = Lextm.SharpSnmpLib.Messaging.Messenger;

namespace WebInstaller.Tests
{
    public class SNMPV1DiscoveryServiceTests : IDisposable
    {
        const string ModelOid = ".1.3.6.1.4.1.1347.43.5.1.1.1.1";
        const string HostNameOid = ".1.3.6.1.4.1.1347.40.10.1.1.5.1";
        const string WifiOid = ".1.3.6.1.4.1.1347.40.43.1.1.1.1";

        readonly string _folder = Path.Combine(Path.GetTempPath(), "snmp-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> _agents = new List<Process>();

        public SNMPV1DiscoveryServiceTests()
        {
            Directory.CreateDirectory(_folder);
        }

        /// <summary>
        /// Starts Debian's snmpd on address:161. With printer objects, a pass script answers them.
        /// </summary>
        void StartAgent(string address, params string[] objects)
        {
            var config = Path.Combine(_folder, address + ".conf");
            // Each agent listens only on its own address, with community "public" readable from
            // any source.
            var lines = new List<string> { "agentAddress udp:" + address + ":161", "rocommunity public default" };
            if (objects.Length > 0)
            {
                var script = Path.Combine(_folder, address + ".sh");
                // Each "oid=value" becomes a case branch printing the OID, the type "string" and
                // the value, the three lines snmpd's pass protocol expects for a get.
                var answers = string.Join("", objects.Select(o => o.Split('=')).Select(o => string.Format("  {0}) printf '%s\\nstring\\n%s\\n' \"$2\" '{1}';;\n", o[0], o[1])));
                // Calls other than a get (-g) and OIDs with no branch print nothing, so the agent
                // has no value for them.
                File.WriteAllText(script, "[ \"$1\" = -g ] || exit 0\ncase \"$2\" in\n" + answers + "esac\n");
                lines.Add("pass .1.3.6.1.4.1.1347 /bin/sh " + script);
            }
            File.WriteAllText(config, string.Join("\n", lines) + "\n");
            // Runs in the foreground, logs to /dev/null, reads only the given config (-C) and
            // writes a pid file named after the address.
            var start = new ProcessStartInfo("/usr/sbin/snmpd", string.Format("-f -Lf /dev/null -C -c {0} -p {1}.pid", config, Path.Combine(_folder, address)))
            {
                UseShellExecute = false
            };
            // Each agent its own folder: snmpd keeps the pass script's last output in a cache
            // file there, which agents sharing a folder would read from one another.
            start.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = Directory.CreateDirectory(Path.Combine(_folder, address)).FullName;
            _agents.Add(Process.Start(start));
            // Waits until the agent answers sysDescr: 200 ms per try, 100 ms between tries; the
            // filter lets the 51st failure through.
            var sysDescr = new List<Variable> { new Variable(new ObjectIdentifier(1, 3, 6, 1, 2, 1, 1, 1, 0)) };
            var endpoint = new IPEndPoint(IPAddress.Parse(address), 161);
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    SnmpMessenger.Get(VersionCode.V1, endpoint, new OctetString("public"), sysDescr, 200);
                    return;
                }
                catch (Exception) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            foreach (var agent in _agents)
            {
                // WaitForExit makes sure the agent has stopped before its folder is deleted.
                agent.Kill();
                agent.WaitForExit();
            }
            Directory.Delete(_folder, true);
            Settings.Default.AdditionalIPs = "";
        }

        [Fact]
        public async Task DiscoverAllAsync_FindsPrintersOfTheSubnetAndOfTheAdditionalRanges()
        {
            // The first agent answers wifi with 1; the second has no wifi object, so it is
            // expected as False.
            StartAgent("127.0.0.2", ModelOid + "=LP 5526", HostNameOid + "=printer-two", WifiOid + "=1");
            StartAgent("127.0.0.3", ModelOid + "=MF 2554", HostNameOid + "=printer-three");
            // This agent answers only standard objects, so it must not be reported.
            StartAgent("127.0.0.4");
            StartAgent("127.0.1.5", ModelOid + "=LP 2040", HostNameOid + "=printer-far");
            Settings.Default.AdditionalIPs = "127.0.1.4-127.0.1.6";

            var found = new List<NetworkDeviceInfo>();
            await new SNMPV1DiscoveryService().DiscoverAllAsync(IPAddress.Parse("127.0.0.1"), CancellationToken.None)
                .ForEachAsync(device => found.Add(device));

            // Sorting by address makes the check independent of the order in which the agents
            // answer.
            var byAddress = found.OrderBy(d => d.IPAddress).Select(d => d.IPAddress + " " + d.ModelName + " " + d.HostName + " " + d.IsWifiSupported);
            Assert.Equal(new[]
            {
                "127.0.0.2 LP 5526 printer-two True",
                "127.0.0.3 MF 2554 printer-three False",
                "127.0.1.5 LP 2040 printer-far False"
            }, byAddress);
        }
    }
}
