/*
 * Builds an HTTP request through setters for address, method, body, headers and credentials;
 * GetResponse sends it and returns the reply as a disposable IHttpResponse.
 */
using System;

namespace IXVEVO.Sda.Client
{
    public interface IHttpRequest : IDisposable
    {
        void SetUri(string uri);

        bool SetMethod(string method);

        IHttpResponse GetResponse();

        void SetContent(byte[] content);

        void SetContent(string content);

        void SetContentType(string contentType);

        void SetHeader(string name, string value);

        void SetPassword(string password);

        void SetUserName(string userName);
    }
}
