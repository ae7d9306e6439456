using System;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace IS.GTNExpert.Platform.Encryption
{
    /// <summary>
    /// Reads licenses in two formats: a single '*'-separated record reversed with Exponent and
    /// Modulus, and a signed, DES-encrypted list of allowed workplaces.
    /// </summary>
    public static class LicenseDecoder
    {
        // КЛЮЧИ!!!!
        private const string RSAPublicKey = "<RSAKeyValue><Modulus>6XLEtvwQ/3lItRsJUIhsbDIUwZi2XPknWK0KsYOkeNsiVFJb6yg59g5tNjHVxIhYhesoQDNW0jiFVfkq9FdItM9+uAhWAB1Qom4MdzPeJQErPsO6gGS5B0Fvg0VCgzbW1gIx7KVCAIQ4KmQm3sIY02oy+FnmJXjuzm76H+tWjkU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public static byte[] DESKey = Convert.FromBase64String("R0aIXxKd77s=");
        /// <summary>
        /// Exponent and Modulus are used only by Decrypt; the XML key is used only for the
        /// signature check in VerifyAndDecrypt.
        /// </summary>
        public static BigInteger Exponent = BigInteger.Parse("65537");

        public static BigInteger Modulus = BigInteger.Parse("163932981115463464917208432752236331087595283580321300372980990776286365612970516641627806874376324027238167261695985776773849840185867890856299393948112573379150892783973774017589318324588038866491916433929200192765818487028394986630623528293204601247887867642252176009575482006639381724003478719640980852293");

        /// <summary>
        /// Expects the recovered bytes to be UTF-8 text.
        /// </summary>
        private static string Decrypt(string coded)
        {
            var rsaEncryption = new RSAEncryption();
            var data = rsaEncryption.PublicDecryption(Convert.FromBase64String(coded), Exponent, Modulus);
            var r = Encoding.UTF8.GetString(data);
            return r;
        }

        private static string DESDecrypt(string cryptedString) {
            Trace.Assert(!string.IsNullOrEmpty(cryptedString), "Попытка дешифрования DES пустой строки.");

            var des = new DESCryptoServiceProvider();
            // DESKey serves as both key and IV, and the provider's defaults of CBC with PKCS7
            // padding apply, so the producer must encrypt the same way.
            var cryptoStream = new CryptoStream(new MemoryStream(Convert.FromBase64String(cryptedString)), des.CreateDecryptor(DESKey, DESKey), CryptoStreamMode.Read);
            var sr = new StreamReader(cryptoStream);
            return sr.ReadToEnd();
        }

        public static string VerifyAndDecrypt(string text) {
            try {
                // Input is a base64 signature, a newline, then the base64 DES ciphertext; index +
                // 2 assumes NewLine is the two-character \r\n.
                int index = text.IndexOf(Environment.NewLine, StringComparison.Ordinal);
                string sign = text.Substring(0, index);
                string allowedLicenses = text.Substring(index + 2);

                var rsa_ = new RSACryptoServiceProvider();
                rsa_.FromXmlString(RSAPublicKey);

                // The signature covers the UTF-8 bytes of the base64 text as stored, hashed with
                // SHA-1, not the decrypted content.
                bool result = rsa_.VerifyData(Encoding.UTF8.GetBytes(allowedLicenses), new SHA1CryptoServiceProvider(), Convert.FromBase64String(sign));

                // Null on a bad signature; the callers below then fail on Split and turn that into
                // their error message.
                return result
                    ? DESDecrypt(allowedLicenses)
                    : null;
            }
            catch (CryptographicException ex) {
                throw new ApplicationException("Ошибка при расшифровке файла разрешенных лицензий." + Environment.NewLine + ex.Message);
            }
        }

        public static void DecodeLicense(string coded, out byte region, out int inspectorate, out int workplace, out int netNumber, out int year)
        {
            // Decrypted form is region*inspectorate*workplace*netNumber*year; fewer fields throw
            // IndexOutOfRangeException, extra fields are ignored.
            var values = Decrypt(coded).Split('*');

            region = Convert.ToByte(values[0]);
            inspectorate = Convert.ToInt32(values[1]);
            workplace = Convert.ToInt32(values[2]);
            netNumber = Convert.ToInt32(values[3]);
            year = Convert.ToInt32(values[4]);
        }

        public static void DecodeExamLicense(string coded, out string clientName, out int userCount)
        {
            // Decrypted form is clientName*userCount; a '*' inside the name would shift userCount.
            var values = Decrypt(coded).Split('*');

            clientName = values[0];
            userCount = Convert.ToInt32(values[1]);
        }

        /// <summary>
        /// Returns null when the workplace is listed, otherwise a message; every failure becomes
        /// message text instead of an exception.
        /// </summary>
        public static string LicenseExists(string text, int version, int region, int inspectorate, int workplace)
        {
            try
            {
                var values = VerifyAndDecrypt(text).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                // The first line of the decrypted list is the version; the remaining lines are
                // entries of the form region_inspectorate_workplace.
                if (values[0] != version.ToString())
                {
                    return string.Format("Файл разрешенных лицензий предназначен для версии {0}. Версия программы {1}.", values[0], version);
                }

                for (int i = 1; i < values.Length; i++)
                {
                    // Region and inspectorate are zero-padded to two digits, workplace is not: 5,
                    // 3, 12 matches 05_03_12.
                    if (values[i] == string.Format("{0:00}_{1:00}_{2}", region, inspectorate, workplace))
                    {
                        return null;
                    }
                }

                return string.Format("Регион {0}, инспекция {1}, рабочее место №{2} отсутствуют в списке разрешенных лицензий.", region, inspectorate, workplace);
            }
            catch (Exception ex)
            {
                return "При проверке списка разрешенных лицензий произошла ошибка." + Environment.NewLine + ex.Message;
            }
        }

        /// <summary>
        /// On any failure returns message text in place of a license name.
        /// </summary>
        public static string GetNextLicense(string text, int region, int inspectorate, int maxExistWorkplace)
        {
            try
            {
                string lic;

                var values = VerifyAndDecrypt(text).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                // Only the workplace after maxExistWorkplace is checked; the version line at index
                // 0 is skipped.
                int newWP = maxExistWorkplace + 1;
                bool exists = false;

                for (int i = 1; i < values.Length; i++)
                    if (values[i] == string.Format("{0:00}_{1:00}_{2}", region, inspectorate, newWP))
                        exists = true;

                // If that workplace is not listed, falls back to Static1; names here use unpadded
                // numbers, unlike the list entries.
                if (!exists)
                    lic = "LicenseExpert" + region.ToString() + "_" + inspectorate.ToString() + "_Static1";
                else
                    lic = "LicenseExpert" + region.ToString() + "_" + inspectorate.ToString() + "_Static" + newWP.ToString();

                return lic;
            }
            catch (Exception ex)
            {
                return "При получении следующей по порядку лицензии произошла ошибка."
                    + Environment.NewLine + ex.Message;
            }
        }
    }
}
