// Stand-in for the Lextm.SharpSnmpLib package (not served by any registry here): the SNMP data
// types that WebInstaller's discovery calls, with their BER encoding (ITU-T X.690) for SNMPv1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>
    /// A value carried in a variable binding.
    /// </summary>
    public interface ISnmpData
    {
    }

    /// <summary>
    /// This stub defines only V1, whereas the library's VersionCode also has V2 and V3.
    /// </summary>
    public enum VersionCode
    {
        V1 = 0
    }

    public sealed class OctetString : ISnmpData
    {
        readonly byte[] _raw;

        public OctetString(string text)
            : this(Encoding.UTF8.GetBytes(text))
        {
        }

        internal OctetString(byte[] raw)
        {
            _raw = raw;
        }

        internal byte[] GetRaw()
        {
            return _raw;
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(_raw);
        }
    }

    public sealed class Integer32 : ISnmpData
    {
        public Integer32(long value)
        {
            ToInt64 = value;
        }

        public long ToInt64 { get; }

        public override string ToString()
        {
            return ToInt64.ToString();
        }
    }

    /// <summary>
    /// The value of a request's binding, and of a type that this stand-in does not decode.
    /// </summary>
    public sealed class Null : ISnmpData
    {
        public override string ToString()
        {
            return "Null";
        }
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        readonly uint[] _ids;

        public ObjectIdentifier(params uint[] ids)
        {
            _ids = ids;
        }

        internal uint[] ToNumerical()
        {
            return _ids;
        }

        public override string ToString()
        {
            return string.Join(".", _ids);
        }
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id)
            : this(id, new Null())
        {
        }

        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data;
        }

        public ObjectIdentifier Id { get; }

        public ISnmpData Data { get; }
    }

    /// <summary>
    /// BER tags and the encoding and decoding of the types above.
    /// </summary>
    internal static class Ber
    {
        public const byte TagInteger = 0x02, TagOctetString = 0x04, TagNull = 0x05, TagOid = 0x06, TagSequence = 0x30;
        public const byte TagGetRequest = 0xA0, TagGetResponse = 0xA2;

        public static byte[] Encode(byte tag, params byte[][] contents)
        {
            var body = contents.SelectMany(c => c).ToArray();
            var result = new List<byte> { tag };
            if (body.Length < 0x80)
            {
                result.Add((byte)body.Length);
            }
            else
            {
                var length = BitConverter.GetBytes(body.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                result.Add((byte)(0x80 | length.Length));
                result.AddRange(length);
            }
            result.AddRange(body);
            return result.ToArray();
        }

        public static byte[] EncodeInteger(long value)
        {
            var bytes = new List<byte>(BitConverter.GetBytes(value).Reverse());
            // Two's complement in the fewest bytes: drop a leading byte that only repeats the sign.
            while (bytes.Count > 1 && ((bytes[0] == 0 && bytes[1] < 0x80) || (bytes[0] == 0xFF && bytes[1] >= 0x80)))
            {
                bytes.RemoveAt(0);
            }
            return Encode(TagInteger, bytes.ToArray());
        }

        public static byte[] Encode(ISnmpData data)
        {
            if (data is OctetString text)
            {
                return Encode(TagOctetString, text.GetRaw());
            }
            if (data is Integer32 number)
            {
                return EncodeInteger(number.ToInt64);
            }
            if (data is ObjectIdentifier oid)
            {
                var ids = oid.ToNumerical();
                var body = new List<byte> { (byte)(ids[0] * 40 + ids[1]) };
                foreach (var id in ids.Skip(2))
                {
                    // Base 128, most significant group first, every byte but the last flagged.
                    var groups = new Stack<byte>();
                    var rest = id;
                    do
                    {
                        groups.Push((byte)((rest & 0x7F) | (groups.Count == 0 ? 0u : 0x80u)));
                        rest >>= 7;
                    } while (rest != 0);
                    body.AddRange(groups);
                }
                return Encode(TagOid, body.ToArray());
            }
            return Encode(TagNull);
        }

        /// <summary>
        /// Reads one element at the reader's position: its tag and its contents.
        /// </summary>
        public static byte[] Read(BinaryReader reader, out byte tag)
        {
            tag = reader.ReadByte();
            int length = reader.ReadByte();
            if (length >= 0x80)
            {
                var count = length & 0x7F;
                length = 0;
                for (var i = 0; i < count; i++)
                {
                    length = (length << 8) | reader.ReadByte();
                }
            }
            var contents = reader.ReadBytes(length);
            if (contents.Length != length)
            {
                throw new EndOfStreamException("Truncated BER element");
            }
            return contents;
        }

        public static long ToLong(byte[] contents)
        {
            long value = contents.Length > 0 && contents[0] >= 0x80 ? -1 : 0;
            foreach (var b in contents)
            {
                value = (value << 8) | b;
            }
            return value;
        }

        public static ISnmpData Decode(byte tag, byte[] contents)
        {
            switch (tag)
            {
                case TagOctetString:
                    return new OctetString(contents);
                case TagInteger:
                    return new Integer32(ToLong(contents));
                // Counter32, Gauge32 and TimeTicks: unsigned application integers.
                case 0x41:
                case 0x42:
                case 0x43:
                    // This stub decodes these as Integer32, whereas the library gives them its own
                    // Counter32, Gauge32 and TimeTicks types.
                    return new Integer32(contents.Aggregate(0L, (value, b) => (value << 8) | b));
                case TagOid:
                    var ids = new List<uint> { (uint)contents[0] / 40, (uint)contents[0] % 40 };
                    uint current = 0;
                    foreach (var b in contents.Skip(1))
                    {
                        current = (current << 7) | (uint)(b & 0x7F);
                        if (b < 0x80)
                        {
                            ids.Add(current);
                            current = 0;
                        }
                    }
                    return new ObjectIdentifier(ids.ToArray());
                default:
                    return new Null();
            }
        }
    }
}
