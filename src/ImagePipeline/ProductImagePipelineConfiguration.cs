/*
 * Holds the image pipeline settings and a static service locator that lazily builds and shares one
 * configuration, cache manager, pipeline and processing state store. The configuration is read
 * from Data/image-pipeline.json under the app base directory, falling back to defaults when the
 * file is missing or unreadable. The cache uses that configuration, and the pipeline is assembled
 * from the cache, a processor, the concurrency and diagnostics settings and the state store. All
 * getters share one lock. SaveConfiguration writes the new settings and drops the cache and
 * pipeline so they are rebuilt on next access. The barcode helpers trim input and ignore blank
 * barcodes.
 */
using System.IO;
using System.Text.Json;

namespace WPFPasterEditor.ImagePipeline
{
    public sealed class ProductImagePipelineConfiguration
    {
        public int MaxConcurrency { get; set; }

        public int MaxCacheMegabytes { get; set; } = 2048;

        /// <summary>
        /// A zero or negative setting falls back to 2048 MB. The 1024L factors make the math long,
        /// so 2048 gives 2,147,483,648 bytes without overflowing int.
        /// </summary>
        public long MaxCacheBytes => (MaxCacheMegabytes > 0 ? MaxCacheMegabytes : 2048) * 1024L * 1024L;

        public bool Diagnostics { get; set; }

        public bool LosslessWebp { get; set; } = true;

        public string CacheRootOverride { get; set; }
    }

    public static class ProductImageServices
    {
        private static readonly object Sync = new object();
        private static ProductImagePipelineConfiguration _configuration;
        private static ProductImageCacheManager _cache;
        private static ProductImagePipeline _pipeline;
        private static ProductImageProcessingStateStore _state;

        public static ProductImageProcessingStateStore State
        {
            get
            {
                // Every lazy getter locks the same Sync object, so each singleton is created only
                // once even under concurrent first access.
                lock (Sync)
                {
                    if (_state == null)
                    {
                        _state = new ProductImageProcessingStateStore(ProductImageProcessingStateStore.GetDefaultPath());
                    }
                    return _state;
                }
            }
        }

        public static ProductImagePipelineConfiguration Configuration
        {
            get
            {
                lock (Sync)
                {
                    if (_configuration == null)
                    {
                        _configuration = LoadConfiguration();
                    }
                    return _configuration;
                }
            }
        }

        public static ProductImageCacheManager Cache
        {
            get
            {
                lock (Sync)
                {
                    if (_cache == null)
                    {
                        // Configuration is read while Sync is already held; Monitor locks are
                        // reentrant on the same thread, so the nested getter does not block.
                        _cache = CreateCacheManager(Configuration);
                    }
                    return _cache;
                }
            }
        }

        public static ProductImagePipeline Pipeline
        {
            get
            {
                lock (Sync)
                {
                    if (_pipeline == null)
                    {
                        ProductImagePipelineConfiguration configuration = Configuration;
                        // The processor always gets ProcessVersion 1, and the lossless WebP flag
                        // comes from the configuration. The configuration is captured once so
                        // every argument reflects the same settings object.
                        _pipeline = new ProductImagePipeline(
                            Cache,
                            new ProductImageProcessor(new ProductImageProcessorSettings
                            {
                                ProcessVersion = 1,
                                UseLosslessWebp = configuration.LosslessWebp
                            }),
                            configuration.MaxConcurrency,
                            configuration.Diagnostics,
                            State);
                    }
                    return _pipeline;
                }
            }
        }

        public static string GetDefaultCacheRoot()
        {
            return Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Cache", "ProductTransparent");
        }

        public static string GetConfigurationPath()
        {
            return Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Data", "image-pipeline.json");
        }

        public static void InvalidateTransparentCache(string barcode, string reason = null)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            try
            {
                // Any exception from the cache is swallowed, so a failed invalidation leaves stale
                // cached output without surfacing an error.
                Cache.Invalidate(barcode.Trim(), reason);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// 用户主动触发"恢复原图"：强制失效透明缓存，并把 state 存储里对应条目设为 UseOriginal=true。
        /// </summary>
        public static void RestoreOriginal(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            var key = barcode.Trim();
            InvalidateTransparentCache(key, "用户恢复原图");
            // SetUseOriginal already writes the file when the flag changes. The extra Flush writes
            // only if other changes are still pending, such as an earlier MarkAutoFailed waiting
            // on its timer.
            State.SetUseOriginal(key, useOriginal: true);
            State.Flush();
        }

        /// <summary>
        /// 用户主动触发"重新启用自动处理"：清除"使用原图"和自动失败标记，
        /// 让下一次批量任务重新抠图。
        /// </summary>
        public static void EnableAutomaticProcessing(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            var key = barcode.Trim();
            // This does nothing when the barcode has no state entry, for example when it was never
            // marked.
            State.ReEnableAutomaticProcessing(key);
            State.Flush();
        }

        /// <summary>
        /// 用户主动触发"清除图片结果缓存"。只清掉透明缓存，不动 state。
        /// </summary>
        public static void ClearProcessingResults(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            InvalidateTransparentCache(barcode.Trim(), "用户清除图片缓存");
        }

        /// <summary>
        /// 强制把 state 文件落盘，异常忽略。
        /// MarkAutoFailed 本身走 2 秒定时器合并写盘；需要立即生效的场景调用这条 helper。
        /// </summary>
        public static void FlushState()
        {
            try
            {
                State.Flush();
            }
            catch (System.Exception)
            {
            }
        }

        public static void SaveConfiguration(ProductImagePipelineConfiguration configuration)
        {
            if (configuration == null)
            {
                return;
            }

            lock (Sync)
            {
                try
                {
                    string path = GetConfigurationPath();
                    string directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                    File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(configuration, options));
                }
                catch (System.Exception)
                {
                }

                // The in-memory settings are replaced even when the file write failed. Clearing
                // the pipeline and cache forces a rebuild with the new settings on next access,
                // while instances already handed out keep the old ones. The state store is kept.
                _configuration = configuration;
                _pipeline = null;
                _cache = null;
            }
        }

        private static ProductImagePipelineConfiguration LoadConfiguration()
        {
            try
            {
                string path = GetConfigurationPath();
                if (!File.Exists(path))
                {
                    return new ProductImagePipelineConfiguration();
                }

                string json = File.ReadAllText(path);
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Property names match case-insensitively. A JSON null literal, malformed JSON or
                // a read error all produce a default configuration.
                return System.Text.Json.JsonSerializer.Deserialize<ProductImagePipelineConfiguration>(json, options) ?? new ProductImagePipelineConfiguration();
            }
            catch (System.Exception)
            {
                return new ProductImagePipelineConfiguration();
            }
        }

        private static ProductImageCacheManager CreateCacheManager(ProductImagePipelineConfiguration configuration)
        {
            // A blank or whitespace override falls back to Cache/ProductTransparent under the app
            // base directory.
            var cache = new ProductImageCacheManager(string.IsNullOrWhiteSpace(configuration.CacheRootOverride) ? GetDefaultCacheRoot() : configuration.CacheRootOverride, configuration.MaxCacheBytes, new ProductImageMemoryCache());

            try
            {
                // Creation failures are ignored and the manager is returned anyway, so directory
                // problems surface later at use.
                cache.EnsureCreated();
            }
            catch
            {
            }

            return cache;
        }
    }
}
