/*
 * Encrypts and decrypts byte arrays with AES under a 128-bit key setting, ECB mode and zero
 * padding. Each call builds its own RijndaelManaged and no state is shared. Any failure, including
 * a null buffer or a rejected key, returns null instead of throwing.
 */
using System;
using System.Security.Cryptography;

namespace Brilelia
{
    static class AES128
    {
        static internal byte[] Encrypt(byte[] inputBuffer, byte[] Key)
        {
            try
            {
                // Input is widened to the next multiple of 16 with zero bytes. For example, 20
                // bytes become 20 + 16 - 4 = 32. An exact multiple, or an empty array, is left as
                // it is.
                if ((inputBuffer.Length % 16) != 0)
                {
                    byte[] newBuffer = new byte[inputBuffer.Length + 16 - inputBuffer.Length % 16];
                    Array.Copy(inputBuffer, newBuffer, inputBuffer.Length);
                    inputBuffer = newBuffer;
                }

                RijndaelManaged RijndaelCipher = new RijndaelManaged();
                RijndaelCipher.KeySize = 128;
                RijndaelCipher.Mode = CipherMode.ECB;
                RijndaelCipher.Padding = PaddingMode.Zeros;
                ICryptoTransform Transform = RijndaelCipher.CreateEncryptor(Key, null);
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
                RijndaelCipher.KeySize = 128;
                RijndaelCipher.Mode = CipherMode.ECB;
                RijndaelCipher.Padding = PaddingMode.Zeros;
                ICryptoTransform Transform = RijndaelCipher.CreateDecryptor(Key, null);
                // Zero padding is not removed on decryption, so the output is as long as the input
                // and keeps any trailing zeros.
                return Transform.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);
            }
            catch
            {
                return null;
            }
        }
    }
}
