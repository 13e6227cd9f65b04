/*
 * PmlTypeOf picks a PmlType from a value's runtime type and returns its name; GetPmlValue parses
 * invariant-culture text into the .NET type a PML or SNMP name stands for. The two share no state,
 * and the names PmlTypeOf returns are accepted by GetPmlValue except Collection, which has no case
 * there and throws ArgumentException.
 */
using System;
using System.Globalization;

namespace IXVEVO.Sda.Common
{
    /// <summary>
    /// Maps PML and SNMP values to and from their .NET types. Type names are those of the PmlType
    /// and SnmpType enums.
    /// </summary>
    public class SnmpConverter : ISnmpConverter
    {
        /// <summary>
        /// Names the PmlType of a value's .NET type.
        /// </summary>
        public string PmlTypeOf(object value)
        {
            PmlType type;
            switch (value)
            {
                // Cases are tried in order; null needs its own case because no type pattern
                // matches it.
                case null:
                    type = PmlType.Null;
                    break;
                case string _:
                    type = PmlType.String;
                    break;
                // Every signed width maps to SignedInteger, but GetPmlValue reads that name back
                // as int, so a long such as 3000000000 throws OverflowException on the way back.
                case int _:
                case long _:
                case short _:
                case sbyte _:
                    type = PmlType.SignedInteger;
                    break;
                case uint _:
                case ulong _:
                case ushort _:
                case byte _:
                    type = PmlType.UnsignedInteger;
                    break;
                case float _:
                case double _:
                case decimal _:
                    type = PmlType.Real;
                    break;
                // bool and any enum both count as Enumeration, which GetPmlValue parses as int, so
                // a bool's text "True" would throw FormatException there.
                case bool _:
                case Enum _:
                    type = PmlType.Enumeration;
                    break;
                // byte[] is matched before the default, which takes every other object, such as a
                // char, a DateTime or a list, as Collection.
                case byte[] _:
                    type = PmlType.Binary;
                    break;
                default:
                    type = PmlType.Collection;
                    break;
            }

            // Enum ToString gives the member name, e.g. "UnsignedInteger".
            return type.ToString();
        }

        /// <summary>
        /// Turns text into the .NET value of the named PML or SNMP type; text that does not fit
        /// the type, or an unknown type, throws.
        /// </summary>
        public object GetPmlValue(string type, string value)
        {
            // Invariant culture makes "1.5" parse as 1.5 whatever the machine's regional settings.
            var culture = CultureInfo.InvariantCulture;
            // String switch compares ordinally, so "string" in lower case falls to default and
            // throws.
            switch (type)
            {
                case nameof(PmlType.Null):
                    return null;
                case nameof(PmlType.String):
                case nameof(PmlType.ObjectIdentifier):
                case nameof(SnmpType.OctetString):
                case nameof(SnmpType.IpAddress):
                    // Text-like types return the text unchanged, null included.
                    return value;
                case nameof(PmlType.SignedInteger):
                case nameof(PmlType.Enumeration):
                case nameof(SnmpType.Integer):
                    // Throws ArgumentNullException on null, FormatException on non-numeric text
                    // and OverflowException outside int range.
                    return int.Parse(value, culture);
                case nameof(PmlType.UnsignedInteger):
                case nameof(SnmpType.Counter32):
                case nameof(SnmpType.Gauge32):
                case nameof(SnmpType.TimeTicks):
                    // A negative value such as "-1" throws OverflowException for these unsigned
                    // types.
                    return uint.Parse(value, culture);
                case nameof(SnmpType.Counter64):
                    return ulong.Parse(value, culture);
                case nameof(PmlType.Real):
                    return double.Parse(value, culture);
                case nameof(PmlType.Binary):
                case nameof(SnmpType.Opaque):
                    // Hex text needs an even length; a null value throws NullReferenceException
                    // here.
                    if (value.Length % 2 != 0)
                    {
                        throw new FormatException("Binary text must hold two hex digits per byte.");
                    }

                    // Example: "0A1f" gives two bytes, 0x0A and 0x1F; "" gives an empty array.
                    var bytes = new byte[value.Length / 2];
                    for (var i = 0; i < bytes.Length; i++)
                    {
                        // Each pair is parsed alone with HexNumber, which takes either letter
                        // case; a pair such as "0G" throws FormatException.
                        bytes[i] = byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber, culture);
                    }

                    return bytes;
                default:
                    // Collection from PmlTypeOf, and any SNMP name not listed above, ends here.
                    throw new ArgumentException("Unknown PML type: " + type, nameof(type));
            }
        }
    }
}
