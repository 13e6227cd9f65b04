/*
 * Launches the built Server.dll with dotnet on a free loopback port, waits until it answers, and
 * wraps its test endpoints. The launch runs once, on the first read of BaseUrl, and every helper
 * reads BaseUrl first. Queue posts work for a device, WaitForResults polls the answers the agent
 * sent back, and HasWork asks whether work is still pending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Sda.Tests
{
    /// <summary>
    /// Starts the cloud server stand-in (stubs/Server, built with the solution) on a free loopback
    /// port for the test run, and stops it when the run ends.
    /// </summary>
    internal static class StandInServer
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Lazy runs Start at most once and makes concurrent first readers wait; with this
        /// constructor an exception from Start is cached, so later reads rethrow it instead of
        /// retrying.
        /// </summary>
        private static readonly Lazy<string> Started = new Lazy<string>(Start);

        public static string BaseUrl => Started.Value;

        private static string Start()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // If no ancestor holds Sda.slnx, GetDirectoryName yields null at the filesystem root
            // and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "Sda.slnx")))
            {
                // BaseDirectory ends with a separator, and without the trim GetDirectoryName would
                // give back the same folder, so the loop would never move up.
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            var server = Directory.GetFiles(Path.Combine(root, "stubs", "Server", "bin"), "Server.dll", SearchOption.AllDirectories).First();
            // Port 0 lets the OS pick a free port, and the listener is stopped again so the server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --urls {url}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read and dropped so the server never blocks on a full pipe.
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => process.Kill();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => process.Kill();
            // Up to 300 tries 100 ms apart, about 30 seconds; a refused connection or an error
            // status reaches the catch as an AggregateException from Wait.
            for (var i = 0; i < 300; i++)
            {
                try
                {
                    Client.GetStringAsync(url + "/test/results").Wait();
                    return url;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(100);
                }
            }

            throw new TimeoutException("The server stand-in did not start.");
        }

        /// <summary>
        /// Queues one server call for a device; argumentJson is null for "disconnect".
        /// </summary>
        public static async Task Queue(string deviceId, string method, string argumentJson = null)
        {
            // A null argument goes out as an empty body, and EnsureSuccessStatusCode throws on any
            // non-2xx answer.
            var response = await Client.PostAsync(
                $"{BaseUrl}/test/work/{deviceId}/{method}",
                new StringContent(argumentJson ?? string.Empty, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }

        public static async Task<JToken[]> Results(string deviceId) =>
            JArray.Parse(await Client.GetStringAsync(BaseUrl + "/test/results")).Where(r => (string)r["deviceId"] == deviceId).ToArray();

        /// <summary>
        /// Waits until the agent's answers for a device number count, and gives them.
        /// </summary>
        public static async Task<JToken[]> WaitForResults(string deviceId, int count)
        {
            // Up to 200 polls 100 ms apart, about 20 seconds; it can return more answers than
            // count.
            for (var i = 0; i < 200; i++)
            {
                var results = await Results(deviceId);
                if (results.Length >= count)
                {
                    return results;
                }

                await Task.Delay(100);
            }

            throw new TimeoutException("No answer from the agent for " + deviceId);
        }

        public static async Task<bool> HasWork(string deviceId) =>
            bool.Parse(await Client.GetStringAsync(BaseUrl + "/api/workitems/" + deviceId));
    }
}
