/*
 * Client of the cloud server: Program calls SetBaseUrl first, then sends announcements and work
 * checks through it with a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IXVEVO.Sda.Client
{
    public interface IServerProxy : IDisposable
    {
        void SetBaseUrl(string serverName);

        Task<DeviceAcknowledgement> SendDeviceAnnouncementAsync(DeviceAnnouncement device, CancellationToken cancellationToken);

        Task<bool> GetWorkItemsAsync(string deviceId, CancellationToken cancellationToken);
    }
}
