using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MITEVEX.Utility.Core
{
  /// <summary>
  /// Static state: Init must set the salt before Do or Undo run, since both derive the key and IV
  /// from it.
  /// </summary>
  public static class Handy
  {
    private static byte[] salt;
    public static void Init(string how)
    {
      // Rfc2898DeriveBytes rejects salts shorter than 8 bytes, so how needs at least 8 ASCII
      // characters.
      salt = Encoding.ASCII.GetBytes(how);
    }
    /// <summary>
    /// Encrypts a string using the supplied key. Encoding is done using RijndaelManaged with the supplied key being passed through Rfc2898 DeriveBytes
    /// </summary>
    /// <param name="textToEncrypt">String to be encrypted</param>
    /// <param name="encryptionPassword">Password to be used for encrypting the string</param>
    /// <returns>An encrypted string</returns>
    public static string Do(string textToEncrypt, string encryptionPassword)
    {
      // This runs before the empty check, so a missing salt or password throws even when the text
      // is empty.
      RijndaelManaged aes = GetAlgorithm(encryptionPassword);
      // if we have no text to encrypt then return nothing
      if (textToEncrypt == null || textToEncrypt == "")
      {
        return "";
      }
      // create encryptor and content streams to do the encryption This has to be done with a memory stream due to the CryptoStream being read only
      using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
      {
        byte[] encrypted = InMemoryCrypt(Encoding.UTF8.GetBytes(textToEncrypt), encryptor);

        // convert the resulting byte array to base64 string for return
        return Convert.ToBase64String(encrypted);
      }
    }
    /// <summary>
    /// Decrypts a previously encrypted string using the supplied encryption key
    /// </summary>
    /// <param name="encryptedText">string to be decrypted</param>
    /// <param name="encryptionPassword">password used to decrypt the string</param>
    /// <returns>an unencrypted string (plain text)</returns>
    public static string Undo(string encryptedText, string encryptionPassword)
    {
      RijndaelManaged aes = GetAlgorithm(encryptionPassword);
      // if we have nothing to decrypt then return nothing
      if (encryptedText == null || encryptedText == "")
      {
        return "";
      }
      // create decryptor and content streams to do the decyptions This has to be done with a memory stream due to the CryptoStream being read only
      byte[] unencrypted;
      // Only the same password and salt reproduce the key and IV used by Do; with others,
      // decryption throws or yields unreadable bytes.
      using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
      {
        // Throws FormatException if the text is not valid Base64.
        byte[] bytes = Convert.FromBase64String(encryptedText);
        unencrypted = InMemoryCrypt(bytes, decryptor);
      }
      // convert the byte array returned into a string and return it to the caller
      return Encoding.UTF8.GetString(unencrypted);
    }
    private static byte[] InMemoryCrypt(byte[] data, ICryptoTransform transform)
    {
      MemoryStream memory = new MemoryStream();
      // Disposing the CryptoStream writes the final padded block, so ToArray must come after the
      // using; it still works on the closed MemoryStream.
      using (Stream stream = new CryptoStream(memory, transform, CryptoStreamMode.Write))
      {
        stream.Write(data, 0, data.Length);
      }
      return memory.ToArray();
    }
    private static RijndaelManaged GetAlgorithm(string encryptionPassword)
    {
      // use Rfc2898DeriveBytes to derive the key and IV from the password and the salt
      var key = new Rfc2898DeriveBytes(encryptionPassword, salt);
      RijndaelManaged aes = new RijndaelManaged();
      // set the RijndaelManaged properties we need these can be tweaked for more security / larger keys etc

      var byteSize = aes.KeySize / 8;
      // Key then IV are read in sequence from one derived stream: with the defaults, 256 / 8 = 32
      // key bytes, then 128 / 8 = 16 IV bytes. Changing this order or these sizes makes existing
      // data undecryptable.
      aes.Key = key.GetBytes(byteSize);

      // the block size is in bits so we divide by 8 to use as bytes
      var byteBlockSize = aes.BlockSize / 8;
      aes.IV = key.GetBytes(byteBlockSize);

      // return the RijndaelManaged object
      return aes;
    }
  }
}
