using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CAdESCOM;
using CAPICOM;

namespace Samples.CMS
{
    /// <summary>
    /// Sign-and-verify round trip with System.Security.Cryptography.Pkcs, plus CAdES helpers over
    /// the CAdESCOM COM objects.
    /// </summary>
    public class SingleSigner
    {
        private void Sign(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("CMS.SingleSigner <cert-subject>");
                return;
            }

            string signerName = args[0];

            // Create the message.
            const string msgText = "Это сообщение, которое будет подписано.";
            Console.WriteLine("{0}Исходное сообщение (длина {1}): {2}  ", Environment.NewLine, msgText.Length, msgText);

            // Get the bytes of the message.
            byte[] msg = System.Text.Encoding.Unicode.GetBytes(msgText);


            Console.WriteLine("{0}{0}------------------------------", Environment.NewLine);
            Console.WriteLine(" Поиск сертификата            ");
            Console.WriteLine("------------------------------{0}", Environment.NewLine);

            // Get the certificate of the signer.
            X509Certificate2 signerCert = GetSignerCert(signerName);

            Console.WriteLine("{0}{0}------------------------------", Environment.NewLine);
            Console.WriteLine(" На стороне отправителя");
            Console.WriteLine("------------------------------{0}", Environment.NewLine);

            // Sign the message and encode the signed CMS.
            byte[] encodedSignedCms = SignMsg(msg, signerCert);

            // Write the SignedCms to a file so receiver can verify the SignedCms.
            System.IO.File.WriteAllBytes("signed.bin", encodedSignedCms);

            Console.WriteLine("{0}{0}------------------------------", Environment.NewLine);
            Console.WriteLine(" На стороне получателя  ");
            Console.WriteLine("------------------------------{0}", Environment.NewLine);

            // Verify the SignedCms.
            if (VerifyMsg(msg, encodedSignedCms))
                Console.WriteLine("{0}Сообщение проверено.", Environment.NewLine);
            else
                Console.WriteLine("{0}Ошибка при проверке сообщения.", Environment.NewLine);
        }


        // Get the certificate of the signer.
        private static X509Certificate2 GetSignerCert(string signerName)
        {
            // Open the store of personal certificates.
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            Console.WriteLine("Найдены сертификаты следующих субъектов в хранилище {0}:", store.Name);
            foreach (X509Certificate2 cert in store.Certificates)
                Console.WriteLine("\t{0}", cert.SubjectName.Name);

            // FindBySubjectName matches a substring of the subject, so several certificates can
            // match and the first is taken.
            X509Certificate2Collection currentCerts = store.Certificates.Find(X509FindType.FindBySubjectName, signerName, false);
            Console.WriteLine("Найдено {0} сертификат(ов) в хранилище {1} для субъекта {2}", currentCerts.Count, store.Name, signerName);
            if (currentCerts.Count == 0)
            {
                Console.WriteLine("Сертификат для данного примера не найден в хранилище. Выберите другой сертификат для подписи. ");
                return null;
            }

            store.Close();

            return currentCerts[0];
        }


        // Sign a CMS/PKCS #7 message.
        public static byte[] SignMsg(byte[] msg, X509Certificate2 signerCert)
        {
            // Place message in a ContentInfo object to get to the Content property of the SignedCms later.
            // In case of several signers this message is required for each of them.
            var contentInfo = new ContentInfo(msg);

            // Instantiate SignedCms.
            // Sign document in detached mode which does not include source message in body of the CMS.
            var signedCms = new SignedCms(contentInfo, true);

            // Create a signer of SignedCms.
            var cmsSigner = new CmsSigner(signerCert);
            // Only the signer's certificate is embedded, not the chain; VerifyMsg checks the
            // signature alone, so the chain is not needed there.
            cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;

            // Do not set this if you want to build a counter-signer later.
            cmsSigner.SignerIdentifierType = SubjectIdentifierType.IssuerAndSerialNumber;

            // Sign the CMS/PKCS #7 message.
            Console.Write("Вычисляем подпись сообщения для субъекта {0} ... ", signerCert.SubjectName.Name);
            signedCms.ComputeSignature(cmsSigner);
            Console.WriteLine("Успешно.");

            return signedCms.Encode();
        }


