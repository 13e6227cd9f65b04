/*
 * Wraps a REST client for the device-agent server behind IServerProxy, turning its failures into
 * log entries and default results. The client is created by Initialize or SetBaseUrl and kept in a
 * single field. Until one of them runs, GetWorkItemsAsync answers false and
 * SendDeviceAnnouncementAsync answers null, and neither makes a network call. Dispose releases the
 * client and clears the field, which puts the proxy back in that same unconfigured state.
 */
namespace IXVEVO.Sda.Client
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;

    using IXVEVO.Sda.Common;

    public class ServerProxy : IServerProxy
    {
        private static readonly Tracer Logger = new Tracer("ServerProxy");

        /// <summary>
        /// Null until Initialize or SetBaseUrl sets it, and null again after Dispose or after a
        /// blank SetBaseUrl; each method checks it before use.
        /// </summary>
        private ISmartDeviceAgentRestAPI api;

        [SuppressMessage(
            "Microsoft.Performance",
            "CA1823:AvoidUnusedPrivateFields")]
        private ITlsCertificateVerifier verifier;

        public ServerProxy(ITlsCertificateVerifier verifier)
        {
            this.verifier = verifier;
        }

        /// <summary>
        /// Runs only if Dispose was never called. Dispose(false) touches no managed fields, so
        /// finalization releases nothing here.
        /// </summary>
        ~ServerProxy()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            // The client has already been released, so running the finalizer would do no further
            // work.
            GC.SuppressFinalize(this);
        }

        public async Task<bool> GetWorkItemsAsync(string deviceId, CancellationToken cancellationToken)
        {
            Logger.Log(
                Tracer.LoggerLevel.Debug,
                "ServerProxy.GetWorkItemsAsync",
                "Attempting to see if work available, sdaid=" + deviceId);
            // False is the result for three cases: no configured client, a call that throws, and a
            // server that reports no work.
            var response = false;
            if (this.api != null)
            {
                try
                {
                    response = await this.api.GetWorkItemsAsync(deviceId, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Any exception, including cancellation through the token, is logged at Warn
                    // and swallowed, and the method still returns false.
                    Logger.Log(
                        Tracer.LoggerLevel.Warn,
                        "ServerProxy.GetWorkItemsAsync",
                        "Caught exception attempting to see if work available, sdaid=" + deviceId,
                        ex);
                }
            }

            Logger.Log(
                Tracer.LoggerLevel.Debug,
                "ServerProxy.GetWorkItemsAsync",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Done checking if work available, sdaid={0}, haswork={1}",
                    deviceId,
                    response));
            return response;
        }
        public void Initialize(string baseUrl)
        {
            // The single-argument Uri constructor throws for null or for a string that is not an
            // absolute URI, so a bad base URL fails here rather than on the first request.
            this.Initialize(new Uri(baseUrl));
        }

        public void Initialize(Uri baseUri)
        {
            this.api = new SmartDeviceAgentRestApi(baseUri);
        }

        public async Task<DeviceAcknowledgement> SendDeviceAnnouncementAsync(
            DeviceAnnouncement device,
            CancellationToken cancellationToken)
        {
            Logger.Log(
                Tracer.LoggerLevel.Debug,
                "ServerProxy.SendDeviceAnnouncementAsync",
                "Attempting to announce device, device=" + device.Model + ", serialnumber=" + device.SerialNumber);
            // Returns null when no client is set or when the announcement throws. On success, the
            // acknowledgement it returns carries the DeviceId that is logged.
            if (this.api != null)
            {
                try
                {
                    var response =
                        await this.api.SendDeviceAnnouncementAsync(device, cancellationToken);
                    Logger.Log(
                        Tracer.LoggerLevel.Debug,
                        "ServerProxy.SendDeviceAnnouncementAsync",
                        "Device announced, device=" + device.Model + ", serialnumber=" + device.SerialNumber + ", sdaid="
                        + response.DeviceId);
                    return response;
                }
                catch (Exception ex)
                {
                    Logger.Log(
                        Tracer.LoggerLevel.Warn,
                        "ServerProxy.SendDeviceAnnouncementAsync",
                        "Caught exception attempting to announce device, device=" + device.Model + ", serialnumber="
                        + device.SerialNumber,
                        ex);
                }
            }

            return null;
        }

        public void SetBaseUrl(string serverName)
        {
            // Null or whitespace clears the client instead of throwing, which puts the proxy back
            // to its unconfigured defaults. Any other value must be an absolute URI.
            this.api = string.IsNullOrWhiteSpace(serverName) ? null : new SmartDeviceAgentRestApi(new Uri(serverName));
        }

        [SuppressMessage(
            "Microsoft.Usage",
            "CA2213:DisposableFieldsShouldBeDisposed",
            MessageId = "_api")]
        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path releases the client. Nulling the field makes a second
            // Dispose a no-op.
            if (disposing)
            {
                this.api?.Dispose();
                this.api = null;
            }
        }
    }
}
