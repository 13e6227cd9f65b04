/*
 * Reads a received HTTP reply: status code, body as text or bytes, and content type.
 */
using System;

namespace IXVEVO.Sda.Client
{
    public interface IHttpResponse : IDisposable
    {
        int GetStatusCode();

        string GetContent();

        byte[] GetContentBytes();

        int GetContentAvailable();

        string GetContentType();
    }
}
