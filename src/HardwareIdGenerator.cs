/*
 * Derives a short, stable device id by hashing a machine identifier. ReadMachineIdentity prefers
 * the Windows product UUID from WMI, then the Linux machine-id file. It falls back to the computer
 * name when neither gives a value or when either read throws. GetDeviceId hashes the chosen text
 * with SHA-256 and formats part of the result.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace WPFPasterEditor
{
    /// <summary>
    /// 本机设备ID：硬件标识的 SHA-256 前 12 位十六进制，格式 XXXX-XXXX-XXXX（LicenseValidator 要求 14 位）。
    /// </summary>
    public static class HardwareIdGenerator
    {
        public static string GetDeviceId()
        {
            string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ReadMachineIdentity())));
            // Uses the first 12 of the 64 uppercase hex characters, so a hash starting
            // A1B2C3D4E5F6 gives A1B2-C3D4-E5F6.
            return $"{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}";
        }

        private static string ReadMachineIdentity()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string uuid = obj["UUID"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(uuid)) return uuid;
                    }
                }
                else if (File.Exists("/etc/machine-id"))
                {
                    return File.ReadAllText("/etc/machine-id").Trim();
                }
            }
            catch
            {
            }
            return Environment.MachineName;
        }
    }
}
