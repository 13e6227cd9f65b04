using System;
using System.IO;
using IXVEVO.Sda.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sda.Tests
{
    /// <summary>
    /// Writes the printers the stand-ins read into a STUBS_DATA folder of the test run's own.
    /// </summary>
    internal static class StubsData
    {
        public const string UsbDeviceId = "MFG:IXVEVO;MDL:IXVEVO Laser 400;CMD:LEDM;MCT:MF;MCL:DI;MCV:3.0;";

        public const string ProductConfig = "<ProductConfigDyn xmlns:dd=\"http://www.hp.com/schemas/imaging/con/dictionaries/1.0/\">"
            + "<ProductInformation><MakeAndModel>IXVEVO Laser 400</MakeAndModel><dd:SerialNumber>CNUSB00001</dd:SerialNumber></ProductInformation></ProductConfigDyn>";

        public static readonly string Root = Path.Combine(Path.GetTempPath(), "sda-tests-" + Guid.NewGuid().ToString("N"));

        static StubsData()
        {
            Environment.SetEnvironmentVariable("STUBS_DATA", Root);
            DirectoryFinder.SetApplicationDirectory(Path.Combine(Root, "appdata"));
        }

        /// <summary>
        /// Writes a printer on a port: its device ID, its MIB and its web pages (path, content).
        /// </summary>
        public static string Port(string port, string deviceId, string mibJson = "{}", params string[] pages)
        {
            var folder = Path.Combine(Root, "ports", port);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "deviceid.txt"), deviceId);
            File.WriteAllText(Path.Combine(folder, "mib.json"), mibJson);
            for (var i = 0; i < pages.Length; i += 2)
            {
                var page = Page(port, pages[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(page));
                File.WriteAllText(page, pages[i + 1]);
            }

            return port;
        }

        /// <summary>
        /// A USB printer answering LEDM and SNMP, its serial number on the ProductConfigDyn page.
        /// </summary>
        public static string UsbPrinter(string port) =>
            Port(port, UsbDeviceId, "{\"1.3.6.1.2.1.1.3.0\": 4242}", "DevMgmt/ProductConfigDyn.xml", ProductConfig);

        public static string Page(string port, string path) => Path.Combine(Root, "ports", port, "http", path);

        public static void Wmi(string wmiClass, string json)
        {
            Directory.CreateDirectory(Path.Combine(Root, "wmi"));
            File.WriteAllText(Path.Combine(Root, "wmi", wmiClass + ".json"), json);
        }
    }
}
