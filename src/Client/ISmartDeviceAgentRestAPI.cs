/*
 * The two REST calls to the cloud server: announcing a device, which returns an acknowledgement,
 * and asking whether work is waiting for a device id; SmartDeviceAgentRestApi implements them over
 * HTTP.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IXVEVO.Sda.Client
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "API")]
    public interface ISmartDeviceAgentRestAPI : IDisposable
    {
        Task<DeviceAcknowledgement> SendDeviceAnnouncementAsync(DeviceAnnouncement device, CancellationToken cancellationToken);

        Task<bool> GetWorkItemsAsync(string deviceId, CancellationToken cancellationToken);
    }
}
