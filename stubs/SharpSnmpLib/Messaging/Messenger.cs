// Stand-in for the Lextm.SharpSnmpLib package (not served by any registry here): SNMPv1 get over
// UDP, with the response's error status raised as an exception and a timeout for the blocking form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum ErrorCode
    {
        NoError = 0,
        TooBig = 1,
        NoSuchName = 2,
        BadValue = 3,
        ReadOnly = 4,
        GenError = 5
    }

    /// <summary>
    /// The agent answered with an error status; the message names it, e.g. "NoSuchName".
    /// </summary>
    public class ErrorException : Exception
    {
        public ErrorException(ErrorCode status, int index)
            : base(string.Format("error in response: {0}; index: {1}", status, index))
        {
            Status = status;
        }

        public ErrorCode Status { get; }
    }

    public class TimeoutException : Exception
    {
        public TimeoutException(string message)
            : base(message)
        {
        }
    }

    public static class Messenger
    {
        static int _requestId = new Random().Next(1, int.MaxValue / 2);

        public static int NextRequestId
        {
            get
            {
                return Interlocked.Increment(ref _requestId);
            }
        }

        /// <summary>
        /// Sends a get request and waits up to timeout milliseconds for its response.
        /// </summary>
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            using (var udp = new UdpClient(endpoint.AddressFamily))
            {
                udp.Client.ReceiveTimeout = timeout;
                var request = Send(udp, version, endpoint, community, variables);
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        var reply = ParseResponse(udp.Receive(ref from), request.RequestId);
                        if (reply != null)
                        {
                            return reply;
                        }
                    }
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                {
                    throw new TimeoutException(string.Format("Request timed out after {0} ms: {1}", timeout, endpoint));
                }
            }
        }

        /// <summary>
        /// Sends a get request and completes with its response; it has no timeout of its own.
        /// </summary>
        public static async Task<IList<Variable>> GetAsync(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables)
        {
            using (var udp = new UdpClient(endpoint.AddressFamily))
            {
                var request = Send(udp, version, endpoint, community, variables);
                while (true)
                {
                    var received = await udp.ReceiveAsync().ConfigureAwait(false);
                    var reply = ParseResponse(received.Buffer, request.RequestId);
                    if (reply != null)
                    {
                        return reply;
                    }
                }
            }
        }

        static GetRequestMessage Send(UdpClient udp, VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables)
        {
            // Connected, so only this agent's datagrams arrive and a closed port fails at once.
            udp.Connect(endpoint);
            var request = new GetRequestMessage(NextRequestId, version, community, variables);
            var bytes = request.ToBytes();
            udp.Send(bytes, bytes.Length);
            return request;
        }

        /// <summary>
        /// The response's variables, or null when the datagram answers another request.
        /// </summary>
        static IList<Variable> ParseResponse(byte[] datagram, int requestId)
        {
            byte tag;
            var message = new BinaryReader(new MemoryStream(Ber.Read(new BinaryReader(new MemoryStream(datagram)), out tag)));
            Ber.Read(message, out tag);
            Ber.Read(message, out tag);
            var pdu = new BinaryReader(new MemoryStream(Ber.Read(message, out tag)));
            if (tag != Ber.TagGetResponse || Ber.ToLong(Ber.Read(pdu, out tag)) != requestId)
            {
                return null;
            }
            var status = (ErrorCode)Ber.ToLong(Ber.Read(pdu, out tag));
            var index = (int)Ber.ToLong(Ber.Read(pdu, out tag));
            if (status != ErrorCode.NoError)
            {
                throw new ErrorException(status, index);
            }
            var result = new List<Variable>();
            var bindings = new BinaryReader(new MemoryStream(Ber.Read(pdu, out tag)));
            while (bindings.BaseStream.Position < bindings.BaseStream.Length)
            {
                var binding = new BinaryReader(new MemoryStream(Ber.Read(bindings, out tag)));
                var id = (ObjectIdentifier)Ber.Decode(Ber.TagOid, Ber.Read(binding, out tag));
                var contents = Ber.Read(binding, out tag);
                result.Add(new Variable(id, Ber.Decode(tag, contents)));
            }
            return result;
        }
    }
}
