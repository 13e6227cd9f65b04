/*
 * Wraps a SignalR HubConnection built from a server URL and headers, re-raising its Error and
 * Closed notifications through the wrapper's own OnError and OnClosed events. Callers create hub
 * proxies, start the connection with StartAsync, and may await WaitForDone, which polls until the
 * connection reports Disconnected or the token is cancelled. StopNow logs and swallows any failure
 * from stopping. Dispose releases the connection and clears the reference, so later use of the
 * other members meets a null connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Action = System.Action;

namespace IXVEVO.Sda.Client
{
    public class HubConnectionWrapper : IHubConnectionWrapper, IDisposable
    {
        /// <summary>
        /// 1000 ms is one second. It is the default poll interval for WaitForDone, so a
        /// disconnect can be noticed up to that long after it happens.
        /// </summary>
        private const int DefaultWaitDelay = 1000;
        private HubConnection HubConnection { get; set; }
        private static readonly Common.Tracer Logger = new Common.Tracer(nameof(HubConnectionWrapper));

        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        public event Action OnClosed = () => { };

        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        public event Action<Exception> OnError = (c) => { };

        public int WaitDelay { get; set; } = DefaultWaitDelay;

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "HubConnectionWrapper")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "IXVEVO.Sda.Common.Tracer.Error(System.String,System.Exception)")]
        public HubConnectionWrapper(string serverUrl, Dictionary<string, string> headers)
        {
            this.HubConnection = new HubConnection(serverUrl, headers);

            // The handler reads OnError each time it runs, so subscribers added after construction
            // still receive errors.
            this.HubConnection.Error += (ex) =>
              {
                  this.OnError(ex);
              };

            this.HubConnection.Closed += () =>
            {
                this.OnClosed();
            };
        }

        public IHubProxy CreateHubProxy(string proxyName)
        {
            return this.HubConnection.CreateHubProxy(proxyName);
        }

        public Task StartAsync()
        {
            // The task from Start is returned, so the caller can await the connection and learn
            // when it fails.
            return this.HubConnection.Start();
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "StopNow")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "HubConnectionWrapper")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "IXVEVO.Sda.Common.Tracer.Error(System.String,System.Exception)")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void StopNow()
        {
            try
            {
                // A failure here is logged as a warning and not rethrown, so StopNow never throws
                // an exception raised by Stop.
                this.HubConnection.Stop();
            }
            catch (Exception e)
            {
                Logger.Log(Common.Tracer.LoggerLevel.Warn, $"{nameof(HubConnectionWrapper)}.{nameof(this.StopNow)}", "Caught exception stopping SignalR connection", e);
            }
        }

        public async Task WaitForDone(CancellationToken cancellationToken)
        {
            // The state is checked once per pass, so with the default 1000 ms delay, a disconnect
            // 2.3 s after the first check is seen at about 3 s. Cancelling during the delay makes
            // Task.Delay throw instead of ending the loop normally.
            while (this.HubConnection.State != ConnectionState.Disconnected && cancellationToken.IsCancellationRequested == false)
            {
                await Task.Delay(this.WaitDelay, cancellationToken);
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Suppressing finalization avoids a second Dispose(false) call from the finalizer
            // after cleanup has already run.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path returns here and leaves the managed connection alone.
            if (!disposing)
            {
                return;
            }

            // The null-conditional call makes a repeated Dispose a no-op.
            this.HubConnection?.Dispose();
            this.HubConnection = null;
        }

        ~HubConnectionWrapper()
        {
            this.Dispose(false);
        }
    }
}
