/*
 * Plain data-transfer types for HTTP work, SNMP/LEDM conversion, and device acknowledgement and
 * announcement messages, serialized with Newtonsoft.Json. Each HTTP and LEDM request and response
 * type carries a WorkItemId string. An LEDM request holds a collection of SnmpLedmConversion
 * entries, and its response holds LedmSnmpConverted pairs of Oid and OidValue. Only
 * DeviceAcknowledgement and DeviceAnnouncement set explicit JSON key names. DeviceAnnouncement
 * also fixes the order of its keys. No type holds shared state or logic beyond its constructors
 * and ToString.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;

namespace IXVEVO.Sda.Client
{

    public class HttpWorkRequest
    {
        public string Content { get; set; }
        public string Base64Encoded { get; set; }
        public string Method { get; set; }
        public string Path { get; set; }
        public string WorkItemId { get; set; }
        public Dictionary<string, string> RequestHeaders { get; set; }
    }

    public class HttpWorkResponse
    {
        public string Content { get; set; }
        public string Base64Encoded { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Typed as the framework HttpStatusCode enum rather than an int, so callers compare
        /// against named codes.
        /// </summary>
        public System.Net.HttpStatusCode StatusCode { get; set; }
        public string WorkItemId { get; set; }
    }

    public class LedmHttpWorkRequest
    {
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public ICollection<SnmpLedmConversion> ConversionRequest { get; set; }
        public string WorkItemId { get; set; }
    }

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ledm")]
    public class SnmpLedmConversion
    {
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Dyn")]
        public string DynPath { get; set; }
        public string Oid { get; set; }
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public ICollection<string> RequestedObject { get; set; }
    }

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ledm")]
    public class LedmHttpWorkResponse
    {
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public ICollection<LedmSnmpConverted> ValueCollection { get; set; }
        public string WorkItemId { get; set; }
    }

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ledm")]
    public class LedmSnmpConverted
    {
        public string Oid { get; set; }
        public string OidValue { get; set; }
    }

    public class DeviceAcknowledgement
    {
        public DeviceAcknowledgement()
        {
        }

        public DeviceAcknowledgement(string deviceId, bool connect)
        {
            this.DeviceId = deviceId;
            this.Connect = connect;
        }

        /// <summary>
        /// Same as calling the two-argument constructor with connect set to false, so the object
        /// describes a poll.
        /// </summary>
        public DeviceAcknowledgement(string deviceId)
        {
            this.DeviceId = deviceId;
            this.Connect = false;
        }

        /// <summary>
        /// Explicit property names make the JSON keys "deviceId" and "connect" instead of the
        /// PascalCase property names.
        /// </summary>
        [JsonProperty(PropertyName = "deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty(PropertyName = "connect")]
        public bool Connect { get; set; }

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object)")]
        public override string ToString()
        {
            // With DeviceId "dev1", this gives "dev1, Connect" when Connect is true and "dev1,
            // Poll" when it is false. A null DeviceId concatenates as empty, giving ", Poll".
            string desc = Connect ? "Connect" : "Poll";
            return DeviceId + ", " + desc;
        }

    }

    public class DeviceAnnouncement
    {

        /// <summary>
        /// Leaves every property null, so the object can be created first and filled through its
        /// setters.
        /// </summary>
        public DeviceAnnouncement()
        {
        }

        /// <summary>
        /// SerialNumberSnmpPdu and HostName are not parameters here, so they stay null until set
        /// directly.
        /// </summary>
        public DeviceAnnouncement(String manufacturer,
                             String model,
                             String managementContractId,
                             IEnumerable<String> supportedProtocols,
                             String serialNumber)
        {
            this.Manufacturer = manufacturer;
            this.Model = model;
            this.ManagementContractId = managementContractId;
            // A null sequence leaves SupportedProtocols null. Otherwise ToArray copies it into a
            // new array, so later changes to the source sequence don't show up here.
            if (supportedProtocols != null)
            {
                this.SupportedProtocols = supportedProtocols.ToArray();
            }
            this.SerialNumber = serialNumber;
        }

        /// <summary>
        /// The Order values fix the key sequence as manufacturer, model, serialNumber,
        /// managementContractId, supportedProtocols, serialNumberSnmpPdu, hostName. This keeps
        /// serialNumber third even though it is the constructor's last parameter.
        /// </summary>
        [JsonProperty(Order = 1, PropertyName = "manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty(Order = 2, PropertyName = "model")]
        public string Model { get; set; }

        [JsonProperty(Order = 3, PropertyName = "serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty(Order = 4, PropertyName = "managementContractId")]
        public string ManagementContractId { get; set; }

        [JsonProperty(Order = 5, PropertyName = "supportedProtocols")]
        public string[] SupportedProtocols { get; set; }

        [JsonProperty(Order = 6, PropertyName = "serialNumberSnmpPdu")]
        public string SerialNumberSnmpPdu { get; set; }

        [JsonProperty(Order = 7, PropertyName = "hostName")]
        public string HostName { get; set; }
    }
}
