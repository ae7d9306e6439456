using System;
using System.Security.Cryptography;
using System.Text;

namespace IS.GTNExpert.Platform.Encryption
{
    /// <summary>
    /// Derives short numeric codes from an HMAC-MD5 keyed with MD5Key; every method folds the
    /// 16-byte hash by XOR-ing its first and last four bytes.
    /// </summary>
    public static class KeyDecoder
    {
        public static byte[] MD5Key = Convert.FromBase64String("G6J6o1OqHJ4rFfSDzPKp3a/6qHsvWU5C2ppWIi71Zm51m1yo4ZbEYBUZYSidoI9wZsMh1O+p30KlHuMPbvgtPA==");

        public static byte GetRegion(string productCode)
        {
            // Takes the third byte of the little-endian uint, bits 16–23: for product code 65536*5
            // + 7 = 327687 the region is 5.
            return BitConverter.GetBytes(Convert.ToUInt32(productCode))[2];
        }

        /// <summary>
        /// Throws FormatException or OverflowException unless productCode is a decimal in the uint
        /// range.
        /// </summary>
        public static string MakeActivationCode(string productCode)
        {
            var number = BitConverter.GetBytes(Convert.ToUInt32(productCode));

            var md5Hasher = new HMACMD5(MD5Key);
            byte[] hash = md5Hasher.ComputeHash(number);

            uint value1 = BitConverter.ToUInt32(hash, 0);
            uint value3 = BitConverter.ToUInt32(hash, 12);

            uint result = value1 ^ value3;

            // uint.MaxValue has ten digits, so padding to 10 gives a fixed-width code, e.g. 12345
            // becomes 0000012345.
            return result.ToString().PadLeft(10, '0');
        }

        public static string MakeUsmtPassword(DateTime date)
        {
            // отбрасываем время, если оно есть
            var dt = new DateTime(date.Year, date.Month, date.Day);
            // The rebuilt value has Kind Unspecified and no time, so every moment of the same date
            // gives the same password regardless of the input's Kind.
            var number = BitConverter.GetBytes(dt.ToBinary());

            var md5Hasher = new HMACMD5(MD5Key);
            byte[] hash = md5Hasher.ComputeHash(number);

            uint value1 = BitConverter.ToUInt32(hash, 0);
            uint value3 = BitConverter.ToUInt32(hash, 12);

            uint result = value1 ^ value3;

            return result.ToString().PadLeft(10, '0');
        }

        public static string MakeGEPSCheckup(string checkupIds)
        {
            // Encoding.Default depends on the platform and code page, so non-ASCII ids can hash
            // differently on other machines.
            var number = Encoding.Default.GetBytes(checkupIds);

            var md5Hasher = new HMACMD5(MD5Key);
            byte[] hash = md5Hasher.ComputeHash(number);

            uint value1 = BitConverter.ToUInt32(hash, 0);
            uint value3 = BitConverter.ToUInt32(hash, 12);

            uint result = value1 ^ value3;

            // Not padded, unlike the other codes, so the length varies from 1 to 10 digits.
            return result.ToString();
        }

        public static string MakeUidByDate()
        {
            var number = Encoding.Default.GetBytes(DateTime.Now.ToString("dd.MM.yyyy hh:mm:ss:ffff"));

            var md5Hasher = new HMACMD5(MD5Key);
            byte[] hash = md5Hasher.ComputeHash(number);

            uint value1 = BitConverter.ToUInt32(hash, 0);
            uint value3 = BitConverter.ToUInt32(hash, 12);

            uint result = value1 ^ value3;

            return result.ToString().PadLeft(10, '0');
        }
    }
}
