/*
 * Declares encryption of strings to text or bytes, and decryption from either form.
 */
using System;

namespace DBLayer.Interfaces
{
  public interface IEncryptor
  {
    byte[] EncryptAsBytes(String raw);
    String Encrypt(String raw);
    String DecryptFromBytes(byte[] buff);
    String Decrypt(String raw);
  }
}
