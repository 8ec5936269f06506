/*
 * Defines the data passed through the image pipeline: a request keyed by barcode and origin, a
 * per-image result with state, sizes and per-stage timings, and batch progress. It also defines a
 * preparation report that renders a plain-text log, cache statistics with megabyte conversions,
 * and a cleanup tally. The derived properties are computed on each read from the settable fields,
 * and no type here holds a lock.
 */
using System.Text;

namespace WPFPasterEditor.ImagePipeline
{
    public sealed class ProductImageRequest
    {
        public string Barcode { get; set; }

        public ProductImageOrigin Origin { get; set; }

        public bool IsManual { get; set; }

        public bool ForceProcess { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Recomputed on every read from the current Barcode, Origin and IsManual, so changing any
        /// of them changes the key.
        /// </summary>
        public string CacheKey => ProductImageCacheManager.BuildCacheKey(Barcode, Origin, IsManual);
    }

    public sealed class ProductImageResult
    {
        public ProductImageRequest Request { get; set; }

        public ProductImageState State { get; set; }

        /// <summary>
        /// Both pass-through properties yield null when no Request is attached.
        /// </summary>
        public string Barcode => Request?.Barcode;

        public string CacheKey => Request?.CacheKey;

        public string CacheFilePath { get; set; }

        public string Url { get; set; }

        public bool CacheHit { get; set; }

        public bool FromManualSlot { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// 原始解码后的宽高（未缩放前的尺寸）。
        /// </summary>
        public int SourceWidth { get; set; }

        public int SourceHeight { get; set; }

        /// <summary>
        /// 主体框面积占图像总面积的比例（0..1）。
        /// </summary>
        public double SubjectRatio { get; set; }

        /// <summary>
        /// 实际采用的 color-match fuzz 百分比。
        /// </summary>
        public double FuzzUsed { get; set; }

        /// <summary>
        /// True for the two states where the result comes from the original image instead of
        /// processor output.
        /// </summary>
        public bool BypassedProcessor => State == ProductImageState.UseOriginal
            || State == ProductImageState.AutoFailed;

        public int AlgorithmVersion { get; set; }

        public long FileSize { get; set; }

        public string Reason { get; set; }

        public byte[] FallbackOriginalBytes { get; set; }

        public bool FailureRecorded { get; set; }

        public long LookupMs { get; set; }
        public long LoadOriginalMs { get; set; }
        public long ProcessMs { get; set; }
        public long EncodeMs { get; set; }
        public long CacheWriteMs { get; set; }

        /// <summary>
        /// Usable covers processed and manual results as well as the two states that fall back to
        /// the original image; any other state counts as not usable.
        /// </summary>
        public bool IsUsable => State == ProductImageState.Processed
            || State == ProductImageState.Manual
            || State == ProductImageState.UseOriginal
            || State == ProductImageState.AutoFailed;
    }

    public sealed class ImageBatchProgress
    {
        public int Total { get; set; }

        public int Completed { get; set; }

        public int CacheHits { get; set; }

        public int Processed { get; set; }

        public int Failed { get; set; }

        public int UseOriginal { get; set; }

        public int AutoFailed { get; set; }

        /// <summary>
        /// 当前正在处理的项 barcode。
        /// </summary>
        public string CurrentBarcode { get; set; }

        /// <summary>
        /// 仍在路上没返回的任务数。
        /// </summary>
        public int InProgress { get; set; }

        /// <summary>
        /// An empty batch reports 100, and the value is clamped to 0..100. Total 8 with Completed 3
        /// gives 37.5, and Completed 10 with Total 8 still gives 100.
        /// </summary>
        public double Percent => Total <= 0 ? 100 : System.Math.Max(0, System.Math.Min(100, Completed * 100.0 / Total));
    }

    public sealed class ImagePreparationReport
    {
        public int Products { get; set; }

        public int CacheHits { get; set; }

        public int Processed { get; set; }

        public int Failed { get; set; }

        public int ManualHits { get; set; }

        public int UseOriginal { get; set; }

        public int AutoFailed { get; set; }

        public int Skipped { get; set; }

        /// <summary>
        /// 本轮装配中触发自动处理的次数。
        /// </summary>
        public int MagickCalls { get; set; }

        /// <summary>
        /// 当前并发上限。
        /// </summary>
        public int MaxConcurrency { get; set; }

        public long CacheLookupMs { get; set; }

        public long LiteDbReadMs { get; set; }

        public long BackgroundProcessingMs { get; set; }

        public long WebpEncodeMs { get; set; }

        public long CacheWriteMs { get; set; }

        public long TotalMs { get; set; }

        public string ToLogText()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("Poster Image Preparation");
            builder.AppendLine();
            builder.AppendLine("Products: " + Products);
            // The manual suffix appears only when ManualHits is positive. CacheHits 10 with
            // ManualHits 2 prints "Cache Hit: 10 (manual: 2)".
            builder.AppendLine("Cache Hit: " + CacheHits + (ManualHits > 0 ? " (manual: " + ManualHits + ")" : ""));
            builder.AppendLine("Use Original: " + UseOriginal);
            builder.AppendLine("Need Process: " + Processed);
            builder.AppendLine("Auto Failed (cached): " + AutoFailed);
            builder.AppendLine("Failed: " + Failed);
            builder.AppendLine("Magick.NET calls: " + MagickCalls);
            builder.AppendLine("Max concurrency: " + MaxConcurrency);
            builder.AppendLine();
            builder.AppendLine("Cache lookup: " + CacheLookupMs + " ms");
            builder.AppendLine("Source read: " + LiteDbReadMs + " ms");
            builder.AppendLine("Background processing: " + BackgroundProcessingMs + " ms");
            builder.AppendLine("WebP encode: " + WebpEncodeMs + " ms");
            builder.AppendLine("Cache write: " + CacheWriteMs + " ms");
            builder.AppendLine();
            // Milliseconds are converted to seconds with two decimals, so 1500 ms prints "Total:
            // 1.50 s".
            builder.AppendLine("Total: " + (TotalMs / 1000.0).ToString("0.00") + " s");
            return builder.ToString();
        }
    }

    public sealed class ProductImageCacheStatistics
    {
        public string CacheRoot { get; set; }

        public int FileCount { get; set; }

        public long TotalBytes { get; set; }

        public long MaxBytes { get; set; }

        public int AlgorithmVersion { get; set; }

        public int MemoryCacheItems { get; set; }

        public long MemoryCacheBytes { get; set; }

        /// <summary>
        /// Both conversions divide by 1024 twice, so 3,145,728 bytes reads as 3.0 MB.
        /// </summary>
        public double TotalMegabytes => TotalBytes / 1024.0 / 1024.0;

        public double MaxMegabytes => MaxBytes / 1024.0 / 1024.0;
    }

    public sealed class ProductImageCacheCleanupResult
    {
        public int RemovedFiles { get; set; }

        public long RemovedBytes { get; set; }

        public int InvalidFilesRemoved { get; set; }
    }

    internal static class ImagePipelineText
    {
        public static string Describe(ProductImageOrigin origin)
        {
            // Only the two named origins get their own label; every other value, including future
            // enum members, gets the default label.
            switch (origin)
            {
                case ProductImageOrigin.LocalLiteDb: return "本地库";
                case ProductImageOrigin.Lan: return "局域网";
                default: return "自动";
            }
        }
    }
}
