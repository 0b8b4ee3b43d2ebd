/*
 * Implements IEncryptor with Rijndael, using a fixed static key and IV and the library defaults
 * for mode and padding. Encrypt and Decrypt wrap the byte forms in an uppercase hex text encoding,
 * two characters per byte. Text becomes bytes through Encoding.Default in both directions, so a
 * round trip relies on both sides using the same runtime encoding.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DBLayer.Interfaces;

namespace FendeFen.Helpers
{
    internal sealed class Encryptor : IEncryptor
    {
        private static readonly byte[] T_Key = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] T_IV = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Joins uppercase two-digit hex, so {0x0A, 0xFF} gives "0AFF". Aggregate throws on an
        /// empty array, but padded cipher output always has at least one block.
        /// </summary>
        private string ByteArrayToString(byte[] buff) => buff.Select(p => p.ToString("X2")).Aggregate((acc, sel) => acc + sel);

        byte[] IEncryptor.EncryptAsBytes(string raw)
        {
            byte[] toEncrypt = System.Text.Encoding.Default.GetBytes(raw);
            MemoryStream memoryStream = new MemoryStream();
            using (var rijndael = new RijndaelManaged())
            {
                ICryptoTransform transform = rijndael.CreateEncryptor(T_Key, T_IV);
                using (CryptoStream stream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
                {
                    stream.Write(toEncrypt, 0, toEncrypt.Length);
                    // The final padded block is written only on FlushFinalBlock, so the array must
                    // be taken after it and before the stream is disposed.
                    stream.FlushFinalBlock();
                    return memoryStream.ToArray();
                }
            }
        }

        string IEncryptor.Encrypt(string raw) => ByteArrayToString(((IEncryptor)this).EncryptAsBytes(raw));

        string IEncryptor.DecryptFromBytes(byte[] buff)
        {
            using (var memoryStream = new MemoryStream(buff))
                using (var rijndael = new RijndaelManaged())
                {
                    ICryptoTransform transform = rijndael.CreateDecryptor(T_Key, T_IV);
                    using (CryptoStream stream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Read))
                    using (MemoryStream resultStream = new MemoryStream())
                    {
                        int bytesRead;
                        do
                        {
                            byte[] inputBuffer = new byte[1024];
                            // Reads the plaintext in 1 KB chunks until the stream reports its end;
                            // a decryption error on bad input is thrown from these reads.
                            bytesRead = stream.Read(inputBuffer, 0, inputBuffer.Length);
                            if (bytesRead > 0) resultStream.Write(inputBuffer, 0, bytesRead);
                        }
                        while (bytesRead > 0);
                        return System.Text.Encoding.Default.GetString(resultStream.ToArray());
                    }
                }
        }

        string IEncryptor.Decrypt(string raw)
        {
            // Each pair of hex characters becomes one byte: "0AFF" gives {0x0A, 0xFF}. A trailing
            // odd character is ignored, and a non-hex pair throws FormatException.
            var res = new byte[raw.Length / 2];
            for (int i = 0; i < raw.Length / 2; i++)
            {
                res[i] = byte.Parse(raw.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return ((IEncryptor)this).DecryptFromBytes(res);
        }
    }
}
