// Stand-in for the UnifiedIODotNET device I/O library: answers SNMP v1/v2c GetRequests POSTed to /snmp from the port's mib.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnifiedIODotNET
{
    internal static class SnmpResponder
    {
        // Returns the BER-encoded GetResponse, or null when the request is not a parseable GetRequest.
        public static byte[] Respond(byte[] request, MIBConnection mib)
        {
            byte[] version, community, requestId;
            var oids = new List<byte[]>();
            var names = new List<string>();
            try
            {
                int pos = 0;
                var message = Read(request, ref pos, 0x30);
                pos = 0;
                version = Read(message, ref pos, 0x02);
                community = Read(message, ref pos, 0x04);
                var pdu = Read(message, ref pos, 0xA0);
                if (version.Length != 1 || version[0] > 1) return null;
                pos = 0;
                requestId = Read(pdu, ref pos, 0x02);
                Read(pdu, ref pos, 0x02);
                Read(pdu, ref pos, 0x02);
                var list = Read(pdu, ref pos, 0x30);
                for (pos = 0; pos < list.Length;)
                {
                    var varbind = Read(list, ref pos, 0x30);
                    int p = 0;
                    oids.Add(Read(varbind, ref p, 0x06));
                    Read(varbind, ref p, -1);
                    names.Add(ToOid(oids[oids.Count - 1]));
                }
            }
            catch (Exception)
            {
                return null;
            }

            var values = new object[oids.Count];
            int errorIndex = 0;
            for (int i = 0; i < oids.Count; i++)
                if (!mib.GetValue(names[i], out values[i]) && errorIndex == 0) errorIndex = i + 1;

            var varbinds = oids.Select((oid, i) => Tlv(0x30, Tlv(0x06, oid), errorIndex != 0 ? Tlv(0x05) : Encode(values[i])));
            return Tlv(0x30, Tlv(0x02, version), Tlv(0x04, community),
                Tlv(0xA2, Tlv(0x02, requestId), Tlv(0x02, Integer(errorIndex == 0 ? 0 : 2)), Tlv(0x02, Integer(errorIndex)),
                    Tlv(0x30, varbinds.ToArray())));
        }

        // Reads one TLV with the expected tag (-1: any) at pos and returns a copy of its contents.
        private static byte[] Read(byte[] data, ref int pos, int tag)
        {
            if (tag >= 0 && data[pos] != tag) throw new FormatException("Unexpected BER tag");
            pos++;
            int length = data[pos++];
            if (length > 0x7F)
            {
                int n = length & 0x7F;
                if (n == 0 || n > 3) throw new FormatException("Unsupported BER length");
                for (length = 0; n > 0; n--) length = (length << 8) | data[pos++];
            }
            if (pos + length > data.Length) throw new FormatException("Truncated BER element");
            var result = new byte[length];
            Array.Copy(data, pos, result, 0, length);
            pos += length;
            return result;
        }

        private static string ToOid(byte[] data)
        {
            if (data.Length == 0 || data[data.Length - 1] >= 0x80) throw new FormatException("Bad OID");
            var parts = new List<ulong>();
            ulong v = 0;
            foreach (byte b in data)
            {
                v = (v << 7) | (uint)(b & 0x7F);
                if (b < 0x80) { parts.Add(v); v = 0; }
            }
            ulong first = Math.Min(parts[0] / 40, 2);
            parts[0] -= first * 40;
            parts.Insert(0, first);
            return string.Join(".", parts);
        }

        private static byte[] Encode(object value)
        {
            if (value == null) return Tlv(0x05);
            if (value is string s) return Tlv(0x04, Encoding.UTF8.GetBytes(s));
            return Tlv(0x02, Integer(Convert.ToInt64(value)));
        }

        // Minimal two's complement big-endian encoding.
        private static byte[] Integer(long value)
        {
            var bytes = new List<byte>();
            for (int shift = 56; shift >= 0; shift -= 8) bytes.Add((byte)(value >> shift));
            while (bytes.Count > 1 && ((bytes[0] == 0 && bytes[1] < 0x80) || (bytes[0] == 0xFF && bytes[1] >= 0x80)))
                bytes.RemoveAt(0);
            return bytes.ToArray();
        }

        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            var content = parts.SelectMany(p => p).ToArray();
            var result = new List<byte> { tag };
            if (content.Length < 0x80) result.Add((byte)content.Length);
            else
            {
                var length = new List<byte>();
                for (int n = content.Length; n > 0; n >>= 8) length.Insert(0, (byte)n);
                result.Add((byte)(0x80 | length.Count));
                result.AddRange(length);
            }
            result.AddRange(content);
            return result.ToArray();
        }
    }
}
