/*
 * Holds the signed-in session as static state shared across the process: user id, email, login and
 * access tokens, and a hardware id. SetSession fills these after login and Clear resets them on
 * logout. The token and user properties also have public setters, so they can be changed one at a
 * time. HardwareId is computed lazily from HardwareIdGenerator.GetDeviceId. SetSession can
 * overwrite it with a supplied value, and Clear nulls it so the next read computes it again.
 */
namespace WPFPasterEditor
{
    /// <summary>
    /// 全局会话状态管理：单一事实来源（登录成功后的 token/user 信息）。
    /// </summary>
    public static class CurrentSessionManager
    {
        /// <summary>
        /// 应用标识
        /// </summary>
        public const string AppId = "poster";

        /// <summary>
        /// 硬件ID（延迟计算）
        /// </summary>
        private static string _hardwareId;
        /// <summary>
        /// Guards only the lazy computation in the HardwareId getter. SetSession and Clear write
        /// the field without taking it.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// 获取当前计算机的硬件ID（线程安全、延迟计算）
        /// </summary>
        public static string HardwareId
        {
            get
            {
                // Fast path: once the id is set, reads skip the lock.
                if (_hardwareId == null)
                {
                    lock (_lock)
                    {
                        // Checked again inside the lock so two threads that both saw null compute
                        // the id only once.
                        if (_hardwareId == null)
                        {
                            _hardwareId = HardwareIdGenerator.GetDeviceId();
                        }
                    }
                }
                return _hardwareId;
            }
        }

        /// <summary>
        /// 登录会话令牌
        /// </summary>
        public static string LoginToken { get; set; }

        /// <summary>
        /// 当前登录用户ID
        /// </summary>
        public static string UserId { get; set; }

        /// <summary>
        /// 当前登录用户邮箱
        /// </summary>
        public static string Email { get; set; }

        /// <summary>
        /// 设置登录会话信息（登录成功后调用）
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="email">用户邮箱</param>
        /// <param name="hardwareId">硬件ID</param>
        /// <param name="loginToken">登录令牌</param>
        /// <param name="accessToken">访问令牌</param>
        public static void SetSession(string userId, string email, string hardwareId, string loginToken, string accessToken = null)
        {
            UserId = userId;
            Email = email;
            // Writes the backing field directly, so later reads return this value instead of
            // calling GetDeviceId. Passing null makes the next read compute it.
            _hardwareId = hardwareId;
            LoginToken = loginToken;
            // The access token is optional and is stored as null when omitted.
            AccessToken = accessToken;
        }

        /// <summary>
        /// 登录会话：Supabase 访问令牌
        /// </summary>
        public static string AccessToken { get; set; }

        /// <summary>
        /// 清除会话信息（注销登录时调用）
        /// </summary>
        public static void Clear()
        {
            UserId = null;
            Email = null;
            LoginToken = null;
            AccessToken = null;
            // Resetting the hardware id means the next HardwareId read calls GetDeviceId again.
            _hardwareId = null;
        }
    }
}
