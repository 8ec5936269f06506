/*
 * Stores product images as files in one flat directory, naming each file from a sanitized barcode,
 * an origin suffix and a kind marker (versioned WebP, manual WebP, or original bytes named by a
 * content signature), and keeps recently read versioned bytes in a bounded in-memory LRU. Writers
 * put bytes into a temp file with a unique name, check its length (and, for WebP, its header),
 * then swap it into place under a lock. Readers check size and header, refresh the file's access
 * time, and for versioned reads try memory before disk. A one-time sweep on the first lookup or
 * statistics call removes stale leftovers, and EnforceLimit trims the least recently used files to
 * the byte budget. Invalidation deletes by file-name prefix and clears the whole memory cache when
 * any file was removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace WPFPasterEditor.ImagePipeline
{
    /// <summary>
    /// 商品图片磁盘缓存管理：版本化 WebP、手工图与原图直通文件的读写、失效与容量治理。
    /// </summary>
    public sealed class ProductImageCacheManager
    {
        /// <summary>
        /// 2147483648 bytes is 2 GiB; it applies when the constructor receives zero or a negative
        /// budget.
        /// </summary>
        public const long DefaultMaxCacheBytes = 2147483648L;
        /// <summary>
        /// EnforceLimit removes temp files older than this; the startup sweep uses a shorter 10
        /// minute cutoff.
        /// </summary>
        private static readonly TimeSpan TempFileMaxAge = TimeSpan.FromHours(2);
        /// <summary>
        /// Touch does not rewrite an access time set within this interval, so a frequently hit file
        /// costs at most one metadata write per hour.
        /// </summary>
        private static readonly TimeSpan TouchInterval = TimeSpan.FromHours(1);

        private readonly string _cacheRoot;
        private readonly long _maxCacheBytes;
        private readonly ProductImageMemoryCache _memoryCache;
        /// <summary>
        /// Stays 0 until the first EnsureStartupSweep claims it through Interlocked, which needs an
        /// int.
        /// </summary>
        private int _startupSweepDone;
        /// <summary>
        /// Serializes the delete-then-move swap in the three write methods of this instance;
        /// readers do not take it.
        /// </summary>
        private readonly object _ioSync = new object();

        /// <summary>
        /// Only the root path is checked; the directory is created later by EnsureCreated, which
        /// the write methods call. A null memory cache is replaced by one with its own defaults.
        /// </summary>
        public ProductImageCacheManager(string cacheRoot, long maxCacheBytes, ProductImageMemoryCache memoryCache)
        {
            if (string.IsNullOrWhiteSpace(cacheRoot))
                throw new ArgumentException("缓存目录不能为空", "cacheRoot");
            _cacheRoot = cacheRoot;
            _maxCacheBytes = maxCacheBytes > 0 ? maxCacheBytes : DefaultMaxCacheBytes;
            _memoryCache = memoryCache ?? new ProductImageMemoryCache();
        }

        public string CacheRoot { get { return _cacheRoot; } }
        public long MaxCacheBytes { get { return _maxCacheBytes; } }
        public ProductImageMemoryCache MemoryCache { get { return _memoryCache; } }

        public void EnsureCreated()
        {
            try
            {
                // Failures are swallowed; if the directory still does not exist, the next
                // File.WriteAllBytes in a write method throws instead.
                if (!Directory.Exists(_cacheRoot))
                    Directory.CreateDirectory(_cacheRoot);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 安全缓存键：barcodeSafe~{origin}（~manual 为手工派生）。
        /// 所有非法文件名字符（含冒号、引号等）编码为下划线；
        /// 超长条码使用稳定哈希。
        /// </summary>
        public static string BuildCacheKey(string barcode, ProductImageOrigin origin, bool manual)
        {
            // Example: barcode " 69:12 " with Lan and manual true gives "69_12~lan~manual".
            string slot = BuildSlot(barcode, origin);
            return manual ? slot + "~manual" : slot;
        }

        /// <summary>不含 v 版本的槽位。</summary>
        public static string BuildSlot(string barcode, ProductImageOrigin origin)
        {
            string suffix;
            // Any origin value other than the two listed maps to "auto".
            switch (origin)
            {
                case ProductImageOrigin.LocalLiteDb:
                    suffix = "local";
                    break;
                case ProductImageOrigin.Lan:
                    suffix = "lan";
                    break;
                default:
                    suffix = "auto";
                    break;
            }
            // SanitizeSegment replaces every '~' in the barcode, so the first '~' in a key always
            // ends the barcode part; Invalidate relies on this.
            return SanitizeSegment(barcode) + "~" + suffix;
        }

        public string GetCacheFilePath(string cacheKey, int version)
        {
            // Example: key "69_12~lan" and version 3 give the file "69_12~lan_v3.webp" under the
            // root. InvariantCulture keeps the digits independent of the current culture.
            return Path.Combine(_cacheRoot, cacheKey + "_v" + version.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".webp");
        }

        public string GetManualFilePath(string cacheKey)
        {
            // Expects the base key without "~manual"; base "69_12~lan" gives
            // "69_12~lan~manual.webp".
            return Path.Combine(_cacheRoot, cacheKey + "~manual.webp");
        }

        public string GetOriginalFilePath(string cacheKey, byte[] originalBytes)
        {
            // The name depends on the content, so the same bytes always map to the same file, and
            // new bytes under the same key get a new file beside the old one.
            string extension = DetectImageExtension(originalBytes);
            return Path.Combine(_cacheRoot, cacheKey + "~original_" + ComputeSignature(originalBytes) + extension);
        }

        /// <summary>
        /// Builds a 16-hex-digit fingerprint: 8 digits of the length, then 8 digits of an FNV-1a
        /// style hash over sampled bytes, the length, and the first and last bytes. Only those
        /// inputs affect the result. A null or empty input returns a fixed string.
        /// </summary>
        public static string ComputeSignature(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return "0000000000000000";

            unchecked
            {
                uint hash = 2166136261U;
                // Example: 6400 bytes give step 100, so offsets 0, 100, …, 6300 (64 bytes) are
                // hashed; inputs under 128 bytes hash every byte.
                int step = Math.Max(1, bytes.Length / 64);
                for (int i = 0; i < bytes.Length; i += step)
                {
                    hash ^= bytes[i];
                    hash *= 16777619U;
                }
                hash ^= (uint)bytes.Length;
                hash *= 16777619U;
                // The last byte may be skipped by the stepping, so both ends are folded in
                // explicitly.
                hash ^= ((uint)bytes[bytes.Length - 1] << 8) | bytes[0];
                hash *= 16777619U;
                // Because the length is part of the string, inputs of different lengths never
                // share a signature.
                return ((uint)bytes.Length).ToString("x8", CultureInfo.InvariantCulture) +
                       hash.ToString("x8", CultureInfo.InvariantCulture);
            }
        }

        public static string DetectImageExtension(byte[] bytes)
        {
            // At least 12 bytes are required because the WebP test reads offsets 8 to 11. Short or
            // unrecognized data gets ".img", which EnforceLimit still counts as a cache file.
            if (bytes == null || bytes.Length < 12)
                return ".img";
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                return ".png";
            if (bytes[0] == 0xFF && bytes[1] == 0xD8)
                return ".jpg";
            if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
                return ".gif";
            if (bytes[0] == 0x42 && bytes[1] == 0x4D)
                return ".bmp";
            if (bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
                bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
                return ".webp";
            return ".img";
        }

        /// <summary>
        /// Trims the value, replaces '~', control characters, path and wildcard characters, '+' and
        /// '%' with '_', then strips leading and trailing dots and spaces. Blank input, or a result
        /// that is empty after stripping, becomes "unknown". Example: " A:B. " becomes "A_B".
        /// </summary>
        private static string SanitizeSegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "unknown";
            StringBuilder sb = new StringBuilder(value.Length);
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                bool bad = c == '~' || c < 0x20 ||
                    c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' ||
                    c == '"' || c == '<' || c == '>' || c == '|' || c == '+' || c == '%';
                sb.Append(bad ? '_' : c);
            }
            // Dots and spaces at the ends are stripped because Windows drops trailing ones from
            // file names, so the stored name would not match the key.
            string result = sb.ToString().Trim('.', ' ');
            if (result.Length == 0)
                result = "unknown";
            // Example: a 100-character result becomes its first 64 characters, '_' and 8 hex
            // digits, 73 characters in all; the hash covers the full string, so long codes sharing
            // a prefix stay apart.
            if (result.Length > 80)
                result = result.Substring(0, 64) + "_" + StableHash(result);
            return result;
        }

        /// <summary>
        /// FNV-1a over UTF-16 code units. Unlike string.GetHashCode, the value is the same in every
        /// process, so names built from it stay valid across restarts.
        /// </summary>
        private static string StableHash(string value)
        {
            unchecked
            {
                uint hash = 2166136261U;
                string text = value ?? string.Empty;
                foreach (char c in text)
                {
                    hash ^= c;
                    hash *= 16777619U;
                }
                return hash.ToString("x8", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Runs the one-time sweep before the first lookup. Returns only a file of at least 64
        /// bytes with a WebP header; a file with the wrong header is deleted as a side effect.
        /// </summary>
        public bool TryGetCachedFile(string cacheKey, int version, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(cacheKey))
                return false;
            EnsureStartupSweep();
            string candidate = GetCacheFilePath(cacheKey, version);
            if (!IsUsableCacheFile(candidate))
                return false;
            // Refreshing the access time keeps a hit file at the recent end of EnforceLimit's
            // ordering.
            Touch(candidate);
            path = candidate;
            return true;
        }

        /// <summary>
        /// Same checks as TryGetCachedFile for the unversioned manual file; the memory cache is not
        /// consulted here.
        /// </summary>
        public bool TryGetManualFile(string baseCacheKey, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(baseCacheKey))
                return false;
            EnsureStartupSweep();
            string candidate = GetManualFilePath(baseCacheKey);
            if (!IsUsableCacheFile(candidate))
                return false;
            Touch(candidate);
            path = candidate;
            return true;
        }

        public bool TryReadBytes(string cacheKey, int version, out byte[] bytes)
        {
            bytes = null;
            // The memory key matches the file-name stem, so the entry stored by WriteCacheFile is
            // found here.
            string memoryKey = cacheKey + "_v" + version.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A memory hit returns without touching the disk, so the file's access time is not
            // refreshed.
            if (_memoryCache.TryGet(memoryKey, out bytes))
                return true;
            string path;
            if (!TryGetCachedFile(cacheKey, version, out path))
                return false;
            try
            {
                bytes = File.ReadAllBytes(path);
                // An empty file counts as a miss and is not stored in memory.
                if (bytes == null || bytes.Length == 0)
                {
                    bytes = null;
                    return false;
                }
                _memoryCache.Set(memoryKey, bytes);
                return true;
            }
            catch (Exception)
            {
                bytes = null;
                return false;
            }
        }

        /// <summary>
        /// Content-addressed: an existing file of at least 64 bytes is returned without rewriting.
        /// The WebP check is skipped because these files keep their own format. Unlike the readers,
        /// it throws on empty input and on write failure.
        /// </summary>
        public string GetOrCreateOriginalFile(string cacheKey, byte[] originalBytes)
        {
            if (originalBytes == null || originalBytes.Length == 0)
                throw new ArgumentException("原始图片数据不能为空", "originalBytes");
            EnsureCreated();
            string path = GetOriginalFilePath(cacheKey, originalBytes);
            if (IsUsableFile(path))
                return path;

            // A new GUID per call keeps concurrent writers of the same target from sharing a temp
            // file.
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(tempPath, originalBytes);
                FileInfo input = new FileInfo(tempPath);
                // A short write is caught here, before the existing file is replaced.
                if (!input.Exists || input.Length != originalBytes.Length)
                    throw new IOException("原图直通文件写入不完整");
                lock (_ioSync)
                {
                    // The old file is deleted first because File.Move(string, string) throws when
                    // the destination exists.
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(tempPath, path);
                }
            }
            catch
            {
                // The temp file is removed on any failure, and throw; rethrows the original
                // exception with its stack trace.
                TryDelete(tempPath);
                throw;
            }
            return path;
        }

        /// <summary>
        /// Applies the same 64-byte floor as IsUsableCacheFile, without any content check.
        /// </summary>
        private static bool IsUsableFile(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                return info.Exists && info.Length >= 64;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 原子写入缓存文件（临时文件 + Move）：
        /// 换图时可覆盖同版本文件，临时文件带 GUID，杜绝换图瞬间读旧/写空/并发覆盖。
        /// </summary>
        public string WriteCacheFile(string cacheKey, int version, byte[] bytes)
        {
            // Follows the same temp-file, verify and swap sequence as GetOrCreateOriginalFile,
            // adding a WebP header check.
            if (bytes == null || bytes.Length == 0)
                throw new ArgumentException("缓存内容不能为空", "bytes");
            EnsureCreated();
            string path = GetCacheFilePath(cacheKey, version);
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(tempPath, bytes);
                FileInfo info = new FileInfo(tempPath);
                if (!info.Exists || info.Length != bytes.Length)
                    throw new IOException("缓存写入不完整");
                // 用文件实际内容做 WebP 魔数校验，编码器产出损坏文件时拒绝发布
                if (!LooksLikeWebp(tempPath))
                    throw new IOException("缓存内容不是有效 WebP");
                lock (_ioSync)
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(tempPath, path);
                }
            }
            catch
            {
                TryDelete(tempPath);
                throw;
            }
            // Memory is updated only after the file is in place, so a later TryReadBytes for this
            // version hits memory with the same bytes.
            _memoryCache.Set(cacheKey + "_v" + version.ToString(System.Globalization.CultureInfo.InvariantCulture), bytes);
            return path;
        }

        /// <summary>
        /// Same sequence as WriteCacheFile, for the unversioned manual file of a base key.
        /// </summary>
        public string WriteManualFile(string cacheKey, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                throw new ArgumentException("缓存内容不能为空", "bytes");
            EnsureCreated();
            string path = GetManualFilePath(cacheKey);
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(tempPath, bytes);
                FileInfo info = new FileInfo(tempPath);
                if (!info.Exists || info.Length != bytes.Length)
                    throw new IOException("缓存写入不完整");
                if (!LooksLikeWebp(tempPath))
                    throw new IOException("缓存内容不是有效 WebP");
                lock (_ioSync)
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(tempPath, path);
                }
            }
            catch
            {
                TryDelete(tempPath);
                throw;
            }
            // Stored under base key + "~manual", the same stem as the manual file name.
            _memoryCache.Set(cacheKey + "~manual", bytes);
            return path;
        }

        /// <summary>
        /// 按条码前缀(精确首段比较)失效该条码的全部缓存文件与临时文件。
        /// </summary>
        public void Invalidate(string barcode, string reason = null)
        {
            if (string.IsNullOrWhiteSpace(barcode))
                return;
            // A slot such as "69_12~" matches every origin, every versioned, manual and original
            // file, and in-progress temp files of that barcode. The trailing '~' keeps "69_12"
            // from matching "69_123~…".
            string slot = SanitizeSegment(barcode) + "~";
            InvalidateByPrefix(slot);
        }

        /// <summary>
        /// 按给定缓存键精确失效(含全部 _v 版本)。
        /// </summary>
        public int InvalidateCacheKey(string cacheKey)
        {
            if (string.IsNullOrWhiteSpace(cacheKey))
                return 0;
            // The "_v" suffix limits deletion to versioned files; the manual and original files of
            // the same key do not match.
            return InvalidateByPrefix(cacheKey + "_v");
        }

        /// <summary>
        /// Names are compared case-insensitively, and only successful deletes are counted. An
        /// enumeration error stops the loop silently and keeps the count so far. Memory is cleared
        /// as a whole because its keys are not tracked per file.
        /// </summary>
        private int InvalidateByPrefix(string prefix)
        {
            int removed = 0;
            try
            {
                if (!Directory.Exists(_cacheRoot))
                    return 0;
                foreach (string file in Directory.EnumerateFiles(_cacheRoot))
                {
                    if (Path.GetFileName(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && TryDelete(file))
                        removed++;
                }
            }
            catch (Exception) { }
            if (removed > 0)
                _memoryCache.Clear();
            return removed;
        }

        /// <summary>
        /// Deletes every file in the root, including temp files of writes in progress. The memory
        /// cache is cleared even if some deletions fail.
        /// </summary>
        public void ClearAll()
        {
            try
            {
                if (Directory.Exists(_cacheRoot))
                {
                    foreach (string file in Directory.EnumerateFiles(_cacheRoot))
                        TryDelete(file);
                }
            }
            catch (Exception) { }
            _memoryCache.Clear();
        }

        /// <summary>
        /// Sweeps first so leftovers do not inflate the totals. Every file not ending in ".tmp" is
        /// counted, including extensions that EnforceLimit ignores.
        /// </summary>
        public ProductImageCacheStatistics GetStatistics(int algorithmVersion)
        {
            EnsureStartupSweep();
            ProductImageCacheStatistics stats = new ProductImageCacheStatistics();
            stats.CacheRoot = _cacheRoot;
            stats.MaxBytes = _maxCacheBytes;
            stats.AlgorithmVersion = algorithmVersion;
            stats.MemoryCacheItems = _memoryCache.Count;
            stats.MemoryCacheBytes = _memoryCache.TotalBytes;
            try
            {
                if (!Directory.Exists(_cacheRoot))
                    return stats;
                foreach (string file in Directory.EnumerateFiles(_cacheRoot))
                {
                    if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        FileInfo info = new FileInfo(file);
                        stats.FileCount++;
                        stats.TotalBytes += info.Length;
                    }
                    catch { }
                }
            }
            catch (Exception) { }
            return stats;
        }

        /// <summary>
        /// Works in one scan followed by a trim. The scan deletes stale temp files and broken files
        /// and collects valid image files. If their total exceeds the budget, files are deleted
        /// oldest-used first.
        /// </summary>
        public ProductImageCacheCleanupResult EnforceLimit()
        {
            ProductImageCacheCleanupResult result = new ProductImageCacheCleanupResult();
            try
            {
                if (!Directory.Exists(_cacheRoot))
                    return result;

                List<CacheEntry> files = new List<CacheEntry>();
                long total = 0;
                foreach (string file in Directory.EnumerateFiles(_cacheRoot))
                {
                    string name = Path.GetFileName(file);
                    bool isTemp = name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
                    FileInfo info;
                    try
                    {
                        info = new FileInfo(file);
                        if (!info.Exists)
                            continue;
                    }
                    catch
                    {
                        continue;
                    }
                    if (isTemp)
                    {
                        // Stale temp files count as invalid and add to RemovedBytes, but not to
                        // RemovedFiles.
                        if (DateTime.UtcNow - info.LastWriteTimeUtc > TempFileMaxAge && TryDelete(file))
                        {
                            result.InvalidFilesRemoved++;
                            result.RemovedBytes += info.Length;
                        }
                        continue;
                    }
                    // Files with other extensions, such as ".failed", are neither counted toward
                    // the total nor deleted here.
                    if (!name.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) &&
                        !name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) &&
                        !name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) &&
                        !name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) &&
                        !name.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) &&
                        !name.EndsWith(".img", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // 仅 .webp 文件校验魔数，原图直通文件只校验长度
                    bool verifiedWebp = name.EndsWith(".webp", StringComparison.OrdinalIgnoreCase);
                    // Zero-length files and ".webp" files without a WebP header are removed and
                    // count toward both counters.
                    if (info.Length <= 0 || (verifiedWebp && !LooksLikeWebp(file)))
                    {
                        if (TryDelete(file))
                        {
                            result.InvalidFilesRemoved++;
                            result.RemovedFiles++;
                            result.RemovedBytes += info.Length;
                        }
                        continue;
                    }
                    total += info.Length;
                    files.Add(new CacheEntry
                    {
                        Path = file,
                        Size = info.Length,
                        LastUsedUtc = GetLastUsedUtc(info)
                    });
                }

                // Example: with the 2 GiB default and 2.1 GiB of valid files, roughly 0.1 GiB of
                // the oldest files are deleted below.
                if (total <= _maxCacheBytes)
                    return result;

                // Sorts ascending by last use, so the least recently used files come first.
                files.Sort((a, b) => a.LastUsedUtc.CompareTo(b.LastUsedUtc));
                foreach (CacheEntry entry in files)
                {
                    if (total <= _maxCacheBytes)
                        break;
                    // A failed delete leaves the total unchanged, so the loop moves on to the next
                    // file.
                    if (TryDelete(entry.Path))
                    {
                        total -= entry.Size;
                        result.RemovedFiles++;
                        result.RemovedBytes += entry.Size;
                    }
                }
                if (result.RemovedFiles > 0)
                    _memoryCache.Clear();
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Uses the later of access and write time, so a freshly written file counts as recently
        /// used even if its access time is older.
        /// </summary>
        private static DateTime GetLastUsedUtc(FileInfo info)
        {
            DateTime access = info.LastAccessTimeUtc;
            DateTime write = info.LastWriteTimeUtc;
            return access > write ? access : write;
        }

        /// <summary>
        /// The flag is claimed before the work starts, so concurrent callers return at once without
        /// waiting, and a failed sweep is never retried.
        /// </summary>
        private void EnsureStartupSweep()
        {
            if (Interlocked.CompareExchange(ref _startupSweepDone, 1, 0) != 0)
                return;
            try
            {
                if (!Directory.Exists(_cacheRoot))
                    return;
                // Paths are collected first and deleted after enumeration has finished.
                List<string> toDelete = new List<string>();
                foreach (string file in Directory.EnumerateFiles(_cacheRoot))
                {
                    string name = Path.GetFileName(file);
                    if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            FileInfo info = new FileInfo(file);
                            // Ten minutes, much shorter than EnforceLimit's two hours, because
                            // this runs only once per instance.
                            if (DateTime.UtcNow - info.LastWriteTimeUtc > TimeSpan.FromMinutes(10))
                                toDelete.Add(file);
                        }
                        catch { }
                    }
                    else if (name.EndsWith(".failed", StringComparison.OrdinalIgnoreCase))
                    {
                        toDelete.Add(file);
                    }
                    else if (name.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            FileInfo info = new FileInfo(file);
                            if (info.Length <= 0)
                                toDelete.Add(file);
                        }
                        catch { toDelete.Add(file); }
                    }
                }
                foreach (string file in toDelete)
                    TryDelete(file);
                if (toDelete.Count > 0)
                    _memoryCache.Clear();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A file under 64 bytes is a miss but is kept. A file with a wrong header is deleted so
        /// the next write can replace it.
        /// </summary>
        private static bool IsUsableCacheFile(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists || info.Length < 64)
                    return false;
                // 头 12 字节不是 WebP 的缓存文件删除并返回 MISS
                if (LooksLikeWebp(path))
                    return true;
                TryDelete(path);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the first 12 bytes and compares the WebP container fields. The loop is needed
        /// because FileStream.Read may return fewer bytes than requested. FileShare.ReadWrite lets
        /// the check run while another stream has the file open. Any failure returns false.
        /// </summary>
        internal static bool LooksLikeWebp(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] header = new byte[12];
                    int offset = 0;
                    while (offset < header.Length)
                    {
                        int read = fs.Read(header, offset, header.Length - offset);
                        if (read <= 0)
                            break;
                        offset += read;
                    }
                    if (offset < 12)
                        return false;
                    return header[0] == 0x52 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x46 &&
                           header[8] == 0x57 && header[9] == 0x45 && header[10] == 0x42 && header[11] == 0x50;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the access time only if it is at least TouchInterval old; every error is ignored.
        /// </summary>
        private static void Touch(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists)
                    return;
                if (DateTime.UtcNow - info.LastAccessTimeUtc < TouchInterval)
                    return;
                File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when this call removed an existing file, so callers count real
        /// removals; a missing file or an error gives false.
        /// </summary>
        private static bool TryDelete(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return false;
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A snapshot of size and last use taken during EnforceLimit's scan.
        /// </summary>
        private sealed class CacheEntry
        {
            public string Path;
            public long Size;
            public DateTime LastUsedUtc;
        }
    }

    /// <summary>
    /// 进程级内存缓存（LRU）：减少高频磁盘读取。
    /// </summary>
    public sealed class ProductImageMemoryCache
    {
        private readonly int _maxItems;
        private readonly long _maxBytes;
        private readonly object _sync = new object();
        /// <summary>
        /// Keys are compared ordinally, so keys differing only in case are separate entries, unlike
        /// the case-insensitive file-name matching.
        /// </summary>
        private readonly Dictionary<string, byte[]> _items = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        /// <summary>
        /// Keys ordered by use, with the most recent first; it holds the same key set as _items.
        /// </summary>
        private readonly LinkedList<string> _order = new LinkedList<string>();
        /// <summary>
        /// Sum of the lengths of the stored arrays, kept in step with _items under _sync.
        /// </summary>
        private long _totalBytes;

        /// <summary>
        /// Defaults to 96 items and 32 MiB.
        /// </summary>
        public ProductImageMemoryCache()
            : this(96, 32L * 1024 * 1024)
        {
        }

        /// <summary>
        /// Non-positive limits fall back to the same defaults.
        /// </summary>
        public ProductImageMemoryCache(int maxItems, long maxBytes)
        {
            _maxItems = maxItems > 0 ? maxItems : 96;
            _maxBytes = maxBytes > 0 ? maxBytes : 32L * 1024 * 1024;
        }

        public int Count
        {
            get
            {
                lock (_sync)
                    return _items.Count;
            }
        }

        public long TotalBytes
        {
            get
            {
                lock (_sync)
                    return _totalBytes;
            }
        }

        /// <summary>
        /// A hit moves the key to the front. LinkedList.Remove(string) searches linearly, so the
        /// cost grows with the item count.
        /// </summary>
        public bool TryGet(string key, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrEmpty(key))
                return false;
            lock (_sync)
            {
                if (!_items.TryGetValue(key, out bytes))
                    return false;
                _order.Remove(key);
                _order.AddFirst(key);
                return true;
            }
        }

        /// <summary>
        /// Replacing a key first subtracts the old array's length and removes its entry.
        /// </summary>
        public void Set(string key, byte[] bytes)
        {
            if (string.IsNullOrEmpty(key) || bytes == null || bytes.Length == 0)
                return;
            lock (_sync)
            {
                byte[] old;
                if (_items.TryGetValue(key, out old))
                {
                    _totalBytes -= old.Length;
                    _items.Remove(key);
                    _order.Remove(key);
                }
                // A single entry may use at most a quarter of the byte budget. With the 32 MiB
                // default, items over 8 MiB are not cached, and an older entry under the key is gone.
                if (bytes.Length > _maxBytes / 4)
                    return;
                _items[key] = bytes;
                _order.AddFirst(key);
                _totalBytes += bytes.Length;
                // Example: with 96 entries already stored, adding a 97th evicts the least recently
                // used key at the end of the list.
                while (_items.Count > _maxItems || _totalBytes > _maxBytes)
                {
                    LinkedListNode<string> last = _order.Last;
                    // Guard for an empty list, so a bookkeeping mismatch cannot loop forever.
                    if (last == null)
                        return;
                    _order.RemoveLast();
                    byte[] removed;
                    if (_items.TryGetValue(last.Value, out removed))
                    {
                        _totalBytes -= removed.Length;
                        _items.Remove(last.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Resets all three structures together under the lock, so the count and the byte total
        /// stay consistent.
        /// </summary>
        public void Clear()
        {
            lock (_sync)
            {
                _items.Clear();
                _order.Clear();
                _totalBytes = 0;
            }
        }
    }
}
