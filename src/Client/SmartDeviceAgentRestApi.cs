/*
 * Both public calls go through SendAsync, which joins the base URI and a relative path, sends the
 * body as JSON when one is given, and deserializes the reply text into the expected type. Each
 * result is wrapped in HttpOpResponse, and the using disposes that wrapper once its Body has been
 * returned.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Rest;
using Newtonsoft.Json;

namespace IXVEVO.Sda.Client
{
    /// <summary>
    /// REST client of the cloud server: announces devices and asks whether work is waiting. A
    /// response with a failed status throws HttpOperationException.
    /// </summary>
    public class SmartDeviceAgentRestApi : ServiceClient<SmartDeviceAgentRestApi>, ISmartDeviceAgentRestAPI
    {
        private readonly Uri _baseUri;

        public SmartDeviceAgentRestApi(Uri baseUri)
        {
            // A null base URI fails at construction instead of on the first call.
            _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
        }

        public async Task<DeviceAcknowledgement> SendDeviceAnnouncementAsync(DeviceAnnouncement device, CancellationToken cancellationToken)
        {
            using (var response = new HttpOpResponse<DeviceAcknowledgement>(
                await SendAsync<DeviceAcknowledgement>(HttpMethod.Post, "api/announcement", device, cancellationToken).ConfigureAwait(false)))
            {
                return response.Body;
            }
        }

        public async Task<bool> GetWorkItemsAsync(string deviceId, CancellationToken cancellationToken)
        {
            // The id is escaped, so a slash or space in it stays inside one path segment; a null
            // id makes EscapeDataString throw ArgumentNullException.
            using (var response = new HttpOpResponse<bool>(
                await SendAsync<bool>(HttpMethod.Get, "api/workitems/" + Uri.EscapeDataString(deviceId), null, cancellationToken).ConfigureAwait(false)))
            {
                return response.Body;
            }
        }

        private async Task<HttpOperationResponse<T>> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellationToken)
        {
            // TrimEnd keeps exactly one slash: a base ending in "/agent/" or "/agent" both give
            // ".../agent/api/announcement", keeping any path the base has.
            var request = new HttpRequestMessage(method, _baseUri.AbsoluteUri.TrimEnd('/') + "/" + path);
            if (body != null)
            {
                // Without a body, as in the work-item GET, no content is sent.
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The text is read before the status check, but a failed status puts only the status
            // code in the exception message.
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var status = string.Format(CultureInfo.InvariantCulture, "Operation returned an invalid status code '{0}'", response.StatusCode);
                request.Dispose();
                response.Dispose();
                throw new HttpOperationException(status);
            }

            // On success the request and response are not disposed here but handed over in the
            // result. A JSON null reply gives a null acknowledgement, which Program treats as no
            // connection; the work check expects the text true or false.
            return new HttpOperationResponse<T>
            {
                Request = request,
                Response = response,
                Body = JsonConvert.DeserializeObject<T>(content)
            };
        }
    }
}
