namespace IXVEVO.Sda.Client
{
    /// <summary>
    /// Verifies the server's TLS certificate; handed to ServerProxy.
    /// </summary>
    public interface ITlsCertificateVerifier
    {
    }
}
