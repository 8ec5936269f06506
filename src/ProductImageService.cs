/*
 * Turns an image given as a URL, a data: URL or Base64 text into WebP bytes stored under the
 * barcode. DownloadAsync fetches or decodes the source. SaveLocalImageFromBytesAsync converts the
 * bytes with Magick.NET on a pool thread, writes them through ProductImageRepository and then
 * clears the caches. Errors surface as ImageDownloadException or ImageProcessException.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using ImageMagick;
using WPFPasterEditor.ImagePipeline;

namespace WPFPasterEditor
{
    /// <summary>
    /// 用户替换商品图片：图片地址（http/https、data: URL 或 Base64）先下载或解码，再转成 WebP 原图写入
    /// 本地图片库（ProductImageRepository），返回写入的字节。抠图结果按条码缓存，替换后随之失效。
    /// </summary>
    internal static class ProductImageService
    {
        /// <summary>
        /// One shared client serves every download, with a 30-second timeout per request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static async Task<byte[]> SaveLocalImageFromUrlAsync(string barcode, string urlOrBase64)
        {
            // A null source becomes empty text here instead of throwing, and it then goes through
            // the Base64 branch.
            byte[] raw = await DownloadAsync((urlOrBase64 ?? "").Trim()).ConfigureAwait(false);
            return await SaveLocalImageFromBytesAsync(barcode, raw).ConfigureAwait(false);
        }

        public static Task<byte[]> SaveLocalImageFromBytesAsync(string barcode, byte[] rawImageBytes)
        {
            return Task.Run(() =>
            {
                byte[] webp;
                try
                {
                    using (var image = new MagickImage(rawImageBytes))
                    {
                        image.Format = MagickFormat.WebP;
                        webp = image.ToByteArray();
                    }
                }
                catch (Exception ex)
                {
                    throw new ImageProcessException("无法识别的图片数据：" + ex.Message, ex);
                }

                // The write and the cache clears run only after conversion succeeds; a conversion
                // failure throws before anything is stored.
                ProductImageRepository.WriteImageBytes(barcode, webp);
                DbHelper.ClearImageCaches();
                ProductImageServices.InvalidateTransparentCache(barcode, "用户替换图片");
                return webp;
            });
        }

        private static async Task<byte[]> DownloadAsync(string source)
        {
            try
            {
                if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return await Http.GetByteArrayAsync(source).ConfigureAwait(false);
                }

                // data:image/png;base64,xxxx 或纯 Base64
                int comma = source.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? source.IndexOf(',') : -1;
                // Example: "data:image/png;base64,..." has its comma at index 21, so decoding
                // starts after it. Plain Base64 gets comma -1, and Substring(0) keeps the whole
                // text. A data: URL with no comma also gets -1, so its prefix is decoded and
                // fails.
                return Convert.FromBase64String(source.Substring(comma + 1));
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and Base64 format errors all become
                // ImageDownloadException, with the original exception kept as the inner one.
                throw new ImageDownloadException("图片下载失败：" + ex.Message, ex);
            }
        }
    }
}
