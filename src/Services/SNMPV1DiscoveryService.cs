/*
 * Finds SNMP-responding devices that report a model name and streams each one as a
 * NetworkDeviceInfo through an async enumerable. For an ordinary address it probes, all in
 * parallel, every address sharing that address's first three dotted octets plus any configured
 * extra ranges. It yields results in completion order and adds a Wi-Fi check and a host name to
 * each hit. For an IPv6 multicast address it sends one SNMPv1 get to the group and then queries
 * each endpoint that replies. Every request uses the read community from Globals.SNMPSettingsVM,
 * and most helpers turn timeouts and socket errors into null or false results rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Serilog;
using WebInstaller.Model;
using WebInstaller.Properties;
using System.Collections.Async;

namespace WebInstaller.Services
{
    /// <summary>
    /// Implements ISNMPDiscoveryService with SNMP version 1 only and holds no instance state, so
    /// every call builds its own endpoints, community and variable lists.
    /// </summary>
    public class SNMPV1DiscoveryService : ISNMPDiscoveryService
    {
        /// <summary>
        /// Standard SNMP agent port; every request, unicast or multicast, targets it.
        /// </summary>
        public const int UDPPort = 161;
        /// <summary>
        /// Sentinel source port: ReceiveAsync returns a fake loopback endpoint with this port on
        /// timeout, cancellation or a disposed socket, and ReceiveAllAsync stops as soon as it sees
        /// it. A real reply whose source port had this value would end the loop the same way.
        /// </summary>
        public const int UnusedPort = 8;
        public const int UselessBytes = 48;
        /// <summary>
        /// Milliseconds; used as the wait for each SNMP reply and for each multicast receive, so a
        /// silent host costs at most this long per request, except during host-name retries.
        /// </summary>
        public const int DiscoveryTimeout = 3000;
        /// <summary>
        /// Returns a lazy sequence; nothing is sent until the caller starts enumerating it.
        /// </summary>
        public IAsyncEnumerable<NetworkDeviceInfo> DiscoverAllAsync(IPAddress address, CancellationToken ct)
        {
            Log.Debug($"Discover All via SNMPv2: {address}...");
            return new AsyncEnumerable<NetworkDeviceInfo>(
                async yield =>
                {
                    try
                    {
                        // Checked once up front; later checks happen per device inside the loops,
                        // so a cancellation during a pending request takes effect only when the
                        // next item arrives.
                        if (ct.IsCancellationRequested)
                            yield.Break();

                        // Unicast path: every candidate address gets its own request; only IPv6
                        // multicast addresses take the single-send path below.
                        if (!address.IsIPv6Multicast)
                        {
                            await SendAllAsync(address, DiscoveryTimeout, ct).ForEachAsync(async device =>
                            {
                                if (ct.IsCancellationRequested)
                                    yield.Break();

                                await yield.ReturnAsync(device);
                            });
                        }
                        else
                        {
                            
                           // Socket of the target's address family, owned by this block and
                           // disposed once the receive loop finishes.
                           using (var udpClient = new UdpClient(address.AddressFamily))
                            {
                                var endpoint = new IPEndPoint(address, UDPPort);
                                udpClient.EnableBroadcast = true;
                                IList<Variable> variables = new List<Variable>
                                {
                                    new Variable(new ObjectIdentifier(1, 3, 6, 1, 2, 1, 43, 5, 1, 1, 3, 1))
                                };

                                // One request with the next request id is sent once; replies from
                                // any number of group members are then read from the same socket.
                                var snmp = new GetRequestMessage(Messenger.NextRequestId, VersionCode.V1, new OctetString(Globals.SNMPSettingsVM.ReadCommunity), variables).ToBytes();

                                await udpClient.SendAsync(snmp, snmp.Length, endpoint);

                                // waitAll is true, so replies keep being read until a receive
                                // times out and the sentinel endpoint ends the loop.
                                await ReceiveAllAsync(address, udpClient, DiscoveryTimeout, true, ct).ForEachAsync(async device =>
                                {
                                    await yield.ReturnAsync(device).ConfigureAwait(false);
                                });
                            }
                        }

                    }
                    catch (OperationCanceledException)
                    {
                        Log.Information("Cancelling discovery on {IPAddress}", address);
                    }
                    catch (SocketException se)
                    {
                        // Socket failures end this enumeration quietly after a warning, and the
                        // caller keeps whatever was already yielded.
                        Log.Warning(se, "There's a problem with socket {IPAddress} port {Port}, we will just continue though", address, UDPPort);
                    }
                    catch (Exception ex)
                    {
                        // Any other error is logged and rethrown to the consumer of the sequence.
                        Log.Error(ex, "Error when sending broadcast to this address {IPAddress} port {Port}", address, UDPPort);
                        throw ex;
                    }
                });
        }

        /// <summary>
        /// Reads UDP replies from udpClient one at a time and asks each sender directly for its
        /// model name and host name with blocking SNMP gets. Senders that give no model name are
        /// skipped. When waitAll is false, the do-while runs once, so only one reply is handled.
        /// </summary>
        private IAsyncEnumerable<NetworkDeviceInfo> ReceiveAllAsync(IPAddress address, UdpClient udpClient, int millisecondsTimeout, bool waitAll, CancellationToken ct)
        {
            return new AsyncEnumerable<NetworkDeviceInfo>(
                async yield =>
                {
                    try
                    {
                        do
                        {
                            if (ct.IsCancellationRequested)
                                yield.Break();

                            // Doesn't throw on timeout: a timed-out or cancelled wait comes back
                            // as the loopback sentinel endpoint checked next.
                            var receiveResult = await ReceiveAsync(address, udpClient, millisecondsTimeout, ct);

                            // This is just a cleanup message
                            if (receiveResult.RemoteEndPoint.Port == UnusedPort)
                                yield.Break();

                            var discoveredEndPoint = receiveResult.RemoteEndPoint.Address;
                            var modelName = "";
                            string hostname = null;
                            try
                            {
                                // GetModelName returns null on timeout or socket error, so reading
                                // ModelName throws here and the catch below skips that sender. The
                                // host name is only fetched after a model name was obtained.
                                modelName = GetModelName(discoveredEndPoint, millisecondsTimeout).ModelName;
                                hostname = GetHostName(discoveredEndPoint, millisecondsTimeout);
                            }
                            catch
                            {
                                Log.Warning($"Unable to get modelname for endpoint {discoveredEndPoint}, this is not a printing device");
                                continue;
                            }
                            // A device that answers with an empty model string is not reported
                            // either.
                            if (string.IsNullOrEmpty(modelName))
                            {
                                Log.Warning($"I found a probable device but it doesn't have a name {discoveredEndPoint}");
                                continue;
                            }

                            // The address string comes from the reply's source endpoint, not from
                            // the address the request was sent to.
                            await yield.ReturnAsync(new NetworkDeviceInfo() { IPAddress = discoveredEndPoint.ToString(), HostName = hostname, ModelName = modelName });
                        } while (waitAll);
                    }
                    catch (AsyncEnumerationCanceledException)
                    {
                        // Ignore this exception, it's expected due to cancellation
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error on receiving all results on address {IPAddress}", address);
                    }
                });
        }

        /// <summary>
        /// Starts one async model-name probe per candidate address up front, then drains them in
        /// completion order with Task.WhenAny, so fast responders are yielded first. For example, a
        /// sweep of 254 hosts starts 254 SNMP gets at once, and each ends after at most
        /// millisecondsTimeout with a model or null.
        /// </summary>
        private IAsyncEnumerable<NetworkDeviceInfo> SendAllAsync(IPAddress address, int millisecondsTimeout, CancellationToken ct)
        {
            return new AsyncEnumerable<NetworkDeviceInfo>(
                async yield =>
                {
                    var addresses = GetAllAddresses(address);
                    var tasks = new List<Task<NetworkDeviceInfo>>();
                    foreach (var ipAddress in addresses)
                    {
                        // Stops starting probes if cancelled; probes already started keep running.
                        if (ct.IsCancellationRequested)
                            yield.Break();

                        var task = GetModelNameAsync(ipAddress, millisecondsTimeout);
                        tasks.Add(task);
                    }

                    while (tasks.Any())
                    {
                        if (ct.IsCancellationRequested)
                            yield.Break();

                        // completedTask has already finished, so the second await only unwraps its
                        // result; GetModelNameAsync catches its own errors and yields a
                        // NetworkDeviceInfo or null.
                        var completedTask = await Task.WhenAny(tasks);
                        var result = await completedTask;

                        // Null means a timeout or error; an empty model name means the host
                        // answered but is not reported.
                        if (result != null && !string.IsNullOrEmpty(result.ModelName))
                        {

                            // The two follow-up queries run one after the other, and no further
                            // probe is looked at until both return. A host that ignores the
                            // host-name query holds the loop for up to 3000 + 3 × 15000 = 48000 ms
                            // with the default timeout.
                            result.IsWifiSupported = await IsWifiSupported(IPAddress.Parse(result.IPAddress), millisecondsTimeout);
                            result.HostName = await GetHostNameAsync(IPAddress.Parse(result.IPAddress), millisecondsTimeout, 3);
                            await yield.ReturnAsync(result);
                        }
                        // Removing the finished task lets the while loop end; otherwise WhenAny
                        // would keep returning the same task.
                        tasks.Remove(completedTask);
                    }
                });
        }


        /// <summary>
        /// Races one UDP receive against a delay of millisecondsTimeout. If data arrives first and
        /// the token isn't cancelled, it returns the real datagram. Otherwise it returns a one-byte
        /// result from loopback port UnusedPort, which callers treat as end of input. The losing
        /// receive task is left pending.
        /// </summary>
        private async Task<UdpReceiveResult> ReceiveAsync(IPAddress address, UdpClient udpClient, int millisecondsTimeout, CancellationToken ct)
        {
            try
            {
                Log.Debug($"ReceiveAsync: {address} - Starting...");
                var task = udpClient.ReceiveAsync();
                if (await Task.WhenAny(task, Task.Delay(millisecondsTimeout)) == task)
                {
                    // Cancellation wins even when a datagram has already arrived; that datagram is
                    // dropped.
                    if (ct.IsCancellationRequested)
                        return new UdpReceiveResult(new byte[1], new IPEndPoint(IPAddress.Loopback, UnusedPort));

                    Log.Debug($"ReceiveAsync: {address} - Finished");
                    return await task;
                }
            }
            catch (ObjectDisposedException)
            {
                // Whenever we timeout, the socket gets automatically disposed
                // Ignore the exception which is expected
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on receiving UDP Receive result on address {IPAddress}", address);
                throw ex;
            }

            // Returns an invalid port which the consumer will handle
            return new UdpReceiveResult(new byte[1], new IPEndPoint(IPAddress.Loopback, UnusedPort));
        }


        /// <summary>
        /// Sends one asynchronous SNMPv1 get and returns the address if a reply arrives within
        /// millisecondsTimeout, otherwise null. Socket errors also give null; other errors are
        /// logged and rethrown.
        /// </summary>
        private async Task<IPAddress> CheckIfAlive(IPAddress address, int millisecondsTimeout)
        {
            try
            {
                var version = VersionCode.V1;
                var endpoint = new IPEndPoint(address, UDPPort);
                var community = new OctetString(Globals.SNMPSettingsVM.ReadCommunity);
                var variables = new List<Variable>
                {
                    new Variable(new ObjectIdentifier(1, 3, 6, 1, 2, 1, 43, 5, 1, 1, 3, 1))
                };

                var getTask = Messenger.GetAsync(version, endpoint, community, variables);
                if (await Task.WhenAny(getTask, Task.Delay(millisecondsTimeout)) == getTask)
                {
                    Log.Debug($"Received response: {address} - Finished");
                    // Any non-null variable list counts as alive; a null result maps to null.
                    return  await getTask != null ? address : null;
                }
                else
                {
                    return null;
                }
            }
            catch (SocketException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on checking if this IP is alive {IPAddress}", address);
                throw ex;
            }
        }

        /// <summary>
        /// Blocking counterpart of GetModelNameAsync: Messenger.Get enforces millisecondsTimeout
        /// itself instead of racing a delay. It returns a NetworkDeviceInfo with only IPAddress and
        /// ModelName set, or null on timeout, socket error or any other error, which is logged.
        /// </summary>
        private NetworkDeviceInfo GetModelName(IPAddress address, int millisecondsTimeout)
        {
            try
            {
                var version = VersionCode.V1;
                var endpoint = new IPEndPoint(address, UDPPort);
                var community = new OctetString(Globals.SNMPSettingsVM.ReadCommunity);
                var variables = new List<Variable>
                {
                    new Variable(new ObjectIdentifier(1, 3, 6, 1, 4, 1, 1347, 43, 5, 1, 1, 1, 1))
                };

                var getResult = Messenger.Get(version, endpoint, community, variables, millisecondsTimeout);
                Log.Debug($"Received model response: {address} - Finished {getResult.First().Data}");

                // Only the first returned variable is used, turned into text with ToString.
                var modelName = getResult.First().Data.ToString();
                return new NetworkDeviceInfo()
                {
                    IPAddress = address.ToString(),
                    ModelName = modelName
                };
            }
            catch (SocketException)
            {

            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on retrieving model name of address {IPAddress}", address);
            }
            return null;
        }

        /// <summary>
        /// Same blocking get pattern as GetModelName for a different OID; it returns the first
        /// variable's text, or null on any caught error. Only the multicast path calls it.
        /// </summary>
        private string GetHostName(IPAddress address, int millisecondsTimeout)
        {
            try
            {
                var version = VersionCode.V1;
                var endpoint = new IPEndPoint(address, UDPPort);
                var community = new OctetString(Globals.SNMPSettingsVM.ReadCommunity);
                var variables = new List<Variable>
                {
                    new Variable(new ObjectIdentifier(1, 3, 6, 1, 4, 1, 1347, 40, 10, 1, 1, 5, 1))
                };

                var getResult = Messenger.Get(version, endpoint, community, variables, millisecondsTimeout);
                Log.Debug($"Received host name response: {address} - Finished {getResult.First().Data}");

                return getResult.First().Data.ToString();

            }
            catch (SocketException)
            {

            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on retrieving host name of address {IPAddress}", address);
            }
            return null;
        }
    


        /// <summary>
        /// Non-blocking model query used by the sweep. It races Messenger.GetAsync against
        /// Task.Delay, so each probe gives up after millisecondsTimeout even though the request
        /// itself has no timeout. Every exception is caught, so it returns a result or null and
        /// never throws to the caller.
        /// </summary>
        private async Task<NetworkDeviceInfo> GetModelNameAsync(IPAddress address, int millisecondsTimeout)
     {
            try
            {
                var version = VersionCode.V1;
                var endpoint = new IPEndPoint(address, UDPPort);
                var community = new OctetString(Globals.SNMPSettingsVM.ReadCommunity);
                var variables = new List<Variable>
                {
                    new Variable(new ObjectIdentifier(1, 3, 6, 1, 4, 1, 1347, 43, 5, 1, 1, 1, 1))
                };

                var getTask = Messenger.GetAsync(version, endpoint, community, variables);
                if (await Task.WhenAny(getTask, Task.Delay(millisecondsTimeout)) == getTask)
                {
                    var getResult = await getTask;
                    Log.Debug($"Received model response: {address} - Finished {getResult.First().Data}");
                    var modelName = getResult.First().Data.ToString();
                    return new NetworkDeviceInfo()
                    {
                        IPAddress = address.ToString(),
                        ModelName = modelName
                    };
                }
                else
                {
                    return null;
                }
            }
            catch (SocketException)
            {
                
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {

            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error on retrieving model name of address {address}");
            }
            return null;
        }

        /// <summary>
        /// Returns true whenever any reply to its OID arrives in time, whatever the value. It
        /// returns false on timeout, socket error, a NoSuchName error or any other error, which is
        /// logged.
        /// </summary>
        private async Task<bool> IsWifiSupported(IPAddress address, int millisecondsTimeout)
        {
            try
            {
                var version = VersionCode.V1;
                var endpoint = new IPEndPoint(address, UDPPort);
                var community = new OctetString(Globals.SNMPSettingsVM.ReadCommunity);
                var variables = new List<Variable>
                {
                    new Variable(new ObjectIdentifier(1, 3, 6, 1, 4, 1, 1347, 40, 43, 1, 1, 1, 1))
                };

                var getTask = Messenger.GetAsync(version, endpoint, community, variables);
                if (await Task.WhenAny(getTask, Task.Delay(millisecondsTimeout)) == getTask)
                {
                    var getResult = await getTask;
                    Log.Debug($"Received wifi support response: {address} - Finished {getResult.First().Data}");
                    return true;
                }
            }
            catch (SocketException)
            {

            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {

            }
            catch (Exception ex)
            {
                // An SNMPv1 agent lacking the OID answers with a noSuchName error rather than
                // staying silent, so this case means not supported and is logged only at debug
                // level.
                if (ex.Message.Contains("NoSuchName"))
                {
                    Log.Debug($"Received wifi support response: {address} - Finished FALSE");
                    return false;
                }
                Log.Error(ex, $"Error on checking wifi support on address {address}");
            }
            return false;
        }

        /// <summary>
        /// Host-name query with a retry count. Only a timeout triggers a retry, and each retry
        /// waits a fixed 15000 ms instead of millisecondsTimeout. With retry 3 that is up to four
        /// attempts; after the last timeout, or on any error, it returns null.
        /// </summary>
        private async Task<string> GetHostNameAsync(IPAddress address, int millisecondsTimeout, int retry)
        {
            try
            {
                var version = VersionCode.V1;
                var endpoint = new IPEndPoint(address, UDPPort);
                var community = new OctetString(Globals.SNMPSettingsVM.ReadCommunity);
                var variables = new List<Variable>
                {
                    new Variable(new ObjectIdentifier(1, 3, 6, 1, 4, 1, 1347, 40, 10, 1, 1, 5, 1))
                };

                var getTask = Messenger.GetAsync(version, endpoint, community, variables);
                if (await Task.WhenAny(getTask, Task.Delay(millisecondsTimeout)) == getTask)
                {
                    var getResult = await getTask;
                    Log.Debug($"Received hostname response: {address} - Finished {getResult.First().Data}");

                    return getResult.First().Data.ToString();
                }
                else
                {
                    // At retry 0 this branch is skipped and execution falls through to the final
                    // return null.
                    if (retry != 0)
                    {
                        retry--;
                        Log.Information($"Retrying {address}...");
                        return await GetHostNameAsync(address, 15000, retry);
                    }
                }
            }
            catch (SocketException)
            {

            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {

            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error on retrieving host name of address {address}");
            }
            return null;
        }

        /// <summary>
        /// Builds the candidate set from x.y.z.1 through x.y.z.255, using the first three dotted
        /// octets of ipInfo, which must be IPv4 text. ipInfo itself is removed; if it ends in .0,
        /// nothing is removed because .0 is never generated. Ranges from
        /// Settings.Default.AdditionalIPs are then added, and the HashSet drops any overlap.
        /// </summary>
        private IEnumerable<IPAddress> GetAllAddresses(IPAddress ipInfo)
        {
            var addresses = new HashSet<IPAddress>();

            var ipGroups = ipInfo.ToString().Split('.');
            for (int i = 1; i <= 255; i++)
            {
                //ip string comprising 3 octets of interface address and last octet as loop count
                var ip = $"{ipGroups[0]}.{ipGroups[1]}.{ipGroups[2]}.{i}";
                addresses.Add(IPAddress.Parse(ip));
            }

            // Remove our device network address
            addresses.Remove(ipInfo);

            var additionalIPs = Settings.Default.AdditionalIPs;

            try
            {
                if (!string.IsNullOrEmpty(additionalIPs))
                {
                    foreach (var ipRange in additionalIPs.Split(','))
                    {
                        var ips = ipRange.Split('-');
                        if (ips.Length != 2)
                        {
                            Log.Warning($"Invalid range format {ipRange}");
                            continue;
                        }

                        var startIP = ips[0].Split('.');
                        var endIP = ips[1].Split('.');
                        var startNumber = int.Parse(startIP[3]);
                        var endNumber = int.Parse(endIP[3]);

                        // Reversed ranges are skipped with a warning; an equal start and end adds
                        // exactly one address.
                        if (startNumber > endNumber)
                        {
                            Log.Warning("Invalid range, the starting ip cannot be bigger than the ending ip");
                            continue;
                        }

                        for (int i = startNumber; i <= endNumber; i++)
                        {
                            // Trim drops a space left after a comma before the start address;
                            // int.Parse above already tolerates whitespace around the last octets.
                            var ip = string.Format("{0}.{1}.{2}.{3}", startIP[0], startIP[1], startIP[2], i).Trim();
                            addresses.Add(IPAddress.Parse(ip));
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any parse failure stops processing of the remaining ranges, but addresses
                // already added stay in the returned set.
                Log.Error(ex, "There was an error while adding additional IPs");
            }
            return addresses;
        }
    }
}
