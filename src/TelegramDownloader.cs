/*
 * Fetches an update configuration through the Telegram Bot API. GetConfigFileId reads a JSON
 * object stored as a chat's description to find a file id. DownloadAndParseConfig resolves that id
 * through getFile, saves the file beside the executable and passes its text to UpdateConfigLoader.
 * All public methods share one static HttpClient, catch their own exceptions and signal failure by
 * returning null after writing the reason to update.log in the application folder. The expected
 * order is GetConfigFileId, then DownloadAndParseConfig with its result.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WPFPasterEditor.Core;

namespace WPFPasterEditor
{
    public class TelegramDownloader
    {
        private const string BotToken = "YOUR_BOT_TOKEN";
        private static readonly HttpClient client;

        /// <summary>
        /// The static constructor runs once before first use. It forces TLS 1.2 for
        /// ServicePointManager-based connections and builds the shared client with a ten-minute
        /// timeout, longer than HttpClient's 100-second default.
        /// </summary>
        static TelegramDownloader()
        {
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = true;

            client = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(10)
            };
        }

        public async Task<string?> GetConfigFileId(string chatId)
        {
            try
            {
                string url =
                    $"https://api.telegram.org/bot{BotToken}/getChat?chat_id={chatId}";

                string json = await client.GetStringAsync(url);

                var obj = JObject.Parse(json);

                // A response whose ok flag is missing or not true yields null without logging.
                if (obj["ok"]?.Value<bool>() != true)
                    return null;

                // The chat description must itself be a JSON object carrying config_file_id. Plain
                // text makes JObject.Parse throw, and the catch turns that into null.
                string? desc = obj["result"]?["description"]?.ToString();

                if (string.IsNullOrWhiteSpace(desc))
                    return null;

                var cfg = JObject.Parse(desc);

                return cfg["config_file_id"]?.ToString();
            }
            catch (Exception ex)
            {
                Log("GetConfigFileId失败: " + ex.Message);
                return null;
            }
        }

        public async Task<string?> DownloadFile(
            string fileId,
            string saveFileName)
        {
            try
            {
                if (string.IsNullOrEmpty(fileId))
                    return null;

                string? url = await GetFileUrl(fileId);

                if (string.IsNullOrEmpty(url))
                    return null;

                // A relative saveFileName resolves under the application base directory, and
                // FileMode.Create overwrites any existing file there.
                string savePath =
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, saveFileName);

                // With the default completion option, GetAsync buffers the whole body within the
                // client timeout before the status is checked.
                using (var response = await client.GetAsync(url))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Log($"下载失败: {response.StatusCode}");
                        return null;
                    }

                    using (var fs = new FileStream(
                        savePath,
                        FileMode.Create,
                        FileAccess.Write))
                    {
                        await response.Content.CopyToAsync(fs);
                    }
                }

                Log("下载成功: " + saveFileName);

                return savePath;
            }
            catch (Exception ex)
            {
                Log("DownloadFile异常: " + ex.Message);
                return null;
            }
        }

        private async Task<string?> GetFileUrl(string fileId)
        {
            try
            {
                if (string.IsNullOrEmpty(fileId))
                {
                    Log("GetFileUrl失败: file_id为空");
                    return null;
                }

                string encoded = Uri.EscapeDataString(fileId);

                string url =
                    $"https://api.telegram.org/bot{BotToken}/getFile?file_id={encoded}";

                using (var response = await client.GetAsync(url))
                {
                    // The body is read before the status check so that error responses can be
                    // logged in full.
                    string body = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        Log($"GetFileUrl失败: HTTP {(int)response.StatusCode}, Body: {body}");
                        return null;
                    }

                    var obj = JObject.Parse(body);

                    if (obj["ok"]?.Value<bool>() == true)
                    {
                        // When ok is true, result.file_path is assumed to exist. If it is absent,
                        // the null-forgiving access throws and the catch returns null.
                        string path =
                            obj["result"]!["file_path"]!.ToString();

                        // File downloads use the separate /file/bot<token>/<file_path> route
                        // rather than the method endpoint.
                        return $"https://api.telegram.org/file/bot{BotToken}/{path}";
                    }

                    Log("getFile返回ok=false: " + body);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log("GetFileUrl异常: " + ex.GetType().Name + " - " + ex.Message + "\n" + ex.StackTrace);
                return null;
            }
        }

        public async Task<UpdateConfig?> DownloadAndParseConfig(string fileId)
        {
            try
            {
                // Each call writes to the same temp_update.json in the application folder, and the
                // file remains there after parsing.
                string? filePath =
                    await DownloadFile(fileId, "temp_update.json");

                if (string.IsNullOrEmpty(filePath) ||
                    !File.Exists(filePath))
                    return null;

                string json = File.ReadAllText(filePath);

                // Whatever UpdateConfigLoader returns, including null, is passed through, and its
                // exceptions are caught below.
                return UpdateConfigLoader.LoadFromJson(json);
            }
            catch (Exception ex)
            {
                Log("解析配置失败: " + ex.Message);
                return null;
            }
        }

        private void Log(string msg)
        {
            // Logging errors are swallowed so a failed write to update.log never turns a null
            // result into an exception.
            try
            {
                File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.log"),
                    $"[{DateTime.Now}] {msg}\n");
            }
            catch { }
        }
    }
}
