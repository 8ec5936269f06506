/*
 * Persists application settings as indented JSON in Data/config.json beside the executable. Load
 * always returns a usable object: a missing, unreadable or corrupt file yields defaults, and null
 * lists are replaced with empty ones. Save swallows every error, so a failed write loses the
 * settings silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace WPFPasterEditor
{
    public class AppConfig
    {
        public string SelectedServer { get; set; } = "🗄️ 逸辰数据库";
        /// <summary>局域网探测到的服务端地址。</summary>
        public string CachedLanServer { get; set; }
        public string PosterFechaMode { get; set; } = "DateRange"; // DateRange 或 Custom
        public string PosterFechaCustomText { get; set; } = "OFERTA ESPECIAL";

        // ==========================================
        // 抓取源配置
        // ==========================================
        public int SourceProfileConfigVersion { get; set; }
        /// <summary>
        /// Load replaces this with an empty list when the JSON holds null, because an explicit null
        /// overrides the initializer.
        /// </summary>
        public List<SourceProfile> SourceProfiles { get; set; } = new List<SourceProfile>();
        public string SelectedSourceProfileId { get; set; }

        // ==========================================
        // 选品窗列配置（按本地配置持久化）
        // ==========================================
        public List<ProductSelectorColumnLayout> ProductSelectorColumnLayouts { get; set; } = new List<ProductSelectorColumnLayout>();

        /// <summary>
        /// Creates the Data folder on first access; if that fails, it falls back to Data under the
        /// current directory without creating it, so a later write there can fail and be ignored by
        /// Save.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                try
                {
                    string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                    if (!Directory.Exists(dataDir))
                        Directory.CreateDirectory(dataDir);
                    return Path.Combine(dataDir, "config.json");
                }
                catch
                {
                    return Path.Combine(Directory.GetCurrentDirectory(), "Data", "config.json");
                }
            }
        }

        public static void Save(AppConfig config)
        {
            if (config == null) return;
            try
            {
                // A null PropertyNamingPolicy writes the PascalCase names; Load reads them
                // case-insensitively, so hand-edited lower-case keys still bind.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = null
                };
                var json = JsonSerializer.Serialize(config, options);
                File.WriteAllText(ConfigPath, json);
            }
            catch (Exception)
            {
                // 保存失败时忽略，不影响主流程
            }
        }

        public static AppConfig Load()
        {
            try
            {
                var path = ConfigPath;
                // A missing file is not an error: defaults are returned, and nothing is written
                // until Save is called.
                if (!File.Exists(path)) return new AppConfig();

                var json = File.ReadAllText(path);
                // Keys absent from the JSON keep their initializer defaults, such as
                // SelectedServer.
                var config = JsonSerializer.Deserialize<AppConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (config == null) return new AppConfig();
                if (config.ProductSelectorColumnLayouts == null)
                    config.ProductSelectorColumnLayouts = new List<ProductSelectorColumnLayout>();
                if (config.SourceProfiles == null)
                    config.SourceProfiles = new List<SourceProfile>();
                return config;
            }
            catch (Exception)
            {
                return new AppConfig();
            }
        }
    }

    public class ProductSelectorColumnLayout
    {
        public string Key { get; set; }
        public int DisplayIndex { get; set; }
        public double Width { get; set; }
    }
}
