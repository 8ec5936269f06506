/*
 * Reads secret values from environment variables on every access, with no caching.
 */
using System;

namespace WPFPasterEditor
{
    /// <summary>
    /// 运行时密钥，取自环境变量（不写在代码里）：
    /// WPFPASTER_LITEDB_PASSWORD、WPFPASTER_AES_KEY 与 WPFPASTER_AES_IV（Base64）。
    /// </summary>
    public static class RuntimeSecrets
    {
        /// <summary>
        /// A missing variable gives empty text instead of an error, unlike the AES values below.
        /// </summary>
        public static string LiteDbPassword => Environment.GetEnvironmentVariable("WPFPASTER_LITEDB_PASSWORD") ?? "";

        public static byte[] AesKeyBytes => FromBase64("WPFPASTER_AES_KEY");

        public static byte[] AesIV => FromBase64("WPFPASTER_AES_IV");

        private static byte[] FromBase64(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            // A missing or blank value throws. Otherwise the value is trimmed, and invalid Base64
            // makes Convert throw a FormatException.
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException($"环境变量 {name} 未设置");
            return Convert.FromBase64String(value.Trim());
        }
    }
}
