/*
 * Plain data holders for a work response: PMLWorkResponse carries a WorkItemId and a collection of
 * PmlSnmpData entries, each pairing an Oid with its value, status and content type as strings.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace IXVEVO.Sda.Client
{
    public class PmlSnmpData
    {
        public string ContentType { get; set; }
        public string Oid { get; set; }
        public string Status { get; set; }
        public string Value { get; set; }
    }

    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "PML")]
    public class PMLWorkResponse
    {
        /// <summary>
        /// The collection starts null until assigned, and the public setter lets callers replace it
        /// whole.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public ICollection<PmlSnmpData> ValueCollection { get; set; }
        public string WorkItemId { get; set; }
    }
}
