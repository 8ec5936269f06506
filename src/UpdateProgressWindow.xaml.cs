/*
 * Shows update progress in a draggable window, driven by DownloadProgress snapshots passed to
 * UpdateProgress, with MarkCompleted or MarkFailed setting a final state. Each snapshot is shown
 * either as merged item counts or as downloaded bytes, and item counts take priority whenever
 * their total is known. In byte mode a speed is derived from the change in bytes since the last
 * sample, using _lastBytes and _lastSpeedTime as a shared baseline that item mode resets.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace WPFPasterEditor
{
    public partial class UpdateProgressWindow : Window
    {
        /// <summary>
        /// Started at construction and read only to decide whether an empty byte count still shows
        /// the speed placeholder.
        /// </summary>
        private readonly Stopwatch _visibleTimer = Stopwatch.StartNew();
        private DateTime _lastSpeedTime = DateTime.UtcNow;
        private long _lastBytes;

        public UpdateProgressWindow()
        {
            InitializeComponent();
        }

        public void UpdateProgress(DownloadProgress progress)
        {
            if (progress == null) return;

            var component = string.IsNullOrWhiteSpace(progress.Component) ? "软件更新" : progress.Component;
           ComponentText.Text = component;
           StatusText.Text = string.IsNullOrWhiteSpace(progress.Status) ? "正在处理更新..." : progress.Status;
            // A negative percentage switches to an indeterminate bar; other values are clamped, so
            // 130 shows as 100.
            if (progress.Percentage >= 0)
            {
                UpdateProgressBar.IsIndeterminate = false;
                UpdateProgressBar.Value = Math.Max(0, Math.Min(100, progress.Percentage));
            }
            else
            {
                UpdateProgressBar.IsIndeterminate = true;
            }

            if (progress.TotalItems > 0)
            {
                SizeText.Text = $"已合并: {progress.ItemsProcessed:N0} / {progress.TotalItems:N0} 条";
                SpeedText.Text = string.IsNullOrWhiteSpace(progress.RemainingText) ? "剩余: 计算中..." : progress.RemainingText;
                // Resetting the baseline here makes a later byte phase measure speed from zero
                // rather than from a stale count.
                _lastBytes = 0;
                _lastSpeedTime = DateTime.UtcNow;
            }
            else if (progress.TotalBytes > 0)
            {
                SizeText.Text = "已下载: " + FormatBytes(progress.BytesDownloaded) + " / " + FormatBytes(progress.TotalBytes);
                UpdateSpeed(progress.BytesDownloaded);
            }
            else if (progress.BytesDownloaded > 0)
            {
                SizeText.Text = "已下载: " + FormatBytes(progress.BytesDownloaded);
                UpdateSpeed(progress.BytesDownloaded);
            }
            else
            {
                SizeText.Text = "已下载: --";
                UpdateSpeed(progress.BytesDownloaded);
            }
        }

        public void MarkCompleted(string message)
        {
            UpdateProgressBar.IsIndeterminate = false;
            UpdateProgressBar.Value = 100;
            ComponentText.Text = "更新完成";
            StatusText.Text = string.IsNullOrWhiteSpace(message) ? "更新已完成。" : message;
            SpeedText.Text = "速度: --";
        }

        public void MarkFailed(string message)
        {
            // Unlike MarkCompleted, the bar keeps its last value.
            UpdateProgressBar.IsIndeterminate = false;
            ComponentText.Text = "更新失败";
            StatusText.Text = string.IsNullOrWhiteSpace(message) ? "更新失败，请稍后重试。" : message;
            SpeedText.Text = "速度: --";
        }

        public void CloseSafely()
        {
            // Skips a hidden window and swallows any exception from Close.
            try { if (IsVisible) Close(); } catch { }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseSafely();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); } catch { }
        }

        private void UpdateSpeed(long currentBytes)
        {
            var now = DateTime.UtcNow;
            var elapsed = (now - _lastSpeedTime).TotalSeconds;
            if (currentBytes <= 0)
            {
                // The placeholder is written only within the first second after construction;
                // later the previous speed text stays.
                SpeedText.Text = _visibleTimer.Elapsed.TotalSeconds < 1 ? "速度: --" : SpeedText.Text;
                return;
            }
            // Samples closer than 0.4 s return before the baseline moves, so the next reading
            // spans the whole interval.
            if (elapsed < 0.4) return;
            var delta = currentBytes - _lastBytes;
            // A count that fell or stood still shows the placeholder and still becomes the new
            // baseline.
            if (delta <= 0)
            {
                SpeedText.Text = "速度: --";
            }
            else
            {
                // For example 1,048,576 bytes over 0.5 s gives 2,097,152 B/s, shown as 2.0 MB/s.
                var speed = delta / elapsed;
                SpeedText.Text = "速度: " + FormatBytes((long)speed) + "/s";
            }
            _lastBytes = currentBytes;
            _lastSpeedTime = now;
        }

        private static string FormatBytes(long bytes)
        {
            if (bytes < 0) bytes = 0;
            double value = bytes;
            string[] suffixes = { "B", "KB", "MB", "GB" };
            int order = 0;
            // Divides by 1024 until below 1024 or at GB: 1536 becomes 1.5 KB, while 512 stays 512
            // B with no decimal.
            while (value >= 1024 && order < suffixes.Length - 1)
            {
                value /= 1024;
                order++;
            }
            return order == 0 ? $"{value:0} {suffixes[order]}" : $"{value:0.0} {suffixes[order]}";
        }
    }
}
