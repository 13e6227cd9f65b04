/*
 * Wraps a Microsoft.Rest HttpOperationResponse<T> and exposes its status code, body, request and
 * response as read-only properties. It also owns the wrapped response: Dispose(true) disposes it
 * and clears the field, while the finalizer passes false and releases nothing.
 */
using Microsoft.Rest;
using System;
using System.Net;
using System.Net.Http;

namespace IXVEVO.Sda.Client
{
    public class HttpOpResponse<T> : IDisposable
    {
        private HttpOperationResponse<T> _response;

        /// <summary>
        /// Rejects null so that every property can dereference _response without checking it.
        /// </summary>
        public HttpOpResponse(HttpOperationResponse<T> response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }

            _response = response;
        }

        public HttpStatusCode Status
        {
            get { return _response.Response.StatusCode; }
        }

        public T Body
        {
            get { return _response.Body; }
        }

        public HttpRequestMessage Request
        {
            get { return _response.Request; }
        }

        public HttpResponseMessage Response
        {
            get { return _response.Response; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The null-conditional call makes repeated Dispose calls harmless, because the
                // field is cleared after the first call.
                _response?.Dispose();
                _response = null;
            }
        }

        ~HttpOpResponse()
        {
            Dispose(false);
        }
    }
}
