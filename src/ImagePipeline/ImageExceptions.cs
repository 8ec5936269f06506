/*
 * Two exception types let callers tell a failed download apart from a failed processing or storage
 * step; each can wrap the underlying cause.
 */
using System;

namespace WPFPasterEditor
{
    /// <summary>图片处理或本地存储失败。</summary>
    public class ImageProcessException : Exception
    {
        public ImageProcessException(string message) : base(message) { }
        public ImageProcessException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>图片下载失败。</summary>
    public class ImageDownloadException : Exception
    {
        public ImageDownloadException(string message) : base(message) { }
        public ImageDownloadException(string message, Exception innerException) : base(message, innerException) { }
    }
}
