using System;
using System.IO;
using System.Security.Cryptography;

namespace Brilelia
{
    static class Support
    {
        /// <summary>
        /// Compares the file's SHA-256 with the hex text in "file.sha256" that the build writes; a
        /// missing or different sidecar fails.
        /// </summary>
        internal static bool ChecksumVerification(string FileName)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(FileName))
                {
                    string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    return hash.Equals(File.ReadAllText(FileName + ".sha256").Trim(), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
