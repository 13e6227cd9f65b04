/*
 * Makes a hub connection from a URL and query-string values.
 */
using System.Collections.Generic;

namespace IXVEVO.Sda.Client
{
    public interface IHubConnectionFactory
    {
        IHubConnectionWrapper Create(string url, Dictionary<string, string> queryString);
    }
}
