/*
 * Builds a WPF dialog, entirely in code, over a ProductImagePipeline. It shows disk and memory
 * cache statistics, the counts of products marked use-original or auto-failed from
 * ProductImageServices.State, and the pipeline's last report. Its buttons trim the cache to its
 * limit, clear it after confirmation, or save a new maximum size into the ProductImageServices
 * configuration. Each cache action writes to the status line and then calls Refresh to reload
 * everything, while CacheChanged records whether any action may have removed cache files.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WPFPasterEditor.ImagePipeline;

namespace WPFPasterEditor.ImagePipeline
{
    /// <summary>
    /// 商品透明图片缓存管理窗口。
    ///
    /// 原始商品图存储在 LiteDB，不会被本窗口删除，
    /// 这样用户的图片不会因为清理缓存而丢失，透明图缺失时会自动重新生成。
    /// </summary>
    public sealed class PosterImageCacheWindow : Window
    {
        private readonly ProductImagePipeline _pipeline;
        private readonly TextBlock _statsText;
        private readonly TextBlock _statusText;
        private readonly TextBox _reportText;
        private readonly TextBox _maxCacheBox;
        /// <summary>
        /// Filled by CountStates on every Refresh and used only for display.
        /// </summary>
        private int _useOriginalCount;
        private int _autoFailedCount;

        public PosterImageCacheWindow(ProductImagePipeline pipeline)
        {
            // A null pipeline throws before any control is built.
            _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
            Title = "图片缓存";
            ShowInTaskbar = false;
            Width = 560;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.CanResize;
            // The controls are added to one vertical StackPanel, so the order of the code below is
            // the order on screen.
            Background = new SolidColorBrush(Color.FromRgb(11, 18, 32));

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock
            {
                Text = "商品透明图片缓存",
                Foreground = Brushes.White,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            });
            root.Children.Add(new TextBlock
            {
                Text = "LiteDB 中的原始商品图永远是源文件；透明图只是可以随时删除、自动重新生成的缓存。",
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });

            _statsText = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 21
            };
            root.Children.Add(_statsText);

            var maxPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 16, 0, 10)
            };
            maxPanel.Children.Add(new TextBlock
            {
                Text = "最大缓存 (MB)：",
                Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13
            });
            _maxCacheBox = new TextBox
            {
                Width = 100,
                FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            maxPanel.Children.Add(_maxCacheBox);
            var saveMaxButton = CreateButton("保存", 70);
            saveMaxButton.Margin = new Thickness(10, 0, 0, 0);
            // Saving only writes the configuration and does not call Refresh.
            saveMaxButton.Click += (s, e) => SaveMaxCache();
            maxPanel.Children.Add(saveMaxButton);
            root.Children.Add(maxPanel);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 12)
            };
            var cleanupButton = CreateButton("清理到上限 (LRU)", 150);
            cleanupButton.Click += (s, e) => RunCleanup();
            buttonPanel.Children.Add(cleanupButton);
            var clearButton = CreateButton("清空全部透明缓存", 150);
            clearButton.Margin = new Thickness(10, 0, 0, 0);
            clearButton.Click += (s, e) => ClearAll();
            buttonPanel.Children.Add(clearButton);
            var closeButton = CreateButton("关闭", 80);
            closeButton.Margin = new Thickness(10, 0, 0, 0);
            closeButton.Click += (s, e) => Close();
            buttonPanel.Children.Add(closeButton);
            root.Children.Add(buttonPanel);

            _statusText = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            root.Children.Add(_statusText);

            root.Children.Add(new TextBlock
            {
                Text = "上次图片准备性能报告",
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 6)
            });
            _reportText = new TextBox
            {
                Height = 170,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas, Courier New"),
                FontSize = 11,
                Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
                Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85))
            };
            root.Children.Add(_reportText);

            Content = root;
            // Called last, after every field it writes to has been assigned.
            Refresh();
        }

        /// <summary>
        /// Becomes true when a cleanup removes at least one file or a clear succeeds, and stays
        /// true for the rest of the window's lifetime.
        /// </summary>
        public bool CacheChanged { get; private set; }

        private static Button CreateButton(string text, double width)
        {
            return new Button
            {
                Content = text,
                Width = width,
                Height = 30,
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand
            };
        }

        private void Refresh()
        {
            try
            {
                // Any failure while reading state or statistics is shown in the status line, which
                // overwrites the message a cleanup or clear has just written there.
                ProductImageServices.State.CountStates(out _useOriginalCount, out _autoFailedCount);
                var stats = _pipeline.GetCacheStatistics();
                _statsText.Text = "当前缓存：" + stats.TotalMegabytes.ToString("0.0", CultureInfo.InvariantCulture) + " MB" + Environment.NewLine +
                    "缓存文件：" + stats.FileCount.ToString(CultureInfo.InvariantCulture) + " 张" + Environment.NewLine +
                    "最大缓存：" + stats.MaxMegabytes.ToString("0", CultureInfo.InvariantCulture) + " MB" + Environment.NewLine +
                    "内存缓存：" + stats.MemoryCacheItems.ToString(CultureInfo.InvariantCulture) + " 张 / " +
                    (stats.MemoryCacheBytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB" + Environment.NewLine +
                    "去背景算法版本：v" + stats.AlgorithmVersion.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                    "最大并发：" + _pipeline.MaxConcurrency.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                    "用户指定使用原图：" + _useOriginalCount.ToString(CultureInfo.InvariantCulture) + " 个商品" + Environment.NewLine +
                    "自动抠图判定失败：" + _autoFailedCount.ToString(CultureInfo.InvariantCulture) + " 个商品（\u540c\u7248\u672c\u4e0d\u518d\u91cd\u8bd5\uff09" + Environment.NewLine +
                    "缓存目录：" + stats.CacheRoot;
                // Each refresh overwrites the box with the stored maximum cast to int, so a value
                // typed but not saved is lost after a cleanup or clear.
                _maxCacheBox.Text = ((int)stats.MaxMegabytes).ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                _statusText.Text = "读取缓存信息失败：" + ex.Message;
            }

            // Read outside the try block, so an exception from LastReport or ToLogText is not
            // caught here.
            var report = _pipeline.LastReport;
            _reportText.Text = report == null
                ? "暂无记录。生成一次海报后即可看到每个阶段的耗时。"
                : report.ToLogText();
        }

        private void RunCleanup()
        {
            try
            {
                var result = _pipeline.EnforceCacheLimit();
                // The OR keeps a true value from earlier actions; a cleanup that removes nothing
                // leaves the flag unchanged.
                CacheChanged = CacheChanged || result.RemovedFiles > 0;
                // For example, 3145728 removed bytes show as "3.0 MB". The invalid-file count is
                // appended only when it is above zero.
                _statusText.Text = "已按 LRU 清理 " + result.RemovedFiles + " 个文件（" +
                    (result.RemovedBytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB）。" +
                    (result.InvalidFilesRemoved > 0 ? "无效文件 " + result.InvalidFilesRemoved + " 个。" : "");
            }
            catch (Exception ex)
            {
                _statusText.Text = "清理失败：" + ex.Message;
            }
            Refresh();
        }

        private void ClearAll()
        {
            var resultAnswer = MessageBox.Show(this,
                "将删除全部透明图片缓存。LiteDB 中的原始商品图不会受到任何影响，下次使用时会自动重新生成。" + Environment.NewLine +
                "确定继续？",
                "清空透明缓存",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            // Any answer other than OK, including closing the box, returns without touching the
            // cache.
            if (resultAnswer != MessageBoxResult.OK)
            {
                return;
            }
            try
            {
                _pipeline.ClearCache();
                // Set even when the cache was already empty.
                CacheChanged = true;
                _statusText.Text = "透明缓存已清空。";
            }
            catch (Exception ex)
            {
                _statusText.Text = "清空失败：" + ex.Message;
            }
            Refresh();
        }

        private void SaveMaxCache()
        {
            int megabytes;
            // Parsing uses the invariant culture and accepts only whole integers from 100 to 20000
            // inclusive after trimming; "50", "1.5" and "20001" are all rejected with the message
            // below.
            if (!int.TryParse(_maxCacheBox.Text.Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out megabytes)
                || megabytes < 100
                || megabytes > 20000)
            {
                _statusText.Text = "最大缓存请填写 100 - 20000 之间的整数（MB）。";
                return;
            }
            try
            {
                // Sets MaxCacheMegabytes on the object returned by
                // ProductImageServices.Configuration and then passes that object to
                // SaveConfiguration.
                var configuration = ProductImageServices.Configuration;
                configuration.MaxCacheMegabytes = megabytes;
                ProductImageServices.SaveConfiguration(configuration);
                // Statistics are not reloaded here, so the displayed maximum keeps its old value
                // until the next Refresh.
                _statusText.Text = "已保存：最大缓存 " + megabytes + " MB。下次生成海报时生效。";
            }
            catch (Exception ex)
            {
                _statusText.Text = "保存失败：" + ex.Message;
            }
        }
    }
}
