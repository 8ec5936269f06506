/*
 * Saves a replacement product image locally, then sends the bytes returned by that save to cloud
 * sync. Both public entry points share one upload path, which creates a single shared uploader
 * under a lock on first use. It registers that uploader with ProductImageCloudSync only when none
 * is set there, and re-raises the uploader's UploadCompleted events through this class's static
 * event. Exceptions from the upload call are swallowed, while failures in the local save reach the
 * caller.
 */
using System;
using System.Threading;
using WPFPasterEditor.ImagePipeline;

namespace WPFPasterEditor
{
    internal static class ProductImageReplaceService
    {
        private static readonly object Sync = new object();
        private static SupabaseProductImageUploader _uploader;

        public static event EventHandler<UploadCompletedEventArgs> UploadCompleted;

        public static async System.Threading.Tasks.Task ReplaceFromUrlAsync(string barcode, string imageUrlOrBase64)
        {
            var bytes = await ProductImageService
                .SaveLocalImageFromUrlAsync(barcode, imageUrlOrBase64);
            await UploadReplacedImageAsync(barcode, bytes).ConfigureAwait(false);
        }

        public static async System.Threading.Tasks.Task ReplaceFromBytesAsync(string barcode, byte[] rawImageBytes)
        {
            var bytes = await ProductImageService
                .SaveLocalImageFromBytesAsync(barcode, rawImageBytes);
            await UploadReplacedImageAsync(barcode, bytes).ConfigureAwait(false);
        }

        private static async System.Threading.Tasks.Task UploadReplacedImageAsync(
            string barcode,
            byte[] webpBytes)
        {
            // Runs before the upload so ProductImageCloudSync has an uploader when TryUploadAsync
            // is called.
            EnsureUploaderConfigured();
            try
            {
                await ProductImageCloudSync.TryUploadAsync(
                    barcode,
                    webpBytes,
                    ProductImageChangeReason.SaveOriginalImage,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // 只有明确的新图片签名请求链路才显示连接失败；这里的同步异常不能伪装成上传失败。
            }
        }

        private static void EnsureUploaderConfigured()
        {
            lock (Sync)
            {
                if (_uploader == null)
                {
                    _uploader = new SupabaseProductImageUploader();
                    // The handler reads UploadCompleted at raise time, so subscribers added after
                    // the uploader was built still get events.
                    _uploader.UploadCompleted += delegate(
                        object sender,
                        UploadCompletedEventArgs args)
                    {
                        var handler = UploadCompleted;
                        if (handler != null) handler(sender, args);
                    };
                }
                // An uploader already installed elsewhere is kept; this one is set only when the
                // slot is empty.
                if (ProductImageCloudSync.Uploader == null)
                {
                    ProductImageCloudSync.Uploader = _uploader;
                }
            }
        }
    }
}
