/*
 * Wraps a Supabase-style backend over plain HTTP. It handles password login, reading and writing
 * the user's user_sessions row, and claiming, heartbeating and releasing device seats through RPC
 * calls. It also fetches private content packages and active notices, writes login and usage logs,
 * and uploads product images. Most session operations first fetch every user_sessions row for the
 * user and pick one in GetMatchedUserSessionRowAsync, which ranks rows by how well app_id matches
 * AppId. Token-based calls set the Bearer header on the shared _http client, where it stays for
 * later calls, while the Anon methods build a short-lived client carrying only the apikey header.
 * Failures are mostly turned into false, null, empty lists or Fail results and written to the
 * console; LoginAsync, GetUserSessionAsync, ValidateSessionAsync and UploadProductImageAsync let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WPFPasterEditor
{
    /// <summary>
    /// One instance owns a single long-lived HttpClient for token-authenticated calls, so it is
    /// meant to be reused rather than created per request.
    /// </summary>
    public class SupabaseClient
    {
        private const string DefaultProjectUrl = "https://poster-api.example";
        // WPFPASTER_API_URL 可把后端指向别处（例如本机），未设置时用 DefaultProjectUrl
        private static string ProjectUrl =>
            Environment.GetEnvironmentVariable("WPFPASTER_API_URL") is { Length: > 0 } url ? url.TrimEnd('/') : DefaultProjectUrl;
        /// <summary>
        /// Sent as the apikey header by every client built here, and used as the Bearer value by
        /// UploadProductImageAsync when no access token is given.
        /// </summary>
        private const string AnonKey = "YOUR_SUPABASE_ANON_KEY";
        /// <summary>
        /// Key used to choose this program's user_sessions row (see GetAppIdMatchScore), the
        /// fallback app_id written when a row has none, and the app name sent when claiming a
        /// device seat.
        /// </summary>
        private const string AppId = "poster";
        /// <summary>
        /// Shared by all calls that take an access token; SetAuth and SetAuthIfPresent rewrite its
        /// default Authorization header, so each such call sets the header before it sends.
        /// </summary>
        private readonly HttpClient _http;

        public SupabaseClient()
        {
            // A 15 second timeout applies to every request on _http; a timeout surfaces as an
            // exception, which the wrapped methods turn into a failure result.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // The apikey header is added once here and rides on every _http request, alongside
            // whatever Bearer token is current.
            _http.DefaultRequestHeaders.Add("apikey", AnonKey);
        }

        /// <summary>
        /// 登录认证 - 使用 Supabase GoTrue Auth API
        /// </summary>
        public async Task<AuthResult> LoginAsync(string email, string password)
        {
            // Password grant: email and password are exchanged directly for an access token and a
            // refresh token.
            var url = $"{ProjectUrl}/auth/v1/token?grant_type=password";

            // The anonymous object serialises to a JSON body; gotrue_meta_security is sent as an
            // empty object.
            var body = new
            {
                email = email,
                password = password,
                gotrue_meta_security = new { }
            };

            var json = JsonConvert.SerializeObject(body);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // No try block here, so network errors and timeouts propagate to the caller instead of
            // becoming a failed AuthResult.
            var response = await _http.PostAsync(url, content);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Prefers the server's own error text; when the body has none, the message falls
                // back to the HTTP status, e.g. "登录失败 (BadRequest)".
                var err = TryGetError(responseBody);
                return new AuthResult { Success = false, Error = err ?? $"登录失败 ({response.StatusCode})" };
            }

            // A success body that is not a JSON object throws here; fields missing from a valid
            // object simply leave the matching AuthResult properties null.
            var root = Newtonsoft.Json.Linq.JObject.Parse(responseBody);

            return new AuthResult
            {
                Success = true,
                UserId = root["user"]?["id"]?.ToString(),
                Email = root["user"]?["email"]?.ToString(),
                AccessToken = root["access_token"]?.ToString(),
                RefreshToken = root["refresh_token"]?.ToString()
            };
        }

        /// <summary>
        /// 查询用户会话 - 使用 accessToken 认证
        /// </summary>
        public async Task<SessionInfo?> GetUserSessionAsync(string userId, string accessToken)
        {
            // The token remains on _http after this call, so later requests that do not set their
            // own token still send it.
            SetAuth(accessToken);
            // The legacy fallback lets a user whose rows match no app_id still get a session,
            // built from the first row returned.
            return await GetUserSessionCoreAsync(userId, _http, allowLegacyFallback: true);
        }

        /// <summary>
        /// Upsert 用户会话 - 写入 hardware_id 和 login_token
        /// </summary>
        public async Task<UpsertResult> UpsertSessionAsync(string userId, string hardwareId, string loginToken, string accessToken)
        {
            var result = new UpsertResult();
            try
            {
                SetAuth(accessToken);

                // The current row decides between updating it in place and inserting a new one.
                var existing = await GetMatchedUserSessionRowAsync(userId, _http, allowLegacyFallback: true);
                // The row's own app_id is reused, so writing hardware_id and login_token never
                // moves the row under a different app key.
                var appId = existing?["app_id"]?.ToString();
                // With a known id the row is patched by primary key; without one the POST targets
                // the user_id,app_id conflict key so a concurrent insert is merged instead of
                // duplicated.
                var requestUrl = existing?["id"] != null
                    ? $"{ProjectUrl}/rest/v1/user_sessions?id=eq.{existing["id"]}"
                    : $"{ProjectUrl}/rest/v1/user_sessions?on_conflict=user_id,app_id";

                var upsertBody = new
                {
                    user_id = userId,
                    app_id = string.IsNullOrWhiteSpace(appId) ? AppId : appId,
                    hardware_id = hardwareId,
                    login_token = loginToken,
                };

                var json = JsonConvert.SerializeObject(upsertBody);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // PATCH when an existing id was found, POST otherwise; the same test chooses the
                // URL above and the Prefer header below, so the three must change together.
                var request = new HttpRequestMessage(existing?["id"] != null ? new HttpMethod("PATCH") : HttpMethod.Post, requestUrl) { Content = content };
                if (existing?["id"] == null)
                {
                    // merge-duplicates turns the POST into an upsert on the on_conflict columns
                    // rather than failing on a duplicate key.
                    request.Headers.Add("Prefer", "resolution=merge-duplicates");
                }
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var response = await _http.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();

                // A non-2xx status is reported through Success and StatusCode rather than thrown;
                // the raw body is kept for the caller to inspect.
                result.Success = response.IsSuccessStatusCode;
                result.StatusCode = (int)response.StatusCode;
                result.ResponseBody = responseBody;

                DebugLog($"[UpsertSession] HTTP {result.StatusCode} | Resp={responseBody}");

                if (!result.Success)
                {
                    // These lines only print setup hints for a failed write; nothing is retried or
                    // changed.
                    DebugLog($"[UpsertSession] ⚠️ 写入失败！可能是 RLS 策略不允许 INSERT/UPDATE user_sessions 表。");
                    DebugLog($"[UpsertSession] 请在 Supabase SQL Editor 中执行：");
                    DebugLog($"[UpsertSession]   ALTER TABLE user_sessions ENABLE ROW LEVEL SECURITY;");
                    DebugLog($"[UpsertSession]   CREATE POLICY \"allow_user_upsert_own_session\" ON user_sessions FOR ALL USING (auth.uid() = user_id);");
                }
            }
            catch (Exception ex)
            {
                // On an exception StatusCode stays 0 and ErrorMessage carries the exception text.
                result.Success = false;
                result.ErrorMessage = ex.Message;
                DebugLog($"[UpsertSession] 异常: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// 按主键 PATCH 更新 hardware_id 和 login_token
        /// </summary>
        public async Task<bool> PatchSessionFieldsAsync(string userId, string hardwareId, string loginToken, string accessToken)
        {
            try
            {
                SetAuth(accessToken);
                // Only updates an existing row: with no matched row, or a row without id, it
                // returns false and inserts nothing.
                var existing = await GetMatchedUserSessionRowAsync(userId, _http, allowLegacyFallback: true);
                if (existing?["id"] == null)
                {
                    return false;
                }

                var patchUrl = $"{ProjectUrl}/rest/v1/user_sessions?id=eq.{existing["id"]}";
                var patchBody = new
                {
                    app_id = existing["app_id"]?.ToString() ?? AppId,
                    hardware_id = hardwareId,
                    login_token = loginToken
                };

                var json = JsonConvert.SerializeObject(patchBody);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var request = new HttpRequestMessage(new HttpMethod("PATCH"), patchUrl) { Content = content };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var response = await _http.SendAsync(request);
                var respBody = await response.Content.ReadAsStringAsync();

                // The response status and body are logged before the outcome is returned.
                DebugLog($"[PatchSession] HTTP {(int)response.StatusCode} | Resp={respBody}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                DebugLog($"[PatchSession] 异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 清空 hardware_id 和 login_token（退出登录时清除顶号数据）
        /// </summary>
        public async Task<bool> ClearSessionFieldsAsync(string userId, string accessToken)
        {
            try
            {
                SetAuth(accessToken);
                var existing = await GetMatchedUserSessionRowAsync(userId, _http, allowLegacyFallback: true);
                // No row means nothing to clear, reported as false.
                if (existing?["id"] == null)
                {
                    return false;
                }

                var patchUrl = $"{ProjectUrl}/rest/v1/user_sessions?id=eq.{existing["id"]}";
                // Empty strings, not nulls, are written, so a later ValidateSessionAnonAsync
                // compares the local values against "" and reports a mismatch unless they are
                // empty too.
                var patchBody = new
                {
                    hardware_id = "",
                    login_token = ""
                };

                var json = JsonConvert.SerializeObject(patchBody);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var request = new HttpRequestMessage(new HttpMethod("PATCH"), patchUrl) { Content = content };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var response = await _http.SendAsync(request);
                var respBody = await response.Content.ReadAsStringAsync();

                // Success depends only on the HTTP status; the body is just logged.
                DebugLog($"[ClearSession] HTTP {(int)response.StatusCode} | Resp={respBody}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                DebugLog($"[ClearSession] 异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 验证会话有效性（hardware_id + login_token 必须匹配）
        /// </summary>
        public async Task<bool> ValidateSessionAsync(string userId, string hardwareId, string loginToken, string accessToken)
        {
            // Goes through the token-authenticated lookup, so _http keeps this token afterwards.
            var session = await GetUserSessionAsync(userId, accessToken);
            // No session at all counts as invalid.
            if (session == null) return false;
            // Both comparisons are ordinal and case-sensitive; string.Equals treats two nulls as
            // equal, so a row without these fields matches null local values.
            return string.Equals(session.HardwareId, hardwareId, StringComparison.Ordinal)
                && string.Equals(session.LoginToken, loginToken, StringComparison.Ordinal);
        }

        public async Task<System.Collections.Generic.List<PrivateContentPackage>> GetPrivateContentPackagesAsync(string userId, string hardwareId, string loginToken)
        {
            var packages = new System.Collections.Generic.List<PrivateContentPackage>();
            // Any blank identifier returns the empty list without sending a request.
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(hardwareId) || string.IsNullOrWhiteSpace(loginToken))
            {
                return packages;
            }

            try
            {
                // A separate client with only the apikey header: the RPC runs without a Bearer
                // token and relies on the user id, hardware id and login token passed as
                // parameters.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                client.DefaultRequestHeaders.Add("apikey", AnonKey);

                var requestUrl = $"{ProjectUrl}/rest/v1/rpc/get_private_content_updates";
                // An extra user_sessions lookup runs before the RPC to learn the stored app_id;
                // when it finds nothing, AppId is sent.
                var resolvedAppId = await ResolveCloudAppIdAsync(userId, client);
                var payload = new JObject
                {
                    ["p_user_id"] = userId,
                    ["p_app_id"] = string.IsNullOrWhiteSpace(resolvedAppId) ? AppId : resolvedAppId,
                    ["p_hardware_id"] = hardwareId,
                    ["p_login_token"] = loginToken
                };
                var content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(requestUrl, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                DebugLog($"[PrivateContent] HTTP {(int)response.StatusCode} | Resp={responseBody}");
                // A non-2xx response yields an empty list, the same result as no packages.
                if (!response.IsSuccessStatusCode)
                {
                    return packages;
                }

                // The body must be a JSON array; anything else throws and ends in the catch below
                // with an empty list.
                var array = JArray.Parse(responseBody);
                foreach (var item in array)
                {
                    // Non-object array elements are skipped rather than failing the whole list.
                    if (item is not JObject row)
                    {
                        continue;
                    }
                    packages.Add(new PrivateContentPackage
                    {
                        PackageKey = row["package_key"]?.ToString(),
                        Version = row["version"]?.ToString(),
                        File = row["file"]?.ToString(),
                        Url = row["url"]?.ToString(),
                        TargetDir = row["target_dir"]?.ToString(),
                        Overwrite = row["overwrite"]?.ToObject<bool?>() ?? true,
                        Description = row["description"]?.ToString()
                    });
                }
            }
            catch (Exception ex)
            {
                // Packages added before an exception inside the loop stay in the returned list.
                DebugLog($"[PrivateContent] 异常: {ex.Message}");
            }
            return packages;
        }

        public async Task<System.Collections.Generic.List<CloudNotice>> GetAppNoticesAsync()
        {
            var notices = new System.Collections.Generic.List<CloudNotice>();
            try
            {
                // A shorter 8 second timeout than the session calls; no Bearer token is sent.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                client.DefaultRequestHeaders.Add("apikey", AnonKey);

                // The column list is escaped as one query value so its commas survive in the URL.
                var select = Uri.EscapeDataString("id,title,content,notice_type,image_url,font_size,font_weight,text_color,background_color,sort_order,is_active,start_at,end_at,target_version,target_user_type,created_at,updated_at");
                // Sorts by sort_order ascending, then the most recently updated first, with nulls
                // last in both keys.
                var order = Uri.EscapeDataString("sort_order.asc.nullslast,updated_at.desc.nullslast");
                // Only is_active is filtered in the query; start_at, end_at, target_version and
                // target_user_type are returned but not applied here.
                var requestUrl = $"{ProjectUrl}/rest/v1/app_notices?select={select}&is_active=eq.true&order={order}";
                var response = await client.GetAsync(requestUrl);
                var responseBody = await response.Content.ReadAsStringAsync();

                DebugLog($"[AppNotices] HTTP {(int)response.StatusCode} | Resp={responseBody}");
                if (!response.IsSuccessStatusCode)
                {
                    return notices;
                }

                // A null deserialisation result, as from a literal null body, becomes an empty
                // list.
                notices = JsonConvert.DeserializeObject<System.Collections.Generic.List<CloudNotice>>(responseBody) ?? new System.Collections.Generic.List<CloudNotice>();
            }
            catch (Exception ex)
            {
                DebugLog($"[AppNotices] 异常: {ex.Message}");
            }
            return notices;
        }

        /// <summary>
        /// Result of UpsertSessionAsync; StatusCode stays 0 when the request never completed.
        /// </summary>
        public class UpsertResult
        {
            public bool Success { get; set; }
            public int StatusCode { get; set; }
            public string? ResponseBody { get; set; }
            public string? ErrorMessage { get; set; }
        }

        /// <summary>
        /// IsQuerySuccess false means no row was found or the lookup threw, so IsMatch and the
        /// Cloud fields carry no verdict in that case.
        /// </summary>
        public class SessionValidationResult
        {
            public bool IsQuerySuccess { get; set; }
            public bool IsMatch { get; set; }
            public string? CloudAppId { get; set; }
            public string? CloudHardwareId { get; set; }
            public string? CloudLoginToken { get; set; }
            public DateTime? CloudExpireAt { get; set; }
        }

        /// <summary>
        /// Writes to standard output only; nothing is kept or sent anywhere.
        /// </summary>
        private static void DebugLog(string msg)
        {
            Console.WriteLine(msg);
        }

        /// <summary>
        /// Keeps the first four characters, e.g. "abcdef12" becomes "abcd****"; values of four or
        /// fewer characters become "****" and null or empty becomes "".
        /// </summary>
        private static string MaskSecret(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            return value.Length <= 4 ? "****" : value.Substring(0, 4) + "****";
        }

        /// <summary>
        /// Brings every timestamp to UTC so expire_at values compare consistently.
        /// </summary>
        private static DateTime? NormalizeUtc(DateTime? dt)
        {
            if (!dt.HasValue)
            {
                return null;
            }

            if (dt.Value.Kind == DateTimeKind.Utc)
            {
                return dt;
            }

            if (dt.Value.Kind == DateTimeKind.Local)
            {
                return dt.Value.ToUniversalTime();
            }

            // Unspecified is taken as already UTC: the kind is relabelled without shifting, so
            // 10:00 stays 10:00, whereas a Local 10:00 at UTC+8 becomes 02:00 UTC.
            return DateTime.SpecifyKind(dt.Value, DateTimeKind.Utc);
        }

        public async Task<SessionValidationResult> ValidateSessionAnonAsync(string userId, string hardwareId, string loginToken)
        {
            var result = new SessionValidationResult();
            try
            {
                // Anonymous client: no Bearer token, so which rows come back depends on the
                // server's row policies.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                client.DefaultRequestHeaders.Add("apikey", AnonKey);

                var row = await GetMatchedUserSessionRowAsync(userId, client, allowLegacyFallback: true);
                // An empty result is reported as a failed query rather than a mismatch, so the
                // caller can skip the check instead of treating it as being logged out elsewhere.
                if (row == null)
                {
                    result.IsQuerySuccess = false;
                    DebugLog("[SessionCheck] 查询返回空数据 — 可能 RLS 未配置或数据不存在，跳过本次检查");
                    return result;
                }

                result.IsQuerySuccess = true;
                // Missing hardware_id or login_token become "", which only matches local values
                // that are also empty.
                result.CloudAppId = row["app_id"]?.ToString() ?? AppId;
                result.CloudHardwareId = row["hardware_id"]?.ToString() ?? "";
                result.CloudLoginToken = row["login_token"]?.ToString() ?? "";
                // expire_at is normalised to UTC; a missing value stays null.
                result.CloudExpireAt = NormalizeUtc(row["expire_at"]?.ToObject<DateTime?>());

                DebugLog($"[SessionCheck] 云端HWID=[{result.CloudHardwareId}] 本地HWID=[{hardwareId}]");
                // Tokens are masked before logging, while hardware ids are printed in full.
                DebugLog($"[SessionCheck] 云端TOK=[{MaskSecret(result.CloudLoginToken)}] 本地TOK=[{MaskSecret(loginToken)}]");

                // Exact ordinal match of both fields is required; either differing sets IsMatch
                // false.
                result.IsMatch = string.Equals(result.CloudHardwareId, hardwareId, StringComparison.Ordinal)
                    && string.Equals(result.CloudLoginToken, loginToken, StringComparison.Ordinal);

                if (!result.IsMatch)
                {
                    DebugLog($"[SessionCheck] ⚠️ 不匹配！可能被顶号。");
                }
            }
            catch (Exception ex)
            {
                // A thrown exception also counts as a failed query, never as a mismatch.
                result.IsQuerySuccess = false;
                DebugLog($"[SessionCheck] 异常: {ex.Message}");
            }
            return result;
        }

        public async Task<SessionInfo?> GetUserSessionAnonAsync(string userId)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                client.DefaultRequestHeaders.Add("apikey", AnonKey);
                // Any exception, including a non-array response, is swallowed and reported as no
                // session.
                return await GetUserSessionCoreAsync(userId, client, allowLegacyFallback: true);
            }
            catch { return null; }
        }

        private async Task<SessionInfo?> GetUserSessionCoreAsync(string userId, HttpClient client, bool allowLegacyFallback)
        {
            // A blank user id returns null without sending a request.
            if (string.IsNullOrWhiteSpace(userId))
            {
                return null;
            }

            var row = await GetMatchedUserSessionRowAsync(userId, client, allowLegacyFallback);
            // BuildSessionInfo turns a null row into a null session.
            return BuildSessionInfo(row);
        }

        public async Task<DeviceClaimResult> ClaimDeviceSessionAsync(SessionInfo session, string deviceName, string? accessToken = null)
        {
            // A null session fails before any request is made.
            if (session == null)
            {
                return DeviceClaimResult.Fail("会员信息为空");
            }

            // The app name is always AppId, not the app_id stored on the session row.
            return await ClaimDeviceSessionAsync(
                session.UserSessionId,
                session.UserId,
                session.HardwareId,
                deviceName,
                AppId,
                session.LoginToken,
                accessToken);
        }

        public async Task<DeviceClaimResult> ClaimDeviceSessionAsync(
            long userSessionId,
            string userId,
            string hardwareId,
            string deviceName,
            string appName,
            string loginToken,
            string? accessToken = null)
        {
            // An id of zero or less, such as the 0 that BuildSessionInfo gives a row without id,
            // is rejected before any request.
            if (userSessionId <= 0)
            {
                return DeviceClaimResult.Fail("会员授权数据异常，请联系管理员");
            }

            try
            {
                // A blank token clears the Bearer header, so the RPC is sent with only the apikey
                // header.
                SetAuthIfPresent(accessToken);
                var requestUrl = $"{ProjectUrl}/rest/v1/rpc/claim_device_session";
                var body = new
                {
                    p_user_session_id = userSessionId,
                    p_user_id = userId,
                    p_hardware_id = hardwareId,
                    p_device_name = deviceName,
                    p_app_name = appName,
                    p_login_token = loginToken
                };
                var json = JsonConvert.SerializeObject(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(requestUrl, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                DebugLog($"[DeviceSession] Claim HTTP {(int)response.StatusCode}: {responseBody}");
                if (!response.IsSuccessStatusCode)
                {
                    // HTTP-level failures use the server's error text when present, otherwise a
                    // generic message.
                    var err = TryGetError(responseBody);
                    return DeviceClaimResult.Fail(err ?? "设备席位申请失败");
                }

                var root = Newtonsoft.Json.Linq.JObject.Parse(responseBody);
                // A missing ok field counts as refused.
                var ok = root["ok"]?.ToObject<bool>() ?? false;
                if (!ok)
                {
                    var error = root["error"]?.ToString() ?? "device_session_denied";
                    // Counts default to 0 when absent, so the device-limit message can read "最多允许
                    // 0 台".
                    var activeCount = root["active_count"]?.ToObject<int?>() ?? 0;
                    var maxDevices = root["max_devices"]?.ToObject<int?>() ?? 0;
                    // Three known error codes get dedicated messages; any other code is appended
                    // to a generic one.
                    if (error == "device_limit_reached")
                    {
                        return DeviceClaimResult.Fail($"当前账号的海报软件最多允许 {maxDevices} 台设备同时使用，目前已有 {activeCount} 台在线。");
                    }

                    if (error == "app_not_allowed")
                    {
                        return DeviceClaimResult.Fail("当前账号未开通海报软件使用权限。");
                    }

                    if (error == "invalid_app")
                    {
                        return DeviceClaimResult.Fail("应用类型无效，请联系管理员。");
                    }

                    return DeviceClaimResult.Fail("设备席位申请失败: " + error);
                }

                // DeviceSessionId is what HeartbeatDeviceSessionAsync and
                // ReleaseDeviceSessionAsync need later; a missing session_id gives 0, which both
                // of them reject.
                return new DeviceClaimResult
                {
                    Success = true,
                    DeviceSessionId = root["session_id"]?.ToObject<long?>() ?? 0,
                    MaxDevices = root["max_devices"]?.ToObject<int?>() ?? 0
                };
            }
            catch (Exception ex)
            {
                return DeviceClaimResult.Fail("设备席位申请异常: " + ex.Message);
            }
        }

        public async Task<DeviceHeartbeatResult> HeartbeatDeviceSessionAsync(long deviceSessionId, string loginToken, string? accessToken = null)
        {
            // A zero or negative seat id or a blank token fails without a request.
            if (deviceSessionId <= 0 || string.IsNullOrWhiteSpace(loginToken))
            {
                return DeviceHeartbeatResult.Fail("设备席位信息为空");
            }

            try
            {
                SetAuthIfPresent(accessToken);
                var requestUrl = $"{ProjectUrl}/rest/v1/rpc/heartbeat_device_session";
                var body = new
                {
                    p_device_session_id = deviceSessionId,
                    p_login_token = loginToken
                };
                var json = JsonConvert.SerializeObject(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(requestUrl, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                DebugLog($"[DeviceSession] Heartbeat HTTP {(int)response.StatusCode}: {responseBody}");
                if (!response.IsSuccessStatusCode)
                {
                    var err = TryGetError(responseBody);
                    return DeviceHeartbeatResult.Fail(err ?? "设备心跳失败");
                }

                var root = Newtonsoft.Json.Linq.JObject.Parse(responseBody);
                var ok = root["ok"]?.ToObject<bool>() ?? false;
                // A 2xx response can still carry ok false; the server's error code, or a default
                // message, becomes the failure text.
                return ok
                    ? new DeviceHeartbeatResult { Success = true }
                    : DeviceHeartbeatResult.Fail(root["error"]?.ToString() ?? "设备心跳被拒绝");
            }
            catch (Exception ex)
            {
                return DeviceHeartbeatResult.Fail("设备心跳异常: " + ex.Message);
            }
        }

        public async Task<bool> ReleaseDeviceSessionAsync(long deviceSessionId, string loginToken, string? accessToken = null)
        {
            // Same input guard as the heartbeat, reported as false.
            if (deviceSessionId <= 0 || string.IsNullOrWhiteSpace(loginToken))
            {
                return false;
            }

            try
            {
                SetAuthIfPresent(accessToken);
                // The filter requires both the seat id and the login token, so only a row carrying
                // this token is expired; the token is escaped for the query string.
                var requestUrl = $"{ProjectUrl}/rest/v1/user_device_sessions?id=eq.{deviceSessionId}&login_token=eq.{Uri.EscapeDataString(loginToken)}";
                // Round-trip ISO 8601 UTC text; the same value goes into login_end_time and
                // updated_at.
                var now = DateTime.UtcNow.ToString("o");
                var body = new
                {
                    status = "expired",
                    login_end_time = now,
                    updated_at = now
                };
                var json = JsonConvert.SerializeObject(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var request = new HttpRequestMessage(new HttpMethod("PATCH"), requestUrl) { Content = content };
                // Only the status code is used; the response body is never read.
                var response = await _http.SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        private async Task<JObject?> GetMatchedUserSessionRowAsync(string userId, HttpClient client, bool allowLegacyFallback)
        {
            // Fetches every column of every row for the user; a null user id is sent as an empty
            // filter value.
            var requestUrl = $"{ProjectUrl}/rest/v1/user_sessions?select=*&user_id=eq.{Uri.EscapeDataString(userId ?? string.Empty)}";
            var response = await client.GetAsync(requestUrl);
            var responseBody = await response.Content.ReadAsStringAsync();

            DebugLog($"[GetUserSession QueryAll] HTTP {(int)response.StatusCode}");
            // A non-2xx status is treated like no data.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // A non-array body throws here and is handled, or not, by the caller.
            var array = JArray.Parse(responseBody);
            if (array.Count == 0)
            {
                return null;
            }

            // Rows scoring 0 are dropped; the rest are ordered by score, then latest expire_at,
            // with rows lacking expire_at last. Example: app_id "poster" scores 300 and beats
            // "poster_pro" at 200 whatever their expiry dates, while two rows both at 300 are
            // decided by the later expire_at.
            var matched = array
                .OfType<JObject>()
                .Select(row => new { Row = row, Score = GetAppIdMatchScore(row) })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => NormalizeUtc(x.Row["expire_at"]?.ToObject<DateTime?>()) ?? DateTime.MinValue)
                .Select(x => x.Row)
                .FirstOrDefault();

            if (matched != null)
            {
                return matched;
            }

            // Every caller in this class passes true, so this branch is not taken by them.
            if (!allowLegacyFallback)
            {
                return null;
            }

            // Fallback: the first object row in server order, even when its app_id has nothing to
            // do with AppId.
            return array.OfType<JObject>().FirstOrDefault();
        }

        /// <summary>
        /// Maps a user_sessions row to SessionInfo; a missing id gives UserSessionId 0, which
        /// ClaimDeviceSessionAsync refuses.
        /// </summary>
        private SessionInfo? BuildSessionInfo(JObject? row)
        {
            if (row == null)
            {
                return null;
            }

            return new SessionInfo
            {
                UserSessionId = row["id"]?.ToObject<long?>() ?? 0,
                UserId = row["user_id"]?.ToString(),
                AppId = row["app_id"]?.ToString() ?? AppId,
                HardwareId = row["hardware_id"]?.ToString(),
                LoginToken = row["login_token"]?.ToString(),
                ExpireAt = NormalizeUtc(row["expire_at"]?.ToObject<DateTime?>()),
                ShopName = row["shop_name"]?.ToString() ?? "",
                ShopAddress = row["shop_address"]?.ToString() ?? "",
                ShopPhone = row["shop_phone"]?.ToString() ?? "",
                LastOnlineTime = DateTime.UtcNow
            };
        }

        /// <summary>
        /// The app_id of whichever row the matcher picks, or null when there is none; the caller
        /// supplies the fallback.
        /// </summary>
        private async Task<string?> ResolveCloudAppIdAsync(string userId, HttpClient client)
        {
            var row = await GetMatchedUserSessionRowAsync(userId, client, allowLegacyFallback: true);
            return row?["app_id"]?.ToString();
        }

        /// <summary>
        /// Three tiers: a separated part equal to AppId ignoring case gives 300, a part containing
        /// it gives 200, the raw text containing it gives 100, otherwise 0. Example: "Poster,
        /// editor" gives 300 and "myposter" gives 200.
        /// </summary>
        private static int GetAppIdMatchScore(JObject row)
        {
            if (row == null)
            {
                return 0;
            }

            var rawAppId = row["app_id"]?.ToString();
            // Rows without an app_id score 0 and can only be reached through the legacy fallback.
            if (string.IsNullOrWhiteSpace(rawAppId))
            {
                return 0;
            }

            var keywords = SplitAppIdKeywords(rawAppId).ToList();
            if (keywords.Count == 0)
            {
                return 0;
            }

            if (keywords.Any(part => string.Equals(part, AppId, StringComparison.OrdinalIgnoreCase)))
            {
                return 300;
            }

            if (keywords.Any(part => part.IndexOf(AppId, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return 200;
            }

            if (rawAppId.IndexOf(AppId, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 100;
            }

            return 0;
        }

        /// <summary>
        /// Splits on comma, semicolon, pipe and line breaks, trims each part and drops blanks, e.g.
        /// "poster; editor|" becomes ["poster", "editor"].
        /// </summary>
        private static IEnumerable<string> SplitAppIdKeywords(string raw)
        {
            return (raw ?? string.Empty)
                .Split(new[] { ',', ';', '|', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => !string.IsNullOrWhiteSpace(part));
        }

        public async Task<bool> InsertLoginLogAsync(string userId, string email, string hardwareId, string ipAddress, string accessToken)
        {
            try
            {
                // Sets the token on _http, where it stays for later calls.
                SetAuth(accessToken);
                var requestUrl = $"{ProjectUrl}/rest/v1/login_logs";
                var now = DateTime.UtcNow.ToString("o");
                var body = new
                {
                    user_id = userId,
                    email = email ?? "",
                    hardware_id = hardwareId ?? "",
                    ip_address = ipAddress ?? "0.0.0.0",
                    create_time = now,
                    update_time = now
                };
                var json = JsonConvert.SerializeObject(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(requestUrl, content);
                var responseBody = await response.Content.ReadAsStringAsync();
                // The log line includes the full request body, email and hardware id among them.
                DebugLog($"[LoginLog] HTTP {(int)response.StatusCode} | Body={json} | Resp={responseBody}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                DebugLog($"[LoginLog] 异常: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> InsertLoginLogAnonAsync(string userId, string email, string hardwareId)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                client.DefaultRequestHeaders.Add("apikey", AnonKey);
                // The IP lookup runs first and can add up to its own 5 second timeout before the
                // insert.
                var ip = await GetPublicIpAsync();
                var now = DateTime.UtcNow.ToString("o");
                var body = new
                {
                    user_id = userId ?? "",
                    email = email ?? "",
                    hardware_id = hardwareId ?? "",
                    ip_address = ip ?? "0.0.0.0",
                    create_time = now,
                    update_time = now
                };
                var json = JsonConvert.SerializeObject(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var requestUrl = $"{ProjectUrl}/rest/v1/login_logs";
                var response = await client.PostAsync(requestUrl, content);
                var responseBody = await response.Content.ReadAsStringAsync();
                DebugLog($"[LoginLog Anon] HTTP {(int)response.StatusCode} | Body={json} | Resp={responseBody}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                DebugLog($"[LoginLog Anon] 异常: {ex.Message}");
                return false;
            }
        }

        public async Task<string> GetPublicIpAsync()
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                return await client.GetStringAsync("https://api.ipify.org");
            }
            catch { return "0.0.0.0"; }
        }

        public async Task<bool> RecordPosterActionClickAsync(string eventId, string action, string? userId, string email, string hardwareId)
        {
            try
            {
                // Sent without a Bearer token; the RPC receives the identifiers as parameters.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                client.DefaultRequestHeaders.Add("apikey", AnonKey);

                var payload = new JObject
                {
                    ["p_event_id"] = eventId,
                    ["p_action"] = action,
                    ["p_email"] = email ?? "",
                    ["p_hardware_id"] = hardwareId ?? ""
                };
                // A blank user id is sent as JSON null rather than an empty string.
                payload["p_user_id"] = string.IsNullOrWhiteSpace(userId) ? JValue.CreateNull() : new JValue(userId);

                var json = payload.ToString(Formatting.None);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var requestUrl = $"{ProjectUrl}/rest/v1/rpc/record_poster_action_click";
                var response = await client.PostAsync(requestUrl, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                DebugLog($"[UsageMetric] HTTP {(int)response.StatusCode} | Body={json} | Resp={responseBody}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                DebugLog($"[UsageMetric] 异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 上传用户替换的商品图片（WebP）到云端存储 product-images/{条码}.webp，已存在则覆盖
        /// </summary>
        public async Task<bool> UploadProductImageAsync(string barcode, byte[] imageBytes, string? accessToken, System.Threading.CancellationToken cancellationToken)
        {
            // No try block: network errors, timeouts and cancellation propagate to the caller, and
            // a null barcode throws on Trim.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            client.DefaultRequestHeaders.Add("apikey", AnonKey);
            // With no access token the anon key is used as the Bearer value.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", string.IsNullOrWhiteSpace(accessToken) ? AnonKey : accessToken);
            // x-upsert asks storage to overwrite an existing object at the same path instead of
            // rejecting it.
            client.DefaultRequestHeaders.Add("x-upsert", "true");

            var content = new ByteArrayContent(imageBytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/webp");
            // The barcode is trimmed and escaped, so " 690123 " is stored as 690123.webp.
            var requestUrl = $"{ProjectUrl}/storage/v1/object/product-images/{Uri.EscapeDataString(barcode.Trim())}.webp";
            var response = await client.PostAsync(requestUrl, content, cancellationToken);
            DebugLog($"[ImageUpload] {barcode} HTTP {(int)response.StatusCode}");
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Changes the default header of the shared client, so every later request on _http sends
        /// this token until it is replaced or cleared.
        /// </summary>
        private void SetAuth(string token)
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        private void SetAuthIfPresent(string? token)
        {
            if (!string.IsNullOrWhiteSpace(token))
            {
                SetAuth(token);
                return;
            }

            // A blank token removes the header, so a token from an earlier call is not sent with
            // this request.
            _http.DefaultRequestHeaders.Authorization = null;
        }

        private static string? TryGetError(string responseBody)
        {
            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(responseBody);
                // Checks error_description, then error, then msg; a body that is not a JSON object
                // returns null, so the caller falls back to its own message.
                return root["error_description"]?.ToString() ?? root["error"]?.ToString() ?? root["msg"]?.ToString();
            }
            catch { return null; }
        }

    }
}
