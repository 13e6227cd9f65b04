/*
 * Program calls GetDeviceInformationAsync for a port first and, only when it returns true, reads
 * these properties to build that device's announcement to the server.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IXVEVO.Sda.Client
{
    public interface IDeviceInformation
    {
        string Model { get; }

        string Manufacturer { get; }

        string Mcid { get; }

        string SerialNumber { get; }

        string SerialNumberSnmpPdu { get; }

        string DeviceIdentifierString { get; }

        IEnumerable<string> SupportedProtocols { get; }

        Task<bool> GetDeviceInformationAsync(string portName);
    }
}
