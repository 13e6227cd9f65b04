/*
 * Checks how DeviceInformation turns a port name into printer details, and which printers
 * WmiPrinterList raises. A port name maps to a folder under STUBS_DATA/ports. Address reads the
 * device ID from deviceid.txt, MIBConnection reads OID values from mib.json, and HTTPRequest
 * serves files below http, so each test sets what the device reports. Each test calls
 * GetDeviceInformationAsync and checks the parsed fields. The last test fills the Win32_Printer
 * and Win32_PnPEntity tables through StubsData.Wmi and collects the PrinterChange events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IXVEVO.Sda.Client;
using IXVEVO.Sda.Common;
using Xunit;

namespace Sda.Tests
{
    public class DeviceTests
    {
        [Fact]
        public async Task UsbPrinterIsReadFromItsDeviceIdAndLedmPage()
        {
            var info = new DeviceInformation();

            // The port's device ID and its LEDM page both feed the fields below. The serial number
            // CNUSB00001 comes from the ProductConfig page, as the second port in
            // ASecondPortKeepsNothingOfTheFirst shows: that port has no SN field but carries the
            // same page and gets the same serial.
            Assert.True(await info.GetDeviceInformationAsync(StubsData.UsbPrinter("USB101")));

            Assert.Equal("IXVEVO Laser 400", info.Model);
            Assert.Equal("IXVEVO", info.Manufacturer);
            Assert.Equal("MCT:MF;MCL:DI;MCV:3.0;", info.Mcid);
            // snmp is listed before ledm. Assert.Equal compares the arrays in order, so changing
            // that order breaks these tests.
            Assert.Equal(new[] { "snmp", "ledm" }, info.SupportedProtocols);
            Assert.Equal("CNUSB00001", info.SerialNumber);
            Assert.Equal(StubsData.UsbDeviceId, info.DeviceIdentifierString);
        }

        [Fact]
        public async Task UsbPrinterWithoutLedmSendsItsSerialNumberAsSnmpPdu()
        {
            // No page is given, so a GET for the LEDM page finds no file and gets 404. ledm is
            // then left out and only snmp remains.
            var port = StubsData.Port("USB102", "MFG:IXVEVO;MDL:Snmp Only;", "{\"1.3.6.1.2.1.1.3.0\": 1, \"1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0\": \"CNSNMP0001\"}");
            var info = new DeviceInformation();

            Assert.True(await info.GetDeviceInformationAsync(port));

            Assert.Equal(new[] { "snmp" }, info.SupportedProtocols);
            // Without an SN field or a page, SerialNumber stays null. The serial travels only
            // inside SerialNumberSnmpPdu, which is Base64. The test checks only that the serial
            // text appears somewhere in the decoded bytes, not how the PDU is laid out.
            Assert.Null(info.SerialNumber);
            Assert.Contains("CNSNMP0001", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(info.SerialNumberSnmpPdu)));
        }

        [Fact]
        public async Task Dot4PrinterSpeaksPmlAndGivesItsSerialNumberOverPml()
        {
            var port = StubsData.Port("DOT4_101", "MFG:IXVEVO;MDL:IXVEVO Office 7000;", "{\"1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0\": \"\\u00fd\\u00e8CNDOT40001\"}");
            var info = new DeviceInformation();

            Assert.True(await info.GetDeviceInformationAsync(port));

            // This port is DOT4 and its MIB has no sysUpTime entry, unlike the USB ports above;
            // the result is pml alone.
            Assert.Equal(new[] { "pml" }, info.SupportedProtocols);
            Assert.Equal("CNDOT40001", info.SerialNumber);
        }

        [Fact]
        public async Task MctWithoutMclOrMcvStillGivesTheSerialNumber()
        {
            // The SN field in the device ID gives the serial number with no page and no serial OID
            // in the MIB.
            var port = StubsData.Port("USB103", "MFG:IXVEVO;MDL:Mct Only;MCT:MF;SN:CNMCT00001;", "{\"1.3.6.1.2.1.1.3.0\": 1}");
            var info = new DeviceInformation();

            Assert.True(await info.GetDeviceInformationAsync(port));

            Assert.Equal("MCT:MF;MCL:;MCV:;", info.Mcid);
            Assert.Equal("CNMCT00001", info.SerialNumber);
        }

        [Fact]
        public async Task ASecondPortKeepsNothingOfTheFirst()
        {
            var first = StubsData.Port("USB104", "MFG:IXVEVO;MDL:Ws;MCT:MF;MCL:EN;MCV:1.0;SN:CNWS000001;", "{\"1.3.6.1.2.1.1.3.0\": 1}");
            var second = StubsData.Port("USB105", "MDL:Plain;", "{\"1.3.6.1.2.1.1.3.0\": 1}", "DevMgmt/ProductConfigDyn.xml", StubsData.ProductConfig);
            // One DeviceInformation instance is used for both ports. The second device ID has no
            // MFG and no MCT field, so values left over from the first port would show up as stale
            // Manufacturer and Mcid.
            var info = new DeviceInformation();
            Assert.True(await info.GetDeviceInformationAsync(first));

            Assert.True(await info.GetDeviceInformationAsync(second));

            Assert.Null(info.Manufacturer);
            Assert.Null(info.Mcid);
            Assert.Equal(new[] { "snmp", "ledm" }, info.SupportedProtocols);
            Assert.Equal("CNUSB00001", info.SerialNumber);
        }

        [Fact]
        public async Task PortWithoutPrinterOrSerialNumberIsNotValid()
        {
            // No folder is set up for USB199 in these tests, so CreateAddressFromPortName throws
            // ArgumentException. GetDeviceInformationAsync reports false rather than passing the
            // exception on.
            Assert.False(await new DeviceInformation().GetDeviceInformationAsync("USB199"));
            // This port has a device ID but no SN field, no MIB and no page. A printer without any
            // serial number counts as not valid.
            Assert.False(await new DeviceInformation().GetDeviceInformationAsync(StubsData.Port("DOT4_102", "MFG:IXVEVO;MDL:No Serial;")));
        }

        [Fact]
        public void OnlyOnlineIxvevoPrintersOnUsbOrDot4PortsAreRaised()
        {
            // The first name has embedded quotes, which checks that the queue name comes through
            // the JSON unchanged.
            StubsData.Wmi("Win32_Printer", @"[
                { ""Name"": ""Laser \""A\"""", ""PortName"": ""USB001"", ""WorkOffline"": false },
                { ""Name"": ""Office"", ""PortName"": ""DOT4_001"", ""WorkOffline"": false },
                { ""Name"": ""Other"", ""PortName"": ""USB002"", ""WorkOffline"": false },
                { ""Name"": ""Offline"", ""PortName"": ""USB003"", ""WorkOffline"": true },
                { ""Name"": ""Network"", ""PortName"": ""IP_10.0.0.5"", ""WorkOffline"": false }]");
            StubsData.Wmi("Win32_PnPEntity", @"[
                { ""Name"": ""Laser \""A\"""", ""PnPClass"": ""PrintQueue"", ""Manufacturer"": ""IXVEVO"" },
                { ""Name"": ""Office"", ""PnPClass"": ""PrintQueue"", ""Manufacturer"": ""MellaDor"" },
                { ""Name"": ""Other"", ""PnPClass"": ""PrintQueue"", ""Manufacturer"": ""Other Maker"" },
                { ""Name"": ""Offline"", ""PnPClass"": ""PrintQueue"", ""Manufacturer"": ""IXVEVO"" },
                { ""Name"": ""Network"", ""PnPClass"": ""PrintQueue"", ""Manufacturer"": ""IXVEVO"" }]");
            var raised = new List<string>();
            var printers = new WmiPrinterList();
            printers.PrinterChange += (sender, e) => raised.Add(e.PortName + "=" + e.QueueName);

            printers.EnumeratePrinters();

            Assert.Equal(new[] { "USB001=Laser \"A\"", "DOT4_001=Office" }, raised);
        }
    }
}
