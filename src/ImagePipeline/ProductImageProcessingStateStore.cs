/*
 * Persists two per-barcode processing flags in a JSON file, a use-original choice and the
 * processor version at which automatic processing failed. Entries live in a case-insensitive
 * dictionary guarded by _sync and are loaded once in the constructor. Each change marks the store
 * dirty and restarts a one-shot timer. User actions also write at once through FlushNow, which
 * takes _writeSync first, copies the map under _sync, then writes outside it. Entries whose flags
 * are both back to defaults are removed. Dispose stops the timer and performs a final write.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace WPFPasterEditor.ImagePipeline
{
    /// <summary>
    /// 商品图片处理状态：与图片结果缓存分离。
    ///
    /// 每个条码只记录两个开关：
    /// - <c>UseOriginal</c>：用户明确说"不抠图"。
    /// - <c>AutoFailedVersion</c>：后台自动处理失败时记录的版本号。
    ///
    /// 改动后 2 秒内合并落盘；用户动作（设原图 / 重新启用 / 清除失败）立即落盘。
    /// </summary>
    public sealed class ProductImageProcessingStateStore : IProductImageProcessingPolicy, System.IDisposable
    {
        private static readonly System.TimeSpan FlushDelay = System.TimeSpan.FromSeconds(2);

        private readonly object _sync = new object();
        private readonly string _path;
        /// <summary>
        /// Lookups ignore case, so "abc" and "ABC" share one entry.
        /// </summary>
        private readonly Dictionary<string, StateEntry> _entries = new Dictionary<string, StateEntry>(System.StringComparer.OrdinalIgnoreCase);
        private System.Threading.Timer _flushTimer;
        /// <summary>
        /// Set by every change and cleared only when FlushNow takes a snapshot; a failed write sets
        /// it again so the next flush retries.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// After disposal, changes still mark the store dirty, but no new timer is created.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Serializes file writes so snapshots reach disk in the order they were taken.
        /// </summary>
        private readonly object _writeSync = new object();

        public ProductImageProcessingStateStore(string path)
        {
            // Load runs synchronously here, and any read or parse failure leaves the store empty
            // instead of throwing.
            _path = path ?? throw new System.ArgumentNullException(nameof(path));
            Load();
        }

        public static string GetDefaultPath()
        {
            return Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Data", "image-processing-state.json");
        }

        public string FilePath => _path;

        public int Count
        {
            get
            {
                lock (_sync)
                {
                    return _entries.Count;
                }
            }
        }

        public bool IsUseOriginal(string barcode)
        {
            string key = Normalize(barcode);
            if (key == null)
            {
                return false;
            }

            lock (_sync)
            {
                return _entries.TryGetValue(key, out StateEntry entry) && entry.UseOriginal;
            }
        }

        public int GetAutoFailedVersion(string barcode)
        {
            string key = Normalize(barcode);
            if (key == null)
            {
                return 0;
            }

            lock (_sync)
            {
                return _entries.TryGetValue(key, out StateEntry entry) ? entry.AutoFailedVersion : 0;
            }
        }

        public void MarkAutoFailed(string barcode, int version)
        {
            string key = Normalize(barcode);
            // Version 0 is the "not failed" value, so zero or negative versions are ignored rather
            // than stored.
            if (key == null || version <= 0)
            {
                return;
            }

            lock (_sync)
            {
                StateEntry entry = GetOrCreateEntry(key);
                // Re-marking the same version is a no-op, so repeated failures at one version
                // cause no extra writes.
                if (entry.AutoFailedVersion == version)
                {
                    return;
                }

                entry.AutoFailedVersion = version;
                MarkDirtyAndScheduleFlush();
            }
        }

        public void ClearAutoFailed(string barcode)
        {
            string key = Normalize(barcode);
            if (key == null)
            {
                return;
            }

            bool flushNow = false;
            lock (_sync)
            {
                // Nothing to clear when the barcode is unknown or already at 0, so no write
                // happens.
                if (!_entries.TryGetValue(key, out StateEntry entry) || entry.AutoFailedVersion == 0)
                {
                    return;
                }

                entry.AutoFailedVersion = 0;
                RemoveIfEmpty(key, entry);
                MarkDirtyAndScheduleFlush();
                flushNow = true;
            }

            // FlushNow takes _writeSync and then _sync, so it is called after leaving _sync to
            // keep the same lock order as the timer callback. The timer scheduled above later
            // finds nothing dirty and returns.
            if (flushNow)
            {
                FlushNow();
            }
        }

        public void SetUseOriginal(string barcode, bool useOriginal)
        {
            string key = Normalize(barcode);
            if (key == null)
            {
                return;
            }

            bool flushNow = false;
            lock (_sync)
            {
                StateEntry entry = GetOrCreateEntry(key);
                // An unchanged flag returns early without writing. For a barcode already true,
                // setting true again does nothing.
                if (entry.UseOriginal == useOriginal)
                {
                    return;
                }

                entry.UseOriginal = useOriginal;
                // Turning use-original off also clears the failure version, so the barcode goes
                // back to automatic processing.
                if (!useOriginal)
                {
                    entry.AutoFailedVersion = 0;
                }

                RemoveIfEmpty(key, entry);
                MarkDirtyAndScheduleFlush();
                flushNow = true;
            }

            if (flushNow)
            {
                FlushNow();
            }
        }

        public void ReEnableAutomaticProcessing(string barcode)
        {
            string key = Normalize(barcode);
            if (key == null)
            {
                return;
            }

            bool flushNow = false;
            lock (_sync)
            {
                // Unknown barcodes have nothing to re-enable. For known ones both flags reset, so
                // the entry is always removed before the write.
                if (!_entries.TryGetValue(key, out StateEntry entry))
                {
                    return;
                }

                entry.UseOriginal = false;
                entry.AutoFailedVersion = 0;
                RemoveIfEmpty(key, entry);
                MarkDirtyAndScheduleFlush();
                flushNow = true;
            }

            if (flushNow)
            {
                FlushNow();
            }
        }

        public void GetState(string barcode, out bool useOriginal, out int autoFailedVersion)
        {
            // Outputs default to false and 0 for blank or unknown barcodes.
            useOriginal = false;
            autoFailedVersion = 0;
            string key = Normalize(barcode);
            if (key == null)
            {
                return;
            }

            lock (_sync)
            {
                if (!_entries.TryGetValue(key, out StateEntry entry))
                {
                    return;
                }

                useOriginal = entry.UseOriginal;
                autoFailedVersion = entry.AutoFailedVersion;
            }
        }

        public void CountStates(out int useOriginalCount, out int autoFailedCount)
        {
            useOriginalCount = 0;
            autoFailedCount = 0;

            lock (_sync)
            {
                foreach (StateEntry entry in _entries.Values)
                {
                    if (entry.UseOriginal)
                    {
                        useOriginalCount++;
                    }
                    // An entry with both flags set is counted in both totals.
                    if (entry.AutoFailedVersion > 0)
                    {
                        autoFailedCount++;
                    }
                }
            }
        }

        private static string Normalize(string barcode)
        {
            // Blank input maps to null, which makes every public method a no-op for it; other keys
            // are trimmed, so " 123 " and "123" match.
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return null;
            }

            return barcode.Trim();
        }

        private StateEntry GetOrCreateEntry(string key)
        {
            if (!_entries.TryGetValue(key, out StateEntry entry))
            {
                entry = new StateEntry();
                _entries[key] = entry;
            }

            return entry;
        }

        private void RemoveIfEmpty(string key, StateEntry entry)
        {
            // Keeps only entries that carry at least one non-default flag, which keeps the file
            // from growing.
            if (entry != null && entry.IsEmpty)
            {
                _entries.Remove(key);
            }
        }

        private void MarkDirtyAndScheduleFlush()
        {
            _dirty = true;
            if (_disposed)
            {
                return;
            }

            if (_flushTimer == null)
            {
                // The timer fires once, since its period is infinite, and Change restarts the
                // delay. Changes at 0 s and 1.5 s therefore produce one write at about 3.5 s. The
                // callback runs Flush on a thread-pool thread.
                _flushTimer = new System.Threading.Timer(_ => Flush(), null, FlushDelay, System.Threading.Timeout.InfiniteTimeSpan);
            }
            else
            {
                _flushTimer.Change(FlushDelay, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return;
                }

                string text = File.ReadAllText(_path);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var raw = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, StateEntry>>(text, options);
                if (raw == null)
                {
                    return;
                }

                foreach (KeyValuePair<string, StateEntry> pair in raw)
                {
                    // Null values and blank keys are skipped. Keys are trimmed before insertion
                    // into the case-insensitive map, so " A " and "a" collapse into one entry and
                    // the later one wins.
                    if (pair.Value == null || string.IsNullOrWhiteSpace(pair.Key))
                    {
                        continue;
                    }

                    string key = pair.Key.Trim();
                    _entries[key] = pair.Value;
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void Flush()
        {
            FlushNow();
        }

        private void FlushNow()
        {
            lock (_writeSync)
            {
                Dictionary<string, StateEntry> snapshot = null;
                lock (_sync)
                {
                    // A clean store skips the disk write, which makes a redundant Flush cheap.
                    if (!_dirty)
                    {
                        return;
                    }

                    // The map is copied and _dirty cleared under _sync, so serialization and file
                    // I/O run without blocking readers and writers of the flags.
                    snapshot = new Dictionary<string, StateEntry>(_entries, System.StringComparer.OrdinalIgnoreCase);
                    _dirty = false;
                }

                try
                {
                    string directory = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // The full JSON is written to a .tmp sibling first and then moved over the
                    // target, so the target is never replaced by a partially written file.
                    string tempPath = _path + ".tmp";
                    File.WriteAllText(tempPath, System.Text.Json.JsonSerializer.Serialize(snapshot, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                    if (File.Exists(_path))
                    {
                        File.Delete(_path);
                    }

                    File.Move(tempPath, _path);
                }
                catch (System.Exception)
                {
                    lock (_sync)
                    {
                        // Marking dirty again lets a later flush retry the failed write.
                        _dirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// 进程结束前补最后一次落盘，避免 AutoFailedVersion / UseOriginal 丢失。
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                if (_flushTimer != null)
                {
                    _flushTimer.Dispose();
                    _flushTimer = null;
                }
            }

            // The timer is stopped under the lock so no callback is scheduled after this point;
            // the final write then runs outside _sync, as FlushNow requires.
            Flush();
        }

        /// <summary>
        /// 商品图片处理状态：只知道"是不是手动设原图"和"是不是后台自动失败过"。
        /// 任何 entry 两个字段都恢复默认（UseOriginal=false && AutoFailedVersion=0）时
        /// 整条 key 自动从文件里删除，文件不会无限长。
        /// </summary>
        private sealed class StateEntry
        {
            public bool UseOriginal { get; set; }

            public int AutoFailedVersion { get; set; }

            public bool IsEmpty => !UseOriginal && AutoFailedVersion == 0;
        }
    }
}
