/*
 * AES (CBC, PKCS7) encryption of strings with a key and IV from settings; the ciphertext is Base64.
 */
using System.Security.Cryptography;
using System.Text;

namespace MileTia.Common.Utilities;

public static class CryptoUtility
{
    public static string Encrypt(AESKey aesKey, string plainText)
    {
        using Aes aes = CreateAes(aesKey);
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV));
    }

    public static string Decrypt(AESKey aesKey, string cipherText)
    {
        using Aes aes = CreateAes(aesKey);
        return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), aes.IV));
    }

    private static Aes CreateAes(AESKey aesKey)
    {
        Aes aes = Aes.Create();
        aes.Key = Convert.FromBase64String(aesKey.Key!);
        aes.IV = Convert.FromBase64String(aesKey.IV!);
        return aes;
    }
}
