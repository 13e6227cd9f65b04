/*
 * Program calls Initialize with the server URL, device id, port, identifier and protocols, then
 * awaits Run, and disposes the stream once Run ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IXVEVO.Sda.Client
{
    public interface IWorkStream : IDisposable
    {
        void Initialize(string jamcUrl, string deviceId, string portName, string bitronicsId, IEnumerable<string> supportedProtocols);

        Task Run(CancellationTokenSource cancellationTokenSource);
    }
}
