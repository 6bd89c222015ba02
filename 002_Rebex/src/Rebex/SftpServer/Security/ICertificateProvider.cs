namespace Rebex.SftpServer.Security
{
    public interface ICertificateProvider
    {
        Rebex.Security.Certificates.Certificate LoadCertificate();

        Rebex.Security.Certificates.Certificate TryLoadCertificate();
    }
}