        // Verify the signature of a CMS/PKCS #7 message.
        private static bool VerifyMsg(byte[] msg, byte[] encodedSignedCms)
        {
            // Prepare object to be verified.
            var signedCms = new SignedCms(new ContentInfo(msg), true);

            // Decode PKCS #7 signed document.
            signedCms.Decode(encodedSignedCms);

            // Verify signature.
            try
            {
                Console.Write("Проверка подписи сообщения ... ");
                // true checks the signature value only, not certificate validity or chain trust.
                signedCms.CheckSignature(true);
                Console.WriteLine("Успешно.");
            }
            catch (CryptographicException e)
            {
                Console.WriteLine("Функция VerifyMsg возбудила исключение:  {0}", e.Message);
                Console.WriteLine("Проверка PKCS #7 сообщения завершилась неудачно. " +
                                  "Возможно сообщене, подпись, или соподписи модифицированы в процессе передачи или хранения. " +
                                  "Подписавший или соподписавшие возможно не те за кого себя выдают. " +
                                  "Достоверность и/или целостность сообщения не гарантируется. ");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks a detached CAdES-BES signature over the base64 message, then upgrades it to
        /// CAdES-T with a timestamp from tspServerUri; returns the decoded DER bytes.
        /// </summary>
        public static byte[] EnhanceMsgCades(string base64Message, string base64DetachedSignature, string tspServerUri)
        {
            // открытое хранилище___________________________________________
            var store = new CPStore();
            ((IStore3)store).Open(CAPICOM_STORE_LOCATION.CAPICOM_LOCAL_MACHINE_STORE, "My", CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED);

            // КриптоПро создать CAdES-T-подпись___________________________________________
            string EnhancedBase64Signature = "";
            try
            {
                // Verification runs before enhancement, so a signature that does not match the
                // content fails before the timestamp server is contacted. BASE64_TO_BINARY makes
                // the hash cover the decoded bytes, not the base64 text.
                var signerCAdES = new CadesSignedData();
                ((ICPSignedData5)signerCAdES).ContentEncoding = CADESCOM_CONTENT_ENCODING_TYPE.CADESCOM_BASE64_TO_BINARY; // ~~~~BASE64~~~~~~~
                ((ICPSignedData5)signerCAdES).Content = base64Message;
                ((ICPSignedData5)signerCAdES).VerifyCades(base64DetachedSignature, CADESCOM_CADES_TYPE.CADESCOM_CADES_BES, true);
                EnhancedBase64Signature = ((ICPSignedData5)signerCAdES).EnhanceCades(CADESCOM_CADES_TYPE.CADESCOM_CADES_T, tspServerUri, CAdESCOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка подписи: " + Environment.NewLine + IS.GTNExpert.Platform.Common.ExceptionHelper.GetFullMessage(e));
            }

            store.Close();

            return Convert.FromBase64String(EnhancedBase64Signature);
        }


        /// <summary>
        /// Signs as detached PKCS#7 with the first local-machine certificate whose thumbprint
        /// contains CertID; returns the base64 signature text as UTF-8 bytes, not decoded DER.
        /// </summary>
        public static byte[] EnhanceMsgDerEncoding(string base64Data, string CertID)
        {
            var store = new CPStore();
            store.Open(CAPICOM_STORE_LOCATION.CAPICOM_LOCAL_MACHINE_STORE, "My", CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED);

            ICertificate2 certificate = null;
            foreach (var item in store.Certificates)
            {
                // Contains, not equality: a partial thumbprint matches, the first in store order
                // wins, and the comparison is case-sensitive.
                if ((item as ICertificate2).Thumbprint.Contains(CertID))
                {
                    certificate = item as ICertificate2;
                    break;
                }
            }

            if (certificate == null)
                throw new Exception(string.Format("Сертификат для {0} не найден", CertID));

            var signer = new CPSigner();
            signer.Certificate = certificate;

            // BASE64_TO_BINARY makes the signature cover the decoded bytes, not the base64 text.
            var signerCAdES = new CadesSignedData();
            ((ICPSignedData5)signerCAdES).ContentEncoding = CADESCOM_CONTENT_ENCODING_TYPE.CADESCOM_BASE64_TO_BINARY; // ~~~~BASE64~~~~~~~
            ((ICPSignedData5)signerCAdES).Content = base64Data;

            string signature = "";
            try
            {
                // The third argument true makes the signature detached, so it omits the content.
                signature = ((ICPSignedData5)signerCAdES).SignCades(signer, CADESCOM_CADES_TYPE.CADESCOM_PKCS7_TYPE, true, CAdESCOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);
            }
            catch (Exception e)
            {
                // The chosen certificate's thumbprint and subject are included so a partial CertID
                // match can be seen in the error.
                throw new Exception("Ошибка подписи: " + Environment.NewLine + CertID + Environment.NewLine + certificate.Thumbprint + " " + certificate.SubjectName + Environment.NewLine + IS.GTNExpert.Platform.Common.ExceptionHelper.GetFullMessage(e));
            }

            store.Close();

            return System.Text.Encoding.UTF8.GetBytes(signature);
        }
    }
}
