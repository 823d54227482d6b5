/*
 * Encrypts and decrypts byte arrays with AES under a 256-bit key setting, ECB mode and PKCS7
 * padding. Each call builds its own RijndaelManaged and returns null instead of throwing on any
 * failure.
 */
using System.Security.Cryptography;

namespace Brilelia
{
    static class AES256
    {
        static internal byte[] Encrypt(byte[] inputBuffer, byte[] Key)
        {
            try
            {
                RijndaelManaged RijndaelCipher = new RijndaelManaged();
                RijndaelCipher.KeySize = 256;
                RijndaelCipher.Mode = CipherMode.ECB;
                RijndaelCipher.Padding = PaddingMode.PKCS7;
                ICryptoTransform Transform = RijndaelCipher.CreateEncryptor(Key, null);
                // PKCS7 always adds padding, so the output grows even when the input is already a
                // multiple of 16: 20 bytes give 32, and 32 give 48.
                return Transform.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);
            }
            catch
            {
                return null;
            }
        }

        static internal byte[] Decrypt(byte[] inputBuffer, byte[] Key)
        {
            try
            {
                RijndaelManaged RijndaelCipher = new RijndaelManaged();
                RijndaelCipher.KeySize = 256;
                RijndaelCipher.Mode = CipherMode.ECB;
                RijndaelCipher.Padding = PaddingMode.PKCS7;
                ICryptoTransform Transform = RijndaelCipher.CreateDecryptor(Key, null);
                // Bad padding on decryption, as a wrong key usually causes, throws inside the try
                // and so yields null.
                return Transform.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);
            }
            catch
            {
                return null;
            }
        }
    }
}
