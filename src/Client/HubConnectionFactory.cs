using System.Collections.Generic;

namespace IXVEVO.Sda.Client
{
    /// <summary>
    /// Creates the SignalR connection a work stream runs over.
    /// </summary>
    public class HubConnectionFactory : IHubConnectionFactory
    {
        public IHubConnectionWrapper Create(string url, Dictionary<string, string> queryString)
        {
            return new HubConnectionWrapper(url, queryString);
        }
    }
}
