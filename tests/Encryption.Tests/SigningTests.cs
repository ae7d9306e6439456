using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IS.GTNExpert.Platform.Encryption;
using Samples.CMS;
using Xunit;

namespace Encryption.Tests
{
    // Каждый тест кладёт свой самоподписанный сертификат с закрытым ключом в хранилище My текущего пользователя и убирает его после
    public class SigningTests : IDisposable
    {
        private const string TspAddress = "http://localhost/tsp";
        private static readonly byte[] Message = Encoding.UTF8.GetBytes("Это сообщение, которое будет подписано.");
        private readonly X509Certificate2 _certificate;

        public SigningTests()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Encryption.Tests", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            _certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using var store = OpenMyStore();
            store.Add(_certificate);
        }

        public void Dispose()
        {
            using var store = OpenMyStore();
            store.Remove(_certificate);
            _certificate.Dispose();
        }

        [Fact]
        public void GetCertificate_FindsByThumbprint()
        {
            Assert.Equal(_certificate.Thumbprint, SmevXmlSignerHelper.GetCertificate(_certificate.Thumbprint).Thumbprint);

            var error = Assert.Throws<ApplicationException>(() => SmevXmlSignerHelper.GetCertificate(new string('0', 40)));
            Assert.Contains("TP = " + _certificate.Thumbprint, error.Message);
        }

        [Fact]
        public void SignMsg_MakesDetachedSignature()
        {
            var signature = SingleSigner.SignMsg(Message, _certificate);
            CheckDetached(Message, signature);

            // так её проверяет получатель в примере Sign
            var verifyMsg = typeof(SingleSigner).GetMethod("VerifyMsg", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.True((bool)verifyMsg.Invoke(null, new object[] { Message, signature }));
        }

        [Fact]
        public void EnhanceMsgDerEncoding_SignsWithCertificateFoundByPartOfThumbprint()
        {
            var signature = SingleSigner.EnhanceMsgDerEncoding(Convert.ToBase64String(Message), _certificate.Thumbprint.Substring(8, 16));

            var signedCms = CheckDetached(Message, Convert.FromBase64String(Encoding.UTF8.GetString(signature)));
            Assert.Equal(_certificate.Thumbprint, signedCms.SignerInfos[0].Certificate.Thumbprint);

            var error = Assert.Throws<Exception>(() => SingleSigner.EnhanceMsgDerEncoding(Convert.ToBase64String(Message), "NOSUCHCERT"));
            Assert.Equal("Сертификат для NOSUCHCERT не найден", error.Message);
        }

        [Fact]
        public void EnhanceMsgCades_AddsTimeStampOverSignature()
        {
            var detached = Convert.ToBase64String(SingleSigner.SignMsg(Message, _certificate));

            var enhanced = SingleSigner.EnhanceMsgCades(Convert.ToBase64String(Message), detached, TspAddress);

            var signerInfo = CheckDetached(Message, enhanced).SignerInfos[0];
            var timeStamp = signerInfo.UnsignedAttributes.Cast<CryptographicAttributeObject>().Single(a => a.Oid.Value == "1.2.840.113549.1.9.16.2.14");
            Assert.True(Rfc3161TimestampToken.TryDecode(timeStamp.Values[0].RawData, out var token, out _));
            Assert.True(token.VerifySignatureForSignerInfo(signerInfo, out _));

            var other = Convert.ToBase64String(Encoding.UTF8.GetBytes("Другое сообщение"));
            var error = Assert.Throws<Exception>(() => SingleSigner.EnhanceMsgCades(other, detached, TspAddress));
            Assert.StartsWith("Ошибка подписи:", error.Message);
        }

        private static SignedCms CheckDetached(byte[] message, byte[] signature)
        {
            var signedCms = new SignedCms(new ContentInfo(message), true);
            signedCms.Decode(signature);
            signedCms.CheckSignature(true);
            return signedCms;
        }

        private static X509Store OpenMyStore()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            return store;
        }
    }
}
