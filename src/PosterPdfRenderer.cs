/*
 * Prints or exports poster HTML through a WebView2 obtained from a supplied factory. LoadHtmlAsync
 * writes the HTML to a temp file, navigates to it and waits for NavigationCompleted.
 * CreatePrintSettings then builds zero-margin settings, looking up the paper size in millimetres
 * and converting it to inches. RenderToPdfFileAsync writes to a new temp PDF path, while
 * PrintAsync sends the page to a named printer with a copy count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace WPFPasterEditor
{
    /// <summary>
    /// 在共享的打印 WebView2 中加载批量海报 HTML，导出 PDF 或直接打印（纸张尺寸为纵向毫米）。
    /// </summary>
    public class PosterPdfRenderer
    {
        private readonly Func<Task<WebView2>> _getWebView;
        /// <summary>
        /// Maps a paper name to its width and height in millimetres; a null or unknown name leaves
        /// the WebView2 default page size.
        /// </summary>
        private readonly Dictionary<string, (double w, double h)> _paperSizes;

        public PosterPdfRenderer(Func<Task<WebView2>> getWebView, Dictionary<string, (double w, double h)> paperSizes)
        {
            _getWebView = getWebView;
            _paperSizes = paperSizes;
        }

        /// <summary>渲染为临时 PDF 文件，返回其路径；失败时返回 null</summary>
        public async Task<string> RenderToPdfFileAsync(string html, string size, bool landscape)
        {
            var core = await LoadHtmlAsync(html);
            // A GUID file name keeps concurrent exports from colliding; this class does not delete
            // the file and only hands back its path.
            string pdfPath = Path.Combine(Path.GetTempPath(), "poster_" + Guid.NewGuid().ToString("N") + ".pdf");
            bool ok = await core.PrintToPdfAsync(pdfPath, CreatePrintSettings(core, size, landscape));
            return ok ? pdfPath : null;
        }

        public async Task<CoreWebView2PrintStatus> PrintAsync(string html, string printer, int copies, string size, bool landscape)
        {
            var core = await LoadHtmlAsync(html);
            var settings = CreatePrintSettings(core, size, landscape);
            settings.PrinterName = printer;
            settings.Copies = copies;
            return await core.PrintAsync(settings);
        }

        private CoreWebView2PrintSettings CreatePrintSettings(CoreWebView2 core, string size, bool landscape)
        {
            var settings = core.Environment.CreatePrintSettings();
            if (size != null && _paperSizes.TryGetValue(size, out var mm))
            {
                // WebView2 page sizes are in inches; for example, 210 x 297 mm becomes about 8.27
                // x 11.69.
                settings.PageWidth = mm.w / 25.4;
                settings.PageHeight = mm.h / 25.4;
            }
            settings.Orientation = landscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
            // Zero margins and backgrounds switched on let the poster's own layout and colours
            // fill the page.
            settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            return settings;
        }

        /// <summary>
        /// 经临时文件导航（与预览相同），页面里的 file:/// 资源可以加载，也不受 NavigateToString 的 2MB 限制。
        /// </summary>
        private async Task<CoreWebView2> LoadHtmlAsync(string html)
        {
            var webView = await _getWebView();
            var core = webView.CoreWebView2;
            string htmlPath = Path.Combine(Path.GetTempPath(), "PosterPreview", "print_" + Guid.NewGuid().ToString("N") + ".html");
            Directory.CreateDirectory(Path.GetDirectoryName(htmlPath));
            File.WriteAllText(htmlPath, html ?? "", Encoding.UTF8);

            var tcs = new TaskCompletionSource<bool>();
            // The handler is declared before it is assigned, so the lambda can unsubscribe itself
            // after the first completion and later navigations cannot touch this task.
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null;
            handler = (s, e) =>
            {
                core.NavigationCompleted -= handler;
                tcs.TrySetResult(e.IsSuccess);
            };
            // Subscribed before Navigate, so a completion that arrives quickly is not missed.
            core.NavigationCompleted += handler;
            try
            {
                core.Navigate(new Uri(htmlPath).AbsoluteUri);
                // A failed navigation throws, so both public methods propagate the exception
                // instead of printing or exporting the page.
                if (!await tcs.Task)
                    throw new InvalidOperationException("打印页面加载失败");
            }
            finally
            {
                // The temp HTML is removed once navigation has completed or failed, and delete
                // errors are ignored.
                try { File.Delete(htmlPath); } catch { }
            }
            return core;
        }
    }
}
