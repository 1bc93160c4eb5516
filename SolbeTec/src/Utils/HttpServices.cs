/*
 * Downloads URL content as bytes through one shared HttpClient, and writes image bytes to a
 * uniquely named file whose extension comes from the source URL.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace SolbeTec.Utils
{
    public static class HttpServices
    {
        private static readonly HttpClient client = new HttpClient();

        public static async Task<byte[]> DownloadFromPublicUrlAsync(string url)
        {
            // Any failure, such as a network error or a bad URL, yields an empty array instead of
            // an exception, so callers must check the length.
            try { return await client.GetByteArrayAsync(url); }
            catch { return Array.Empty<byte>(); }
        }

        public static async Task<string> SaveImageToFileAsync(string folderPath, string imageUrl, byte[] imageData)
        {
            Directory.CreateDirectory(folderPath);

            // Only the URL path is used, so a query is ignored: ".../cat.png?s=1" gives ".png",
            // and a path with no extension falls back to ".jpg".
            string ext = Path.GetExtension(new Uri(imageUrl).AbsolutePath);
            if (string.IsNullOrEmpty(ext)) ext = ".jpg";

            string fileName = $"{Guid.NewGuid()}{ext}";
            var filePath = Path.Combine(folderPath, fileName);
            await File.WriteAllBytesAsync(filePath, imageData);

            return filePath;
        }
    }
}
