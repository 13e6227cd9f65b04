using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Sda.Client;
using IXVEVO.Sda.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Sda.Tests
{
    /// <summary>
    /// The work stream against the cloud server stand-in, with the handlers the agent gives it.
    /// </summary>
    public class StreamTests
    {
        /// <summary>
        /// Queues the calls for a device, runs its stream until that many answers came, and gives
        /// them.
        /// </summary>
        private static async Task<JToken[]> Serve(string port, string[] protocols, string deviceId, params string[] calls)
        {
            // calls holds method and argument pairs, so its length must be even; all are queued
            // before the stream starts, so the work is already waiting when it connects.
            for (var i = 0; i < calls.Length; i += 2)
            {
                await StandInServer.Queue(deviceId, calls[i], calls[i + 1]);
            }

            using (var stream = NewStream())
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                // The string "MFG:IXVEVO;" passed here is what the LEDM test expects back for a
                // BITRONICS request.
                stream.Initialize(StandInServer.BaseUrl, deviceId, port, "MFG:IXVEVO;", protocols);
                var run = stream.Run(cancellationTokenSource);
                // One answer per pair, so four strings wait for two answers.
                var results = await StandInServer.WaitForResults(deviceId, calls.Length / 2);
                // Cancelling and then awaiting run lets the stream end before the usings dispose
                // it and its token source.
                cancellationTokenSource.Cancel();
                await run;
                return results;
            }
        }

        /// <summary>
        /// A stream with the handlers and connection factory the agent's start gives it.
        /// </summary>
        private static WorkStream NewStream() => new WorkStream(new HttpWorkHandler(new UioDevice()), new PMLWorkHandler(new UioDevice(), new SnmpConverter()), new HubConnectionFactory());

        private static string Inflate(string compressed)
        {
            var bytes = Convert.FromBase64String(compressed);
            // The first four bytes of the decoded content are skipped and the rest is inflated as
            // raw deflate data; content shorter than four bytes makes the MemoryStream constructor
            // throw.
            using (var reader = new StreamReader(new DeflateStream(new MemoryStream(bytes, 4, bytes.Length - 4), CompressionMode.Decompress)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public async Task HttpCallsGetAndDeleteAPageAndAnswerCompressed()
        {
            // The calls arrive together and are served at once, so each has a page of its own.
            var port = StubsData.Port("USB401", StubsData.UsbDeviceId, "{}", "DevMgmt/ProductConfigDyn.xml", StubsData.ProductConfig, "Jobs/Old.xml", "<old/>");
            var results = await Serve(port, new[] { "snmp", "ledm" }, "ws-http",
                "http", "{\"Method\":\"GET\",\"Path\":\"/DevMgmt/ProductConfigDyn.xml\",\"WorkItemId\":\"h1\"}",
                "http", "{\"Method\":\"DELETE\",\"Path\":\"/Jobs/Old.xml\",\"WorkItemId\":\"h2\"}");

            Assert.All(results, r => Assert.Equal("HttpMessageResult", (string)r["method"]));
            // The answers come back in any order, so each is picked by its WorkItemId.
            var get = results.Single(r => (string)r["argument"]["WorkItemId"] == "h1")["argument"];
            Assert.Equal(200, (int)get["StatusCode"]);
            // The GET answer carries the page compressed and base64 encoded, so it is inflated
            // before being compared with the text Port wrote.
            Assert.Equal(StubsData.ProductConfig, Inflate((string)get["Content"]));
            Assert.Equal(200, (int)results.Single(r => (string)r["argument"]["WorkItemId"] == "h2")["argument"]["StatusCode"]);
            // The DELETE must have removed the page file that Port wrote.
            Assert.False(File.Exists(StubsData.Page("USB401", "Jobs/Old.xml")));
        }

        [Fact]
        public async Task HttpPostAndPutCallsWriteAPage()
        {
            // Content is the base64 of the page text, and the files are read back to check that
            // the decoded text landed under the printer's http folder.
            var results = await Serve(StubsData.UsbPrinter("USB402"), new[] { "snmp", "ledm" }, "ws-post",
                "httppost", "{\"Path\":\"/Jobs/A.xml\",\"Content\":\"" + HandlerTests.Base64("<a/>") + "\",\"ContentHeaders\":{\"ContentType\":\"text/xml\"},\"RequestHeaders\":{},\"WorkItemId\":\"p1\"}",
                "httpput", "{\"Path\":\"/Jobs/B.xml\",\"Content\":\"" + HandlerTests.Base64("<b/>") + "\",\"ContentHeaders\":{\"ContentType\":\"text/xml\"},\"RequestHeaders\":{},\"WorkItemId\":\"p2\"}");

            Assert.All(results, r => Assert.Equal(200, (int)r["argument"]["StatusCode"]));
            Assert.Equal("<a/>", File.ReadAllText(StubsData.Page("USB402", "Jobs/A.xml")));
            Assert.Equal("<b/>", File.ReadAllText(StubsData.Page("USB402", "Jobs/B.xml")));
        }

        [Fact]
        public async Task LedmHttpCallAnswersPageValuesBitronicsAndNotFound()
        {
            // The three requests cover a value read from a page by its element path, BITRONICS
            // with an empty DynPath, and a DynPath of one space.
            var results = await Serve(StubsData.UsbPrinter("USB403"), new[] { "snmp", "ledm" }, "ws-ledm",
                "ledmhttp", "{\"WorkItemId\":\"l1\",\"ConversionRequest\":["
                + "{\"Oid\":\"1.1\",\"DynPath\":\"/DevMgmt/ProductConfigDyn.xml\",\"RequestedObject\":[\"ProductInformation\",\"MakeAndModel\"]},"
                + "{\"Oid\":\"1.2\",\"DynPath\":\"\",\"RequestedObject\":[\"BITRONICS\"]},"
                + "{\"Oid\":\"1.3\",\"DynPath\":\" \",\"RequestedObject\":[\"MakeAndModel\"]}]}");

            Assert.Equal("LedmHttpMessageResult", (string)results[0]["method"]);
            // 1.1 expects the MakeAndModel from ProductConfig, 1.2 the string given to Initialize,
            // and 1.3 NOTFOUND.
            Assert.Equal(
                new[] { "1.1=IXVEVO Laser 400", "1.2=MFG:IXVEVO;", "1.3=NOTFOUND" },
                results[0]["argument"]["ValueCollection"].Select(v => v["Oid"] + "=" + v["OidValue"]));
        }

        [Fact]
        public async Task PmlCallReadsTheMib()
        {
            // The MIB value holds two characters before the serial, and the answer is expected
            // without them.
            var port = StubsData.Port("DOT4_401", "MFG:IXVEVO;MDL:Pml;", "{\"" + HandlerTests.SerialOid + "\": \"\\u00fd\\u00e8CNDOT40001\"}");

            // Only pml is enabled, on a port whose device ID is not the USB one.
            var results = await Serve(port, new[] { "pml" }, "ws-pml",
                "pml", "{\"Operation\":\"get\",\"OidList\":[\"" + HandlerTests.SerialOid + "\"],\"WorkItemId\":\"m1\"}");

            Assert.Equal("PmlMessageResult", (string)results[0]["method"]);
            Assert.Equal("CNDOT40001", (string)results[0]["argument"]["ValueCollection"][0]["Value"]);
        }

        [Fact]
        public async Task StreamWithHttpAndPmlServesBoth()
        {
            var port = StubsData.Port("USB408", StubsData.UsbDeviceId, "{\"" + HandlerTests.SerialOid + "\": \"CNBOTH0001\"}", "DevMgmt/ProductConfigDyn.xml", StubsData.ProductConfig);

            // With http and pml both enabled, one stream serves both kinds of call, and each
            // answer is picked by its method.
            var results = await Serve(port, new[] { "http", "pml" }, "ws-both",
                "http", "{\"Method\":\"GET\",\"Path\":\"/DevMgmt/ProductConfigDyn.xml\",\"WorkItemId\":\"b1\"}",
                "pml", "{\"Operation\":\"get\",\"OidList\":[\"" + HandlerTests.SerialOid + "\"],\"WorkItemId\":\"b2\"}");

            Assert.Equal(200, (int)results.Single(r => (string)r["method"] == "HttpMessageResult")["argument"]["StatusCode"]);
            Assert.Equal("CNBOTH0001", (string)results.Single(r => (string)r["method"] == "PmlMessageResult")["argument"]["ValueCollection"][0]["Value"]);
        }

        [Fact]
        public async Task SnmpHttpCallIsForwardedToTheDevice()
        {
            // The SNMP request travels as base64 content in a POST; the answer must be 200, and
            // one byte of its decoded content is checked.
            var results = await Serve(StubsData.UsbPrinter("USB404"), new[] { "snmp", "ledm" }, "ws-snmp",
                "snmphttp", "{\"Method\":\"POST\",\"Content\":\"" + HandlerTests.SnmpGetSysUptime + "\",\"WorkItemId\":\"s1\"}");

            Assert.Equal("SnmpHttpResult", (string)results[0]["method"]);
            Assert.Equal(200, (int)results[0]["argument"]["StatusCode"]);
            Assert.Equal(0xA2, Convert.FromBase64String((string)results[0]["argument"]["Content"])[13]);
        }

        [Fact]
        public async Task StreamWithoutHttpAnswersNotFound()
        {
            // Only pml is enabled, so although the page exists on the printer, the three
            // HTTP-based calls get 404 or NOTFOUND instead of the device's data.
            var results = await Serve(StubsData.UsbPrinter("USB405"), new[] { "pml" }, "ws-nohttp",
                "http", "{\"Method\":\"GET\",\"Path\":\"/DevMgmt/ProductConfigDyn.xml\",\"WorkItemId\":\"n1\"}",
                "ledmhttp", "{\"WorkItemId\":\"n2\",\"ConversionRequest\":[{\"Oid\":\"1.1\",\"DynPath\":\"/DevMgmt/ProductConfigDyn.xml\",\"RequestedObject\":[\"MakeAndModel\"]}]}",
                "snmphttp", "{\"Method\":\"POST\",\"Content\":\"" + HandlerTests.SnmpGetSysUptime + "\",\"WorkItemId\":\"n3\"}");

            Assert.Equal(404, (int)results.Single(r => (string)r["method"] == "HttpMessageResult")["argument"]["StatusCode"]);
            Assert.Equal("NOTFOUND", (string)results.Single(r => (string)r["method"] == "LedmHttpMessageResult")["argument"]["ValueCollection"][0]["OidValue"]);
            Assert.Equal(404, (int)results.Single(r => (string)r["method"] == "SnmpHttpResult")["argument"]["StatusCode"]);
        }

        [Fact]
        public async Task StreamWithoutPmlEchoesTheOids()
        {
            // Without pml the stream still answers a pml call, listing each requested OID with an
            // empty or missing Value, which the concatenation shows as nothing after "=".
            var results = await Serve(StubsData.UsbPrinter("USB406"), new[] { "snmp" }, "ws-nopml",
                "pml", "{\"Operation\":\"get\",\"OidList\":[\"1.2.3\",\"4.5.6\"],\"WorkItemId\":\"e1\"}");

            Assert.Equal(new[] { "1.2.3=", "4.5.6=" }, results[0]["argument"]["ValueCollection"].Select(v => v["Oid"] + "=" + v["Value"]));
        }

        [Fact]
        public async Task DisconnectStopsTheConnection()
        {
            var port = StubsData.UsbPrinter("USB407");
            // The stream is run by hand here, since the test must see it stop without
            // cancellation.
            using (var stream = NewStream())
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                stream.Initialize(StandInServer.BaseUrl, "ws-disconnect", port, "MFG:IXVEVO;", new[] { "ledm" });
                var run = stream.Run(cancellationTokenSource);
                var call = "{\"Method\":\"GET\",\"Path\":\"/none\",\"WorkItemId\":\"d1\"}";
                await StandInServer.Queue("ws-disconnect", "http", call);
                // The first answer is awaited so the stream is known to be connected before
                // disconnect is queued.
                await StandInServer.WaitForResults("ws-disconnect", 1);

                await StandInServer.Queue("ws-disconnect", "disconnect");
                // The two-second waits give the stream time to act on disconnect, and then time to
                // fetch the second call if it were still running.
                await Task.Delay(2000);
                await StandInServer.Queue("ws-disconnect", "http", call);
                await Task.Delay(2000);

                Assert.True(await StandInServer.HasWork("ws-disconnect"));
                Assert.Single(await StandInServer.Results("ws-disconnect"));
                Assert.True(run.IsCompleted);
                // Awaiting run rethrows any exception the stream ended with.
                await run;
            }
        }

        [Fact]
        public async Task StreamWhoseConnectionFailsIsNotConnected()
        {
            // Console output is captured to read the stream's log; SetOut is process-wide, and the
            // assembly-wide DisableTestParallelization in StubsData keeps other tests from writing
            // into the capture.
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                using (var stream = NewStream())
                using (var cancellationTokenSource = new CancellationTokenSource())
                {
                    // The /missing base address makes the connection fail, and Run must return by
                    // itself, since nothing cancels it.
                    stream.Initialize(StandInServer.BaseUrl + "/missing", "ws-failed", StubsData.UsbPrinter("USB409"), "MFG:IXVEVO;", new[] { "ledm" });
                    await stream.Run(cancellationTokenSource);
                }
            }
            finally
            {
                // Restored in finally, so a throwing Run does not leave the console redirected for
                // later tests.
                Console.SetOut(console);
            }

            // The log must show the caught failure and never the connected message.
            Assert.DoesNotContain("Workstream connected", log.ToString());
            Assert.Contains("Caught exception during workstream execution", log.ToString());
        }
    }
}
