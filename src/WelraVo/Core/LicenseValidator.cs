/*
 * Derives a 12-character license key from a hyphenated 14-character device id by hashing it with a
 * fixed salt. A key is validated by regenerating it and comparing the two.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace WelraVo.Core
{
    /// <summary>
    /// 软件授权算号核心 (与授权客户端 WelraVo 保持完全一致)
    /// </summary>
    public class LicenseValidator
    {
        private const string Salt = "YOUR_LICENSE_SALT";

        /// <summary>
        /// [授权客户端使用] 根据设备ID生成唯一的授权码
        /// </summary>
        public static string GenerateLicenseKey(string deviceId)
        {
            // Length is checked before hyphens are removed, so the id must be exactly 14
            // characters including hyphens; ValidateLicense with a wrong-length id throws rather
            // than returning false.
            if (string.IsNullOrEmpty(deviceId) || deviceId.Length != 14) throw new ArgumentException("无效的设备ID");

            string rawId = deviceId.Replace("-", "");

            using (SHA256 sha256 = SHA256.Create())
            {
                string combinedString = rawId + Salt;
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedString));

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 9; i++) // 取字节凑出 12 个字符
                {
                    // Segment i packs hash bytes i, i+1 and i+2 into a 24-bit value, so the nine
                    // segments overlap and use bytes 0 through 10.
                    uint segment = ((uint)hashBytes[i] << 16) | ((uint)hashBytes[i + 1] << 8) | hashBytes[i + 2];
                    sb.Append(ToBase36(segment));
                }

                // Each segment's base-36 text is 1 to 5 characters long, so only the first 12
                // characters of the joined string are kept and grouped as xxxx-xxxx-xxxx.
                string fullHash = sb.ToString().Substring(0, 12);
                return $"{fullHash.Substring(0, 4)}-{fullHash.Substring(4, 4)}-{fullHash.Substring(8, 4)}";
            }
        }

        /// <summary>
        /// [主程序使用] 验证当前设备的授权码是否合法
        /// </summary>
        public static bool ValidateLicense(string deviceId, string licenseKey)
        {
            if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(licenseKey)) return false;

            string expectedKey = GenerateLicenseKey(deviceId);

            // Generated keys are lower-case; the case-insensitive comparison also accepts
            // upper-case input.
            return string.Equals(expectedKey, licenseKey, StringComparison.OrdinalIgnoreCase);
        }

        private static string ToBase36(uint value)
        {
            const string base36Chars = "0123456789abcdefghijklmnopqrstuvwxyz";
            // Digits are built most significant first, e.g. 100 = 2×36 + 28 gives "2s", while zero
            // gives "0".
            if (value == 0) return base36Chars[0].ToString();

            string result = "";
            while (value > 0)
            {
                result = base36Chars[(int)(value % 36)] + result;
                value /= 36;
            }
            return result;
        }
    }
}
