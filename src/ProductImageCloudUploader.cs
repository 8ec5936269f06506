/*
 * Uploads one product image with the current access token. UploadCompleted is raised when the
 * upload succeeds, is rejected or fails with an exception. A rejection or failure is then thrown
 * as InvalidOperationException, while a cancellation propagates without raising the event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WPFPasterEditor.ImagePipeline;

namespace WPFPasterEditor
{
    /// <summary>
    /// 把用户替换的商品图片经 SupabaseClient 上传到云端，结果通过 UploadCompleted 报告；
    /// 失败时抛出，ProductImageCloudSync 就不把它记为已上传。
    /// </summary>
    public sealed class SupabaseProductImageUploader : IProductImageCloudUploader
    {
        private readonly SupabaseClient _client = new SupabaseClient();

        public event EventHandler<UploadCompletedEventArgs> UploadCompleted;

        public async Task UploadAsync(string barcode, byte[] imageBytes, CancellationToken cancellationToken)
        {
            string error = null;
            // The catch below excludes cancellation, so OperationCanceledException leaves this
            // method without raising UploadCompleted.
            try
            {
                if (!await _client.UploadProductImageAsync(barcode, imageBytes, CurrentSessionManager.AccessToken, cancellationToken).ConfigureAwait(false))
                    error = "云端拒绝了图片上传";
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                error = "图片上传失败：" + ex.Message;
            }
            // Raised before the throw, so handlers see failures that the caller also receives as
            // an exception.
            UploadCompleted?.Invoke(this, new UploadCompletedEventArgs(barcode, error == null, error));
            // Thrown after the event, so callers of UploadAsync see the failure as well.
            if (error != null)
                throw new InvalidOperationException(error);
        }
    }

    public sealed class UploadCompletedEventArgs : EventArgs
    {
        public UploadCompletedEventArgs(string barcode, bool success, string errorMessage)
        {
            Barcode = barcode;
            Success = success;
            ErrorMessage = errorMessage;
        }

        public string Barcode { get; }
        public bool Success { get; }
        public string ErrorMessage { get; }
    }
}
