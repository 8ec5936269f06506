/*
 * Stores a login session as indented JSON under the local application data folder and checks it
 * for an offline start. SaveSession moves LastRunTime forward to the current UTC time before
 * writing. ValidateOffline applies its checks in a fixed order and returns the first failing
 * message, or a valid result when none fail.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace WPFPasterEditor
{
    /// <summary>离线校验结果</summary>
    public class OfflineValidationResult
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// 离线租约：登录会话缓存在 %LOCALAPPDATA%/WPFPasterEditor/session.json，无网络时据此启动。
    /// </summary>
    public static class OfflineLicenseManager
    {
        /// <summary>
        /// The path is recomputed on every access.
        /// </summary>
        private static string SessionPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WPFPasterEditor", "session.json");

        /// <summary>读取缓存的会话；没有文件或文件损坏时返回 null</summary>
        public static SessionInfo LoadSession()
        {
            try
            {
                // Any read or parse error is swallowed and treated the same as a missing file.
                return File.Exists(SessionPath) ? JsonConvert.DeserializeObject<SessionInfo>(File.ReadAllText(SessionPath)) : null;
            }
            catch { return null; }
        }

        /// <summary>保存会话，并记下本次运行时间（只前进不后退，用于识别回拨的系统时钟）</summary>
        public static void SaveSession(SessionInfo session)
        {
            if (session == null) return;
            // LastRunTime only moves forward: a stored value later than now, as left by a clock
            // that was set back, is kept so ValidateOffline can detect the rollback.
            if (session.LastRunTime < DateTime.UtcNow) session.LastRunTime = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath));
            File.WriteAllText(SessionPath, JsonConvert.SerializeObject(session, Formatting.Indented));
        }

        public static void UpdateLastRunTime(SessionInfo session) => SaveSession(session);

        public static void DeleteSession()
        {
            try { File.Delete(SessionPath); } catch { }
        }

        /// <summary>与自动登录相同的规则：须有租约、租约未过期、系统时间未早于上次运行 5 分钟以上</summary>
        public static OfflineValidationResult ValidateOffline(SessionInfo session)
        {
            string error = null;
            // Example of the clock check: with LastRunTime at 10:00 UTC, a current time of 09:54
            // fails and 09:56 passes, because of the five-minute grace.
            if (session == null)
                error = "未找到离线登录缓存，请联网登录一次。";
            else if (!session.ExpireAt.HasValue)
                error = "离线缓存中没有授权到期时间，请联网登录。";
            else if (session.IsExpired)
                error = $"离线授权已于 {session.ExpireAt.Value.ToLocalTime():yyyy-MM-dd HH:mm} 到期，请联网登录续期。";
            else if (DateTime.UtcNow < session.LastRunTime.AddMinutes(-5))
                error = "系统时间早于上次运行时间，请校正系统时钟后重试。";
            return new OfflineValidationResult { IsValid = error == null, ErrorMessage = error };
        }
    }
}
