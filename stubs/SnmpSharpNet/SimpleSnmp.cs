// Replacement for the SnmpSharpNet package, which NuGet does not serve here. It holds only the members
// that PrintMonitorService calls and does real SNMP v1: a GetRequest over UDP to port 161, BER encoded,
// and the agent's reply decoded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SnmpSharpNet
{
    /// <summary>
    /// Builds an SNMP v1 GetRequest by hand in BER, sends it over UDP to port 161 of the peer and
    /// decodes the GetResponse into a map from Oid to the value as text. This SnmpVersion has only
    /// Ver1, while SnmpSharpNet also defines Ver2 and Ver3.
    /// </summary>
    public enum SnmpVersion
    {
        Ver1 = 0
    }

    /// <summary>An object identifier; ToString gives the dotted form without a leading dot.</summary>
    public class Oid
    {
        /// <summary>
        /// This Oid does not override Equals or GetHashCode, so as a dictionary key it matches only
        /// the same instance. SnmpSharpNet's Oid compares by value, so a lookup with a newly built
        /// Oid that works there finds nothing here.
        /// </summary>
        private readonly string dotted;

        public Oid(string dotted)
        {
            this.dotted = dotted.TrimStart('.');
        }

        public override string ToString()
        {
            return dotted;
        }
    }

    /// <summary>A value read from an agent; ToString gives it as text.</summary>
    public class AsnType
    {
        private readonly string text;

        public AsnType(string text)
        {
            this.text = text;
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class SimpleSnmp
    {
        private readonly IPAddress peer;
        private readonly string community;

        /// <summary>Request timeout in milliseconds.</summary>
        public int Timeout = 2000;

        public SimpleSnmp(string peer, string community)
        {
            IPAddress.TryParse(peer, out this.peer);
            this.community = community;
        }

        /// <summary>True when the peer is an IP address.</summary>
        public bool Valid
        {
            get { return peer != null; }
        }

        /// <summary>
        /// Sends one GetRequest for all the OIDs. Returns null when no reply comes within Timeout or the
        /// agent answers with an error status.
        /// </summary>
        public Dictionary<Oid, AsnType> Get(SnmpVersion version, string[] oids)
        {
            int requestId = new Random().Next(1, int.MaxValue);
            List<byte[]> bindings = new List<byte[]>();
            foreach (string oid in oids)
                bindings.Add(Tlv(0x30, Concat(Tlv(0x06, EncodeOid(oid)), Tlv(0x05, new byte[0]))));
            byte[] pdu = Concat(Tlv(0x02, EncodeInt(requestId)), Tlv(0x02, EncodeInt(0)), Tlv(0x02, EncodeInt(0)),
                Tlv(0x30, Concat(bindings.ToArray())));
            byte[] message = Tlv(0x30, Concat(Tlv(0x02, EncodeInt((int)version)),
                Tlv(0x04, Encoding.ASCII.GetBytes(community)), Tlv(0xA0, pdu)));

            byte[] reply;
            using (UdpClient client = new UdpClient(peer.AddressFamily))
            {
                client.Client.ReceiveTimeout = Timeout;
                try
                {
                    client.Connect(peer, 161);
                    client.Send(message, message.Length);
                    IPEndPoint from = null;
                    reply = client.Receive(ref from);
                }
                catch (SocketException)
                {
                    return null; // timed out, or the port is closed
                }
            }

            int pos = 0;
            byte[] body = ReadTlv(reply, ref pos, 0x30);
            pos = 0;
            ReadTlv(body, ref pos, 0x02); // version
            ReadTlv(body, ref pos, 0x04); // community
            byte[] response = ReadTlv(body, ref pos, 0xA2);
            pos = 0;
            if (DecodeInteger(ReadTlv(response, ref pos, 0x02)) != requestId) return null;
            if (DecodeInteger(ReadTlv(response, ref pos, 0x02)) != 0) return null; // error status
            ReadTlv(response, ref pos, 0x02); // error index
            byte[] list = ReadTlv(response, ref pos, 0x30);

            Dictionary<Oid, AsnType> result = new Dictionary<Oid, AsnType>();
            pos = 0;
            while (pos < list.Length)
            {
                byte[] binding = ReadTlv(list, ref pos, 0x30);
                int bpos = 0;
                Oid name = new Oid(DecodeOid(ReadTlv(binding, ref bpos, 0x06)));
                byte tag = binding[bpos];
                // Every value is kept as text in one AsnType, where SnmpSharpNet returns typed
                // subclasses such as Integer32 or OctetString. Callers here can use only ToString.
                result[name] = new AsnType(DecodeValue(tag, ReadTlv(binding, ref bpos, tag)));
            }
            return result;
        }

        private static string DecodeValue(byte tag, byte[] value)
        {
            switch (tag)
            {
                case 0x02: // INTEGER
                    return DecodeInteger(value).ToString();
                case 0x06: // OBJECT IDENTIFIER
                    return DecodeOid(value);
                case 0x40: // IpAddress
                    return new IPAddress(value).ToString();
                case 0x41: // Counter32
                case 0x42: // Gauge32
                case 0x43: // TimeTicks
                case 0x46: // Counter64
                    ulong unsigned = 0;
                    foreach (byte b in value) unsigned = (unsigned << 8) | b;
                    return unsigned.ToString();
                default: // OCTET STRING and the rest, as text
                    return Encoding.UTF8.GetString(value);
            }
        }

        private static long DecodeInteger(byte[] value)
        {
            long n = value.Length > 0 && value[0] >= 0x80 ? -1 : 0;
            foreach (byte b in value) n = (n << 8) | b;
            return n;
        }

        private static byte[] EncodeInt(int n)
        {
            List<byte> bytes = new List<byte>(BitConverter.GetBytes(n));
            bytes.Reverse();
            // Drop leading bytes that carry no sign or value.
            while (bytes.Count > 1 && ((bytes[0] == 0 && bytes[1] < 0x80) || (bytes[0] == 0xFF && bytes[1] >= 0x80)))
                bytes.RemoveAt(0);
            return bytes.ToArray();
        }

        private static byte[] EncodeOid(string dotted)
        {
            string[] parts = dotted.Trim('.').Split('.');
            List<ulong> arcs = new List<ulong>();
            arcs.Add(ulong.Parse(parts[0]) * 40 + ulong.Parse(parts[1]));
            for (int i = 2; i < parts.Length; i++) arcs.Add(ulong.Parse(parts[i]));

            List<byte> bytes = new List<byte>();
            foreach (ulong arc in arcs)
            {
                // Base 128, most significant group first, the high bit set on all but the last.
                List<byte> groups = new List<byte> { (byte)(arc & 0x7F) };
                for (ulong rest = arc >> 7; rest > 0; rest >>= 7) groups.Insert(0, (byte)(0x80 | (rest & 0x7F)));
                bytes.AddRange(groups);
            }
            return bytes.ToArray();
        }

        private static string DecodeOid(byte[] value)
        {
            List<string> arcs = new List<string>();
            ulong arc = 0;
            foreach (byte b in value)
            {
                arc = (arc << 7) | (byte)(b & 0x7F);
                if (b >= 0x80) continue;
                if (arcs.Count == 0)
                {
                    ulong first = Math.Min(arc / 40, 2);
                    arcs.Add(first.ToString());
                    arcs.Add((arc - first * 40).ToString());
                }
                else arcs.Add(arc.ToString());
                arc = 0;
            }
            return string.Join(".", arcs);
        }

        private static byte[] Tlv(byte tag, byte[] value)
        {
            MemoryStream stream = new MemoryStream();
            stream.WriteByte(tag);
            if (value.Length < 0x80)
                stream.WriteByte((byte)value.Length);
            else
            {
                // Long form: 0x80 plus the count of length bytes, then the length big-endian.
                byte[] length = BitConverter.GetBytes(value.Length);
                Array.Reverse(length);
                int skip = 0;
                while (length[skip] == 0) skip++;
                stream.WriteByte((byte)(0x80 | (4 - skip)));
                stream.Write(length, skip, 4 - skip);
            }
            stream.Write(value, 0, value.Length);
            return stream.ToArray();
        }

        private static byte[] ReadTlv(byte[] data, ref int pos, byte tag)
        {
            if (data[pos++] != tag) throw new InvalidDataException("Unexpected BER tag in SNMP reply");
            int length = data[pos++];
            if (length >= 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++) length = (length << 8) | data[pos++];
            }
            byte[] value = new byte[length];
            Array.Copy(data, pos, value, 0, length);
            pos += length;
            return value;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream stream = new MemoryStream();
            foreach (byte[] part in parts) stream.Write(part, 0, part.Length);
            return stream.ToArray();
        }
    }
}
