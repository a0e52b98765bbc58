// Stand-in for the Lextm.SharpSnmpLib package (not served by any registry here): the SNMPv1 get
// request that WebInstaller sends.
using System.Collections.Generic;
using System.Linq;

namespace Lextm.SharpSnmpLib
{
    public sealed class GetRequestMessage
    {
        public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            RequestId = requestId;
            Version = version;
            Community = community;
            Variables = variables;
        }

        public int RequestId { get; }

        public VersionCode Version { get; }

        public OctetString Community { get; }

        public IList<Variable> Variables { get; }

        /// <summary>
        /// Message ::= SEQUENCE { version, community, GetRequest-PDU { request-id, error-status,
        /// error-index, SEQUENCE OF SEQUENCE { name, value } } }.
        /// </summary>
        public byte[] ToBytes()
        {
            var bindings = Variables.Select(v => Ber.Encode(Ber.TagSequence, Ber.Encode(v.Id), Ber.Encode(v.Data))).ToArray();
            var pdu = Ber.Encode(Ber.TagGetRequest, Ber.EncodeInteger(RequestId), Ber.EncodeInteger(0), Ber.EncodeInteger(0), Ber.Encode(Ber.TagSequence, bindings));
            return Ber.Encode(Ber.TagSequence, Ber.EncodeInteger((long)Version), Ber.Encode(Community), pdu);
        }
    }
}
