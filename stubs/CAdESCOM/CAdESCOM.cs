// Stand-in for CryptoPro's CAdESCOM library, which these machines lack: only the types and members
// that SingleSigner uses, with enum values of its own, doing the work through System.Security.Cryptography.Pkcs.
// Where it differs from CryptoPro's:
// - .NET on Linux refuses to open a machine "My" store, so CAPICOM_LOCAL_MACHINE_STORE opens the current user's store of that name;
// - no time-stamp server is asked: EnhanceCades signs the time-stamp token itself with a throwaway self-signed key
//   whose certificate is named after the server's address.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CAPICOM;

namespace CAdESCOM
{
    public enum CADESCOM_CONTENT_ENCODING_TYPE
    {
        CADESCOM_BASE64_TO_BINARY
    }

    public enum CADESCOM_CADES_TYPE
    {
        CADESCOM_CADES_BES,
        CADESCOM_CADES_T,
        CADESCOM_PKCS7_TYPE
    }

    public enum CAPICOM_ENCODING_TYPE
    {
        CAPICOM_ENCODE_BASE64
    }

    public class CPStore : IStore3
    {
        private X509Store _store;

        public IEnumerable<ICertificate2> Certificates => _store.Certificates.Select(certificate => new Certificate(certificate));

        public void Open(CAPICOM_STORE_LOCATION storeLocation, string storeName, CAPICOM_STORE_OPEN_MODE openMode)
        {
            // хранилище текущего пользователя: хранилище My локального компьютера на Linux не открывается
            _store = new X509Store(storeName, StoreLocation.CurrentUser);
            _store.Open(OpenFlags.MaxAllowed);
        }

        public void Close()
        {
            _store.Close();
        }
    }

    public class CPSigner
    {
        public ICertificate2 Certificate { get; set; }
    }

    public interface ICPSignedData5
    {
        CADESCOM_CONTENT_ENCODING_TYPE ContentEncoding { get; set; }

        string Content { get; set; }

        string SignCades(CPSigner signer, CADESCOM_CADES_TYPE cadesType, bool detached, CAPICOM_ENCODING_TYPE encodingType);

        void VerifyCades(string signedMessage, CADESCOM_CADES_TYPE cadesType, bool detached);

        string EnhanceCades(CADESCOM_CADES_TYPE cadesType, string tspAddress, CAPICOM_ENCODING_TYPE encodingType);
    }

    public class CadesSignedData : ICPSignedData5
    {
        private static readonly Oid TstInfoOid = new Oid("1.2.840.113549.1.9.16.1.4");
        private static readonly Oid SignatureTimeStampOid = new Oid("1.2.840.113549.1.9.16.2.14");
        private static readonly Oid SigningCertificateV2Oid = new Oid("1.2.840.113549.1.9.16.2.47");
        private static readonly Oid TimeStampingUsageOid = new Oid("1.3.6.1.5.5.7.3.8");
        private static readonly Oid Sha256Oid = new Oid("2.16.840.1.101.3.4.2.1");
        private static readonly Oid AnyPolicyOid = new Oid("2.5.29.32.0");

        // подпись, проверенная VerifyCades: её дополняет EnhanceCades
        private SignedCms _verified;

        public CADESCOM_CONTENT_ENCODING_TYPE ContentEncoding { get; set; }

        // CADESCOM_BASE64_TO_BINARY: Content - base64 подписываемых байтов
        public string Content { get; set; }

        public string SignCades(CPSigner signer, CADESCOM_CADES_TYPE cadesType, bool detached, CAPICOM_ENCODING_TYPE encodingType)
        {
            var signedCms = new SignedCms(new ContentInfo(Convert.FromBase64String(Content)), detached);
            var cmsSigner = new CmsSigner(((Certificate)signer.Certificate).X509Certificate);
            cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
            signedCms.ComputeSignature(cmsSigner);
            return Convert.ToBase64String(signedCms.Encode());
        }

        public void VerifyCades(string signedMessage, CADESCOM_CADES_TYPE cadesType, bool detached)
        {
            var signedCms = new SignedCms(new ContentInfo(Convert.FromBase64String(Content)), detached);
            signedCms.Decode(Convert.FromBase64String(signedMessage));
            signedCms.CheckSignature(true);
            _verified = signedCms;
        }

        public string EnhanceCades(CADESCOM_CADES_TYPE cadesType, string tspAddress, CAPICOM_ENCODING_TYPE encodingType)
        {
            var signerInfo = _verified.SignerInfos[0];
            var token = MakeTimeStampToken(signerInfo.GetSignature(), tspAddress);
            signerInfo.AddUnsignedAttribute(new AsnEncodedData(SignatureTimeStampOid, token));
            return Convert.ToBase64String(_verified.Encode());
        }

        // Штамп времени RFC 3161 над значением подписи, подписанный одноразовым ключом вместо сервера штампов
        private static byte[] MakeTimeStampToken(byte[] signature, string tspAddress)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var name = new X500DistinguishedNameBuilder();
            name.AddCommonName(tspAddress);
            var request = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { TimeStampingUsageOid }, true));
            var now = DateTimeOffset.UtcNow;
            using var tsaCertificate = request.CreateSelfSigned(now.AddMinutes(-1), now.AddYears(1));

            var tokenInfo = new Rfc3161TimestampTokenInfo(AnyPolicyOid, Sha256Oid, SHA256.HashData(signature),
                new BigInteger(now.UtcTicks).ToByteArray(false, true), now);
            var token = new SignedCms(new ContentInfo(TstInfoOid, tokenInfo.Encode()));
            var tsaSigner = new CmsSigner(tsaCertificate);
            tsaSigner.IncludeOption = X509IncludeOption.EndCertOnly;
            tsaSigner.SignedAttributes.Add(new AsnEncodedData(SigningCertificateV2Oid, EncodeSigningCertificateV2(tsaCertificate)));
            token.ComputeSignature(tsaSigner);
            return token.Encode();
        }

        // SigningCertificateV2 с одним ESSCertIDv2: хеш SHA-256 (алгоритм по умолчанию) сертификата
        private static byte[] EncodeSigningCertificateV2(X509Certificate2 certificate)
        {
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            using (writer.PushSequence())
            using (writer.PushSequence())
            {
                writer.WriteOctetString(SHA256.HashData(certificate.RawData));
            }

            return writer.Encode();
        }
    }
}
