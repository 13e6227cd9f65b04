/*
 * Sends HTTP requests to a device through the Address of a UioDevice, and turns the device's
 * replies into work responses or plain content strings. A caller creates the handler with a
 * device, calls Initialize to connect it to a port, then calls the async work methods. Each work
 * method checks the device, builds a new request, runs the blocking GetResponse call on a
 * thread-pool task, and maps the status and body into a result. Exceptions thrown during the
 * device exchange are logged and reported as NotFound, or as "NOTFOUND" from GetContentAsync.
 * Dispose releases the device and sets UioDevice to null, so later work calls stop at their null
 * guards.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IXVEVO.Sda.Common;
using static IXVEVO.Sda.Common.Tracer;
using IXVEVO.Sms.Sda.Client.Server.Comm;
using UnifiedIODotNET;
using Logger = IXVEVO.Sda.Common.Tracer;

namespace IXVEVO.Sda.Client
{
    /// <summary>
    ///     Performs HTTP work requests over a UioDevice connected to a port.
    /// </summary>
    public class HttpWorkHandler : IHttpWorkHandler, IDisposable
    {
        /// <summary>
        /// A single static logger is shared by every instance, and every message from this class
        /// uses the "HttpWorkHandler" source tag.
        /// </summary>
        private static readonly Logger Logger = new Logger("HttpWorkHandler");

        /// <summary>
        ///     An HTTP work handler that wraps the uio device.
        /// </summary>
        /// <param name="uioDevice">An active uio device that can create requests.</param>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "uio")]
        public HttpWorkHandler(UioDevice uioDevice)
        {
            // The device is stored without a null check. With a null device, the work methods
            // return an error result, but Initialize throws NullReferenceException when it calls
            // ConnectToPort.
            UioDevice = uioDevice;
        }

        /// <summary>
        ///     Gets or sets the port name.
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        ///     Gets the uio device used to communicate with the port.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Uio")]
        public UioDevice UioDevice { get; set; }

        /// <summary>
        ///     Disposes the instance and releases UioDevice resources.
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) disposes the device and clears the property. The GC is then told that
            // this instance needs no finalization.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Performs the GET OID request and returns the content from the device after any processing has completed.
        ///     If the device does not return OID content, NOTFOUND is returned.
        /// </summary>
        /// <param name="request">The SNMP request.</param>
        public async Task<SnmpHttpWorkResponse> DoSnmpWorkAsync(SnmpHttpWorkRequest request)
        {
            Logger.Log(LoggerLevel.Trace, "HttpWorkHandler.DoSnmpWorkAsync", "Attempting to perform SNMP action");

            // This guard returns InternalServerError before the request is examined, so the
            // response has no WorkItemId.
            if (UioDevice?.Address == null)
            {
                // The message names which link is missing, either the device itself or only its
                // Address.
                var fieldName = UioDevice == null ? "UioDevice" : "UioDevice.Address";

                Logger.Log(LoggerLevel.Warn, "HttpWorkHandler.DoSnmpWorkAsync", $"{fieldName} is null");

                return new SnmpHttpWorkResponse
                {
                    StatusCode = HttpStatusCode.InternalServerError
                };
            }

            // A null request is only detected once the device guard has passed. The resulting
            // InternalServerError also has no WorkItemId.
            if (request == null)
            {
                Logger.Log(LoggerLevel.Error, "HttpWorkHandler.DoSnmpWorkAsync", "Request is null");

                return new SnmpHttpWorkResponse
                {
                    StatusCode = HttpStatusCode.InternalServerError
                };
            }

            try
            {
                // The using declaration disposes the device request when the try block exits,
                // including on the early returns inside it.
                using var deviceRequest = new HttpRequest(UioDevice.Address.CreateHTTPRequest(StreamType.COMMUNICATION));
                if (deviceRequest == null)
                {
                    Logger.Log(LoggerLevel.Error, "HttpWorkHandler.DoSnmpWorkAsync", "DeviceRequest is null");

                    return new SnmpHttpWorkResponse
                    {
                        StatusCode = HttpStatusCode.InternalServerError
                    };
                }

                // The path is always /snmp. The method is passed through from the request without
                // the GET or DELETE check that DoWorkAsync applies.
                deviceRequest.SetUri("/snmp");
                deviceRequest.SetMethod(request.Method);

                Logger.Log(LoggerLevel.Debug, "HttpWorkHandler.DoSnmpWorkAsync",
                           $"Attempting to get SNMP content, method={request.Method}, path=/snmp");

                // A null or empty Content sends no body and no content type. Text that is not
                // valid base64 makes Convert.FromBase64String throw FormatException, which the
                // catch below turns into NotFound.
                if (!String.IsNullOrEmpty(request.Content))
                {
                    var content = Convert.FromBase64String(request.Content);

                    deviceRequest.SetContent(content);

                    deviceRequest.SetContentType("application/octet-stream");
                }

                // GetResponse is synchronous, so Task.Run moves it to a pool thread and lets the
                // caller await without blocking.
                var response = await Task.Run(() => deviceRequest.GetResponse());

                if (response == null)
                {
                    Logger.Log(LoggerLevel.Error, "HttpWorkHandler.DoSnmpWorkAsync",
                               $"Response from deviceRequest.GetResponse() is null, base64EncodedOid={request.Content}");

                    return new SnmpHttpWorkResponse
                    {
                        StatusCode = HttpStatusCode.InternalServerError
                    };
                }

                // The device's integer status is cast to HttpStatusCode, and WorkItemId is copied
                // so the caller can match the reply to its request.
                var httpResponse = new SnmpHttpWorkResponse
                {
                    StatusCode = (HttpStatusCode)response.GetStatusCode(),
                    WorkItemId = request.WorkItemId
                };

                // A 400 from the device is reported as 404, which matches the NOTFOUND result
                // described in the summary.
                if (httpResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    httpResponse.StatusCode = HttpStatusCode.NotFound;
                }

                // Only a 200 status carries a body. The raw bytes are re-encoded as base64, and
                // any other status is returned with no Content.
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    var content = response.GetContentBytes();

                    httpResponse.Content = Convert.ToBase64String(content);

                    Logger.Log(LoggerLevel.Debug, "HttpWorkHandler.DoSnmpWorkAsync",
                               $"Successfully retrieved SNMP content, method={request.Method}, path=/snmp, content={httpResponse.Content}");
                }
                else
                {
                    Logger.Log(LoggerLevel.Debug, "HttpWorkHandler.DoSnmpWorkAsync",
                               $"Failed to retrieve SNMP content, method={request.Method}, path=/snmp");
                }

                return httpResponse;
            }
            catch (Exception e)
            {
                // The exception is logged at Warn level, and control falls through to the NotFound
                // result below.
                Logger.Log(LoggerLevel.Warn, "HttpWorkHandler.DoSnmpWorkAsync",
                           "Caught exception attempting to perform SNMP action", e);
            }

            // This line is reached only after an exception. The request is known to be non-null
            // here, because the null case returned earlier.
            return new SnmpHttpWorkResponse
            {
                StatusCode = HttpStatusCode.NotFound,
                WorkItemId = request.WorkItemId
            };
        }

        /// <summary>
        ///     Performs the Post/Put work request and returns the content from the device after any processing has completed.
        ///     If the device does not return the requested content, NOTFOUND is returned.
        /// </summary>
        /// <param name="request">The work request.</param>
        /// <param name="post">Flag for Post or Put true for post false for put.</param>
        public async Task<HttpWorkResponse> DoPostPutWorkAsync(HttpPostWorkRequest request, bool post)
        {
            // This label is used only in log text. The method actually sent to the device is set
            // in lowercase further down.
            var typeMessage = post ? "POST" : "PUT";

            Logger.Log(LoggerLevel.Trace, "HttpWorkHandler.DoPostPutWorkAsync",
                       $"Attempting to perform HTTP {typeMessage}");

            if (UioDevice?.Address == null)
            {
                var fieldName = UioDevice == null ? "UioDevice" : "UioDevice.Address";

                Logger.Log(LoggerLevel.Warn, "HttpWorkHandler.DoPostPutWorkAsync", $"{fieldName} is null");

                return new HttpWorkResponse
                {
                    StatusCode = HttpStatusCode.InternalServerError
                };
            }

            // CheckAddress returns an InternalServerError response when the device or its Address
            // is null, and null otherwise. A non-null result ends the call.
            HttpWorkResponse response = CheckAddress();
            if (response != null)
            {
                return response;
            }

            // A null request yields InternalServerError here, whereas DoWorkAsync returns
            // BadRequest for the same case.
            if (request == null)
            {
                Logger.Log(LoggerLevel.Error, "HttpWorkHandler.DoPostPutWorkAsync", "Request is null");

                return new HttpWorkResponse
                {
                    StatusCode = HttpStatusCode.InternalServerError
                };
            }

            try
            {
                using var deviceRequest = new HttpRequest(UioDevice.Address.CreateHTTPRequest(StreamType.COMMUNICATION));
                if (deviceRequest == null)
                {
                    Logger.Log(LoggerLevel.Error, "HttpWorkHandler.DoPostPutWorkAsync", "DeviceRequest is null");

                    return new HttpWorkResponse
                    {
                        StatusCode = HttpStatusCode.InternalServerError
                    };
                }

                deviceRequest.SetUri(request.Path);
                deviceRequest.SetMethod(post ? "post" : "put");
                // A null Content makes Convert.FromBase64String throw ArgumentNullException, and
                // bad base64 throws FormatException. The catch turns both into NotFound.
                deviceRequest.SetContent(Convert.FromBase64String(request.Content));
                deviceRequest.SetContentType(request.ContentHeaders["ContentType"]);
                // HOST is set before the caller's headers are copied. The loop below skips any
                // Host key, so this value is the one the device receives.
                deviceRequest.SetHeader("HOST", GetResourceHost(request));

                // Each header is logged (except Authorization) and then copied to the device
                // request.
                foreach (var header in request.RequestHeaders)
                {
                    LogHeader("HttpWorkHandler.DoPostPutWorkAsync", header);

                    // A caller's own Host header is not passed on, so the HOST value above stays.
                    if (!string.Equals(header.Key, "HOST", StringComparison.OrdinalIgnoreCase))
                        deviceRequest.SetHeader(header.Key, header.Value);
                }

                Logger.Log(LoggerLevel.Debug, "HttpWorkHandler.DoPostPutWorkAsync",
                           $"Performing HTTP {typeMessage} request, method={typeMessage}, path={request.Path}, content={request.Content}");

                // As in the SNMP path, the blocking call runs on a pool thread. A null reply is
                // reported as InternalServerError rather than NotFound.
                var deviceResponse = await Task.Run(() => deviceRequest.GetResponse());

                if (deviceResponse == null)
                {
                    Logger.Log(LoggerLevel.Error, "HttpWorkHandler.DoPostPutWorkAsync",
                               "Response from deviceRequest.GetResponse() is null");

                    return new HttpWorkResponse
                    {
                        StatusCode = HttpStatusCode.InternalServerError
                    };
                }

                // The status mapping and body trimming are shared with DoWorkAsync through
                // CreateWorkResponse.
                return CreateWorkResponse(request.Path, request.WorkItemId, deviceResponse);
            }
            catch (Exception e)
            {
                Logger.Log(LoggerLevel.Warn, "HttpWorkHandler.DoPostPutWorkAsync",
                           $"Caught exception attempting to perform HTTP {typeMessage}", e);
            }

            // This line is reached only after an exception. The reply still carries the WorkItemId
            // so the caller can correlate it.
            return new HttpWorkResponse
            {
                StatusCode = HttpStatusCode.NotFound,
                WorkItemId = request.WorkItemId
            };
        }

        /// <summary>
        /// Returns the hostname for the resource.
        /// Currently, OXPd 1.6 enforces Host Header Validation (HHV).
        /// This means a non-ChaiDevice implementation of OXPd must 
        /// have the HOST header equal to the hostname requested by the client.
        /// If no valid localhost Host header is passed into this method it defaults it to localhost:7627.
        /// </summary>
        public static string GetResourceHost(HttpPostWorkRequest request)
        {
            if (request != null && !String.IsNullOrEmpty(request.Host) && Regex.IsMatch(request.Host, "^localhost$|^localhost:\\d{2,5}$"))
            {
                return request.Host;
            }

            return "localhost:7627";
        }

        /// <summary>
        ///     Performs the work request and returns the content from the device after any processing has completed.
        ///     If the device does not return the requested content, NOTFOUND is returned.
        /// </summary>
        /// <param name="request">The work request.</param>
        public async Task<HttpWorkResponse> DoWorkAsync(HttpWorkRequest request)
        {
            Logger.Log(LoggerLevel.Trace, "HttpWorkHandler.DoWorkAsync", "Attempting to perform HTTP work");

            // Like the other work methods, this rejects a missing device before looking at the
            // request.
            if (UioDevice?.Address == null)
            {
                var fieldName = UioDevice == null ? "UioDevice" : "UioDevice.Address";

                Logger.Log(LoggerLevel.Warn, "HttpWorkHandler.DoWorkAsync", $"{fieldName} is null");

                return new HttpWorkResponse
                {
                    StatusCode = HttpStatusCode.InternalServerError
                };
            }

            HttpWorkResponse response = CheckAddress();
            if (response != null)
            {
                return response;
            }

            // A null request is treated as the caller's error here, so this method returns
            // BadRequest rather than InternalServerError.
            if (request == null)
            {
                Logger.Log(LoggerLevel.Error, "HttpWorkHandler.DoWorkAsync", "Request is null");

                return new HttpWorkResponse
                {
                    StatusCode = HttpStatusCode.BadRequest
                };
            }

            // The method is compared in upper case, so "get" and "Delete" pass. A null method or
            // any other verb, such as "POST", returns MethodNotAllowed without contacting the
            // device.
            if (request.Method == null || (!request.Method.ToUpperInvariant().Equals("GET")
                                           && !request.Method.ToUpperInvariant().Equals("DELETE")))
            {
                Logger.Log(LoggerLevel.Error, "HttpWorkHandler.DoWorkAsync",
                            $"HTTP Method '{request.Method}' not allowed. Only GET or DELETE are allowed in DoWorkAsync.");

                return new HttpWorkResponse
                {
                    StatusCode = HttpStatusCode.MethodNotAllowed
                };
            }

            try
            {
                using var deviceRequest = new HttpRequest(UioDevice.Address.CreateHTTPRequest(StreamType.COMMUNICATION));
                if (deviceRequest == null)
                {
                    Logger.Log(LoggerLevel.Error, "HttpWorkHandler.DoWorkAsync", "DeviceRequest is null");

                    return new HttpWorkResponse
                    {
                        StatusCode = HttpStatusCode.InternalServerError
                    };
                }

                deviceRequest.SetUri(request.Path);
                // The method is forwarded with its original casing, not the upper-cased form used
                // for the check.
                deviceRequest.SetMethod(request.Method);

                Logger.Log(LoggerLevel.Debug, "HttpWorkHandler.DoWorkAsync",
                           $"Performing HTTP request, method={request.Method}, path={request.Path}");

                // Headers are optional here, and a null or empty collection skips the loop. Unlike
                // the POST/PUT path, no default HOST is set and a caller's Host header is copied
                // as is.
                if (request.RequestHeaders != null && request.RequestHeaders.Count > 0)
                {
                    foreach (var header in request.RequestHeaders)
                    {
                        LogHeader("HttpWorkHandler.DoWorkAsync", header);

                        deviceRequest.SetHeader(header.Key, header.Value);
                    }
                }

                // The blocking device call runs on a pool thread. A null reply yields
                // InternalServerError below.
                var deviceResponse = await Task.Run(() => deviceRequest.GetResponse());

                if (deviceResponse == null)
                {
                    Logger.Log(LoggerLevel.Error, "HttpWorkHandler.DoWorkAsync",
                               "Response from deviceRequest.GetResponse() is null");

                    return new HttpWorkResponse
                    {
                        StatusCode = HttpStatusCode.InternalServerError
                    };
                }

                return CreateWorkResponse(request.Path, request.WorkItemId, deviceResponse);
            }
            catch (Exception e)
            {
                Logger.Log(LoggerLevel.Warn, "HttpWorkHandler.DoWorkAsync",
                           "Caught exception attempting to perform HTTP work", e);
            }

            return new HttpWorkResponse
            {
                StatusCode = HttpStatusCode.NotFound,
                WorkItemId = request.WorkItemId
            };
        }

        /// <summary>
        /// Writes one header at Debug level under the given source name. The check below compares
        /// the header key to Authorization without regard to case.
        /// </summary>
        private void LogHeader(string logSource, System.Collections.Generic.KeyValuePair<string, string> header)
        {
            // Do not log the authorization header as it 
            // may contain username/password.
            if (!String.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Log(LoggerLevel.Debug, logSource, $"headerKey={header.Key}, headerValue={header.Value}");
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters",
            MessageId = "IXVEVO.Sda.Common.Tracer.Debug(System.String)")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "HttpWorkHandler")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "CreateWorkResponse")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object)")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters",
            MessageId = "IXVEVO.Sda.Common.Tracer.Info(System.String)")]
        private static HttpWorkResponse CreateWorkResponse(string path, string workId, IHttpResponse response)
        {
            // Builds the result used by both DoWorkAsync and DoPostPutWorkAsync from the device
            // reply, keeping the original path and work item id.
            Logger.Log(LoggerLevel.Trace, "HttpWorkHandler.CreateWorkResponse", "Attempting to create work response");

            var httpResponse = new HttpWorkResponse
            {
                StatusCode = (HttpStatusCode)response.GetStatusCode(),
                Path = path,
                WorkItemId = workId
            };

            // As in the SNMP path, a device 400 becomes 404.
            if (httpResponse.StatusCode == HttpStatusCode.BadRequest)
            {
                httpResponse.StatusCode = HttpStatusCode.NotFound;
            }

            // Unlike the SNMP path, the body is kept for every status code and is returned as a
            // string, not as base64.
            var content = response.GetContent();

            if (!String.IsNullOrEmpty(content))
            {
                // Any text before the first '<' is dropped. For example, "\r\n<?xml ...>" becomes
                // "<?xml ...>". When '<' is at index 0 or absent (IndexOf returns -1), the content
                // is left unchanged.
                var xmlStartIndex = content.IndexOf("<", StringComparison.Ordinal);

                if (0 < xmlStartIndex)
                {
                    content = content.Remove(0, xmlStartIndex);
                }
            }

            httpResponse.Content = content;

            // A null body is shown as {null} in the log so the formatted message stays readable.
            Logger.Log(LoggerLevel.Debug, "HttpWorkHandler.CreateWorkResponse",
                       string.Format("Created work response, statusCode={0}, content={1}, workId={2}, path={3}", httpResponse.StatusCode,
                                     httpResponse.Content ?? "{null}", workId, httpResponse.Path));

            return httpResponse;
        }

        /// <summary>
        ///     Performs the GET content work request and returns the content from the device after any processing has completed.
        ///     If the device does not return the content, NOTFOUND is returned.
        /// </summary>
        /// <param name="dynPath">The GET option topmost URI element on the device.</param>
        /// <returns>The content returned from the device after any processing has completed.</returns>
        public async Task<string> GetContentAsync(string dynPath)
        {
            // Every failure path returns the string "NOTFOUND" instead of a status code, so a
            // caller tests for that value.
            Logger.Log(LoggerLevel.Trace, "HttpWorkHandler.GetContentAsync", "Attempting to GET HTTP content");

            if (UioDevice?.Address == null)
            {
                Logger.Log(LoggerLevel.Warn, "HttpWorkHandler.GetContentAsync", "UioDevice or Address is null");

                return "NOTFOUND";
            }
            try
            {
                // Only the device and its Address are checked, so a null dynPath reaches SetUri,
                // and any exception it causes is caught below.
                using var deviceRequest = new HttpRequest(UioDevice.Address.CreateHTTPRequest(StreamType.COMMUNICATION));
                deviceRequest.SetUri(dynPath);
                deviceRequest.SetMethod("GET");

                var response = await Task.Run(() => deviceRequest.GetResponse());

                if (response == null)
                {
                    Logger.Log(LoggerLevel.Error, "HttpWorkHandler.GetContentAsync",
                               $"Response is null, Method=GET, Path={dynPath}");

                    return "NOTFOUND";
                }

                // Only exactly 200 counts as success. For example, a 204 or 302 reply yields
                // "NOTFOUND".
                if (response.GetStatusCode() != 200)
                {
                    Logger.Log(LoggerLevel.Info, "HttpWorkHandler.GetContentAsync",
                               $"Retrieved invalid GET HTTP content, dynPath={dynPath}, statusCode={response.GetStatusCode()}");

                    return "NOTFOUND";
                }

                var content = response.GetContent();

                // A 200 reply with an empty or null body is also reported as "NOTFOUND".
                if (String.IsNullOrEmpty(content))
                {
                    Logger.Log(LoggerLevel.Info, "HttpWorkHandler.GetContentAsync",
                               $"Retrieved empty GET HTTP content, dynPath={dynPath}");

                    return "NOTFOUND";
                }

                // The body is trimmed to start at its first '<' in the same way as in
                // CreateWorkResponse.
                var xmlStartIndex = content.IndexOf("<", StringComparison.Ordinal);

                if (0 < xmlStartIndex)
                {
                    content = content.Remove(0, xmlStartIndex);
                }


                return content;
            }
            catch (Exception e)
            {
                Logger.Log(LoggerLevel.Warn, "HttpWorkHandler.GetContentAsync",
                           "Caught exception attempting to GET HTTP content", e);
            }

            return "NOTFOUND";
        }

        /// <summary>
        ///     Connects to the specified port.
        /// </summary>
        /// <param name="portName">The port name.</param>
        public void Initialize(string portName)
        {
            // PortName is set before connecting, so it holds the name even if ConnectToPort
            // throws. Any exception here reaches the caller, because this method has no catch.
            PortName = portName;
            UioDevice.ConnectToPort(portName);
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "HttpWorkHandler")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "CheckAddress")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object)")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters",
            MessageId = "IXVEVO.Sda.Common.Tracer.Error(System.String)")]
        private HttpWorkResponse CheckAddress()
        {
            // This test is the same as the guard at the top of each work method, and it produces
            // the same InternalServerError response with no WorkItemId.
            if (UioDevice?.Address == null)
            {
                Logger.Log(LoggerLevel.Warn, "HttpWorkHandler.CheckAddress", "UioDevice or Address is null");

                return new HttpWorkResponse
                {
                    StatusCode = HttpStatusCode.InternalServerError
                };
            }
            return null;
        }


        #region IDisposable Support

        /// <summary>
        /// With disposing false, nothing is released. Setting UioDevice to null means a second
        /// Dispose call skips the device, and later work calls stop at their null guards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (UioDevice != null)
                {
                    UioDevice.Dispose();
                    UioDevice = null;
                }
            }
        }

        #endregion
    }
}
