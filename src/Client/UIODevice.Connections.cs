/*
 * Adapts two UnifiedIODotNET types, MIBConnection and HTTPResponse, to the IMibConnection and
 * IHttpResponse interfaces. Each adapter holds the native object in a settable property and
 * forwards every call to it. Dispose on either adapter disposes the wrapped object and nulls the
 * property. HttpResponse.GetContent adds its own rules: it yields text only for status 200, and it
 * turns any failure, including a native access violation, into a logged null.
 */
namespace IXVEVO.Sda.Client
{
    using System;
    using System.Runtime.ExceptionServices;
    using System.Security;

    using IXVEVO.Sda.Common;
    using UnifiedIODotNET;

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Microsoft.Naming",
        "CA1704:IdentifiersShouldBeSpelledCorrectly",
        MessageId = "Mib")]
    public class MibConnection : IMibConnection 
    {
        /// <summary>
        /// Calls forward straight to this object. Once Dispose has nulled it, every forwarding call
        /// throws NullReferenceException.
        /// </summary>
        public MIBConnection Connection { get; set; }
        public MibConnection(MIBConnection connection)
        {
            this.Connection = connection;
        }
        /// <summary>
        /// The bool result is whatever the wrapped connection reports, and the out value is passed
        /// through unchanged; the other three calls follow the same pattern.
        /// </summary>
        public bool GetValue(string oid, out object value)
        {
            return this.Connection.GetValue(oid, out value);
        }

        public bool GetNextValue(string oid, out string nextOid, out object value)
        {
            return this.Connection.GetNextValue(oid, out nextOid, out value);
        }

        public bool GetValues(string[] oids, out object[] values)
        {
            return this.Connection.GetValues(oids, out values);
        }

        public bool SetValue(string oid, object value)
        {
            return this.Connection.SetValue(oid, value);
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
                this.Connection?.Dispose();
                this.Connection = null;
            }
        }
    }

    public class HttpResponse : IHttpResponse
    {
        public HTTPResponse Response { get; set; }

        public HttpResponse(HTTPResponse response)
        {
            this.Response = response;
        }

        private static readonly Tracer _logger = new Tracer("HttpResponse");
        public int GetStatusCode()
        {
            return this.Response.GetStatusCode();
        }

        /// <summary>
        /// On .NET Framework 4 and later, an AccessViolationException cannot be caught by default.
        /// This attribute pair lets the catch below see one raised while native response content is
        /// being read.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public string GetContent()
        {
            try
            {
                if (Response != null)
                {
                    _logger.Log(
                        Tracer.LoggerLevel.Debug,
                        "UIODevice.HTTPResponse.GetContent",
                        $"statusCode={Response.GetStatusCode()}, "
                        + $"contentType={Response.GetContentType()}, contentAvailable={Response.GetContentAvailable()}");
                    // Content is read only for status 200. Any other code, such as 404, yields
                    // null, just as a missing response does.
                    if (Response.GetStatusCode() == 200)
                    {
                        return this.Response.GetContent();
                    }
                }

                return null;
            }
            catch (AccessViolationException ex)
            {
                // Logged at Info. Execution then falls through to the final return null, the same
                // as the general catch below.
                _logger.Log(
                    Tracer.LoggerLevel.Info,
                    "UIODevice.HTTPResponse.GetContent",
                    "exception=" + ex.GetType().Name + ", msg=Caught exception attempting to read response content.");
            }
            catch (Exception ex)
            {
                _logger.Log(
                    Tracer.LoggerLevel.Info,
                    "UIODevice.HTTPResponse.GetContent",
                    "exception=" + ex.GetType().Name + ", msg=Caught exception attempting to read response content.");
            }

            return null;
        }

        public byte[] GetContentBytes()
        {
            // Unlike GetContent, this forwards with no status check and no exception handling.
            return this.Response.GetContentBytes();
        }

        public int GetContentAvailable()
        {
            return this.Response.GetContentAvailable();
        }

        public string GetContentType()
        {
            return this.Response.GetContentType();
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
                // Nulling after disposal makes repeat Dispose calls harmless.
                this.Response?.Dispose();
                this.Response = null;
            }
        }
    }
}
