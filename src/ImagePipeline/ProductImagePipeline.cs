/*
 * Prepares product images by running each request through a fixed decision chain: a use-original
 * policy check, the manual replacement slot, the versioned cache, the per-version auto-failed
 * marker, and finally loading the original, processing it and writing the output to the cache.
 * PrepareAsync hands every request to the batch processor, which calls ProcessOneAsync and then
 * ProcessSingleCore on the thread pool. All items of one run share a Counters object and a report;
 * counters change through Interlocked and are read for progress snapshots through Volatile. When
 * the batch ends, the counts are copied into the report, which is published as LastReport and
 * optionally logged, and a background cache-limit pass is scheduled at most every 30 minutes.
 * ProcessManualAsync runs the same core for one image with caller-supplied bytes and writes to the
 * manual slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WPFPasterEditor.ImagePipeline
{
    public sealed class ProductImagePipeline
    {
        /// <summary>
        /// Static, so one lock is shared by every pipeline instance; it guards only the reads and
        /// writes of _lastReport.
        /// </summary>
        private static readonly object ReportSync = new object();

        private readonly ProductImageCacheManager _cache;
        private readonly ProductImageProcessor _processor;
        private readonly BatchProductImageProcessor _batch;
        private readonly IProductImageProcessingPolicy _policy;
        private readonly string _logPath;
        /// <summary>
        /// Replaced as a whole by PublishReport after each PrepareAsync or ProcessManualAsync call,
        /// so readers always get a complete report from the latest finished run.
        /// </summary>
        private ImagePreparationReport _lastReport;
        /// <summary>
        /// A 0/1 flag, set by CompareExchange in ScheduleLimitEnforcement and reset in the
        /// background task's finally block, so at most one scheduled cleanup runs at a time.
        /// </summary>
        private int _lruRunning;
        /// <summary>
        /// Starts at MinValue so that the first ScheduleLimitEnforcement call always passes the
        /// 30-minute throttle.
        /// </summary>
        private DateTime _lastLimitCheckUtc = DateTime.MinValue;

        public ProductImagePipeline(
            ProductImageCacheManager cache,
            ProductImageProcessor processor,
            int maxConcurrency,
            bool diagnosticsEnabled,
            IProductImageProcessingPolicy policy = null)
        {
            // The cache is required because every lookup and write goes through it and the log
            // path is built from its CacheRoot; a null processor is replaced with a default one
            // instead.
            _cache = cache ?? throw new ArgumentNullException("cache");
            _processor = processor ?? new ProductImageProcessor();
            _batch = new BatchProductImageProcessor(maxConcurrency);
            // May be null; the IsUseOriginal, GetAutoFailedVersion and MarkAutoFailed wrappers
            // then act as if no barcode has a policy entry.
            _policy = policy;
            DiagnosticsEnabled = diagnosticsEnabled;
            // The log lives inside the cache root, so ClearCache may remove it; LogLine calls
            // EnsureCreated before each append so the folder exists again.
            _logPath = Path.Combine(cache.CacheRoot, "pipeline.log");
        }

        public IProductImageProcessingPolicy Policy
        {
            get { return _policy; }
        }

        public bool DiagnosticsEnabled { get; set; }

        public ProductImageCacheManager Cache
        {
            get { return _cache; }
        }

        public ProductImageProcessor Processor
        {
            get { return _processor; }
        }

        public int MaxConcurrency
        {
            get { return _batch.MaxConcurrency; }
        }

        /// <summary>
        /// Cache lookups and auto-failed markers are matched against this value, so a processor
        /// that reports a new version misses earlier cache entries and ignores markers recorded
        /// under the old version.
        /// </summary>
        public int AlgorithmVersion
        {
            get { return _processor.ProcessVersion; }
        }

        public ImagePreparationReport LastReport
        {
            get
            {
                lock (ReportSync)
                {
                    return _lastReport;
                }
            }
        }

        /// <summary>
        /// Null or empty input returns an empty list at once, without reporting progress,
        /// publishing a report or scheduling cleanup.
        /// </summary>
        public async Task<IReadOnlyList<ProductImageResult>> PrepareAsync(
            IList<ProductImageRequest> requests,
            Func<ProductImageRequest, byte[]> originalLoader,
            IProgress<ImageBatchProgress> progress,
            CancellationToken cancellationToken)
        {
            if (requests == null || requests.Count == 0)
            {
                return new List<ProductImageResult>();
            }

            // A new report for each run: ProcessSingleCore adds timings to it while items run, and
            // the counts are copied in only after the whole batch has finished.
            var report = new ImagePreparationReport
            {
                Products = requests.Count,
                MaxConcurrency = _batch.MaxConcurrency
            };
            var counters = new Counters();
            var totalWatch = Stopwatch.StartNew();
            // A local counter raised and lowered around each item through the onEnter and onExit
            // callbacks, so progress snapshots can show how many items are running right now.
            int inProgress = 0;
            int processVersion = _processor.ProcessVersion;

            var initial = new ImageBatchProgress { Total = requests.Count };
            // Sends Total with everything else at zero, so a listener can show 0 of N before the
            // first item completes.
            ReportProgress(progress, initial);

            // The third delegate receives done/total from the batch runner. Workers update the
            // counters concurrently, so it reads them with Volatile.Read. LastBarcode is the item
            // that most recently started, not the one that finished.
            var results = await _batch.RunAsync(
                requests,
                (request, ct) => ProcessOneAsync(
                    request,
                    originalLoader,
                    report,
                    counters,
                    ct,
                    () => Interlocked.Increment(ref inProgress),
                    () => Interlocked.Decrement(ref inProgress)),
                (done, total) =>
                {
                    // A manual hit also increments CacheHits, so CacheHits alone covers both.
                    var state = new ImageBatchProgress
                    {
                        Total = total,
                        Completed = done,
                        CacheHits = Volatile.Read(ref counters.CacheHits),
                        Processed = Volatile.Read(ref counters.Processed),
                        Failed = Volatile.Read(ref counters.Failed),
                        UseOriginal = Volatile.Read(ref counters.UseOriginal),
                        AutoFailed = Volatile.Read(ref counters.AutoFailed),
                        InProgress = Volatile.Read(ref inProgress),
                        CurrentBarcode = counters.LastBarcode
                    };
                    ReportProgress(progress, state);
                },
                cancellationToken).ConfigureAwait(false);

            // Once RunAsync returns, no worker of this run is still writing, so the counters can
            // be read directly.
            totalWatch.Stop();
            report.CacheHits = counters.CacheHits;
            report.ManualHits = counters.ManualHits;
            report.Processed = counters.Processed;
            report.Failed = counters.Failed;
            report.UseOriginal = counters.UseOriginal;
            report.AutoFailed = counters.AutoFailed;
            report.MagickCalls = counters.MagickCalls;
            report.TotalMs = totalWatch.ElapsedMilliseconds;

            // The final snapshot sets Completed to Total and InProgress to zero, whatever the last
            // batch callback reported, so listeners always end in a finished state.
            var completedState = new ImageBatchProgress
            {
                Total = requests.Count,
                Completed = requests.Count,
                CacheHits = counters.CacheHits,
                Processed = counters.Processed,
                Failed = counters.Failed,
                UseOriginal = counters.UseOriginal,
                AutoFailed = counters.AutoFailed,
                InProgress = 0
            };
            ReportProgress(progress, completedState);

            PublishReport(report);
            // Starts without being awaited, so PrepareAsync returns its results without waiting
            // for any cleanup.
            ScheduleLimitEnforcement();
            return results;
        }

        /// <summary>
        /// Processes one image from bytes the caller supplies; the loader lambda ignores its
        /// argument and returns those bytes. With manual true, the policy, manual-slot, cache and
        /// auto-failed checks are all skipped and the output goes to the manual slot. The published
        /// report covers only this single item.
        /// </summary>
        public async Task<ProductImageResult> ProcessManualAsync(
            ProductImageRequest request,
            byte[] originalBytes,
            CancellationToken cancellationToken)
        {
            var report = new ImagePreparationReport { Products = 1, MaxConcurrency = 1 };
            var counters = new Counters();
            var watch = Stopwatch.StartNew();
            var result = await Task.Run(() => ProcessSingleCore(
                request,
                _ => originalBytes,
                report,
                counters,
                cancellationToken,
                manual: true)).ConfigureAwait(false);
            watch.Stop();
            report.TotalMs = watch.ElapsedMilliseconds;
            report.Processed = counters.Processed;
            report.Failed = counters.Failed;
            report.CacheHits = counters.CacheHits;
            report.MagickCalls = counters.MagickCalls;
            PublishReport(report);
            return result;
        }

        public void ClearCache()
        {
            _cache.ClearAll();
        }

        public ProductImageCacheStatistics GetCacheStatistics()
        {
            // Statistics are taken against the current algorithm version, so the cache manager can
            // tell entries for that version from others.
            return _cache.GetStatistics(_processor.ProcessVersion);
        }

        /// <summary>
        /// Called directly and by the scheduled background task. For example, RemovedBytes of
        /// 3,145,728 is logged as 3.0 MB.
        /// </summary>
        public ProductImageCacheCleanupResult EnforceCacheLimit()
        {
            var cleanup = _cache.EnforceLimit();
            if (DiagnosticsEnabled)
            {
                LogLine("缓存清理：删除 " + cleanup.RemovedFiles
                    + " 个文件 / " + (cleanup.RemovedBytes / 1024.0 / 1024.0).ToString("0.0") + " MB；"
                    + "无效文件 " + cleanup.InvalidFilesRemoved);
            }
            return cleanup;
        }

        /// <summary>
        /// onExit runs in a finally block, so the in-progress count drops again even when the item
        /// is cancelled or throws.
        /// </summary>
        private async Task<ProductImageResult> ProcessOneAsync(
            ProductImageRequest request,
            Func<ProductImageRequest, byte[]> originalLoader,
            ImagePreparationReport report,
            Counters counters,
            CancellationToken cancellationToken,
            Action onEnter,
            Action onExit)
        {
            if (onEnter != null)
            {
                onEnter();
            }
            // Set before the work starts, so the progress text names the item that is starting;
            // with several workers, the last writer wins.
            counters.LastBarcode = request.Barcode;
            try
            {
                return await Task.Run(() => ProcessSingleCore(
                    request,
                    originalLoader,
                    report,
                    counters,
                    cancellationToken,
                    manual: false)).ConfigureAwait(false);
            }
            finally
            {
                if (onExit != null)
                {
                    onExit();
                }
            }
        }

        /// <summary>
        /// Checks run in this order: use-original policy, manual slot, versioned cache, auto-failed
        /// marker, then load, process and write. Each early exit returns a complete result and
        /// increments exactly one outcome counter, except the use-original and auto-failed
        /// passthroughs. Those also add to Failed when the original cannot be loaded. Only
        /// OperationCanceledException escapes from processing; processing and cache-write errors
        /// become Failed results.
        /// </summary>
        private ProductImageResult ProcessSingleCore(
            ProductImageRequest request,
            Func<ProductImageRequest, byte[]> originalLoader,
            ImagePreparationReport report,
            Counters counters,
            CancellationToken cancellationToken,
            bool manual)
        {
            var result = new ProductImageResult
            {
                Request = request,
                State = ProductImageState.Unprocessed
            };
            // Read once so that every lookup, marker comparison and write in this call uses the
            // same version.
            int processVersion = _processor.ProcessVersion;
            // One key serves the manual slot, the versioned cache and the stored original copy for
            // this barcode and origin.
            string originalCacheKey = ProductImageCacheManager.BuildCacheKey(request.Barcode, request.Origin, false);

            // Policy-based "use original".
            // Manual replacements and forced reprocesses still go through the normal path.
            if (!manual && !request.ForceProcess && IsUseOriginal(request.Barcode))
            {
                // Counted before the original is loaded, so an item whose source is missing is
                // counted under both UseOriginal and Failed.
                Interlocked.Increment(ref counters.UseOriginal);
                result.State = ProductImageState.UseOriginal;
                result.Reason = "USE_ORIGINAL:用户要求该商品直接使用原图";
                return BuildOriginalPassthrough(
                    request,
                    originalLoader,
                    report,
                    counters,
                    result,
                    cancellationToken);
            }

            // Manual replacement always wins.
            if (!manual)
            {
                // The manual-slot lookup time goes into the report's CacheLookupMs through
                // AddTiming.
                var manualWatch = Stopwatch.StartNew();
                string manualPath;
                bool manualHit = _cache.TryGetManualFile(originalCacheKey, out manualPath);
                manualWatch.Stop();
                AddTiming(report, manualWatch.ElapsedMilliseconds, 0, 0, 0, 0);

                if (manualHit)
                {
                    Interlocked.Increment(ref counters.ManualHits);
                    Interlocked.Increment(ref counters.CacheHits);
                    result.State = ProductImageState.Manual;
                    result.FromManualSlot = true;
                    result.CacheHit = true;
                    result.CacheFilePath = manualPath;
                    result.Url = ToFileUrl(manualPath);
                    // The manual file is not looked up by version, yet the result is stamped with
                    // the current version.
                    result.AlgorithmVersion = processVersion;
                    result.LookupMs = manualWatch.ElapsedMilliseconds;
                    // The size is read from disk and is 0 if the file has gone or cannot be read.
                    result.FileSize = SafeFileLength(manualPath);
                    return result;
                }
            }

            // ForceProcess does not skip the cache lookup: a valid cached file is still returned,
            // and the flag only bypasses the policy and auto-failed checks.
            bool forceProcess = request.ForceProcess;
            string cacheKey = originalCacheKey;

            if (!manual)
            {
                var lookupWatch = Stopwatch.StartNew();
                string cachedPath;
                bool cacheHit = _cache.TryGetCachedFile(cacheKey, processVersion, out cachedPath);
                lookupWatch.Stop();
                AddTiming(report, lookupWatch.ElapsedMilliseconds, 0, 0, 0, 0);

                if (cacheHit)
                {
                    Interlocked.Increment(ref counters.CacheHits);
                    result.State = ProductImageState.Processed;
                    result.CacheHit = true;
                    result.CacheFilePath = cachedPath;
                    result.Url = ToFileUrl(cachedPath);
                    result.AlgorithmVersion = processVersion;
                    result.LookupMs = lookupWatch.ElapsedMilliseconds;
                    result.FileSize = SafeFileLength(cachedPath);
                    return result;
                }

                // A marker blocks processing only when its recorded version equals the current
                // one. A marker written under version 1 is ignored once the processor reports
                // version 2, and the image is retried.
                if (!forceProcess && GetAutoFailedVersion(request.Barcode) == processVersion)
                {
                    Interlocked.Increment(ref counters.AutoFailed);
                    result.State = ProductImageState.AutoFailed;
                    result.AlgorithmVersion = processVersion;
                    result.Reason = "AUTO_FAILED_V"
                        + processVersion.ToString(CultureInfo.InvariantCulture)
                        + ":自动抠图在该版本已被判定不可靠，直接使用原图";
                    return BuildOriginalPassthrough(
                        request,
                        originalLoader,
                        report,
                        counters,
                        result,
                        cancellationToken);
                }
            }

            // Load original bytes only on the miss path.
            var loadWatch = Stopwatch.StartNew();
            // On the manual path the loader is called without a try block, so its exceptions reach
            // the ProcessManualAsync caller. The batch path turns them into null, which is then
            // reported as SOURCE_MISSING.
            byte[] originalBytes = manual
                ? SafeInvokeLoader(originalLoader, request)
                : TryLoadOriginal(request, originalLoader, report, counters, cancellationToken);
            loadWatch.Stop();
            // Load time is counted under LiteDbReadMs whatever the loader actually reads from.
            report.LiteDbReadMs += loadWatch.ElapsedMilliseconds;
            result.LoadOriginalMs = loadWatch.ElapsedMilliseconds;

            // Here no FallbackOriginalBytes are set, because there are no bytes to fall back to.
            if (originalBytes == null || originalBytes.Length == 0)
            {
                result.State = ProductImageState.Failed;
                result.Reason = "SOURCE_MISSING:没有找到原始商品图片";
                Interlocked.Increment(ref counters.Failed);
                return result;
            }

            // Incremented before processing, so attempts that throw or fail are counted as well.
            Interlocked.Increment(ref counters.MagickCalls);

            var process = Stopwatch.StartNew();
            ProcessedImage processed;
            try
            {
                // Cancellation is rethrown so the batch or the manual caller sees it. Any other
                // exception becomes a Failed result with the original bytes as fallback and is not
                // recorded as an auto-failure, so the item is retried on the next run.
                processed = _processor.Process(originalBytes, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                process.Stop();
                report.BackgroundProcessingMs += process.ElapsedMilliseconds;
                result.State = ProductImageState.Failed;
                result.Reason = "PROCESS_EXCEPTION:" + ex.Message;
                result.FallbackOriginalBytes = originalBytes;
                Interlocked.Increment(ref counters.Failed);
                return result;
            }
            process.Stop();
            report.BackgroundProcessingMs += process.ElapsedMilliseconds;
            report.WebpEncodeMs += processed.EncodeMs;
            result.ProcessMs = process.ElapsedMilliseconds;
            result.EncodeMs = processed.EncodeMs;
            result.SourceWidth = processed.SourceWidth;
            result.SourceHeight = processed.SourceHeight;
            result.FuzzUsed = processed.FuzzUsed;
            result.SubjectRatio = processed.SubjectRatio;
            result.AlgorithmVersion = processVersion;

            // A missing output is treated as a failure even when the verdict is not Failed; a null
            // Reason falls back to the CUTOUT_FAILED text, which IsDeterministicFailure then
            // matches.
            if (processed.Verdict == ImageQualityVerdict.Failed
                || processed.WebpBytes == null)
            {
                result.State = ProductImageState.Failed;
                result.Reason = processed.Reason ?? "CUTOUT_FAILED:去背景失败，保留原图";
                result.FallbackOriginalBytes = originalBytes;
                // Only reasons that IsDeterministicFailure accepts mark the barcode for this
                // version. FailureRecorded shows that the reason qualified; the policy call itself
                // is best-effort and may have done nothing.
                if (IsDeterministicFailure(result.Reason))
                {
                    MarkAutoFailed(request.Barcode, processVersion);
                    result.FailureRecorded = true;
                }
                Interlocked.Increment(ref counters.Failed);
                return result;
            }

            var write = Stopwatch.StartNew();
            string cachePath;
            try
            {
                // Manual output goes to the manual slot, which has no version; batch output goes
                // into the versioned cache entry.
                cachePath = manual
                    ? _cache.WriteManualFile(cacheKey, processed.WebpBytes)
                    : _cache.WriteCacheFile(cacheKey, processVersion, processed.WebpBytes);
            }
            catch (Exception ex)
            {
                write.Stop();
                report.CacheWriteMs += write.ElapsedMilliseconds;
                result.State = ProductImageState.Failed;
                result.Reason = "CACHE_WRITE_FAILED:" + ex.Message;
                result.FallbackOriginalBytes = originalBytes;
                Interlocked.Increment(ref counters.Failed);
                return result;
            }
            write.Stop();
            report.CacheWriteMs += write.ElapsedMilliseconds;
            result.CacheWriteMs = write.ElapsedMilliseconds;

            // A successful manual result is not counted in Processed, so the report of
            // ProcessManualAsync shows Processed as zero even on success.
            if (manual)
            {
                result.State = ProductImageState.Manual;
                result.FromManualSlot = true;
            }
            else
            {
                result.State = ProductImageState.Processed;
                Interlocked.Increment(ref counters.Processed);
            }
            result.CacheFilePath = cachePath;
            result.Url = ToFileUrl(cachePath);
            result.Width = processed.Width;
            result.Height = processed.Height;
            result.FileSize = processed.WebpBytes.Length;
            // Only a Downgraded verdict keeps the processor's reason on a successful result; any
            // other success has a null reason.
            result.Reason = processed.Verdict == ImageQualityVerdict.Downgraded
                ? processed.Reason
                : null;
            return result;
        }

        /// <summary>
        /// Checks cancellation before calling the loader and rethrows OperationCanceledException;
        /// any other loader exception becomes null, which callers treat as a missing source.
        /// </summary>
        private byte[] TryLoadOriginal(
            ProductImageRequest request,
            Func<ProductImageRequest, byte[]> originalLoader,
            ImagePreparationReport report,
            Counters counters,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return SafeInvokeLoader(originalLoader, request);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] SafeInvokeLoader(Func<ProductImageRequest, byte[]> loader, ProductImageRequest request)
        {
            // A null loader or request yields null, which leads to SOURCE_MISSING instead of an
            // exception.
            if (loader == null || request == null)
            {
                return null;
            }
            return loader(request);
        }

        /// <summary>
        /// Leaves the State set by the caller (UseOriginal or AutoFailed) unchanged unless the
        /// source is missing. AlgorithmVersion 0 marks that no processing happened. The original is
        /// stored in or reused from the cache so the result can point to a file URL.
        /// </summary>
        private ProductImageResult BuildOriginalPassthrough(
            ProductImageRequest request,
            Func<ProductImageRequest, byte[]> originalLoader,
            ImagePreparationReport report,
            Counters counters,
            ProductImageResult result,
            CancellationToken cancellationToken)
        {
            var loadWatch = Stopwatch.StartNew();
            byte[] originalBytes = TryLoadOriginal(
                request,
                originalLoader,
                report,
                counters,
                cancellationToken);
            loadWatch.Stop();
            report.LiteDbReadMs += loadWatch.ElapsedMilliseconds;
            result.LoadOriginalMs = loadWatch.ElapsedMilliseconds;
            result.AlgorithmVersion = 0;

            if (originalBytes == null || originalBytes.Length == 0)
            {
                result.State = ProductImageState.Failed;
                result.Reason = "SOURCE_MISSING:没有找到原始商品图片";
                Interlocked.Increment(ref counters.Failed);
                return result;
            }

            try
            {
                string key = ProductImageCacheManager.BuildCacheKey(request.Barcode, request.Origin, false);
                string originalPath = _cache.GetOrCreateOriginalFile(key, originalBytes);
                result.CacheFilePath = originalPath;
                result.Url = ToFileUrl(originalPath);
                result.FileSize = SafeFileLength(originalPath);
                return result;
            }
            catch (Exception)
            {
                // If storing the copy fails, the result keeps its state but has no path or URL;
                // the caller must use FallbackOriginalBytes instead.
                result.FallbackOriginalBytes = originalBytes;
                return result;
            }
        }

        /// <summary>
        /// This helper and the next two treat a missing policy or any policy exception as "no
        /// entry", so a faulty policy never fails an item; at worst it processes images that could
        /// have been skipped.
        /// </summary>
        private bool IsUseOriginal(string barcode)
        {
            if (_policy == null)
            {
                return false;
            }
            try
            {
                return _policy.IsUseOriginal(barcode);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private int GetAutoFailedVersion(string barcode)
        {
            if (_policy == null)
            {
                return 0;
            }
            try
            {
                return _policy.GetAutoFailedVersion(barcode);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private void MarkAutoFailed(string barcode, int version)
        {
            if (_policy == null)
            {
                return;
            }
            try
            {
                _policy.MarkAutoFailed(barcode, version);
            }
            catch (Exception)
            {
                // Failure recording is best-effort.
            }
        }

        /// <summary>
        /// The prefix match ignores case, so "cutout_failed:..." qualifies. PROCESS_EXCEPTION and
        /// CACHE_WRITE_FAILED reasons do not match, so those failures are not recorded and are
        /// retried.
        /// </summary>
        private static bool IsDeterministicFailure(string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return false;
            }
            return reason.StartsWith("NO_CLEAN_BACKGROUND", StringComparison.OrdinalIgnoreCase)
                   || reason.StartsWith("CUTOUT_FAILED", StringComparison.OrdinalIgnoreCase)
                   || reason.StartsWith("SUBJECT_", StringComparison.OrdinalIgnoreCase)
                   || reason.StartsWith("BACKGROUND_REMAINS", StringComparison.OrdinalIgnoreCase)
                   || reason.StartsWith("TRIM_EMPTY", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fields are updated with plain additions; in this class it is called only with a lookup
        /// time, the other arguments being zero.
        /// </summary>
        private static void AddTiming(ImagePreparationReport report, long lookup, long read, long process, long encode, long write)
        {
            report.CacheLookupMs += lookup;
            report.LiteDbReadMs += read;
            report.BackgroundProcessingMs += process;
            report.WebpEncodeMs += encode;
            report.CacheWriteMs += write;
        }

        private static void ReportProgress(IProgress<ImageBatchProgress> progress, ImageBatchProgress state)
        {
            if (progress == null || state == null)
            {
                return;
            }
            try
            {
                progress.Report(state);
            }
            catch
            {
                // Progress is best-effort; never break the pipeline.
            }
        }

        /// <summary>
        /// The report is swapped in under the lock before logging, so LastReport is current even if
        /// logging fails.
        /// </summary>
        private void PublishReport(ImagePreparationReport report)
        {
            lock (ReportSync)
            {
                _lastReport = report;
            }
            if (DiagnosticsEnabled)
            {
                LogLine(report.ToLogText());
            }
        }

        /// <summary>
        /// Writes to the debug output and then appends to the log file, with each failure swallowed
        /// separately. Once the file passes 512 KB (524,288 bytes) it is deleted before the next
        /// append, so the log starts over instead of growing without bound. Each entry gets a
        /// local-time header.
        /// </summary>
        private void LogLine(string text)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine(text);
            }
            catch
            {
            }
            try
            {
                _cache.EnsureCreated();
                var info = new FileInfo(_logPath);
                if (info.Exists && info.Length > 512L * 1024L)
                {
                    File.Delete(_logPath);
                }
                File.AppendAllText(
                    _logPath,
                    "==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====" + Environment.NewLine + text + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
            }
        }

        private void ScheduleLimitEnforcement()
        {
            // The timestamp is updated when a pass starts, not when it ends, so the next pass can
            // be scheduled no sooner than 30 minutes after the previous one began.
            if (DateTime.UtcNow - _lastLimitCheckUtc < TimeSpan.FromMinutes(30))
            {
                return;
            }
            if (Interlocked.CompareExchange(ref _lruRunning, 1, 0) != 0)
            {
                return;
            }
            _lastLimitCheckUtc = DateTime.UtcNow;
            Task.Run(() =>
            {
                try
                {
                    EnforceCacheLimit();
                }
                catch
                {
                }
                finally
                {
                    Interlocked.Exchange(ref _lruRunning, 0);
                }
            });
        }

        internal static string ToFileUrl(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            long version = 0;
            long size = 0;
            try
            {
                var info = new FileInfo(path);
                if (info.Exists)
                {
                    version = info.LastWriteTimeUtc.Ticks;
                    size = info.Length;
                }
            }
            catch
            {
                version = 0;
            }
            string baseUrl;
            try
            {
                baseUrl = new Uri(Path.GetFullPath(path)).AbsoluteUri;
            }
            catch
            {
                baseUrl = "file:///" + path.Replace("\\", "/");
            }
            if (version <= 0)
            {
                return baseUrl;
            }
            return baseUrl + "?w=" + version.ToString(CultureInfo.InvariantCulture)
                          + "-" + size.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns 0 for a missing file, a bad path or any I/O error, so a failed size read never
        /// fails the result.
        /// </summary>
        private static long SafeFileLength(string path)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists ? info.Length : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Uses public fields instead of properties so they can be passed by ref to Interlocked and
        /// Volatile. Each PrepareAsync or ProcessManualAsync call creates its own instance.
        /// </summary>
        private sealed class Counters
        {
            public int CacheHits;
            public int ManualHits;
            public int Processed;
            public int Failed;
            public int UseOriginal;
            public int AutoFailed;
            public int MagickCalls;
            public string LastBarcode;
        }
    }
}
