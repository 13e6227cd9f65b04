/*
 * Keeps a SignalR hub connection open to a server and answers the work requests it pushes for one
 * device. Initialize records the device identity and which protocols are supported, and prepares
 * the HTTP and PML handlers. Run then opens the connection, maps each hub message name to a
 * handler, and waits until the connection is done or the token is cancelled. Each async void
 * handler calls a Do...Async method. That method either performs the work through a handler or
 * builds a not-found style reply, then sends the result back by invoking a named hub method.
 * Replies from the generic HTTP and POST/PUT paths have their content deflate-compressed,
 * length-prefixed and base64-encoded first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using IXVEVO.Sda.Common;

using IXVEVO.Sms.Sda.Client.Server.Comm;

using Microsoft.AspNet.SignalR.Client;

namespace IXVEVO.Sda.Client
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage(
        "Microsoft.Naming",
        "CA1711:IdentifiersShouldNotHaveIncorrectSuffix")]
    public class WorkStream : IWorkStream
    {
        private static readonly Tracer Logger = new Tracer("WorkStream");

        /// <summary>
        /// Signaled by Cancel and when the connection reports it has closed. As an AutoResetEvent,
        /// it releases one waiter for each Set.
        /// </summary>
        private AutoResetEvent _proxyClosedEvent;

        public WorkStream(
            IHttpWorkHandler httpHandler,
            IPMLWorkHandler pmlHandler,
            IHubConnectionFactory hubConnectionFactory)
        {
            this.HttpWorkHandler = httpHandler;
            this.PMLWorkHandler = pmlHandler;
            this.HubConnectionFactory = hubConnectionFactory;
            this._proxyClosedEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Gets or sets the bitronics id.
        /// </summary>
        public string BitronicsId { get; set; }

        public string DeviceId { get; set; }

        public IHttpWorkHandler HttpWorkHandler { get; set; }

        public IHubConnectionFactory HubConnectionFactory { get; set; }

        public IPMLWorkHandler PMLWorkHandler { get; set; }

        public string PortName { get; set; }

        public Uri StreamUri { get; set; }

        /// <summary>
        /// Set by Initialize when any supported protocol other than pml is listed. It gates every
        /// HTTP, POST/PUT, LEDM and SNMP-over-HTTP request.
        /// </summary>
        public bool SupportHttp { get; set; }

        /// <summary>
        /// Set by Initialize when pml is listed. It gates PML requests only.
        /// </summary>
        public bool SupportPml { get; set; }

        /// <summary>
        /// Assigned only by Run, so calling Cancel before Run throws NullReferenceException.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// Created in Run. The Send...Async methods invoke through it, so they work only after Run
        /// has reached CreateHubProxy.
        /// </summary>
        private IHubProxy HubProxy { get; set; }

        public void Cancel()
        {
            // Signals the closed event first, then cancels the token that Run passed to
            // WaitForDone. OnConnectionError also ends a run through this method.
            _proxyClosedEvent.Set();
            this.CancellationTokenSource.Cancel();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1305:SpecifyIFormatProvider",
            MessageId = "System.String.Format(System.String,System.Object,System.Object)")]
        [SuppressMessage(
            "Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "Workstream")]
        [SuppressMessage(
            "Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "WorkStream")]
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
            MessageId = "IXVEVO.Sda.Common.Tracer.Info(System.String)")]
        public void Initialize(string jamcUrl, string deviceId,
            string portName, string bitronicsId, IEnumerable<string> supportedProtocols)
        {
            Logger.Log(
                Tracer.LoggerLevel.Debug,
                "WorkStream.Initialize",
                "Initializing workstream, sdaid=" + deviceId + ", server=" + jamcUrl
                + ", port=" + portName);
            this.StreamUri = new Uri(jamcUrl);
            this.DeviceId = deviceId;
            this.PortName = portName;
            this.BitronicsId = bitronicsId;

            // Each entry equal to pml, ignoring case, sets SupportPml, and every other entry sets
            // SupportHttp. For example, {"PML", "http"} enables both, {"pml"} enables only PML,
            // and a null or empty list enables neither. The flags are only ever set to true, so a
            // second Initialize cannot turn a protocol off.
            if (supportedProtocols != null)
            {
                foreach (var protocol in supportedProtocols)
                {
                    if (protocol.Equals("pml", StringComparison.OrdinalIgnoreCase))
                    {
                        SupportPml = true;
                        continue;
                    }

                    SupportHttp = true;
                }
            }

            // Both handlers are initialized with the port whatever the protocol flags say. The
            // flags only decide whether requests reach them.
            this.HttpWorkHandler.Initialize(portName);
            this.PMLWorkHandler.Initialize(portName);
            PMLWorkHandler.BitronicsId = bitronicsId;
        }

        public async Task Run(CancellationTokenSource cancellationTokenSource)
        {
            Logger.Log(
                Tracer.LoggerLevel.Debug,
                "WorkStream.Run",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Attempting to start workstream, sdaid={0}, server={1}, port={2}",
                    this.DeviceId,
                    this.StreamUri,
                    this.PortName));
            // Stored so that Cancel and OnConnectionError cancel this same run.
            this.CancellationTokenSource = cancellationTokenSource;
            var cancellationToken = this.CancellationTokenSource.Token;

            try
            {
                // The device id is sent to the server in the connection query string.
                var queryString = new Dictionary<string, string> { { "deviceId", DeviceId } };

                using (var connection = this.HubConnectionFactory.Create(StreamUri.AbsoluteUri, queryString))
                {
                    // Handlers are registered before StartAsync, so messages that arrive right
                    // after connecting are dispatched. httpput reuses HttpPostWorkRequest, and
                    // both httppost and httpput end in DoHttpPostPutRequestAsync.
                    HubProxy = connection.CreateHubProxy("MainHub");

                    HubProxy.On<HttpWorkRequest>("http", OnHttpWorkRequest);
                    HubProxy.On<HttpPostWorkRequest>("httppost", OnHttpPostWorkRequest);
                    HubProxy.On<HttpPostWorkRequest>("httpput", OnHttpPutWorkRequest);
                    HubProxy.On<LedmHttpWorkRequest>("ledmhttp", OnLedmHttpWorkRequest);
                    HubProxy.On<PMLWorkRequest>("pml", OnPmlWorkRequest);
                    HubProxy.On<SnmpHttpWorkRequest>("snmphttp", OnSnmpHttpWorkRequest);
                    // A disconnect message from the server stops the connection from inside the
                    // callback.
                    HubProxy.On(
                        "disconnect",
                        () =>
                        {
                            Logger.Log(
                                Tracer.LoggerLevel.Info,
                                "WorkStream.Run",
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Workstream disconnected, sdaid={0}, server={1}, port={2}",
                                    this.DeviceId,
                                    this.StreamUri,
                                    this.PortName));
                            connection.StopNow();
                        });

                    // A connection error cancels the whole run through Cancel, while a close only
                    // signals the event.
                    connection.OnClosed += this.OnConnectionClosed;
                    connection.OnError += this.OnConnectionError;

                    // A failure to connect throws here and is caught and logged below, so Run ends
                    // without retrying.
                    await connection.StartAsync();
                    Logger.Log(
                        Tracer.LoggerLevel.Info,
                        "WorkStream.Run",
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Workstream connected, sdaid={0}, server={1}, port={2}",
                            this.DeviceId,
                            this.StreamUri,
                            this.PortName));
                    
                    // Execution stays here while the connection is live. StopNow is reached only
                    // if this wait returns normally, but the using block disposes the connection
                    // on every path.
                    await connection.WaitForDone(cancellationToken);

                    connection.StopNow();
                }
            }
            catch (TaskCanceledException ex)
            {
                // Cancellation is logged at Debug and any other failure at Warn below. Exceptions
                // raised inside the try are not rethrown.
                Logger.Log(
                    Tracer.LoggerLevel.Debug,
                    "WorkStream.Run",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Caught task exception during workstream execution, sdaid={0}, server={1}, port={2}",
                        this.DeviceId,
                        this.StreamUri,
                        this.PortName),
                    ex);
            }
            catch (Exception ex)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Warn,
                    "WorkStream.Run",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Caught exception during workstream execution, sdaid={0}, server={1}, port={2}",
                        this.DeviceId,
                        this.StreamUri,
                        this.PortName),
                    ex);
            }
        }

        public async Task SendHttpResponseAsync(HttpWorkResponse response)
        {
            // Invokes the server hub method HttpMessageResult. The other Send methods do the same
            // with their own method names.
            await HubProxy.Invoke<HttpWorkResponse>("HttpMessageResult", response);
        }

        [SuppressMessage(
            "Microsoft.Naming",
            "CA1704:IdentifiersShouldBeSpelledCorrectly",
            MessageId = "Ledm")]
        public async Task SendLedmHttpResponseAsync(LedmHttpWorkResponse response)
        {
            await HubProxy.Invoke<LedmHttpWorkResponse>("LedmHttpMessageResult", response);
        }

        public async Task SendOidResponseAsync(PMLWorkResponse response)
        {
            await HubProxy.Invoke<PMLWorkResponse>("PmlMessageResult", response);
        }

        public async Task SendSnmpHttpResponseAsync(SnmpHttpWorkResponse workResponse)
        {
            await HubProxy.Invoke<SnmpHttpWorkResponse>("SnmpHttpResult", workResponse);
        }

        [SuppressMessage(
            "Microsoft.Usage",
            "CA2213:DisposableFieldsShouldBeDisposed",
            MessageId = "_proxyClosedEvent")]
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            // The hub connection is disposed by Run's own using block, so only the event needs
            // releasing here.
            _proxyClosedEvent?.Dispose();
            _proxyClosedEvent = null;
        }

        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope")]
        public static string CompressContent(HttpWorkResponse response)
        {
            // A null response yields null, and blank content is returned as is. This lets callers
            // always assign the result back to Content.
            if (response == null)
            {
                return null;
            }

            var content = response.Content;
            if (String.IsNullOrWhiteSpace(response.Content))
            {
                return content;
            }

            Logger.Log(
                Tracer.LoggerLevel.Debug,
                "WorkStream.CompressContent", 
                "Attempting to compress content, oldsize="
                + content.Length);

            // The output layout is a 4-byte uncompressed length followed by raw deflate data, all
            // base64-encoded. For content "hello" there are 5 UTF-8 bytes. The prefix is
            // BitConverter.GetBytes(5) in the machine's byte order (05 00 00 00 on little-endian),
            // the deflate bytes follow it, and the whole buffer is encoded. The length counts
            // UTF-8 bytes, not characters, so "é" counts as 2.
            try
            {
                // Get bytes of cleartext string...
                var cleartextBytes = Encoding.UTF8.GetBytes(content);
                // The true argument keeps outputStream open after the deflate stream is disposed.
                // Disposing the deflate stream is what flushes the final deflate block, so the
                // bytes are read only after the using block ends.
                var outputStream = new MemoryStream();
                using (var deflateStream =
                    new DeflateStream(
                        outputStream,
                        CompressionMode.Compress,
                        true))
                {
                    deflateStream.Write(cleartextBytes, 0, cleartextBytes.Length);
                }
                // Rewinds so that Read starts at the first compressed byte. A MemoryStream returns
                // all the requested bytes that remain in this one call.
                outputStream.Position = 0;
                var compressedBytes = new byte[outputStream.Length];
                outputStream.Read(compressedBytes, 0, compressedBytes.Length);
                // Then set it up to be prefixed by a 4-byte int
                // representing what the length will be once uncompressed...
                var outputBytes = new byte[compressedBytes.Length + 4];
                // Copy it
                Buffer.BlockCopy(compressedBytes, 0, outputBytes, 4, compressedBytes.Length);

                // And add the length of the original...
                Buffer.BlockCopy(BitConverter.GetBytes(cleartextBytes.Length), 0, outputBytes, 0, 4);

                // Then convert it into base-64 for transmition safety...
                var result = Convert.ToBase64String(outputBytes);

                Logger.Log(
                    Tracer.LoggerLevel.Debug,
                    "WorkStream.CompressContent",
                    "Content compressed , newsize="
                    + result.Length);

                return result;
            }
            catch (Exception ex)
            {
                // Any failure falls back to returning the uncompressed content, so the server
                // receives plain text in that case.
                Logger.Log(
                    Tracer.LoggerLevel.Debug,
                    "WorkStream.CompressContent",
                    "Caught exception attempting to compress content",
                    ex);
            }

            return content;
        }

        /// <summary>
        /// Walks the XML one name at a time, taking the first descendant with that name under the
        /// current node. A plain string name matches only elements in no namespace. For names
        /// ["A","B"] and &lt;r&gt;&lt;A&gt;&lt;B&gt;7&lt;/B&gt;&lt;/A&gt;&lt;/r&gt;, it returns
        /// "7". Input that is null or not well-formed XML throws from Parse.
        /// </summary>
        private static string PullValue(IEnumerable<string> xNameList, string content)
        {
            Logger.Log(
                Tracer.LoggerLevel.Debug,
                "WorkStream.PullValue",
                "Attempting to parse content");
            var xmlNode = XElement.Parse(content);
            foreach (var name in xNameList)
            {
                var nextNode = xmlNode.Descendants(name).FirstOrDefault();
                if (nextNode == null)
                {
                    // The walk stops at the first missing name instead of skipping it, and returns
                    // the current node's value. With B missing, that is all the text under A; with
                    // A missing, all the text under the root.
                    break;
                }

                xmlNode = nextNode;
            }

            Logger.Log(
                Tracer.LoggerLevel.Debug,
                "WorkStream.PullValue",
                "Parsed Content, content=" + xmlNode?.Value);
            return xmlNode.Value;
        }

        private void OnConnectionClosed()
        {
            _proxyClosedEvent.Set();
        }

        [SuppressMessage(
            "Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "WorkStream")]
        [SuppressMessage(
            "Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "ConnectionError")]
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
            MessageId = "IXVEVO.Sda.Common.Tracer.Error(System.String,System.Exception)")]
        private void OnConnectionError(Exception ex)
        {
            // A connection forcibly closed by the remote host is treated as routine: it is not
            // logged, but like any other error it still cancels the run.
            var report = true;
            if (ex.InnerException?.Message != null
                && ex.InnerException.Message.Contains("An existing connection was forcibly closed by the remote host."))
            {
                report = false;
            }

            if (report)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Warn,
                    "WorkStream.OnConnectionError",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Caught exception during workstream execution, sdaid={0}, server={1}, port={2}",
                        this.DeviceId,
                        this.StreamUri,
                        this.PortName),
                    ex);
            }

            this.Cancel();
        }

        private async Task DoHttpPostPutRequestAsync(HttpPostWorkRequest request, bool post)
        {
            var requestType = post ? "Post" : "Put";
            Logger.Log(
                Tracer.LoggerLevel.Debug,
                "Workstream.DoHttpPostPutRequestAsync",
                "Starting HTTP " + requestType + " Request, sdaid=" + DeviceId + ", path=" + request.Path
                + ", content=" + request.Content);
            // Without HTTP support or a handler, a NotFound reply carrying the same WorkItemId and
            // Path is still sent. DoHttpRequestAsync uses the same fallback.
            if (!SupportHttp || this.HttpWorkHandler == null)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Debug,
                    "Workstream.DoHttpPostPutRequestAsync",
                    "No HTTP Support, sdaid=" + DeviceId);
                await SendHttpResponseAsync(
                    new HttpWorkResponse
                    {
                        WorkItemId = request.WorkItemId,
                        Path = request.Path,
                        StatusCode = HttpStatusCode.NotFound
                    });
                return;
            }

            // The post flag goes to the handler unchanged, so POST and PUT share one code path.
            var response = await this.HttpWorkHandler.DoPostPutWorkAsync(request, post);

            // The handler's content is replaced by its compressed base64 form before sending, and
            // blank content stays as it is. DoHttpRequestAsync does the same below.
            response.Content = CompressContent(response);
            await this.SendHttpResponseAsync(response);
        }

        private async Task DoHttpRequestAsync(HttpWorkRequest request)
        {
            Logger.Log(
                Tracer.LoggerLevel.Debug,
                "Workstream.DoHttpRequestAsync",
                "Starting HTTP Request, sdaid=" + DeviceId + ", path=" + request.Path + ", method=" + request.Method);
            if (!SupportHttp || this.HttpWorkHandler == null)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Debug,
                    "Workstream.DoHttpRequestAsync",
                    "No HTTP Support, sdaid=" + DeviceId);
                await SendHttpResponseAsync(
                    new HttpWorkResponse
                        {
                            WorkItemId = request.WorkItemId,
                            Path = request.Path,
                            StatusCode = HttpStatusCode.NotFound
                        });
                return;
            }

            var response = await this.HttpWorkHandler.DoWorkAsync(request);

            response.Content = CompressContent(response);
            await this.SendHttpResponseAsync(response);
        }

        private async Task DoLedmHttpRequestAsync(LedmHttpWorkRequest request)
        {
            Logger.Log(
                Tracer.LoggerLevel.Debug,
                "WorkStream.DoLedmHttpRequestAsync",
                "Starting LEDM HTTP Request, sdaid=" + DeviceId);
            if (!SupportHttp || this.HttpWorkHandler == null)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Debug,
                    "WorkStream.DoLedmHttpRequestAsync",
                    "No HTTP Support, sdaid=" + DeviceId);
                // The fallback reply lists every requested oid with OidValue NOTFOUND.
                var ledmHttpWorkResponse = new LedmHttpWorkResponse
                    {
                        ValueCollection =
                            request.ConversionRequest
                                .Select(
                                    conversion => new LedmSnmpConverted
                                        {
                                            Oid = conversion.Oid,
                                            OidValue = "NOTFOUND"
                                        })
                                .ToList(),
                        WorkItemId = request.WorkItemId
                    };
                await SendLedmHttpResponseAsync(ledmHttpWorkResponse);
                return;
            }

            var convertedList = new List<LedmSnmpConverted>();
            // Caches each page by DynPath for this request only, so conversions that share a path
            // fetch it once. For example, three oids on the same path cause one GetContentAsync
            // call and two cache hits.
            var pages = new Dictionary<string, string>();
            foreach (var conversion in request.ConversionRequest)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Debug,
                    "WorkStream.DoLedmHttpRequestAsync",
                    "LEDM HTTP request, sdaid=" + DeviceId + ", oid=" + conversion.Oid + ", path="
                    + conversion.DynPath);
                // When the first requested object is BITRONICS, the value comes from BitronicsId
                // without any fetch. RequestedObject must hold at least one element, or the
                // indexing throws.
                if (conversion.RequestedObject.ToArray()[0] == "BITRONICS")
                {
                    convertedList.Add(
                        new LedmSnmpConverted
                        {
                            Oid = conversion.Oid,
                            OidValue = BitronicsId
                        });
                    continue;
                }

                // An oid with no dynamic path is answered NOTFOUND instead of being fetched.
                if (string.IsNullOrWhiteSpace(conversion.DynPath))
                {
                    Logger.Log(
                        Tracer.LoggerLevel.Debug,
                        "WorkStream.DoLedmHttpRequestAsync",
                        "Dyn Path not available for oid, sdaid=" + DeviceId + ", oid=" + conversion.Oid);
                    convertedList.Add(
                        new LedmSnmpConverted
                        {
                            Oid = conversion.Oid,
                            OidValue = "NOTFOUND"
                        });
                    continue;
                }

                string content;
                var path = conversion.DynPath;
                if (pages.ContainsKey(path))
                {
                    content = pages[path];
                    Logger.Log(
                        Tracer.LoggerLevel.Debug,
                        "WorkStream.DoLedmHttpRequestAsync",
                        "LEDM HTTP result, sdaid=" + DeviceId + ", oid=" + conversion.Oid + ", result=" + content);
                }
                else
                {
                    content = await this.HttpWorkHandler.GetContentAsync(path);
                    pages.Add(path, content);
                    Logger.Log(
                        Tracer.LoggerLevel.Debug,
                        "WorkStream.DoLedmHttpRequestAsync",
                        "LEDM HTTP result, sdaid=" + DeviceId + ", oid=" + conversion.Oid + ", result=" + content);
                }

                // The requested objects are the element path that PullValue walks. If a page is
                // not XML, the exception ends the whole request in OnLedmHttpWorkRequest's catch,
                // and no reply is sent.
                var value = PullValue(conversion.RequestedObject, content);
                convertedList.Add(
                    new LedmSnmpConverted
                        {
                            Oid = conversion.Oid,
                            OidValue = value
                        });
            }

            // A single reply carries all converted values, in request order.
            await
                SendLedmHttpResponseAsync(
                    new LedmHttpWorkResponse
                        {
                            ValueCollection = convertedList,
                            WorkItemId = request.WorkItemId
                        });
        }

        private async Task DoOidRequestAsync(PMLWorkRequest request)
        {
            if (!SupportPml || this.PMLWorkHandler == null)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Debug,
                    "WorkStream.DoOidRequestAsync",
                    "No PML Support, sdaid=" + DeviceId);
                // The fallback reply returns each requested oid with only Oid set.
                var collection = new Collection<PmlSnmpData>();
                foreach (var oid in request.OidList)
                {
                    collection.Add(
                        new PmlSnmpData { Oid = oid });
                }

                var workResponse = new PMLWorkResponse
                {
                    ValueCollection = collection,
                    WorkItemId = request.WorkItemId
                };
                await SendOidResponseAsync(workResponse);
                return;
            }

            var response = await this.PMLWorkHandler.DoWorkAsync(request, DeviceId);

            await this.SendOidResponseAsync(response);
        }

        private async Task DoSnmpHttpRequestAsync(SnmpHttpWorkRequest request)
        {
            // SNMP-over-HTTP is gated by SupportHttp. The fallback reply sets only StatusCode
            // NotFound and the WorkItemId.
            if (!SupportHttp || this.HttpWorkHandler == null)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Debug,
                    "WorkStream.DoSnmpHttpRequestAsync",
                    "No SNMP HTTP Support, sdaid=" + DeviceId);
                var workResponse = new SnmpHttpWorkResponse
                {
                    StatusCode = HttpStatusCode.NotFound,
                    WorkItemId = request.WorkItemId
                };
                await SendSnmpHttpResponseAsync(workResponse);
                return;
            }

            // The handler's response is sent as is, without the compression applied to plain HTTP
            // replies.
            var response = await this.HttpWorkHandler.DoSnmpWorkAsync(request);
            await SendSnmpHttpResponseAsync(response);
        }

        /// <summary>
        /// Hub callbacks are async void, so an exception escaping them cannot be observed by the
        /// caller and may end the process. Each handler therefore catches and logs everything. The
        /// put handler below has the same shape, with post set to false.
        /// </summary>
        private async void OnHttpPostWorkRequest(HttpPostWorkRequest request)
        {
            try
            {
                await this.DoHttpPostPutRequestAsync(request, true);
            }
            catch (Exception ex)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Warn,
                    "WorkStream.OnHttpPostWorkRequest",
                    "Caught exception handling HTTP Post Request, sdaid=" + DeviceId + ", url=" + request.Path,
                    ex);
            }
        }

        private async void OnHttpPutWorkRequest(HttpPostWorkRequest request)
        {
            try
            {
                await this.DoHttpPostPutRequestAsync(request, false);
            }
            catch (Exception ex)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Warn,
                    "WorkStream.OnHttpPostWorkRequest",
                    "Caught exception handling HTTP Post Request, sdaid=" + DeviceId + ", url=" + request.Path,
                    ex);
            }
        }

        private async void OnHttpWorkRequest(HttpWorkRequest request)
        {
            try
            {
                await this.DoHttpRequestAsync(request);
            }
            catch (Exception ex)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Warn,
                    "WorkStream.OnHttpWorkRequest",
                    "Caught exception handling HTTP Request, sdaid=" + DeviceId + ", url=" + request.Path,
                    ex);
            }
        }

        private async void OnLedmHttpWorkRequest(LedmHttpWorkRequest request)
        {
            try
            {
                await this.DoLedmHttpRequestAsync(request);
            }
            catch (Exception ex)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Warn,
                    "WorkStream.OnLedmHttpWorkRequest",
                    "Caught exception handling LEDM HTTP Request, sdaid=" + DeviceId,
                    ex);
            }
        }

        private async void OnPmlWorkRequest(PMLWorkRequest request)
        {
            try
            {
                await this.DoOidRequestAsync(request);
            }
            catch (Exception ex)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Warn,
                    "WorkStream.OnPmlWorkRequest",
                    "Caught exception handling PML Request, sdaid=" + DeviceId,
                    ex);
            }
        }

        /// <summary>
        /// Along with any failure, this handler also logs the request's method and content.
        /// </summary>
        private async void OnSnmpHttpWorkRequest(SnmpHttpWorkRequest request)
        {
            try
            {
                await this.DoSnmpHttpRequestAsync(request);
            }
            catch (Exception ex)
            {
                Logger.Log(
                    Tracer.LoggerLevel.Warn,
                    "WorkStream.OnSnmpHttpWorkRequest",
                    "Caught exception handling SNMP HTTP Request, sdaid=" + DeviceId + ", method="
                    + request.Method + ", content=" + request.Content,
                    ex);
            }
        }
    }
}
