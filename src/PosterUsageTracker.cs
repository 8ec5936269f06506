/*
 * Each print click is appended to a JSON file under a lock, and then a background flush starts.
 * The flush sends entries in file order and removes each one once the server accepts it. The Sync
 * lock guards every read-modify-write of the file, and the _flushing flag allows only one flush
 * loop at a time. A flush requested while another is running returns at once, leaving its clicks
 * queued for a later flush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WPFPasterEditor
{
    /// <summary>
    /// 打印点击统计：每次点击先记入本地待发队列（%LOCALAPPDATA%/WPFPasterEditor/poster_usage_pending.json），
    /// 再在后台经 SupabaseClient.RecordPosterActionClickAsync 逐条上报；上报成功才出队，
    /// 失败的留到下次 FlushPendingInBackground（启动、重新登录时）。eventId 让服务端去重。
    /// </summary>
    public static class PosterUsageTracker
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// 0 means idle and 1 means a flush loop is running; the value is swapped atomically.
        /// </summary>
        private static int _flushing;

        private static string PendingPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WPFPasterEditor", "poster_usage_pending.json");

        private class PendingClick
        {
            public string EventId { get; set; }
            public string Action { get; set; }
            public string UserId { get; set; }
            public string Email { get; set; }
            public string HardwareId { get; set; }
        }

        public static void TrackPrintClick()
        {
            try
            {
                var click = new PendingClick
                {
                    EventId = Guid.NewGuid().ToString("N"),
                    Action = "print",
                    UserId = CurrentSessionManager.UserId,
                    Email = CurrentSessionManager.Email,
                    HardwareId = CurrentSessionManager.HardwareId
                };
                // Load, append and save run under one lock, so a concurrent flush that removes
                // entries cannot overwrite the new click.
                lock (Sync)
                {
                    var pending = LoadPending();
                    pending.Add(click);
                    SavePending(pending);
                }
            }
            catch { }
            // Runs outside the try, so a flush is attempted even when saving the click failed.
            FlushPendingInBackground();
        }

        public static void FlushPendingInBackground()
        {
            _ = Task.Run(FlushPendingAsync);
        }

        private static async Task FlushPendingAsync()
        {
            // 同一时间只有一个上报循环
            if (Interlocked.Exchange(ref _flushing, 1) == 1) return;
            try
            {
                List<PendingClick> pending;
                // This is a snapshot; clicks added while the loop runs wait for the next flush.
                lock (Sync) pending = LoadPending();
                var client = new SupabaseClient();
                foreach (var click in pending)
                {
                    // Stops at the first send that is not accepted, so the remaining clicks stay
                    // queued in their original order.
                    if (!await client.RecordPosterActionClickAsync(click.EventId, click.Action, click.UserId, click.Email, click.HardwareId))
                        break;
                    lock (Sync)
                    {
                        // Reloads the file instead of reusing the snapshot, so clicks appended in
                        // the meantime survive the save; only the matching EventId is removed.
                        var rest = LoadPending();
                        rest.RemoveAll(c => c.EventId == click.EventId);
                        SavePending(rest);
                    }
                }
            }
            catch { }
            finally
            {
                Interlocked.Exchange(ref _flushing, 0);
            }
        }

        private static List<PendingClick> LoadPending()
        {
            try
            {
                // A missing or unreadable file yields an empty list, and so does JSON null.
                if (File.Exists(PendingPath))
                    return JsonConvert.DeserializeObject<List<PendingClick>>(File.ReadAllText(PendingPath)) ?? new List<PendingClick>();
            }
            catch { }
            return new List<PendingClick>();
        }

        private static void SavePending(List<PendingClick> pending)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PendingPath));
            // Rewrites the whole list every time; an exception here propagates to the caller,
            // where TrackPrintClick and the flush both catch it.
            File.WriteAllText(PendingPath, JsonConvert.SerializeObject(pending));
        }
    }
}
