/*
 * Converts between .NET values and ASN.1 TLV nodes: integers (tag 0x02), object identifiers, and
 * times as UTCTime (0x17) or GeneralizedTime (0x18). Every method is static and stateless,
 * building or reading a TlvNode's tag and content bytes directly. Format strings, separators and
 * exception parameter names come from LookupString by numeric id.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Tlv;

namespace Asn1Encoding
{
    internal abstract class Asn1Converter
    {
        public static TlvNode EncodeUtcTime(DateTime time)
        {
            var encoding = Encoding.ASCII;

            // UTCTime holds only two-digit years, so dates from 2050 on use GeneralizedTime. The
            // year test reads the value before it is converted to UTC.
            if (time.Year < 2050)
            {
                var universal = time.ToUniversalTime();
                return new TlvNode((byte)0x17, encoding.GetBytes(universal.ToString(LookupString(5108), CultureInfo.InvariantCulture) + LookupString(5136)));
            }
            else
            {
                var universal = time.ToUniversalTime();
                return new TlvNode((byte)0x18, encoding.GetBytes(universal.ToString(LookupString(5142), CultureInfo.InvariantCulture) + LookupString(5136)));
            }
        }

        public static TlvNode EncodeInteger(int source)
        {
            var bytesData = BitConverter.GetBytes(source);

            // On a little-endian host this puts the bytes in big-endian order, most significant
            // first, as ASN.1 integers need.
            Array.Reverse(bytesData);

            // Counts leading zero bytes so they can be dropped from the minimal encoding.
            var i = 0;
            while (i < bytesData.Length && bytesData[i] == 0)
                i++;

            var node = new TlvNode((byte)0x02, (byte[])null);

            // A nonzero first byte keeps all four bytes, so every negative value, for example -1
            // as FF FF FF FF, takes four bytes.
            if (i == 0)
            {
                node.Append(bytesData);
            }
            else if (i == 4)
            {
                // Zero has all four bytes zero and is encoded as one 0x00 byte.
                node.Append(new byte[1]);
            }
            else
            {
                // A kept first byte of 0x80 or more would read back as negative, so one zero byte
                // stays in front of it, as EncodeBytes does.
                if (bytesData[i] >= 128)
                    i--;
                // Example: 200 reverses to 00 00 00 C8, so i is 3. Since C8 is 128 or more, i
                // drops to 2, and the content becomes 00 C8.
                var dataSize = new byte[4 - i];
                Array.Copy(bytesData, i, dataSize, 0, dataSize.Length);
                node.Append(dataSize);
            }

            return node;
        }

        public static TlvNode EncodeObjectId(string data)
        {
            if (data == null)
                throw new ArgumentNullException(LookupString(5174));

            // CryptoConfig.EncodeOID returns a complete DER object identifier, tag and length
            // included.
            return new TlvNode(CryptoConfig.EncodeOID(data));
        }

        public static TlvNode EncodeBytes(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException(LookupString(5184));

            // The bytes are read as an unsigned big-endian number, so a set top bit gets a zero
            // byte in front. For example, 80 01 becomes 00 80 01.
            if (bytes[0] >= 128)
            {
                var length = bytes.Length + 1;
                var padded = new byte[length];
                Array.Copy(bytes, 0, padded, 1, length - 1);
                bytes = padded;
            }

            return new TlvNode((byte)0x02, bytes);
        }

        public static int DecodeInteger(TlvNode node)
        {
            if (node == null)
                throw new ArgumentNullException(LookupString(5194));

            if (node.Tag != 0x02)
            {
                throw new FormatException(LookupString(5206));
            }

            var i = 0;
            // Builds the value big-endian, one byte at a time. For example, 00 C8 gives 0, then
            // 0*256+200 = 200.
            for (var j = 0; j < node.Content.Length; j++)
            {
                i = (i << 8) + node.Content[j];
            }

            return i;
        }

        public static string DecodeObjectId(TlvNode node)
        {
            if (node == null)
                throw new ArgumentNullException(LookupString(5194));

            var s = node.Content;
            var oid = new StringBuilder();

            // The first byte packs two arcs as 40*first+second. For example, 42 gives arcs 1 and
            // 2.
            byte first = (byte)(s[0] / 40);
            byte second = (byte)(s[0] % 40);

            // A first arc of 2 takes all larger values. For example, 120 reads as 3.0 and becomes
            // 2.40.
            if (first > 2)
            {
                second += (byte)((first - 2) * 40);
                first = 2;
            }

            oid.Append(first.ToString(CultureInfo.InvariantCulture));
            oid.Append(LookupString(5268));
            oid.Append(second.ToString(CultureInfo.InvariantCulture));

            ulong acu = 0;
            for (byte i = 1; i < s.Length; i++)
            {
                // Each later arc is base-128. A set high bit means more bytes follow. For example,
                // 86 48 gives (6<<7)|72 = 840.
                acu = (acu << 7) | ((byte)(s[i] & 0x7f));
                if ((s[i] & 0x80) == 0x80)
                    continue;

                oid.Append(LookupString(5268));
                oid.Append(acu.ToString(CultureInfo.InvariantCulture));
                acu = 0;
            }
            return oid.ToString();
        }

        public static DateTime DecodeUtcTime(TlvNode node)
        {
            if (node == null)
                throw new ArgumentNullException(LookupString(5274));

            var raw = Encoding.ASCII.GetString(node.Content);
            string format = null;

            // Any other length leaves format null, and ParseExact then throws
            // ArgumentNullException.
            switch (raw.Length)
            {
                case 11:
                    format = LookupString(5286);
                    break;

                case 13:
                    // A two-digit year gets a century prefix chosen by whether it is below 50.
                    // This matches the 2050 split in EncodeUtcTime.
                    if (int.Parse(raw.Substring(0, 2), CultureInfo.InvariantCulture) < 50)
                        raw = LookupString(5320) + raw;
                    else
                        raw = LookupString(5312) + raw;

                    format = LookupString(5328);
                    break;

                case 15:
                    format = LookupString(5328);
                    break;

                case 17:
                    var century = int.Parse(raw.Substring(0, 2), CultureInfo.InvariantCulture) >= 50
                        ? LookupString(5312)
                        : LookupString(5320);

                    char unit;
                    // The offset sign at index 12 is inverted before the string is rebuilt with a
                    // century prefix.
                    if (raw[12] == '+') unit = '-';
                    else unit = '+';

                    raw = string.Format(LookupString(5362), century, raw.Substring(0, 12), unit, raw[13], raw[14], raw[15], raw[16]);
                    format = LookupString(5410);
                    break;
            }

            // The parsed result is converted to UTC.
            return DateTime.ParseExact(raw, format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }

        internal static string LookupString(int id)
        {
            return Bootstrap2.ResourceStrings.GetString(id);
        }
    }
}
