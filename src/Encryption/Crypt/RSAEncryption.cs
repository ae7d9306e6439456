using System.Numerics;

namespace IS.GTNExpert.Platform.Encryption
{
    public class RSAEncryption
    {
        /// <summary>
        /// Both methods compute value^exponent mod modulus on bytes read as little-endian
        /// two's-complement BigInteger; the output length follows the result, not the modulus.
        /// </summary>
        public byte[] PrivateEncryption(byte[] data, BigInteger d, BigInteger modulus)
        {
            var bigIntData = new BigInteger(data);
            return BigInteger.ModPow(bigIntData, d, modulus).ToByteArray();
        }

        public byte[] PublicDecryption(byte[] encryptedData, BigInteger exponent, BigInteger modulus)
        {
            var bigIntEncryptedData = new BigInteger(encryptedData);
            return BigInteger.ModPow(bigIntEncryptedData, exponent, modulus).ToByteArray();
        }
    }
}
