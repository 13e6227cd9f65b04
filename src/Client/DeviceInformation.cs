/*
 * Probes a printer port for its identity and capabilities. GetDeviceInformationAsync first reads
 * the device ID string into Model, Manufacturer, Mcid and SerialNumber, then detects
 * SupportedProtocols. Only when the device ID gave no serial does it try a serial lookup chosen by
 * port type. Protocol detection must follow the device ID read because the WS check reads Mcid,
 * and the HTTP serial lookup must follow detection because it picks LEDM or SNMP from
 * SupportedProtocols. The three private flags are state shared by these steps: each step sets its
 * flag on success, and the call returns true only when all three are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using IXVEVO.Sda.Common;
using static IXVEVO.Sda.Common.Tracer;
using UnifiedIODotNET;

namespace IXVEVO.Sda.Client
{
    /// <summary>
    /// An instance holds the results of its latest GetDeviceInformationAsync call, because the
    /// probe methods write straight into its properties and flags.
    /// </summary>
    public class DeviceInformation : IDeviceInformation
    {
        #region logger
        private static readonly Tracer Logger = new Tracer(nameof(DeviceInformation));
        #endregion

        #region protocol types
        /// <summary>
        /// These strings are the values stored in SupportedProtocols, and GetHttpSerialNumberAsync
        /// matches them with Contains, so adding and checking must use the same constant.
        /// </summary>
        private const string LedmProtocolType = "ledm";
        private const string IppProtocolType = "ipp";
        private const string SnmpProtocolType = "snmp";
        private const string WsProtocolType = "ws";
        private const string PmlProtocolType = "pml";
        #endregion

        #region HTTP GET Paths
        /// <summary>
        /// Fetched twice: once over IOSTREAM_HTTP as the LEDM support probe, where any non-empty
        /// body counts as support, and once over IOSTREAM_LEDM to read the serial.
        /// </summary>
        private const string ProductConfigDynPath = "/DevMgmt/ProductConfigDyn.xml";
        #endregion

        #region PML
        /// <summary>
        /// Read over a MIB connection for DOT4 ports only; GetPmlSerialNumberAsync drops the first
        /// two characters of the returned value.
        /// </summary>
        private const string PmlSerialNumberOid = "1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0";
        #endregion

        #region SNMP
        /// <summary>
        /// Base64 request bodies that GetSnmpOidAsync decodes to bytes and posts unchanged to
        /// SnmpPath; no SNMP encoding is built in this class.
        /// </summary>
        private const string SnmpGetSysUptime = "MCYCAQEEBnB1YmxpY6AZAgEBAgEAAgEAMA4wDAYIKwYBAgEBAwAFAA==";
        private const string SnmpGetSerialNumberPdu = "MC4CAQEEBnB1YmxpY6AhAgEAAgEAAgEAMBYwFAYQKwYBBAELAgMJBAIBAQMDAAUA";
        private const string SnmpPath = "/snmp";
        #endregion

        #region LEDM
        private static readonly XNamespace LedmNs = "http://www.hp.com/schemas/imaging/con/ledm/2007/09/21";
        #endregion

        #region DD
        private static readonly XNamespace DdNs = "http://www.hp.com/schemas/imaging/con/dictionaries/1.0/";
        #endregion

        #region XML Names
        /// <summary>
        /// Matched with Descendants, so the serial element is found at any depth in the
        /// ProductConfigDyn document, but only in the DdNs namespace.
        /// </summary>
        private static readonly XName XSerialNumber = DdNs + "SerialNumber";
        #endregion

        #region HTTP methods
        private const string GetMethod = "GET";
        private const string PostMethod = "POST";
        #endregion

        /// <summary>
        /// Set only by the probe steps on success and cleared at the start of each
        /// GetDeviceInformationAsync call; together they decide its return value.
        /// </summary>
        private bool _modelSet;
        private bool _serialSet;
        private bool _protocolsSet;

        public string Model
        {
            get;
            set;
        }

        public string Manufacturer
        {
            get;
            set;
        }

        public string Mcid
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }

        public string SnmpSerialNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the Base64 of the raw SNMP reply bytes, not a decoded serial string; it is filled
        /// only by the SNMP fallback.
        /// </summary>
        public string SerialNumberSnmpPdu
        {
            get;
            set;
        }

        /// <summary>
        /// The raw semicolon-separated device ID as read from the port, before it is split into
        /// fields.
        /// </summary>
        public string DeviceIdentifierString
        {
            get;
            set;
        }

        /// <summary>
        /// Assigned in the finally block of GetSupportedProtocols, so once detection has run it is
        /// a list, possibly empty, even if a probe threw.
        /// </summary>
        public IEnumerable<string> SupportedProtocols
        {
            get;
            set;
        }

        public override string ToString()
        {
            return $"Mfg:{Manufacturer} Mdl:{Model}, Mcid:{Mcid}, SN:{SerialNumber}, SN_Pdu:{SerialNumberSnmpPdu}, Protocols:{string.Join(", ", SupportedProtocols)} ";
        }

        /// <summary>
        /// Returns false for an empty port name, an address that can't be created, or any exception
        /// escaping the steps; otherwise returns whether model, serial and protocols were all
        /// found.
        /// </summary>
        public async Task<bool> GetDeviceInformationAsync(string portName)
        {
            const string logSource = nameof(DeviceInformation) + "." + nameof(GetDeviceInformationAsync);
            Logger.Log(LoggerLevel.Trace, logSource, "Retrieving device information, port=" + portName);

            // Reset on every call so a result from an earlier port cannot make this call look
            // complete or be reported for this port.
            _modelSet = false;
            _serialSet = false;
            _protocolsSet = false;
            Manufacturer = null;
            Mcid = null;
            SerialNumber = null;
            SerialNumberSnmpPdu = null;

            // This check comes after the reset, so an early false still leaves no values from an
            // earlier port.
            if (string.IsNullOrEmpty(portName))
                return false;

            try
            {
                // All probes share this one address, and it is disposed when the method returns.
                using (var address = Address.CreateAddressFromPortName(portName))
                {
                    if (address == null)
                    {
                        Logger.Log(LoggerLevel.Warn, logSource, "Unable to create address, port=" + portName);

                        return false;
                    }

                    // The order of calls is required: HasWsProtocol reads the Mcid set here, and
                    // the serial lookup below reads the SupportedProtocols set by the next call.
                    await GetDeviceIdFieldsAsync(address, portName);
                    await GetSupportedProtocols(address, portName);

                    // The port name prefix picks the lookup: "USB..." uses HTTP through LEDM or
                    // SNMP, and "DOT4..." uses PML. Any other prefix gets no lookup, so _serialSet
                    // stays false and the call returns false.
                    if (string.IsNullOrEmpty(SerialNumber))
                    {
                        if (portName.StartsWith("USB"))
                            await GetHttpSerialNumberAsync(address, portName);
                        else if (portName.StartsWith("DOT4"))
                            await GetPmlSerialNumberAsync(address, portName);
                    }
                    else
                        _serialSet = true;

                    // Example: MDL is found in the device ID, SN is absent, snmp is detected and
                    // the SNMP POST returns bytes. The result is true even though SerialNumber is
                    // null, because only SerialNumberSnmpPdu was filled.
                    var isValid = _modelSet && _serialSet && _protocolsSet;

                    if (isValid)
                    {
                        Logger.Log(LoggerLevel.Debug, logSource, "Device Information valid, port=" + portName + ", model=" + Model + ", serial=" + SerialNumber + ", serialSnmpPdu=" + SerialNumberSnmpPdu + ", protocols=" + string.Join(",", SupportedProtocols));
                    }
                    else
                    {
                        // Each missing part is logged separately, so the log shows which parts
                        // made the call return false.
                        if (!_modelSet)
                            Logger.Log(LoggerLevel.Warn, logSource, "Device Information Model invalid, port=" + portName);

                        if (!_serialSet)
                            Logger.Log(LoggerLevel.Warn, logSource, "Device Information Serial Number invalid, port=" + portName);

                        if (!_protocolsSet)
                            Logger.Log(LoggerLevel.Warn, logSource, "Device Information Protocols invalid, port=" + portName);
                    }

                    return isValid;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggerLevel.Warn, logSource, "Caught exception retrieving device information, port=" + portName, ex);

                return false;
            }
        }

        /// <summary>
        /// A DOT4 port yields only "pml" with no network traffic. Otherwise SNMP is probed first,
        /// then WS; a WS match returns before LEDM is probed. Possible results are [pml], [snmp],
        /// [ws], [snmp, ws], [ledm], [snmp, ledm] or an empty list. An exception skips every later
        /// probe but keeps what was already found.
        /// </summary>
        private async Task GetSupportedProtocols(Address address, string portName)
        {
            const string logSource = nameof(DeviceInformation) + "." + nameof(GetSupportedProtocols);
            Logger.Log(LoggerLevel.Trace, logSource, "Retrieving protocols, port=" + portName);

            var supportedProtocols = new List<string>();

            try
            {
                if (HasPmlProtocol(portName))
                {
                    supportedProtocols.Add(PmlProtocolType);
                    _protocolsSet = true;

                    return;
                }

                // SNMP counts as present only when the sysUptime POST returns status 200 with a
                // non-empty body, since GetSnmpOidAsync returns null in every other case.
                if (await HasSnmpProtocol(address))
                {
                    supportedProtocols.Add(SnmpProtocolType);
                    _protocolsSet = true;
                }

                // The WS check is a string test on Mcid from the device ID; it makes no network
                // request.
                if (HasWsProtocol())
                {
                    supportedProtocols.Add(WsProtocolType);
                    _protocolsSet = true;
                    return;
                }

                if (await HasLedmSupport(address))
                {
                    supportedProtocols.Add(LedmProtocolType);
                    _protocolsSet = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggerLevel.Warn, logSource, "Caught exception retrieving protocols via LEDM/HTTP, port=" + portName, ex);
            }
            finally
            {
                // The finally block also runs on the early returns, so every exit path logs and
                // publishes the list.
                if (supportedProtocols.Any())
                    Logger.Log(LoggerLevel.Info, logSource, "Retrieved valid protocols, port=" + portName + ", protocolsFound=" + string.Join(",", supportedProtocols));
                else
                    Logger.Log(LoggerLevel.Error, logSource, "No supported protocols found");

                SupportedProtocols = supportedProtocols;
            }
        }

        private bool HasPmlProtocol(string portName)
        {
            return portName.StartsWith("DOT4");
        }

        private async Task<bool> HasSnmpProtocol(Address address)
        {
            string snmpSysUpTime;
            // Each probe creates its own request object and disposes it right after one exchange.
            using (var httpClient = address.CreateHTTPRequest(StreamType.IOSTREAM_HTTP))
            {
                snmpSysUpTime = await GetSnmpSysUpTimeAsync(httpClient);
            }
            return snmpSysUpTime != null;
        }

        private bool HasWsProtocol()
        {
            // Comparison ignores case through ToUpperInvariant. "MCT:x;MCL:en;MCV:y;" becomes
            // "...MCL:EN..." and matches. A null Mcid gives null, which is not equal to true, so
            // the result is false.
            return Mcid?.ToUpperInvariant().Contains("MCL:EN") == true;
        }

        private async Task<bool> HasLedmSupport(Address address)
        {
            string ledmResponse;

            using (var httpClient = address.CreateHTTPRequest(StreamType.IOSTREAM_HTTP))
            {
                ledmResponse = await GetHttpStringContent(httpClient, ProductConfigDynPath);
            }

            // GetHttpStringContent returns an empty string on a null response or a non-200 status,
            // which counts as no LEDM. Exceptions reach the catch in GetSupportedProtocols.
            return !string.IsNullOrEmpty(ledmResponse);
        }

        private async Task GetPmlSerialNumberAsync(Address address, string portName)
        {
            const string logSource = nameof(DeviceInformation) + "." + nameof(GetPmlSerialNumberAsync);
            Logger.Log(LoggerLevel.Trace, logSource, "Retrieving Serial Number via PML, port=" + portName);

            // Cleared before the read so that only a successful PML read marks the serial as
            // found.
            _serialSet = false;

            // The MIB calls block, so they run on the thread pool. A return inside the lambda
            // exits only the lambda.
            await Task.Run(() =>
            {
                try
                {
                    using (var mibConnection = address.CreateMIBConnection())
                    {
                        if (mibConnection == null)
                        {
                            Logger.Log(LoggerLevel.Warn, logSource, $"Unable to retrieve Serial Number via PML, port={portName}, reason=Unable to Create MIB Connection");
                            return;
                        }

                        if (mibConnection.GetValue(PmlSerialNumberOid, out var output))
                        {
                            // If the value's text is shorter than two characters, Substring
                            // throws. The catch below logs it, and _serialSet stays false.
                            SerialNumber = output.ToString().Substring(2);
                            _serialSet = true;

                            Logger.Log(LoggerLevel.Debug, logSource, "Retrieved Serial Number via PML, port=" + portName + ", serialNumber=" + SerialNumber);
                        }
                        else
                        {
                            Logger.Log(LoggerLevel.Warn, logSource, "Unable to retrieve Serial Number via PML, port=" + portName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LoggerLevel.Warn, logSource, "Caught exception retrieving Serial Number via PML, port=" + portName, ex);
                }
            });
        }

        private async Task GetHttpSerialNumberAsync(Address address, string portName)
        {
            const string logSource = nameof(DeviceInformation) + "." + nameof(GetHttpSerialNumberAsync);
            Logger.Log(LoggerLevel.Debug, logSource, "Retrieving Serial Number via HTTP, port=" + portName);

            try
            {
                // LEDM is tried first and fills SerialNumber. SNMP runs only if LEDM found
                // nothing, and it fills SerialNumberSnmpPdu instead.
                if (SupportedProtocols.Contains(LedmProtocolType))
                {
                    // The serial read uses the IOSTREAM_LEDM stream type, while the LEDM support
                    // probe uses IOSTREAM_HTTP.
                    using (var ledmClient = address.CreateHTTPRequest(StreamType.IOSTREAM_LEDM))
                    {
                        await GetLedmSerialNumber(ledmClient);
                    }
                }

                if (SupportedProtocols.Contains(SnmpProtocolType) && !_serialSet)
                {
                    using (var snmpClient = address.CreateHTTPRequest(StreamType.IOSTREAM_HTTP))
                    {
                        await SetSnmpSerialNumberPduAsync(snmpClient);
                    }
                }

                if (SupportedProtocols.Contains(IppProtocolType) && !_serialSet)
                {
                    Logger.Log(LoggerLevel.Debug, logSource, $"Unable to retrieve Serial Number via IPP, reason=Not Supported");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggerLevel.Warn, logSource, "Caught exception retrieving Serial Number via HTTP, port=" + portName, ex);
            }
        }

        /// <summary>
        /// Sends a GET and returns the body from its first '&lt;' onward. It returns an empty
        /// string on a null response or a non-200 status. Exceptions are not caught here but
        /// propagate to the caller. Callers test the result with IsNullOrEmpty, so null and empty
        /// both mean no data.
        /// </summary>
        private static async Task<string> GetHttpStringContent(HTTPRequest client, string path)
        {
            const string logSource = nameof(DeviceInformation) + "." + nameof(GetHttpStringContent);
            Logger.Log(LoggerLevel.Trace, logSource, "Retrieving HTTP content, path=" + path);

            client.SetURI(path);
            client.SetMethod(GetMethod);

            // GetResponse blocks, so it is wrapped in Task.Run to keep the caller asynchronous.
            using (var response = await Task.Run(() => client.GetResponse()))
            {
                if (response == null)
                {
                    Logger.Log(LoggerLevel.Error, logSource, "Response is null, Method=GET, Path=" + path);
                    return string.Empty;
                }

                var statusCode = response.GetStatusCode();
                if (200 == statusCode)
                {
                    var content = response.GetContent();
                    if (!string.IsNullOrEmpty(content))
                    {
                        var xmlOffset = content.IndexOf("<", StringComparison.Ordinal);
                        // An offset of -1 (no '<') or 0 (already at '<') leaves the content
                        // unchanged. For "\r\n<?xml...", the offset is 2 and the two leading
                        // characters are removed.
                        if (0 < xmlOffset)
                            content = content.Remove(0, xmlOffset);
                    }

                    return content;
                }

                Logger.Log(LoggerLevel.Info, logSource, "Response has a non-successful status code, Method=GET, Path=" + path + ", StatusCode=" + statusCode);
            }

            return string.Empty;
        }

        private async Task SetSnmpSerialNumberPduAsync(HTTPRequest client)
        {
            // On success _serialSet becomes true although SerialNumber stays empty, so the opaque
            // PDU alone satisfies the validity check.
            SerialNumberSnmpPdu = await GetSnmpOidAsync(client, SnmpGetSerialNumberPdu, "Serial Number");
            if (string.IsNullOrEmpty(SerialNumberSnmpPdu)) return;
            _serialSet = true;
        }

        private async Task<string> GetSnmpSysUpTimeAsync(HTTPRequest client)
        {
            return await GetSnmpOidAsync(client, SnmpGetSysUptime, "System Uptime");
        }

        /// <summary>
        /// Configures the request before GetResponse: path /snmp, method POST, the decoded request
        /// bytes, and an octet-stream content type. It returns the Base64 of the reply bytes on
        /// status 200 with a non-empty body. Otherwise it returns null, including when an exception
        /// is caught.
        /// </summary>
        private async Task<string> GetSnmpOidAsync(HTTPRequest client, string base64SnmpRequest, string oidName)
        {
            const string logSource = nameof(DeviceInformation) + "." + nameof(GetSnmpOidAsync);
            Logger.Log(LoggerLevel.Trace, logSource, "Retrieving " + oidName + " via SNMP/HTTP");

            // Null is the only failure value, which HasSnmpProtocol tests with != null.
            string result = null;
            try
            {
                client.SetURI(SnmpPath);
                client.SetMethod(PostMethod);
                client.SetContent(Convert.FromBase64String(base64SnmpRequest));
                client.SetContentType("application/octet-stream");

                using (var response = await Task.Run(() => client.GetResponse()))
                {
                    if (response == null)
                    {
                        Logger.Log(LoggerLevel.Error, logSource, "Response is null, Method=POST, Path=/snmp, snmpRequest=" + base64SnmpRequest + ", oidName=" + oidName);
                        return result;
                    }

                    var statusCode = response.GetStatusCode();
                    if (200 == statusCode)
                    {
                        var content = response.GetContentBytes();
                        if (content != null && content.Length > 0)
                        {
                            result = Convert.ToBase64String(content);
                            Logger.Log(LoggerLevel.Info, logSource, "Retrieved " + oidName + " via SNMP/HTTP, result=" + result);
                        }
                    }

                    if (result == null)
                        Logger.Log(LoggerLevel.Info, logSource, "Unable to retrieve " + oidName + " via SNMP/HTTP");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggerLevel.Warn, logSource, "Caught exception retrieving " + oidName + " via SNMP/HTTP", ex);
            }

            return result;
        }

        private async Task GetDeviceIdFieldsAsync(Address address, string portName)
        {
            const string logSource = nameof(DeviceInformation) + "." + nameof(GetDeviceIdFieldsAsync);
            Logger.Log(LoggerLevel.Trace, logSource, "Retrieving Device Fields, port=" + portName);

            // Keys are stored lowercased and the first occurrence wins, so "MDL" and "mdl" both
            // map to "mdl", and a repeated key keeps its first value.
            var deviceIdFields = new Dictionary<string, string>();
            string deviceid = null;

            try
            {
                // GetDeviceAttributes blocks, so it runs on the thread pool. The lambda writes the
                // captured deviceid, which is read only after the await completes.
                await Task.Run(() => address.GetDeviceAttributes(0, out deviceid, 1024));

                if (!string.IsNullOrEmpty(deviceid))
                {
                    DeviceIdentifierString = deviceid;

                    // Example: "MFG:m;MDL:x;SN:s;" gives the entries mfg=m, mdl=x and sn=s. A
                    // field with an empty value such as "MDL:" gives one term and is skipped. In
                    // "K:a:b" only "a" is kept. Spaces are not trimmed, so " MDL:x" gives the key
                    // " mdl".
                    var fields = deviceid.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var field in fields)
                    {
                        var terms = field.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

                        if (terms.Length > 1 && !deviceIdFields.ContainsKey(terms[0].ToLower()))
                            deviceIdFields.Add(terms[0].ToLower(), terms[1]);
                    }

                    if (deviceIdFields.ContainsKey("mdl"))
                    {
                        Model = deviceIdFields["mdl"];
                        _modelSet = true;
                        Logger.Log(LoggerLevel.Debug, logSource, "Retrieved Model via Device Fields, port=" + portName + ", model=" + Model);
                    }

                    // Manufacturer has no flag and does not affect the return value of
                    // GetDeviceInformationAsync.
                    if (deviceIdFields.ContainsKey("mfg"))
                    {
                        Manufacturer = deviceIdFields["mfg"];
                        Logger.Log(LoggerLevel.Debug, logSource, "Retrieved Manufacturer via Device Fields, port=" + portName + ", manufacturer=" + Manufacturer);
                    }

                    if (deviceIdFields.ContainsKey("mct"))
                    {
                        // Rebuilt in a fixed MCT, MCL, MCV order, e.g. "MCT:a;MCL:b;MCV:c;", which
                        // is the form HasWsProtocol searches for "MCL:EN".
                        // A missing MCL or MCV is left empty, so the fields after it are still read.
                        deviceIdFields.TryGetValue("mcl", out var mcl);
                        deviceIdFields.TryGetValue("mcv", out var mcv);
                        Mcid = "MCT:" + deviceIdFields["mct"] + ";MCL:" + mcl + ";MCV:" + mcv + ";";
                        Logger.Log(LoggerLevel.Debug, logSource, "Retrieved MCID via Device Fields, port=" + portName + ", mcid=" + Mcid);
                    }

                    // Because empty entries are removed in the split, a stored value is never
                    // empty, so _serialSet here always comes with a non-empty SerialNumber.
                    if (deviceIdFields.ContainsKey("sn"))
                    {
                        SerialNumber = deviceIdFields["sn"];
                        _serialSet = true;
                        Logger.Log(LoggerLevel.Debug, logSource, "Retrieved Serial Number via Device Fields, port=" + portName + ", serialNumber=" + SerialNumber);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggerLevel.Warn, logSource, "Caught exception retrieving Device Fields, port=" + portName, ex);
            }
        }

        /// <summary>
        /// Parses the whole response as XML and takes the first SerialNumber element at any depth.
        /// A parse error is caught and logged, which leaves _serialSet unchanged.
        /// </summary>
        private async Task GetLedmSerialNumber(HTTPRequest request)
        {
            const string logSource = nameof(DeviceInformation) + "." + nameof(GetLedmSerialNumber);
            Logger.Log(LoggerLevel.Trace, logSource, "Retrieving Serial Number via LEDM");

            try
            {
                var configResponse = await GetHttpStringContent(request, ProductConfigDynPath);
                if (!string.IsNullOrEmpty(configResponse))
                {
                    var serialNumberElement = XElement.Parse(configResponse).Descendants(XSerialNumber).FirstOrDefault();
                    if (serialNumberElement != null)
                    {
                        SerialNumber = serialNumberElement.Value;
                        _serialSet = true;
                        Logger.Log(LoggerLevel.Debug, logSource, "Retrieved Serial Number via LEDM, serialNumber=" + SerialNumber);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggerLevel.Warn, logSource, "Caught exception retrieving Serial Number via LEDM", ex);
            }
        }
    }
}
