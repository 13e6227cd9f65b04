/*
 * Carries out HTTP work items on the port given to Initialize, turning each server work request
 * into the matching response object.
 */
using System.Threading.Tasks;
using IXVEVO.Sms.Sda.Client.Server.Comm;

namespace IXVEVO.Sda.Client
{
    public interface IHttpWorkHandler
    {
        void Initialize(string portName);

        Task<HttpWorkResponse> DoWorkAsync(HttpWorkRequest request);

        Task<HttpWorkResponse> DoPostPutWorkAsync(HttpPostWorkRequest request, bool post);

        Task<SnmpHttpWorkResponse> DoSnmpWorkAsync(SnmpHttpWorkRequest request);

        Task<string> GetContentAsync(string dynPath);
    }
}
