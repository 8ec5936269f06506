/*
 * Declares image pipeline types: reasons an image changed, a quality verdict, and two service
 * contracts keyed by barcode, one asynchronous and cancellable, one synchronous.
 */
using System.Threading;
using System.Threading.Tasks;

namespace WPFPasterEditor.ImagePipeline
{
    /// <summary>
    /// Numbers are explicit and not in declaration order, so stored or cast values follow them
    /// rather than position; the default value is UserReplacedImage.
    /// </summary>
    public enum ProductImageChangeReason
    {
        AutomaticCutout = 18,
        UserReplacedImage = 0,
        UserRequestedSync = 1,
        RestoreOriginal = 10,
        ReprocessAutomatically = 11,
        ManualCutout = 12,
        ClearImageCache = 13,
        LegacyBackupRepair = 16,
        PreviewPreparation = 14,
        AlgorithmUpgrade = 17,
        CacheInvalidation = 15,
        CacheCleanup = 19,
        SaveOriginalImage = 20
    }

    /// <summary>
    /// Good is zero, so an unset verdict reads Good.
    /// </summary>
    public enum ImageQualityVerdict
    {
        Good = 0,
        Downgraded = 1,
        Failed = 2
    }

    public interface IProductImageCloudUploader
    {
        Task UploadAsync(string barcode, byte[] imageBytes, CancellationToken cancellationToken);
    }

    public interface IProductImageProcessingPolicy
    {
        bool IsUseOriginal(string barcode);
        int GetAutoFailedVersion(string barcode);
        void MarkAutoFailed(string barcode, int version);
        void ClearAutoFailed(string barcode);
    }
}
