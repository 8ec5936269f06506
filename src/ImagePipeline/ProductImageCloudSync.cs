/*
 * Keeps a process-wide gate and tally for sending product image bytes to a pluggable cloud
 * uploader. Callers set Uploader once, then call TryUploadAsync, which counts the attempt, rejects
 * blank barcodes and empty images, and blocks any reason other than saving the original image or a
 * user-requested sync. Blocked calls are logged with a timestamp, and only allowed calls reach the
 * uploader. The counters are changed with Interlocked and read with Volatile, so they need no
 * lock; only the blocked log shares the Sync lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WPFPasterEditor.ImagePipeline
{
    public static class ProductImageCloudSync
    {
        private static readonly object Sync = new object();
        private static readonly List<string> BlockedLog = new List<string>();

        private static IProductImageCloudUploader _uploader;
        private static int _attemptCount;
        private static int _uploadCount;
        private static int _blockedCount;

        public static IProductImageCloudUploader Uploader
        {
            get { return _uploader; }
            set { _uploader = value; }
        }

        public static int AttemptCount => Volatile.Read(ref _attemptCount);
        public static int UploadCount => Volatile.Read(ref _uploadCount);
        public static int BlockedCount => Volatile.Read(ref _blockedCount);

        public static IReadOnlyList<string> BlockedReasons
        {
            get
            {
                lock (Sync)
                {
                    // Returns a copy taken under the lock, so callers can enumerate it while other
                    // threads keep appending.
                    return BlockedLog.ToArray();
                }
            }
        }

        public static bool IsUploadAllowed(ProductImageChangeReason reason)
        {
            return reason == ProductImageChangeReason.SaveOriginalImage
                || reason == ProductImageChangeReason.UserRequestedSync;
        }

        public static async Task<bool> TryUploadAsync(string barcode, byte[] imageBytes, ProductImageChangeReason reason, CancellationToken cancellationToken)
        {
            // The attempt is counted before validation, so AttemptCount also includes calls
            // rejected for a blank barcode or empty bytes.
            Interlocked.Increment(ref _attemptCount);
            if (string.IsNullOrWhiteSpace(barcode) || imageBytes == null || imageBytes.Length == 0)
            {
                return false;
            }

            if (!IsUploadAllowed(reason))
            {
                Interlocked.Increment(ref _blockedCount);
                string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + barcode + " | " + reason;
                lock (Sync)
                {
                    // The log keeps at most the first 200 blocked entries until ResetCounters,
                    // while BlockedCount keeps rising. After 250 blocked calls the count is 250
                    // but only 200 reasons are listed.
                    if (BlockedLog.Count < 200)
                    {
                        BlockedLog.Add(entry);
                    }
                }
                return false;
            }

            // Reads the field once, so a concurrent change to Uploader cannot swap the instance
            // between the null check and the call.
            var uploader = _uploader;
            if (uploader == null)
            {
                return false;
            }

            // Exceptions or cancellation from the uploader propagate to the caller, and
            // UploadCount is raised only after the await completes normally.
            await uploader.UploadAsync(barcode, imageBytes, cancellationToken).ConfigureAwait(false);
            Interlocked.Increment(ref _uploadCount);
            return true;
        }

        public static void ResetCounters()
        {
            Interlocked.Exchange(ref _attemptCount, 0);
            Interlocked.Exchange(ref _uploadCount, 0);
            Interlocked.Exchange(ref _blockedCount, 0);
            lock (Sync)
            {
                BlockedLog.Clear();
            }
        }
    }
}
