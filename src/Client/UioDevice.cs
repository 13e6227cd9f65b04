using System;
using UnifiedIODotNET;
using IXVEVO.Sda.Common;
using System.Diagnostics.CodeAnalysis;

namespace IXVEVO.Sda.Client
{
    /// <inheritdoc cref="IUioDevice"/>
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Uio")]
    public class UioDevice : IUioDevice
    {
        /// <summary>
        /// Instance of the logger
        /// </summary>
        private static readonly Tracer Logger = new Tracer(nameof(UioDevice));

        /// <summary>
        /// MIB Connection
        /// </summary>
        private IMibConnection _mibConnection;
        /// <summary>
        /// Http Request
        /// </summary>
        private IHttpRequest _httpRequest;

        #region Public Properties

        /// <inheritdoc cref="IUioDevice.MibConnection"/>
        public IMibConnection MibConnection
        {
            get
            {
                // Built once on first access from the current Address and then reused; a null
                // Address gives a wrapper around null.
                return _mibConnection ?? (_mibConnection = new Client.MibConnection(this.Address?.CreateMIBConnection()));
            }
        }

        /// <inheritdoc cref="IUioDevice.HttpRequest"/>
        public IHttpRequest HttpRequest
        {
            get
            {
                // Same caching rule as MibConnection; a null Address yields a request whose
                // members do nothing or return null.
                return _httpRequest ?? (_httpRequest = new Client.HttpRequest(this.Address?.CreateHTTPRequest()));
            }
        }

        /// <inheritdoc cref="IUioDevice.Address"/>
        public Address Address { get; set; }

        #endregion

        #region Public Methods

        /// <inheritdoc cref="IUioDevice.ConnectToPort"/>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "UioDeviceConnectToPort")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "IXVEVO.Sda.Common.Tracer.Error(System.String,System.Exception)")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool ConnectToPort(string portName)
        {
            try
            {
                // Address here names the type's static factory. On failure the assignment never
                // happens, so the previous Address stays. On success the previous Address and the
                // connections cached on it are released, and later ones are made on the new one.
                var address = Address.CreateAddressFromPortName(portName);
                Dispose(true);
                _httpRequest?.Dispose();
                _httpRequest = null;
                Address = address;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged as a warning and reported to the caller as false.
                Logger.Log(Tracer.LoggerLevel.Warn, "UioDevice.ConnectToPort", "Caught exception attempting to create address", ex);
                return false;
            }
        }

        /// <inheritdoc cref="IDisposable.Dispose()"/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Override method for the IDisposable that allows us to dispose this objects managed and unmanaged
        /// resources.
        /// </summary>
        /// <param name="disposing"> Value denoting whether or not the call to this method stems from disposing
        /// the entire object or not. </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Nulling each field after disposal makes a repeated Dispose harmless.
                _mibConnection?.Dispose();
                _mibConnection = null;
                Address?.Dispose();
                Address = null;
            }
        }

        #endregion
    }
}
