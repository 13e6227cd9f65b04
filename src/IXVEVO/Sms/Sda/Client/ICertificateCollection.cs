using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.Sms.Sda.Client
{
    /// <summary>
    /// Exposes a collection of certificates.
    /// </summary>
    interface ICertificateCollection
    {
        /// <summary>
        /// Gets an X509 certificate collection.
        /// </summary>
        Collection<X509Certificate> Certificates { get; }
    }
}
