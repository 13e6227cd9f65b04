using System;
using UnifiedIODotNET;
using System.Diagnostics.CodeAnalysis;

namespace IXVEVO.Sda.Client
{
    /// <inheritdoc cref="IHttpRequest"/>
    public class HttpRequest : IHttpRequest
    {
        /// <summary>
        /// HTTP Request
        /// </summary>
        public HTTPRequest Request { get; set; }

        /// <summary>
        /// Creates a new <see cref="HttpRequest"/> from the supplied <see cref="HTTPRequest"/>
        /// </summary>
        public HttpRequest(HTTPRequest request)
        {
            // Null is accepted; every member then does nothing, returns false or returns null
            // instead of throwing.
            Request = request;
        }

        /// <inheritdoc cref="IHttpRequest.SetUri"/>
        public void SetUri(string uri)
        {
            // A null or empty URI is ignored rather than passed on.
            if ((Request != null) && (!String.IsNullOrEmpty(uri)))
            {
                Request.SetURI(uri);
            }
        }

        /// <inheritdoc cref="IHttpRequest.SetMethod"/>
        public bool SetMethod(string method)
        {
            // False covers both a missing request and an empty method, so callers cannot tell
            // these apart.
            if ((Request == null) || (String.IsNullOrEmpty(method)))
            {
                return false;
            }
            return Request.SetMethod(method);
        }

        /// <inheritdoc cref="IHttpRequest.GetResponse"/>
        public IHttpResponse GetResponse()
        {
            // Null is returned both when no request is held and when the device gives no reply.
            if (Request == null)
            {
                return null;
            }

            HTTPResponse response = Request.GetResponse();
            if (response == null)
            {
                return null;
            }
            
            return new HttpResponse(response);
        }

        /// <inheritdoc cref="IHttpRequest.SetContent(byte[])"/>
        public void SetContent(byte[] content)
        {
            // Null and zero-length bodies are skipped, so an empty body cannot be set through this
            // wrapper.
            if (Request != null && content != null && content.Length > 0)
            {
                Request.SetContent(content);
            }
        }

        /// <inheritdoc cref="IHttpRequest.SetContent(string)"/>
        public void SetContent(string content)
        {
            if (Request != null && !String.IsNullOrEmpty(content))
            {
                Request.SetContent(content);
            }
        }

        /// <inheritdoc cref="IHttpRequest.SetContentType"/>
        public void SetContentType(string contentType)
        {
            if (Request != null && !String.IsNullOrEmpty(contentType))
            {
                Request.SetContentType(contentType);
            }
        }

        /// <inheritdoc cref="IHttpRequest.SetHeader"/>
        public void SetHeader(string name, string value)
        {
            // The header is passed on only when both name and value are non-empty.
            if (Request != null && (!String.IsNullOrEmpty(name)) && (!String.IsNullOrEmpty(value)))
            {
                Request.SetHeader(name, value);
            }
        }

        /// <inheritdoc cref="IHttpRequest.SetPassword"/>
        public void SetPassword(string password)
        {
            // Empty credentials are ignored rather than passed on.
            if (Request != null && !String.IsNullOrEmpty(password))
            {
                Request.SetPassword(password);
            }
        }

        /// <inheritdoc cref="IHttpRequest.SetUserName"/>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "SetUserName")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "SetUserName")]
        public void SetUserName(string userName)
        {
            if (Request != null && (!String.IsNullOrEmpty(userName)))
            {
                Request.SetUserName(userName);
            }
        }

        /// <inheritdoc cref="IDisposable.Dispose()"/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Override method for the IDisposable that allows us to dispose this objects managed and
        /// unmanaged resources.
        /// </summary>
        /// <param name="disposing"> Value denoting whether or not the call to this method stems from
        /// disposing the entire object or not. </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clearing the reference makes later calls no-ops and a second Dispose harmless.
                Request?.Dispose();
                Request = null;
            }
        }
        
    }
}
