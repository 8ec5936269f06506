/*
 * Window for attaching a product image to a barcode. On opening it shows the barcode, name and
 * spec/unit, and it immediately launches a browser image search for the barcode. A second button
 * searches by a query built from the name, spec and unit. The process button takes the image from
 * the clipboard: it prefers copied image files, then bitmap data, and only when neither exists
 * does it treat clipboard text as an image URL. It then hands the bytes or URL to
 * ProductImageReplaceService. On success it raises OnImageProcessed with the barcode and closes;
 * on failure it shows a message and re-enables the button.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace WPFPasterEditor
{
    public partial class AddImageWindow : Window
    {
        private readonly string _barcode;
        /// <summary>
        /// Matched against the lower-cased extension of each dropped file, so "photo.PNG" matches
        /// but a file with no extension never does.
        /// </summary>
        private static readonly string[] SupportedImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };
        /// <summary>
        /// Built once in the constructor; a whitespace-only value makes the name-match button show
        /// a warning instead of opening a browser.
        /// </summary>
        private readonly string _nameMatchQuery;

        /// <summary>
        /// Raised with the barcode after a successful replacement, just before the window closes.
        /// </summary>
        public event Action<string> OnImageProcessed;

        public AddImageWindow(string barcode, string productName = null, string specification = null, string unit = null)
        {
            InitializeComponent();
            _barcode = barcode;
            BarcodeText.Text = barcode;

            // Trimmed name, or an empty string when missing; the empty value selects the
            // placeholder text below and is also what the search query is built from.
            string normalizedName = string.IsNullOrWhiteSpace(productName)
                ? string.Empty
                : productName.Trim();
            ProductNameText.Text = normalizedName.Length == 0
                ? "未提供"
                : normalizedName;
            ProductSpecUnitText.Text = FormatSpecificationUnit(specification, unit);
            _nameMatchQuery = ProductImageSearch.BuildImageSearchQuery(normalizedName, specification, unit);

            // Runs from the constructor, so a browser opens as soon as the window is created, even
            // before it is shown.
            OpenGoogleImageSearch();
        }

        private static string FormatSpecificationUnit(string specification, string unit)
        {
            // Missing or blank values show as a dash, e.g. (null, "kg") gives 规格：—    单位：kg.
            string spec = string.IsNullOrWhiteSpace(specification) ? "—" : specification.Trim();
            string u = string.IsNullOrWhiteSpace(unit) ? "—" : unit.Trim();
            return $"规格：{spec}    单位：{u}";
        }

        private void OpenGoogleImageSearch()
        {
            // The barcode is URL-escaped, and tbm=isch asks Google for image results; any failure
            // to launch is ignored, so the window still opens without a browser.
            try
            {
                string searchUrl = $"https://www.google.com/search?tbm=isch&q={Uri.EscapeDataString(_barcode)}";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(searchUrl) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Drags only on a single click, so a double click on the title bar does not start a
            // drag.
            if (e.ClickCount == 1)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void NameMatchButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no query there is nothing to search for, so the user is warned and no URL
                // is built.
                if (string.IsNullOrWhiteSpace(_nameMatchQuery))
                {
                    MessageBox.Show(
                        "无法进行名称匹配：当前商品没有商品名称。",
                        "提示",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                    return;
                }

                string searchUrl = ProductImageSearch.BuildGoogleImagesSearchUrl(_nameMatchQuery);
                string openError;
                // This failure is reported with the same browser message as an exception; the text
                // returned in openError is not shown.
                if (!ProductImageSearch.TryOpenUrlWithDefaultBrowser(searchUrl, out openError))
                {
                    MessageBox.Show(
                        "无法打开浏览器，请检查 Windows 默认浏览器设置。",
                        "提示",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                }
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged through ProductImageSearch.Log before the user
                // sees the generic browser message.
                ProductImageSearch.Log("名称匹配异常: " + ex.Message);
                MessageBox.Show(
                    "无法打开浏览器，请检查 Windows 默认浏览器设置。",
                    "提示",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
            }
        }

        private async void ProcessButton_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard image data wins over clipboard text; once bytes are found, the URL path
            // below is never tried, even if this replacement fails.
            byte[] clipboardImage = TryReadClipboardImageBytes();
            if (clipboardImage != null)
            {
                // Disables the button for the whole await, so a second click cannot start a
                // parallel replacement.
                SetProcessingState(true);
                try
                {
                    // Failures arrive as exceptions: an ImageProcessException message is shown
                    // as-is, and any other exception is shown prefixed with 添加失败.
                    await ProductImageReplaceService.ReplaceFromBytesAsync(_barcode, clipboardImage);

                    Dispatcher.Invoke(() =>
                    {
                        // The event is raised before Close, so subscribers run while the window
                        // still exists.
                        OnImageProcessed?.Invoke(_barcode);
                        Close();
                    });
                }
                catch (ImageProcessException ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(
                            ex.Message,
                            "图片处理失败",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(
                            $"添加失败：{ex.Message}",
                            "错误",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    });
                }
                finally
                {
                    // Runs on success too, after Close, restoring the button's text and enabled
                    // state.
                    Dispatcher.Invoke(() => SetProcessingState(false));
                }
                return;
            }

            // Text is used only when no image bytes were found; TryReadClipboardText has already
            // trimmed it and returns null when it is blank.
            string imageUrl = TryReadClipboardText();
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                MessageBox.Show(
                    "剪贴板中未检测到图片，请先复制图片或复制图片地址。",
                    "提示",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            string normalizedUrl = imageUrl.Trim();
            SetProcessingState(true);
            try
            {
                // The URL path can also fail with ImageDownloadException; both specific types are
                // caught before the general Exception, so each gets its own dialog title.
                await ProductImageReplaceService.ReplaceFromUrlAsync(_barcode, normalizedUrl);

                Dispatcher.Invoke(() =>
                {
                    OnImageProcessed?.Invoke(_barcode);
                    Close();
                });
            }
            catch (ImageDownloadException ex)
            {
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        ex.Message,
                        "图片下载失败",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                });
            }
            catch (ImageProcessException ex)
            {
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        ex.Message,
                        "图片处理失败",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        $"添加失败：{ex.Message}",
                        "错误",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                });
            }
            finally
            {
                Dispatcher.Invoke(() => SetProcessingState(false));
            }
        }

        private static string TryReadClipboardText()
        {
            try
            {
                // Clipboard access can throw, for example while another process holds the
                // clipboard open; any error is read as "no text".
                string text = Clipboard.GetText();
                return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 尝试从 Windows 剪贴板读取图片数据（支持复制的图片、图片文件和屏幕截图）
        /// </summary>
        private static byte[] TryReadClipboardImageBytes()
        {
            try
            {
                // The file list is checked first, so copying an image file in Explorer uses the
                // file's own bytes rather than any bitmap also on the clipboard.
                byte[] fromFiles = TryReadFromFileDropList();
                if (fromFiles != null)
                    return fromFiles;

                byte[] fromImage = TryReadFromClipboardImage();
                if (fromImage != null)
                    return fromImage;

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 从剪贴板文件列表读取图片（资源管理器复制 / 截图保存后复制路径）
        /// </summary>
        private static byte[] TryReadFromFileDropList()
        {
            try
            {
                if (!Clipboard.ContainsFileDropList())
                    return null;

                StringCollection files = Clipboard.GetFileDropList();
                if (files == null || files.Count == 0)
                    return null;

                // Returns the first entry that has a supported extension, exists on disk and holds
                // at least 64 bytes; later files are ignored, and content is not checked beyond
                // its size.
                foreach (string filePath in files)
                {
                    if (string.IsNullOrEmpty(filePath))
                        continue;

                    string ext = Path.GetExtension(filePath)?.ToLowerInvariant();
                    if (Array.IndexOf(SupportedImageExtensions, ext) < 0)
                        continue;

                    if (File.Exists(filePath))
                    {
                        byte[] data = File.ReadAllBytes(filePath);
                        // Data under 64 bytes is treated as not being an image, and the loop moves
                        // on to the next file.
                        if (data != null && data.Length >= 64)
                            return data;
                    }
                }
            }
            catch
            {
                // 继续尝试其他方式
            }
            return null;
        }

        /// <summary>
        /// 从剪贴板图像对象读取（Win+Shift+S 等截图工具通常走这里）
        /// </summary>
        private static byte[] TryReadFromClipboardImage()
        {
            try
            {
                if (!Clipboard.ContainsImage())
                    return null;

                BitmapSource bitmapSource = Clipboard.GetImage();
                if (bitmapSource == null)
                    return null;

                using (MemoryStream ms = new MemoryStream())
                {
                    // Whatever format the bitmap came from, it is re-encoded as a single-frame
                    // PNG, so this path always yields PNG bytes.
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                    encoder.Save(ms);
                    byte[] data = ms.ToArray();
                    if (data != null && data.Length >= 64)
                        return data;
                }
            }
            catch
            {
                // 忽略
            }
            return null;
        }

        private void SetProcessingState(bool isProcessing)
        {
            // Both the button text and its enabled state come from this flag; callers pass true
            // before awaiting and false in finally.
            ProcessButton.IsEnabled = !isProcessing;
            ProcessButton.Content = isProcessing ? "⏳ 处理中..." : "⚡ 一键添加并保存";
        }
    }
}
