/*
 * A disposable SignalR client connection: hub proxies come from it, StartAsync opens it, OnClosed
 * and OnError report its end, and WaitForDone awaits it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;

namespace IXVEVO.Sda.Client
{
    public interface IHubConnectionWrapper : IDisposable
    {
        event Action OnClosed;

        event Action<Exception> OnError;

        IHubProxy CreateHubProxy(string proxyName);

        Task StartAsync();

        void StopNow();

        Task WaitForDone(CancellationToken cancellationToken);
    }
}
