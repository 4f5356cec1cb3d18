/*
 * Computes a file's SHA-256 digest and returns it as 64 lower-case hexadecimal characters; a
 * missing file throws from File.OpenRead.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LayoutIndicator.App_Code.Common
{
    public static class FileHash
    {
        /// <summary>
        /// SHA-256 of the file's bytes as lower-case hexadecimal text.
        /// </summary>
        public static string Calculate(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                var text = new StringBuilder();
                // Each of the 32 digest bytes becomes two hex digits; "x2" pads with a zero, so
                // byte 10 gives 0a.
                foreach (byte b in sha.ComputeHash(stream))
                    text.Append(b.ToString("x2"));
                return text.ToString();
            }
        }
    }
}
