/*
 * Main loads settings, picks the server address and repeats monitoring passes on one thread,
 * blocking on each, until Ctrl+C cancels the token shared by the proxy, every pass and every
 * stream. A pass collects port names from WMI, filters out ports whose stored stream task is still
 * running, and serves the rest one at a time: read device information, announce, and check for
 * work. A port that qualifies gets a WorkStream on a pool thread, and its task in Streams keeps
 * later passes off that port. On shutdown Main waits for all stored tasks before disposing the
 * proxy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Sda.Common;

namespace IXVEVO.Sda.Client
{
    /// <summary>
    /// The agent's start: every DeviceMonitorDelay ms it looks for printers, announces each one
    /// found with no running stream, and runs a work stream for it when the server has work.
    /// </summary>
    public class Program
    {
        private static readonly Tracer Logger = new Tracer(nameof(Program));

        /// <summary>
        /// Passed to every work stream as its server URL, the same value the proxy was given.
        /// </summary>
        private readonly string _server;
        private readonly IServerProxy _serverProxy;
        /// <summary>
        /// Token of Main's source; cancelling it aborts pending announcement calls and, through
        /// each stream's linked source, every work stream.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        public Program(string server, IServerProxy serverProxy, CancellationToken cancellationToken)
        {
            _server = server;
            _serverProxy = serverProxy;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// The running stream of each port.
        /// </summary>
        public Dictionary<string, Task> Streams { get; } = new Dictionary<string, Task>();

        public static void Main()
        {
            var settings = new SdaAppConfigurationSettings();
            settings.Load();
            var server = settings.GetSetting("ServerAddresses");
            // A blank ServerAddresses value falls back to WellKnownServerName.
            if (string.IsNullOrWhiteSpace(server))
            {
                server = settings.GetSetting("WellKnownServerName");
            }

            // Milliseconds between passes; a missing value makes int.Parse throw
            // ArgumentNullException and non-numeric text a FormatException, so startup stops.
            var delay = int.Parse(settings.GetSetting("DeviceMonitorDelay"), CultureInfo.InvariantCulture);
            using (var cancellationTokenSource = new CancellationTokenSource())
            using (var serverProxy = new ServerProxy(null))
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancel = true keeps the process alive after Ctrl+C, so the loop can end and
                    // Main can still wait for the streams.
                    e.Cancel = true;
                    cancellationTokenSource.Cancel();
                };
                serverProxy.SetBaseUrl(server);
                Logger.Log(Tracer.LoggerLevel.Info, "Program.Main", "Agent started, server=" + server);
                var program = new Program(server, serverProxy, cancellationTokenSource.Token);
                while (!cancellationTokenSource.IsCancellationRequested)
                {
                    // Wait blocks the main thread for the whole pass; an exception from the pass
                    // surfaces here as AggregateException and ends Main.
                    program.MonitorPrintersAsync().Wait();
                    // Sleeps for the delay but wakes at once when the token is cancelled, so
                    // shutdown doesn't wait out the delay.
                    cancellationTokenSource.Token.WaitHandle.WaitOne(delay);
                }

                // Includes finished tasks too; a faulted stream makes WaitAll throw
                // AggregateException.
                Task.WaitAll(program.Streams.Values.ToArray());
                Logger.Log(Tracer.LoggerLevel.Info, "Program.Main", "Agent stopped");
            }
        }

        /// <summary>
        /// One pass: serves each printer found on a port with no running stream.
        /// </summary>
        public async Task MonitorPrintersAsync()
        {
            var ports = new List<string>();
            // A new list per pass, so only this enumeration's ports count; the handler is attached
            // before EnumeratePrinters so events raised during it land in the list.
            var printerList = new WmiPrinterList();
            printerList.PrinterChange += (sender, e) => ports.Add(e.PortName);
            printerList.EnumeratePrinters();
            // Where is lazy, so each port is checked just before it is served; a port listed twice
            // is skipped the second time if the first started a stream that is still running. A
            // completed task, whether finished, faulted or cancelled, frees the port.
            foreach (var port in ports.Where(p => !Streams.ContainsKey(p) || Streams[p].IsCompleted))
            {
                // Ports are served one after another, each waiting for its announcement and work
                // check.
                await ServePrinterAsync(port);
            }
        }

        private async Task ServePrinterAsync(string port)
        {
            var device = new DeviceInformation();
            // With no Streams entry written, a port whose device can't be read is tried again next
            // pass.
            if (!await device.GetDeviceInformationAsync(port))
            {
                return;
            }

            var acknowledgement = await _serverProxy.SendDeviceAnnouncementAsync(
                new DeviceAnnouncement(device.Manufacturer, device.Model, device.Mcid, device.SupportedProtocols, device.SerialNumber)
                {
                    SerialNumberSnmpPdu = device.SerialNumberSnmpPdu,
                    HostName = Environment.MachineName
                },
                _cancellationToken);
            // A null acknowledgement stops here. Connect true starts a stream without the work
            // check; only when it is false is GetWorkItemsAsync called, and false from it leaves
            // the port for the next pass.
            if (acknowledgement == null
                || !(acknowledgement.Connect || await _serverProxy.GetWorkItemsAsync(acknowledgement.DeviceId, _cancellationToken)))
            {
                return;
            }

            // Each handler gets its own UioDevice.
            var httpWorkHandler = new HttpWorkHandler(new UioDevice());
            var pmlWorkHandler = new PMLWorkHandler(new UioDevice(), new SnmpConverter());
            var workStream = new WorkStream(httpWorkHandler, pmlWorkHandler, new HubConnectionFactory());
            // DeviceIdentifierString goes in as the bitronicsId argument.
            workStream.Initialize(_server, acknowledgement.DeviceId, port, device.DeviceIdentifierString, device.SupportedProtocols);
            // Task.Run returns at once, so the pass moves on while the stream runs; replacing a
            // completed task here is how a port gets served again.
            Streams[port] = Task.Run(async () =>
            {
                // The linked source lets Run cancel its own stream without cancelling the agent,
                // while agent cancellation still reaches it. The usings dispose in reverse order:
                // workStream, then the PML and HTTP handlers, then the source.
                using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken))
                using (httpWorkHandler)
                using (pmlWorkHandler)
                using (workStream)
                {
                    await workStream.Run(cancellationTokenSource);
                }
            });
        }
    }
}
