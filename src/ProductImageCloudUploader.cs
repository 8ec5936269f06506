using System;
using System.Threading;
using System.Threading.Tasks;
using WPFPasterEditor.ImagePipeline;

namespace WPFPasterEditor
{
    /// <summary>
    /// 把用户替换的商品图片上传到云端，结果通过 UploadCompleted 报告。
    /// 云端上传要经 SupabaseClient，而 SupabaseClient 还没有商品图片上传的调用：上传因此报告失败并抛出，
    /// ProductImageCloudSync 不把它记为已上传（见 README）。
    /// </summary>
    public sealed class SupabaseProductImageUploader : IProductImageCloudUploader
    {
        public event EventHandler<UploadCompletedEventArgs> UploadCompleted;

        public Task UploadAsync(string barcode, byte[] imageBytes, CancellationToken cancellationToken)
        {
            const string message = "云端没有商品图片上传接口";
            UploadCompleted?.Invoke(this, new UploadCompletedEventArgs(barcode, false, message));
            return Task.FromException(new NotSupportedException(message));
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
