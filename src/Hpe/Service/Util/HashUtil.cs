using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Google.Hpe.Service.Util
{
    public static class HashUtil
    {
        /// <summary>
        /// HMAC the value and convert to printable string
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string HmacHashString(byte[] key, string value)
        {
            // Null and empty input are returned as is, without hashing.
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            using var hmac = new HMACSHA256(key);
            var hashed = hmac.ComputeHash(new MemoryStream(Encoding.UTF8.GetBytes(value)));
            return ConvertToPrintableString(hashed);
        }

        /// <summary>
        /// Lowercase hex, two characters per byte, so a 32-byte SHA-256 HMAC gives 64 characters.
        /// </summary>
        private static string ConvertToPrintableString(byte[] array)
        {
            var builder = new StringBuilder();
            foreach (var value in array)
            {
                builder.Append(value.ToString("x2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Generates a URL safe cryptographic hash from input data.
        /// </summary>
        /// <param name="data">Cleartext data to hash</param>
        /// <param name="outputLength">
        /// Length in characters of final hash.  Resulting hashes are 0-padded if need be to reach the correct length.
        /// </param>
        /// <returns>Encoded hash string</returns>
        public static string Sha256Base32(string data, int outputLength)
        {
            return Sha256Base32(
                Encoding.UTF8.GetBytes(Utils.Require.NotNull(data)),
                outputLength);
        }

        /// <summary>
        /// Generates a URL safe cryptographic hash from input bytes.
        /// </summary>
        /// <param name="data">Bytes to hash</param>
        /// <param name="outputLength">
        /// Length in characters of final hash.  Resulting hashes are 0-padded if need be to reach the correct length.
        /// </param>
        /// <returns>Encoded hash string</returns>
        public static string Sha256Base32(byte[] data, int outputLength)
        {
            Utils.Require.NotNull(data);
            Utils.Require.True(outputLength >= 0);

            byte[] binaryHash;
            using (var sha256 = SHA256.Create())
            {
                binaryHash = sha256.ComputeHash(data);
            }

            var binaryHashLength = binaryHash.Length;
            var encodedHash = new StringBuilder(50);
            // Each output character takes 5 bits of the hash. SHA-256 has 256 bits, so from 52
            // characters on (260 bits) the missing bits are read as zeros.
            for (int charStartBit = 0; charStartBit < 5 * outputLength; charStartBit += 5)
            {
                int byteIndex = charStartBit / 8;
                int curByte = byteIndex < binaryHashLength ? binaryHash[byteIndex] : 0;
                int bitOffset = charStartBit % 8;
                int bits;
                // With an offset of 0 to 3, all 5 bits lie within the current byte.
                if (bitOffset <= 3)
                {
                    bits = (curByte >> (3 - bitOffset)) & 0x1f;
                }
                else
                {
                    // Otherwise the bits span two bytes. For offset 5, the low 3 bits of this byte
                    // are shifted up by 2 and joined with the top 2 bits of the next byte.
                    int nextBitOffset = bitOffset - 3;
                    int leftPart = curByte << nextBitOffset;
                    int nextByte = (byteIndex + 1) < binaryHashLength ? binaryHash[byteIndex + 1] : 0;
                    int rightPart = nextByte >> (8 - nextBitOffset);
                    bits = (leftPart | rightPart) & 0x1f;
                }

                // Convert the 5 bits to a char.  Character set must match base32 definition (See http://en.wikipedia.org/wiki/Base32).
                encodedHash.Append((char)(bits < 26 ? 'A' + bits : '2' + (bits - 26)));
            }

            return encodedHash.ToString();
        }
    }
}
