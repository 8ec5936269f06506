/*
 * Result types for claiming a device session and sending a heartbeat; each holds a success flag
 * and error text, and its static Fail helper builds a failed result from a message.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Data.SQLite;
using Newtonsoft.Json;
using System.Windows;

namespace WPFPasterEditor
{
    // ── 设备会话模型 ──

    public class DeviceClaimResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public long DeviceSessionId { get; set; }
        public int MaxDevices { get; set; }

        /// <summary>
        /// Fail leaves DeviceSessionId and MaxDevices at zero, so callers must check Success before
        /// reading them.
        /// </summary>
        public static DeviceClaimResult Fail(string error)
        {
            return new DeviceClaimResult { Success = false, Error = error };
        }
    }

    public class DeviceHeartbeatResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }

        public static DeviceHeartbeatResult Fail(string error)
        {
            return new DeviceHeartbeatResult { Success = false, Error = error };
        }
    }
}
