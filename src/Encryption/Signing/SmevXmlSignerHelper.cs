using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using IS.GTNExpert.Platform.Common;

namespace IS.GTNExpert.Platform.Encryption
{
    public class SmevXmlSignerHelper
    {
        /// <summary>
        /// Получить сертификат подписи
        /// </summary>
        /// <param name="thumbprint">Отпечаток сертификата</param>
        /// <param name="isLocal">Искать в хранилище локального компьютера, а не текущего пользователя</param>
        /// <exception cref="T:System.ApplicationException">
        /// The X509 certificate could not be loaded.
        /// </exception>
        public static X509Certificate2 GetCertificate(string thumbprint, bool isLocal=false)
        {
            #region Retrieve certificate from "Personal" certificate store

            try
            {
                var store = new X509Store(StoreName.My, isLocal ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so expired or untrusted certificates are returned too.
                var foundCertificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                // Every certificate in the store is listed so the not-found message shows which
                // thumbprints were available.
                var list = "";
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    list += string.Format("CN = {0}\r\nSN = {1}\r\nTP = {2}\r\n\r\n", cert.Subject, cert.SerialNumber, cert.Thumbprint);
                }
                if (foundCertificates.Count == 0)
                {
                    throw new FileNotFoundException(
                        string.Format("Сертификат клиент не найден. Отпечаток {0}.{1}Сертификаты клиента:{1}{2}", thumbprint,
                        Environment.NewLine, list));
                }

                // With several matches the first is returned.
                return foundCertificates[0];
            }
            catch (Exception ex)
            {
                // Every failure, including not found and store errors, surfaces as
                // ApplicationException carrying the full message chain.
                throw new ApplicationException("Ошибка при получении сертификата." + Environment.NewLine + ExceptionHelper.GetFullMessage(ex));
            }


            #endregion
        }
    }
}
