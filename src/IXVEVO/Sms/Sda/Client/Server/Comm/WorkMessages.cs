/*
 * Data carriers for HTTP work exchanged with the server: a POST or PUT request with path, body,
 * headers and host, and an SNMP-over-HTTP request and response, each holding a WorkItemId.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace IXVEVO.Sms.Sda.Client.Server.Comm
{
    /// <summary>
    /// DoPostPutWorkAsync takes this for both POST and PUT; its bool argument chooses the verb,
    /// which is not stored here.
    /// </summary>
    public class HttpPostWorkRequest
    {
        public string Path { get; set; }
        public string Content { get; set; }
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public Dictionary<string, string> ContentHeaders { get; set; }
        public string Host { get; set; }
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public Dictionary<string, string> RequestHeaders { get; set; }
        public string WorkItemId { get; set; }
    }

    /// <summary>
    /// Unlike the POST request, the HTTP method travels here as a plain string.
    /// </summary>
    public class SnmpHttpWorkRequest
    {
        public string Method { get; set; }
        public string Content { get; set; }
        public string WorkItemId { get; set; }
    }

    public class SnmpHttpWorkResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public string Content { get; set; }
        public string WorkItemId { get; set; }
    }
}
