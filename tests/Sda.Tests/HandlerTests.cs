/*
 * Drives the work handlers against printer ports. HttpWorkHandler turns HTTP work into requests on
 * the port, and PMLWorkHandler reads and writes the port's mib.json through UioDevice and
 * SnmpConverter. Each handler is bound to a port by Initialize, or given the port with each
 * DoWorkAsync call, before any work is done. Further tests cover SnmpConverter's parsing rules,
 * the length-prefixed deflate output of WorkStream.CompressContent, and a round trip of
 * SdaAppConfigurationSettings through Save and Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using IXVEVO.Sda.Client;
using IXVEVO.Sda.Common;
using IXVEVO.Sms.Sda.Client.Server.Comm;
using Xunit;

namespace Sda.Tests
{
    public class HandlerTests
    {
        /// <summary>
        /// SNMP v2c GetRequest for sysUpTime (1.3.6.1.2.1.1.3.0).
        /// </summary>
        public const string SnmpGetSysUptime = "MCYCAQEEBnB1YmxpY6AZAgEBAgEAAgEAMA4wDAYIKwYBAgEBAwAFAA==";

        /// <summary>
        /// The serial-number OID, used as a key in several of the MIBs below.
        /// </summary>
        public const string SerialOid = "1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0";

        /// <summary>
        /// Work requests carry bodies and PML set values as Base64 of UTF-8 text.
        /// </summary>
        public static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Builds a new handler over a fresh UioDevice and binds it to the port with Initialize
        /// before any work is done.
        /// </summary>
        private static HttpWorkHandler Http(string port)
        {
            var handler = new HttpWorkHandler(new UioDevice());
            handler.Initialize(port);
            return handler;
        }

        [Fact]
        public async Task HttpGetReadsAPageAndDeleteRemovesIt()
        {
            var handler = Http(StubsData.UsbPrinter("USB201"));
            // The leading slash is stripped, and the file is looked up as
            // http/DevMgmt/ProductConfigDyn.xml in the port folder.
            var get = new HttpWorkRequest { Method = "GET", Path = "/DevMgmt/ProductConfigDyn.xml", WorkItemId = "w1" };

            var page = await handler.DoWorkAsync(get);
            // The lower-case "delete" still deletes, because HTTPRequest.SetMethod upper-cases the
            // method it is given.
            var deleted = await handler.DoWorkAsync(new HttpWorkRequest { Method = "delete", Path = get.Path, WorkItemId = "w2" });

            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Equal(StubsData.ProductConfig, page.Content);
            Assert.Equal("w1", page.WorkItemId);
            Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
            Assert.False(File.Exists(StubsData.Page("USB201", "DevMgmt/ProductConfigDyn.xml")));
            // Once the page is deleted, a GET answers 404, and GetContentAsync returns the text
            // NOTFOUND instead of page content.
            Assert.Equal(HttpStatusCode.NotFound, (await handler.DoWorkAsync(get)).StatusCode);
            Assert.Equal("NOTFOUND", await handler.GetContentAsync(get.Path));
        }

        [Fact]
        public async Task HttpWorkOtherThanGetOrDeleteIsNotAllowed()
        {
            // DoWorkAsync handles GET and DELETE. A POST is refused with 405, although HTTPRequest
            // on its own would store the body and answer 200.
            var response = await Http(StubsData.UsbPrinter("USB202")).DoWorkAsync(new HttpWorkRequest { Method = "POST", Path = "/x" });

            Assert.Equal(HttpStatusCode.MethodNotAllowed, response.StatusCode);
        }

        [Fact]
        public async Task PostAndPutWriteThePage()
        {
            var handler = Http(StubsData.UsbPrinter("USB203"));
            // The content type, headers and credentials are set, but HTTPRequest ignores them.
            // Only the path and the body affect the result.
            HttpPostWorkRequest Request(string body) => new HttpPostWorkRequest
            {
                Path = "/Jobs/Job.xml",
                Content = Base64(body),
                ContentHeaders = new Dictionary<string, string> { { "ContentType", "text/xml" } },
                RequestHeaders = new Dictionary<string, string> { { "Authorization", "secret" } },
                WorkItemId = "w3"
            };

            // The method is called once with true and once with false. HTTPRequest handles PUT and
            // POST alike: it creates the folder and writes the body to http/Jobs/Job.xml.
            var posted = await handler.DoPostPutWorkAsync(Request("<job>1</job>"), true);
            // The file is read here, before the second call overwrites the same path.
            var postedText = File.ReadAllText(StubsData.Page("USB203", "Jobs/Job.xml"));
            var put = await handler.DoPostPutWorkAsync(Request("<job>2</job>"), false);

            Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
            Assert.Equal("<job>1</job>", postedText);
            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
            Assert.Equal("w3", put.WorkItemId);
            Assert.Equal("<job>2</job>", File.ReadAllText(StubsData.Page("USB203", "Jobs/Job.xml")));
        }

        [Fact]
        public async Task SnmpRequestIsAnsweredOverHttpAndABadOneIsNotFound()
        {
            var handler = Http(StubsData.UsbPrinter("USB204"));

            // This request reaches SnmpResponder, which answers it from the port's mib.json.
            var answer = await handler.DoSnmpWorkAsync(new SnmpHttpWorkRequest { Method = "POST", Content = SnmpGetSysUptime, WorkItemId = "w4" });
            // The first byte is not the 0x30 SEQUENCE tag, so SnmpResponder returns null and
            // HTTPRequest answers 400. The caller sees NotFound with null content.
            var bad = await handler.DoSnmpWorkAsync(new SnmpHttpWorkRequest { Method = "POST", Content = Base64("not snmp"), WorkItemId = "w5" });

            // Trace of the expected bytes: 4242 is 0x1092. Integer drops the six leading zero
            // bytes and keeps 0x10 0x92, since 0x10 is below 0x80. Tlv then adds tag 0x02 and
            // length 2, giving the last four bytes 02 02 10 92.
            var answerBytes = Convert.FromBase64String(answer.Content);

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Equal("w4", answer.WorkItemId);
            // GetResponse ending in INTEGER 4242.
            Assert.Equal(new byte[] { 0x02, 0x02, 0x10, 0x92 }, answerBytes.Skip(answerBytes.Length - 4));
            Assert.Equal(HttpStatusCode.NotFound, bad.StatusCode);
            Assert.Null(bad.Content);
        }

        [Fact]
        public async Task PmlGetAppliesTheFixedOidRulesAndMarksMissingValues()
        {
            // The serial has two extra leading characters, the OID ending 3.16.0 holds the text
            // "7", and the OID ending 9.1.1.7.0 holds an empty string.
            var port = StubsData.Port("DOT4_201", "MFG:IXVEVO;MDL:Pml;", "{\"" + SerialOid + "\": \"\\u00fd\\u00e8CNDOT40001\", "
                + "\"1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.16.0\": \"7\", \"1.3.6.1.4.1.11.2.3.9.1.1.7.0\": \"\"}");
            var handler = new PMLWorkHandler(new UioDevice(), new SnmpConverter()) { BitronicsId = "MFG:IXVEVO;" };
            handler.Initialize(port);
            var oids = new[] { SerialOid, "1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.16.0", "1.3.6.1.4.1.11.2.3.9.1.1.7.0", "1.3.6.1.9.9" };

            var response = await handler.DoWorkAsync(new PMLWorkRequest { Operation = "get", OidList = oids, WorkItemId = "p1" }, "dev");

            Assert.Equal("p1", response.WorkItemId);
            // Trace: the two leading characters are dropped from the serial, "7" is reported as
            // SignedInteger, and the empty value comes back as the BitronicsId text. 1.3.6.1.9.9
            // is not in the MIB, so it gives NotSupported with an empty value.
            Assert.Equal(
                new[] { "String:CNDOT40001", "SignedInteger:7", "String:MFG:IXVEVO;", "NotSupported:" },
                response.ValueCollection.Select(d => d.ContentType + ":" + d.Value));
            // Results keep the requested OIDs and their order, including the OID that is not
            // supported.
            Assert.Equal(oids, response.ValueCollection.Select(d => d.Oid));
        }

        [Fact]
        public async Task PmlGetNextWalksToTheNextOid()
        {
            var port = StubsData.Port("DOT4_202", "MFG:IXVEVO;MDL:Pml;", "{\"1.3.6.1.4.1.11.2.3.9.4.2.1.1.4.1.3.4.1\": \"12\", \"1.3.6.1.4.1.11.2.3.9.4.2.1.1.4.1.3.4.2\": \"\"}");
            var handler = new PMLWorkHandler(new UioDevice(), new SnmpConverter());
            handler.Initialize(port);

            // The bare table OID walks to its first row, .4.1, and .4.1 walks to .4.2.
            // MIBConnection compares OIDs arc by arc as numbers, so .4.1 sorts before .4.2.
            var response = await handler.DoWorkAsync(
                new PMLWorkRequest { Operation = "getnext", OidList = new[] { "1.3.6.1.4.1.11.2.3.9.4.2.1.1.4.1.3.4", "1.3.6.1.4.1.11.2.3.9.4.2.1.1.4.1.3.4.1", "1.3.7" } },
                "dev");

            // No MIB key sorts after 1.3.7, because every key has 6 as its third arc. That entry
            // therefore comes back with an empty OID and NotSupported.
            Assert.Equal(
                new[] { "1.3.6.1.4.1.11.2.3.9.4.2.1.1.4.1.3.4.1=SignedInteger:12", "1.3.6.1.4.1.11.2.3.9.4.2.1.1.4.1.3.4.2=String:", "=NotSupported:" },
                response.ValueCollection.Select(d => d.Oid + "=" + d.ContentType + ":" + d.Value));
        }

        [Fact]
        public async Task PmlSetWritesConvertedValuesThatReadBack()
        {
            var port = StubsData.Port("DOT4_203", "MFG:IXVEVO;MDL:Pml;", "{\"1.3.6.1.2.1.1.5.0\": \"old\", \"1.3.6.1.2.1.1.7.0\": 1}");
            var handler = new PMLWorkHandler(new UioDevice(), new SnmpConverter());

            // This overload takes the port with each call, so Initialize is not needed. Content
            // holds comma-separated Base64 values, paired by position with the types in
            // ContentType.
            var response = await handler.DoWorkAsync(port, new PMLWorkRequest
            {
                Operation = "set",
                OidList = new[] { "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.1.7.0" },
                Content = Base64("\u0001\u0015new name") + "," + Base64("42"),
                ContentType = "OctetString,SignedInteger"
            });
            // Reads mib.json straight through the handler's device, so the check sees what the set
            // wrote to the file.
            handler.UioDevice.MibConnection.GetValue("1.3.6.1.2.1.1.5.0", out var name);
            handler.UioDevice.MibConnection.GetValue("1.3.6.1.2.1.1.7.0", out var number);

            Assert.Equal(new[] { "String:new name", "SignedInteger:42" }, response.ValueCollection.Select(d => d.ContentType + ":" + d.Value));
            Assert.Equal("new name", name);
            // 42 is written to JSON and read back as an Integer token. MIBConnection's ToValue
            // returns an int because 42 fits the int range, so Assert.Equal with 42 holds.
            Assert.Equal(42, number);
        }

        [Fact]
        public async Task PmlWorkOnAnotherPortReadsThatPort()
        {
            var handler = new PMLWorkHandler(new UioDevice(), new SnmpConverter());
            var get = new PMLWorkRequest { Operation = "get", OidList = new[] { SerialOid } };

            await handler.DoWorkAsync(StubsData.Port("DOT4_204", "MDL:A;", "{\"" + SerialOid + "\": \"CNA\"}"), get);
            // The same handler is moved to a second port. Single() shows the response holds only
            // DOT4_205's value, with nothing left from DOT4_204.
            var response = await handler.DoWorkAsync(StubsData.Port("DOT4_205", "MDL:B;", "{\"" + SerialOid + "\": \"CNB\"}"), get);

            Assert.Equal("CNB", response.ValueCollection.Single().Value);
        }

        [Fact]
        public void ConverterRejectsTextThatIsNotOfTheNamedType()
        {
            var converter = new SnmpConverter();

            // 4294967295 is 2^32 - 1, the largest Counter32.
            Assert.Equal(uint.MaxValue, converter.GetPmlValue("Counter32", "4294967295"));
            Assert.Throws<FormatException>(() => converter.GetPmlValue("SignedInteger", "forty"));
            // A negative value for an unsigned type gives OverflowException, not FormatException.
            Assert.Throws<OverflowException>(() => converter.GetPmlValue("UnsignedInteger", "-1"));
            // "Float" is rejected with ArgumentException even though "1" is valid numeric text.
            Assert.Throws<ArgumentException>(() => converter.GetPmlValue("Float", "1"));
        }

        [Fact]
        public void CompressedContentInflatesBackBehindItsLengthPrefix()
        {
            // Each 'é' takes two bytes in UTF-8. The text has 513 characters but 1013 bytes, so
            // the prefix check tells a byte count from a character count.
            var text = "<page>" + new string('é', 500) + "</page>";

            var bytes = Convert.FromBase64String(WorkStream.CompressContent(new HttpWorkResponse { Content = text }));

            // The prefix is read with BitConverter, so in the machine's byte order.
            Assert.Equal(Encoding.UTF8.GetByteCount(text), BitConverter.ToInt32(bytes, 0));
            // After the four-byte prefix comes a raw deflate stream, which DeflateStream reads
            // directly.
            using (var inflate = new DeflateStream(new MemoryStream(bytes, 4, bytes.Length - 4), CompressionMode.Decompress))
            using (var reader = new StreamReader(inflate, Encoding.UTF8))
            {
                Assert.Equal(text, reader.ReadToEnd());
            }
        }

        [Fact]
        public void SavedSettingIsLoadedAgain()
        {
            var settings = new SdaAppConfigurationSettings();
            settings.Load();
            var before = settings.GetSetting("DeviceMonitorDelay");
            settings.SetSetting("DeviceMonitorDelay", "4321");
            settings.Save();

            // A fresh instance is loaded, so the value must come from saved storage and not from
            // memory.
            var loaded = new SdaAppConfigurationSettings();
            loaded.Load();

            Assert.Equal("4321", loaded.GetSetting("DeviceMonitorDelay"));
            // Puts the earlier value back, so the saved settings end as they began.
            loaded.SetSetting("DeviceMonitorDelay", before);
            loaded.Save();
        }
    }
}
