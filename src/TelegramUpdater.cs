/*
 * Downloads a file through the Telegram Bot API in two requests: getFile resolves a file id to a
 * server path, and the file is then fetched from that path to savePath. Errors are printed to the
 * console, not thrown.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;

public class TelegramUpdater
{
    private string botToken = "YOUR_BOT_TOKEN";

    /// <summary>
    /// Sets TLS 1.2 on ServicePointManager, which affects every later connection in the process,
    /// not only this call.
    /// </summary>
    public void DownloadUpdate(string fileId, string savePath)
    {
        // 强制使用 TLS 1.2
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        try
        {
            using (WebClient client = new WebClient())
            {
                // 1. 先获取文件的真实路径
                string infoUrl = $"https://api.telegram.org/bot{botToken}/getFile?file_id={fileId}";
                var data = JObject.Parse(client.DownloadString(infoUrl));

                // When ok is false, nothing is downloaded and nothing is printed.
                if ((bool)data["ok"])
                {
                    string filePath = data["result"]["file_path"].ToString();
                    string downloadUrl = $"https://api.telegram.org/file/bot{botToken}/{filePath}";

                    Console.WriteLine("发现新图库，正在同步至本地...");
                    client.DownloadFile(downloadUrl, savePath);
                    Console.WriteLine("同步完成！");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("同步失败，请检查网络：" + ex.Message);
        }
    }
}
