// Stand-in for CryptoPro's CAPICOM library, which these machines lack: only the types and members
// that SingleSigner uses, with enum values of its own, over .NET's X509Certificate2.
using System.Security.Cryptography.X509Certificates;

namespace CAPICOM
{
    public enum CAPICOM_STORE_LOCATION
    {
        CAPICOM_LOCAL_MACHINE_STORE
    }

    public enum CAPICOM_STORE_OPEN_MODE
    {
        CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED
    }

    public interface IStore3
    {
        void Open(CAPICOM_STORE_LOCATION storeLocation, string storeName, CAPICOM_STORE_OPEN_MODE openMode);
    }

    public interface ICertificate2
    {
        string Thumbprint { get; }

        string SubjectName { get; }
    }

    internal class Certificate : ICertificate2
    {
        public Certificate(X509Certificate2 x509Certificate)
        {
            X509Certificate = x509Certificate;
        }

        public X509Certificate2 X509Certificate { get; }

        public string Thumbprint => X509Certificate.Thumbprint;

        public string SubjectName => X509Certificate.Subject;
    }
}
