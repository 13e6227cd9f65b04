/*
 * Runs a batch of PML get, getnext or set operations against a UIO device's MIB connection and
 * returns one result item per OID. The overload that takes a port name calls Initialize to connect
 * first, then delegates to the overload that does the work. For set, the comma-separated base64
 * values and their type names are decoded before the loop and used in order, one pair per OID. A
 * call that fails marks its item "NotSupported". An exception ends the batch, and whatever was
 * collected up to that point is still returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Tracer = IXVEVO.Sda.Common.Tracer;
using LoggerLevel = IXVEVO.Sda.Common.Tracer.LoggerLevel;

namespace IXVEVO.Sda.Client
{
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "PML")]
    public class PMLWorkHandler : IPMLWorkHandler, IDisposable
    {
        public string PortName { get; set; }

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Uio")]
        public IUioDevice UioDevice { get; set; }
        /// <summary>
        /// A single static tracer shared by every instance.
        /// </summary>
        private static readonly Tracer Logger = new Tracer("PmlWorkHandler");

        public IXVEVO.Sda.Common.ISnmpConverter SnmpConverter
        {
            get; set;
        }

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "uio")]
        public PMLWorkHandler(IUioDevice uioDevice, IXVEVO.Sda.Common.ISnmpConverter snmpConverter)
        {
            UioDevice = uioDevice;
            SnmpConverter = snmpConverter;
        }
        /// <summary>
        /// Returned as the GET reply for one specific OID when the device answers that OID with a
        /// blank value; the caller sets it.
        /// </summary>
        public string BitronicsId { get; set; }
        
        /// <summary>
        /// Stores the port name and connects the device to that port; DoWorkAsync(portName,
        /// request) repeats this on every call.
        /// </summary>
        public void Initialize(string portName)
        {
            PortName = portName;
            UioDevice.ConnectToPort(portName);
        }

        public async Task<PMLWorkResponse> DoWorkAsync(string portName, PMLWorkRequest request)
        {
            Initialize(portName);
            // Passes an empty sdaId, which only appears in log messages.
            return await DoWorkAsync(request, string.Empty);
        }

        public async Task<PMLWorkResponse> DoWorkAsync(PMLWorkRequest request, string sdaId)
        {
            Logger.Log(LoggerLevel.Trace, "PMLWorkHandler.DoWorkAsync", "Starting PML Work", null);
            
            // Read once, so every OID in the batch uses the same connection.
            IMibConnection mibConnection = UioDevice.MibConnection;

            // WorkItemId is copied so the caller can match the response to its request; the
            // collection gains one entry per OID that gets processed.
            PMLWorkResponse response = new PMLWorkResponse()
            {
                ValueCollection = new Collection<PmlSnmpData>(),
                WorkItemId = request.WorkItemId
            };

            try
            {
                List<string> contentValueList = new List<string>();
                List<string> contentTypeList = new List<string>();
                // Index into both content lists, advanced only by set operations.
                int contentCount = 0;

                // A null-safe, case-insensitive check; for any other operation both lists stay
                // empty.
                if (request.Operation?.ToLowerInvariant() == "set")
                {
                    // Content and ContentType are parallel comma-separated lists: the i-th value
                    // is base64 of UTF-8 text, and the i-th type tells GetPmlValue how to parse
                    // it. A malformed base64 entry throws here, so no OID is processed.
                    string[] contents = request.Content.Split(',');
                    string[] contentTypes = request.ContentType.Split(',');

                    contentValueList.AddRange(
                        contents.Select(Convert.FromBase64String).Select(base64Encoded => Encoding.UTF8.GetString(base64Encoded)));

                    contentTypeList.AddRange(contentTypes);
                }

                foreach (var oid in request.OidList)
                {
                    PmlSnmpData data = new PmlSnmpData();

                    // The synchronous MIB call runs on the thread pool and is awaited before the
                    // next OID starts, so the calls are sequential and the results keep OidList
                    // order.
                    await Task.Run(() =>
                    {
                        Logger.Log(LoggerLevel.Debug, "PMLWorkHandler.DoWorkAsync", "PML Work request, sdaid" + sdaId + ", operation=" + request.Operation + ", oid=" + oid, null);

                        // An operation that matches no case leaves data at its defaults, and that
                        // item is still added to the response.
                        switch (request.Operation.ToLowerInvariant())
                        {
                            case "get":
                                var responseStatus = mibConnection.GetValue(oid, out var value);

                                data.Value = TrimExtraBits(value);
                                data.ContentType = SnmpConverter.PmlTypeOf(value);

                                // For this single OID, the converter's type is replaced with
                                // SignedInteger.
                                if (oid == "1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.16.0")
                                {
                                    data.ContentType = "SignedInteger";
                                }

                                // A blank reply for this OID is replaced with BitronicsId and
                                // counted as success, so the NotSupported check below does not
                                // fire.
                                if (string.IsNullOrWhiteSpace(data.Value) &&
                                    oid == "1.3.6.1.4.1.11.2.3.9.1.1.7.0")
                                {
                                    responseStatus = true;
                                    data.ContentType = "String";
                                    data.Value = BitronicsId;
                                }

                                // Checked after the overrides above, so a failed call always
                                // reports NotSupported unless the substitution just set the status
                                // to true.
                                if (!responseStatus)
                                {
                                    data.ContentType = "NotSupported";
                                }

                                data.Oid = oid;

                                Logger.Log(LoggerLevel.Debug, "PMLWorkHandler.DoWorkAsync", string.Format("PML GET Work result, sdaid={0}, oid={1}, status={2}, value={3}", sdaId, oid, responseStatus, data.Value), null);

                                break;
                            case "getnext":
                                // GetNextValue also returns the OID that follows. The item records
                                // that nextOid, not the requested one, so the caller can keep
                                // walking from it.
                                var responseStatusNext = mibConnection.GetNextValue(oid, out var nextOid, out var valueNext);

                                data.Value = TrimExtraBits(valueNext);
                                data.ContentType = SnmpConverter.PmlTypeOf(valueNext);

                                // For this OID, a String-typed reply becomes NotSupported when
                                // blank and SignedInteger otherwise; a failed status below
                                // overrides either.
                                if (oid == "1.3.6.1.4.1.11.2.3.9.4.2.1.1.4.1.3.4" && data.ContentType == "String")
                                {
                                    data.ContentType = string.IsNullOrWhiteSpace(data.Value) ? "NotSupported" : "SignedInteger";
                                }

                                if (!responseStatusNext)
                                {
                                    data.ContentType = "NotSupported";
                                }

                                data.Oid = nextOid;

                                Logger.Log(LoggerLevel.Debug, "PMLWorkHandler.DoWorkAsync", string.Format("PML GET NEXT Work result, sdaid={0}, oid={1}, status={2}, value={3}, nextoid={4}", sdaId, oid, responseStatusNext, data.Value, nextOid), null);

                                break;
                            case "set":
                                // If OidList has more entries than Content, this index throws; the
                                // outer catch logs the error and the items already added are
                                // returned.
                                string vStr = contentValueList[contentCount];
                                string vType = contentTypeList[contentCount];
                                // Only OctetString values have their two-character prefix stripped
                                // before conversion.
                                if (vType == "OctetString")
                                {
                                    vStr = TrimExtraBits(vStr);
                                }
                                object val = SnmpConverter.GetPmlValue(vType, vStr);
                                bool afterSetStatus = mibConnection.SetValue(oid, val);
                                data.Oid = oid;
                                // SetValue returns only a status, so the reported type and value
                                // come from the converted value that was sent.
                                data.ContentType = SnmpConverter.PmlTypeOf(val);
                                data.Value = (val != null) ? val.ToString() : null;
                                if (!afterSetStatus)
                                {
                                    data.ContentType = "NotSupported";
                                }

                                Logger.Log(LoggerLevel.Debug, "PMLWorkHandler.DoWorkAsync", string.Format("PML SET Work result, sdaid={0}, oid={1}, status={2}", sdaId, oid, afterSetStatus), null);

                                // Moves on so the next set OID takes the next value and type pair.
                                contentCount++;
                                break;
                        }
                    });

                    response.ValueCollection.Add(data);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged as a warning and not rethrown, so the caller receives a
                // response holding only the items completed before the failure.
                Logger.Log(LoggerLevel.Warn, "PMLWorkHandler.DoWorkAsync", "Caught exception performing PML Work, sdaid=" + sdaId, ex);

            }

            return response;
        }
        [SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison", MessageId = "System.String.StartsWith(System.String)")]
        private static string TrimExtraBits(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            string returnString = value.ToString();

            // A one-character string cannot carry a two-character prefix, so it is returned
            // unchanged.
            if (!string.IsNullOrWhiteSpace(returnString) && returnString.Length < 2)
            {
                return returnString;
            }


            if (string.IsNullOrWhiteSpace(returnString))
            {
                return string.Empty;
            }

            if (returnString.StartsWith("\u00fd\u00e8"))
            {
                // Drops exactly two characters, so a string equal to the prefix becomes empty.
                return returnString.Substring(2, returnString.Length - 2);
            }

            if (returnString.StartsWith("\u0001\u0015"))
            {
                return returnString.Substring(2, returnString.Length - 2);
            }

            return returnString;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The handler owns the injected device: disposing the handler disposes the device and
        /// clears the property, leaving UioDevice null afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                UioDevice?.Dispose();
                UioDevice = null;
            }
        }
    }
}
