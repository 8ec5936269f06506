/*
 * Holds one login session's identifiers, shop details and lease times, and is serialized with
 * Newtonsoft.Json for the offline cache.
 */
using System;

namespace WPFPasterEditor
{
    /// <summary>
    /// 登录会话：云端 user_sessions 行与本机设备席位，离线租约也保存它。
    /// </summary>
    public class SessionInfo
    {
        public long UserSessionId { get; set; }
        public long DeviceSessionId { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }
        public string AppId { get; set; }
        public string HardwareId { get; set; }
        public string LoginToken { get; set; }
        public string ShopName { get; set; }
        public string ShopAddress { get; set; }
        public string ShopPhone { get; set; }
        /// <summary>租约到期时间（UTC）；null 表示没有租约。</summary>
        public DateTime? ExpireAt { get; set; }
        public DateTime LastOnlineTime { get; set; }
        /// <summary>
        /// OfflineLicenseManager.SaveSession moves this value forward, and ValidateOffline uses it
        /// to detect a clock that was set back.
        /// </summary>
        public DateTime LastRunTime { get; set; }
        public bool RememberMe { get; set; }

        /// <summary>
        /// Not serialized. A missing ExpireAt counts as expired, and so does an expiry equal to the
        /// current time. The value is converted to UTC before the comparison.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsExpired => !ExpireAt.HasValue || ExpireAt.Value.ToUniversalTime() <= DateTime.UtcNow;
    }
}
