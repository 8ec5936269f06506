/*
 * Turns update manifest JSON into an UpdateConfig with System.Text.Json and case-insensitive
 * property names, reading either a UTF-8 file or a string.
 */
using System;
using System.IO;
using System.Text.Json;

namespace WPFPasterEditor.Core
{
    /// <summary>
    /// 更新配置加载器：从JSON文件读取更新配置
    /// </summary>
    public static class UpdateConfigLoader
    {
        /// <summary>
        /// 从文件加载更新配置
        /// </summary>
        public static UpdateConfig LoadFromFile(string path)
        {
            // A missing file throws a plain Exception carrying the path.
            if (!File.Exists(path))
            {
                throw new Exception("配置文件不存在: " + path);
            }

            string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<UpdateConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }

        /// <summary>
        /// 从JSON字符串加载更新配置
        /// </summary>
        public static UpdateConfig LoadFromJson(string json)
        {
            // A null string throws ArgumentNullException, and the JSON literal null returns null.
            return JsonSerializer.Deserialize<UpdateConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
    }
}
