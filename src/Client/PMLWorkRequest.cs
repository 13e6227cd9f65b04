/*
 * Plain settable data holder for a work request: a collection of Oid strings, an operation name, a
 * work item identifier and optional content with its type.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
namespace IXVEVO.Sda.Client
{
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "PML")]
    public class PMLWorkRequest
    {
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public ICollection<string> OidList { get; set; }
        public string Operation { get; set; }
        public string WorkItemId { get; set; }
        public string ContentType { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Set on its own; nothing here keeps this flag in step with Content.
        /// </summary>
        public bool HasContent { get; set; }
    }
}
