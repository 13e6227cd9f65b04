using System;
using UnifiedIODotNET;

namespace IXVEVO.Sda.Client
{
    /// <summary>
    /// A device reached through a port, with its MIB connection and HTTP request.
    /// </summary>
    public interface IUioDevice : IDisposable
    {
        IMibConnection MibConnection { get; }

        IHttpRequest HttpRequest { get; }

        Address Address { get; set; }

        bool ConnectToPort(string portName);
    }
}
