using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using IS.GTNExpert.Platform.Encryption;
using Xunit;

namespace Encryption.Tests
{
    public class DecodingTests
    {
        private const string TenDigits = "^[0-9]{10}$";

        [Fact]
        public void GetRegion_ReadsThirdByteOfProductCode()
        {
            Assert.Equal(171, KeyDecoder.GetRegion("11206656"));
        }

        [Fact]
        public void MakeActivationCode_IsTenDigitsOfProductCode()
        {
            var code = KeyDecoder.MakeActivationCode("11206656");

            Assert.Matches(TenDigits, code);
            Assert.Equal(code, KeyDecoder.MakeActivationCode("11206656"));
            Assert.NotEqual(code, KeyDecoder.MakeActivationCode("11206657"));
        }

        [Fact]
        public void MakeUsmtPassword_IsTenDigitsADay()
        {
            var password = KeyDecoder.MakeUsmtPassword(new DateTime(2026, 12, 11));

            Assert.Matches(TenDigits, password);
            Assert.Equal(password, KeyDecoder.MakeUsmtPassword(new DateTime(2026, 12, 11, 17, 45, 3)));
            Assert.NotEqual(password, KeyDecoder.MakeUsmtPassword(new DateTime(2026, 12, 12)));
        }

        [Fact]
        public void MakeGEPSCheckup_DependsOnCheckupIds()
        {
            var checkup = KeyDecoder.MakeGEPSCheckup("101;102;103");

            Assert.Equal(checkup, KeyDecoder.MakeGEPSCheckup("101;102;103"));
            Assert.NotEqual(checkup, KeyDecoder.MakeGEPSCheckup("101;102;104"));
        }

        [Fact]
        public void MakeUidByDate_GivesTenDigitsThatDifferInTime()
        {
            var uid = KeyDecoder.MakeUidByDate();
            Thread.Sleep(5);

            Assert.Matches(TenDigits, uid);
            Assert.NotEqual(uid, KeyDecoder.MakeUidByDate());
        }

        [Fact]
        public void PublicDecryption_UndoesPrivateEncryption()
        {
            using var rsa = RSA.Create(1024);
            var key = rsa.ExportParameters(true);
            var modulus = new BigInteger(key.Modulus, true, true);
            var data = Encoding.UTF8.GetBytes("77*1*2*3*2026");
            var rsaEncryption = new RSAEncryption();

            var encrypted = rsaEncryption.PrivateEncryption(data, new BigInteger(key.D, true, true), modulus);

            Assert.NotEqual(data, encrypted);
            Assert.Equal(data, rsaEncryption.PublicDecryption(encrypted, new BigInteger(key.Exponent, true, true), modulus));
        }

        [Fact]
        public void DecodeLicense_RefusesCodeNotMadeWithVendorKey()
        {
            var code = Convert.ToBase64String(Encoding.UTF8.GetBytes("77*1*2*3*2026"));

            Assert.ThrowsAny<Exception>(() => LicenseDecoder.DecodeLicense(code, out _, out _, out _, out _, out _));
            Assert.ThrowsAny<Exception>(() => LicenseDecoder.DecodeExamLicense(code, out _, out _));
        }

        [Fact]
        public void LicenseList_NotSignedByVendor_IsRefused()
        {
            using var rsa = RSA.Create(1024);
            var list = Convert.ToBase64String(Encoding.UTF8.GetBytes("1" + Environment.NewLine + "77_01_2"));
            var signature = rsa.SignData(Encoding.UTF8.GetBytes(list), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            var text = Convert.ToBase64String(signature) + Environment.NewLine + list;

            Assert.Null(LicenseDecoder.VerifyAndDecrypt(text));
            Assert.StartsWith("При проверке списка разрешенных лицензий произошла ошибка.", LicenseDecoder.LicenseExists(text, 1, 77, 1, 2));
            Assert.StartsWith("При получении следующей по порядку лицензии произошла ошибка.", LicenseDecoder.GetNextLicense(text, 77, 1, 1));
        }
    }
}
