using System.Diagnostics.CodeAnalysis;

namespace IXVEVO.Sda.Common
{
    /// <summary>
    /// Represents SNMP type
    /// </summary>
    public enum SnmpType
    {
        ///<summary>
        /// Null SNMP type
        /// </summary>
        Null,

        ///<summary>
        /// Integer SNMP type
        /// </summary>
        Integer,

        ///<summary>
        /// OctetString SNMP type
        /// </summary>
        OctetString,

        ///<summary>
        /// ObjectIdentifiers SNMP type
        /// </summary>
        ObjectIdentifier,

        ///<summary>
        /// IPAddress SNMP type
        /// </summary>
        IpAddress,

        ///<summary>
        /// Counter32 SNMP type
        /// </summary>
        Counter32,

        ///<summary>
        /// Gauge32 SNMP type
        /// </summary>
        Gauge32,

        ///<summary>
        /// Timeticks SNMP type
        /// </summary>
        TimeTicks,

        ///<summary>
        /// Opaque SNMP type
        /// </summary>
        Opaque,

        ///<summary>
        /// NSAP SNMP type
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "NSAP")]
        NSAP,

        ///<summary>
        /// Counter64 SNMP type
        /// </summary>
        Counter64,

        /// <summary>
        /// Unsigned integer SNMP type. As the last member it takes the implicit value 11, since
        /// members are numbered by position from Null at 0. Inserting or reordering entries above
        /// it changes the numeric value of every later member, including any value held or compared
        /// as an integer.
        /// </summary>
        UnsignedInteger
    }
}
