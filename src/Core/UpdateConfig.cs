/*
 * Describes the update manifest that UpdateConfigLoader reads with System.Text.Json. A root object
 * holds the manifest version plus separate sections for the product database, four ZIP modules
 * (templates, template images, content and prinoroDatabase) and the app installer. These classes
 * carry data only. Their JSON names come from the JsonPropertyName attributes, which
 * Newtonsoft.Json, also used in this namespace, does not read.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace WPFPasterEditor.Core
{
    /// <summary>
    /// Root of the manifest; any section missing from the JSON stays null.
    /// </summary>
    public class UpdateConfig
    {
        [JsonPropertyName("version")]
        public string Version { get; set; }

        /// <summary>
        /// Kept as the raw string from the manifest; it is never parsed as a date here.
        /// </summary>
        [JsonPropertyName("last_update")]
        public string LastUpdate { get; set; }

        [JsonPropertyName("database")]
        public DatabaseConfig Database { get; set; }

        [JsonPropertyName("templates")]
        public ZipModuleConfig Templates { get; set; }

        [JsonPropertyName("template_images")]
        public ZipModuleConfig TemplateImages { get; set; }

        [JsonPropertyName("content")]
        public ZipModuleConfig Content { get; set; }

        /// <summary>
        /// Unlike the other snake_case keys, this one is camelCase. Case-insensitive loading
        /// tolerates letter case but not underscores, so the key must match exactly apart from
        /// case.
        /// </summary>
        [JsonPropertyName("prinoroDatabase")]
        public ZipModuleConfig PrinoroDatabase { get; set; }

        [JsonPropertyName("app")]
        public AppModuleConfig App { get; set; }
    }

    /// <summary>update.json 的 app：主程序安装包（url 为目录或直接的 .exe）。</summary>
    public class AppModuleConfig
    {
        [JsonPropertyName("version")] public string Version { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; }
        [JsonPropertyName("entry")] public string Entry { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; }
    }

    /// <summary>ZIP 资源模块（模板、模板图片、内容资源、逸辰数据库）：全量包加增量包。</summary>
    public class ZipModuleConfig
    {
        [JsonPropertyName("version")] public string Version { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; }
        [JsonPropertyName("file")] public string File { get; set; }
        [JsonPropertyName("target_dir")] public string TargetDir { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; }
        [JsonPropertyName("full_version")] public string FullVersion { get; set; }
        [JsonPropertyName("full_file")] public string FullFile { get; set; }
        /// <summary>
        /// Defaults to true when the key is absent, because the deserializer only assigns
        /// properties that appear in the JSON.
        /// </summary>
        [JsonPropertyName("overwrite")] public bool Overwrite { get; set; } = true;
        [JsonPropertyName("patches")] public ZipPatchConfig[] Patches { get; set; }
    }

    public class ZipPatchConfig
    {
        [JsonPropertyName("version")] public string Version { get; set; }
        [JsonPropertyName("file")] public string File { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; }
        /// <summary>null 时沿用模块的 overwrite。</summary>
        [JsonPropertyName("overwrite")] public bool? Overwrite { get; set; }
    }

    /// <summary>LiteDB 产品数据库：target 为本地文件名，full_* 为整库包，patches 为合并用的增量库。</summary>
    public class DatabaseConfig
    {
        [JsonPropertyName("version")] public string Version { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; }
        [JsonPropertyName("target")] public string Target { get; set; }
        [JsonPropertyName("file")] public string File { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; }
        [JsonPropertyName("full_version")] public string FullVersion { get; set; }
        [JsonPropertyName("full_file")] public string FullFile { get; set; }
        /// <summary>
        /// Null when the manifest has no patches key.
        /// </summary>
        [JsonPropertyName("patches")] public DatabasePatchConfig[] Patches { get; set; }
    }

    /// <summary>
    /// Database patches carry no overwrite flag, unlike ZIP module patches.
    /// </summary>
    public class DatabasePatchConfig
    {
        [JsonPropertyName("version")] public string Version { get; set; }
        [JsonPropertyName("file")] public string File { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; }
    }
}
