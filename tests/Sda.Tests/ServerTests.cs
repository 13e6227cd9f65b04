/*
 * Every test builds a ServerProxy with null and sets the base URL before any call.
 * StandInServer.Queue adds work under a device ID, and the proxy's answers change once work is
 * waiting. The last test queues an http work item, runs one MonitorPrintersAsync pass, and waits
 * for the result that the server records for that device.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Sda.Client;
using Xunit;

namespace Sda.Tests
{
    /// <summary>
    /// Announcing printers and polling for work against the cloud server stand-in, and one pass of
    /// the agent's start.
    /// </summary>
    public class ServerTests
    {
        [Fact]
        public async Task AnnouncedPrinterGetsAnIdAndConnectsOnceWorkIsQueued()
        {
            using (var proxy = new ServerProxy(null))
            {
                // Sets the server address with Initialize; the other tests use SetBaseUrl.
                proxy.Initialize(StandInServer.BaseUrl);
                var printer = new DeviceAnnouncement("IXVEVO", "Proxy Model", "MCT:MF;", new[] { "ledm" }, "CNPROXY001") { HostName = "host" };

                var first = await proxy.SendDeviceAnnouncementAsync(printer, CancellationToken.None);
                var noWork = await proxy.GetWorkItemsAsync(first.DeviceId, CancellationToken.None);
                await StandInServer.Queue(first.DeviceId, "http", "{\"Method\":\"GET\",\"Path\":\"/\"}");
                var again = await proxy.SendDeviceAnnouncementAsync(printer, CancellationToken.None);

                // No work is queued yet, so the first announcement has Connect false and polling
                // finds nothing.
                Assert.StartsWith("dev-", first.DeviceId);
                Assert.False(first.Connect);
                Assert.False(noWork);
                Assert.True(await proxy.GetWorkItemsAsync(first.DeviceId, CancellationToken.None));
                // Announcing the same printer again gives the same DeviceId, and Connect is true
                // now that work is waiting.
                Assert.Equal(first.DeviceId, again.DeviceId);
                Assert.True(again.Connect);
            }
        }

        [Fact]
        public async Task WithoutServerOrOnAFailedCallNothingIsAnnounced()
        {
            var printer = new DeviceAnnouncement("IXVEVO", "Proxy Model", null, null, "CNPROXY002");
            using (var proxy = new ServerProxy(null))
            {
                // With a blank base URL, calls give null and false instead of throwing.
                proxy.SetBaseUrl(" ");
                Assert.Null(await proxy.SendDeviceAnnouncementAsync(printer, CancellationToken.None));
                Assert.False(await proxy.GetWorkItemsAsync("dev-1", CancellationToken.None));

                // A wrong path makes the calls fail, with the same null and false results as a
                // missing server.
                proxy.SetBaseUrl(StandInServer.BaseUrl + "/missing");
                Assert.Null(await proxy.SendDeviceAnnouncementAsync(printer, CancellationToken.None));
                Assert.False(await proxy.GetWorkItemsAsync("dev-1", CancellationToken.None));
            }
        }

        [Fact]
        public async Task OnePassAnnouncesThePrinterAndServesItsWork()
        {
            StubsData.Wmi("Win32_Printer", "[{ \"Name\": \"Start\", \"PortName\": \"USB501\", \"WorkOffline\": false }]");
            StubsData.Wmi("Win32_PnPEntity", "[{ \"Name\": \"Start\", \"PnPClass\": \"PrintQueue\", \"Manufacturer\": \"IXVEVO\" }]");
            var port = StubsData.Port("USB501", "MFG:IXVEVO;MDL:Start Model;SN:CNSTART001;", "{\"1.3.6.1.2.1.1.3.0\": 1}", "DevMgmt/ProductConfigDyn.xml", "<Start/>");
            using (var proxy = new ServerProxy(null))
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                proxy.SetBaseUrl(StandInServer.BaseUrl);
                // The ID is fetched first so that work can be queued before the program runs. The
                // results are awaited under this ID, so the program's own announcement of the same
                // serial must resolve to it.
                var deviceId = (await proxy.SendDeviceAnnouncementAsync(new DeviceAnnouncement("IXVEVO", "Start Model", null, null, "CNSTART001"), CancellationToken.None)).DeviceId;
                await StandInServer.Queue(deviceId, "http", "{\"Method\":\"GET\",\"Path\":\"/DevMgmt/ProductConfigDyn.xml\",\"WorkItemId\":\"start\"}");
                var program = new Program(StandInServer.BaseUrl, proxy, cancellationTokenSource.Token);

                await program.MonitorPrintersAsync();
                // Waits until the server has received one result for the device.
                var results = await StandInServer.WaitForResults(deviceId, 1);
                // Cancels first so that the port's stream can end. Awaiting it then makes sure it
                // has stopped before the proxy and the token source are disposed.
                cancellationTokenSource.Cancel();
                await program.Streams[port];

                Assert.Equal("HttpMessageResult", (string)results[0]["method"]);
                Assert.Equal("start", (string)results[0]["argument"]["WorkItemId"]);
                // The result carries the queued WorkItemId and the 200 from the page GET.
                Assert.Equal(200, (int)results[0]["argument"]["StatusCode"]);
            }
        }
    }
}
