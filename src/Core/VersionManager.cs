/*
 * Stores the installed version string for each module as a LocalVersion and reads or writes it as
 * indented JSON in version.json next to the application, using Newtonsoft.Json.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace WPFPasterEditor.Core
{
    /// <summary>
    /// 本地版本信息模型
    /// </summary>
    public class LocalVersion
    {
        public string Database { get; set; }
        public string Templates { get; set; }
        public string Images { get; set; }
        public string Content { get; set; }
        public string PrinoroDatabase { get; set; }
        public string App { get; set; }
    }

    /// <summary>
    /// 版本管理器：负责读取和保存本地版本信息
    /// </summary>
    public static class VersionManager
    {
        /// <summary>
        /// Resolved once when the class initializes; every Load and Save uses this same path.
        /// </summary>
        private static string filePath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");

        /// <summary>
        /// 读取本地版本信息，文件不存在时返回默认值
        /// </summary>
        public static LocalVersion Load()
        {
            if (!File.Exists(filePath))
            {
                // With no file present, every version property is null.
                return new LocalVersion();
            }

            string json = File.ReadAllText(filePath);
            // Invalid JSON throws here, and a file containing only null returns null instead of an
            // object.
            return JsonConvert.DeserializeObject<LocalVersion>(json);
        }

        /// <summary>
        /// 保存本地版本信息到 version.json
        /// </summary>
        public static void Save(LocalVersion v)
        {
            string json = JsonConvert.SerializeObject(v, Formatting.Indented);
            // Replaces the whole file, so properties left null are written out as null.
            File.WriteAllText(filePath, json);
        }
    }
}
