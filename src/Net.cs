/*
 * Downloads bytes over HTTP with the client's User-Agent and, when a checksum is given, rejects
 * data whose SHA-256 differs.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace GalviTix.Client
{
    internal static class Net
    {
        /// <summary>
        /// Built once from Program.Version and shared with Manifest.Fetch.
        /// </summary>
        public static readonly string Agent = "Sims3Mods-Client/" + Program.Version;

        public static byte[] Download(string url, string expectedSha256)
        {
            byte[] data;
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = Agent;
                data = wc.DownloadData(url);
            }
            // A null or empty checksum skips the check; hex case does not matter since both sides
            // are lowercased.
            if (!string.IsNullOrEmpty(expectedSha256))
            {
                string got;
                using (SHA256 sha = SHA256.Create())
                    got = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                if (got != expectedSha256.ToLowerInvariant())
                    throw new Exception("The download did not match its checksum. Nothing was installed.");
            }
            return data;
        }
    }
}
