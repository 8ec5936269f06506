/*
 * Builds the HTML for batch printing by handing this window's template helpers, as delegates, to a
 * BatchPrintHtmlRenderer that does the assembly. It also rewrites asset references in template
 * markup through ResolveLocalAssetUrl.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WPFPasterEditor
{
    public partial class MainWindow
    {
        // ==========================================
        // 核心 HTML 批量构建引擎
        // ==========================================
        private string GenerateFullBatchHtml(string templateHtml, List<List<CartItem>> pages, MultiPrintConfig config, string sizeName, bool isLandscape)
        {
            return CreateBatchPrintHtmlRenderer().GenerateFullBatchHtml(templateHtml, pages, config, sizeName, isLandscape);
        }

        private Task<string> GenerateFullBatchHtmlAsync(string templateHtml, List<List<CartItem>> pages, MultiPrintConfig config, string sizeName, bool isLandscape, Func<int, int, Task> pageRenderedAsync)
        {
            return CreateBatchPrintHtmlRenderer().GenerateFullBatchHtmlAsync(templateHtml, pages, config, sizeName, isLandscape, pageRenderedAsync);
        }

        /// <summary>
        /// A new renderer is created on every call, so nothing carries over between batches. It
        /// gets the window's current PaperSizes along with the helper methods.
        /// </summary>
        private BatchPrintHtmlRenderer CreateBatchPrintHtmlRenderer()
        {
            return new BatchPrintHtmlRenderer(
                NormalizeTemplateAssetPaths,
                ExtractStylesAndScripts,
                GenerateTemplateDrivenMultiHtml_V2,
                GenerateTemplateDrivenMultiHtml,
                InjectSavedPosterTransforms,
                ParsePaperSizeAndOrientation,
                PaperSizes,
                GenerateTemplateDrivenMultiHtmlV2Async,
                GenerateTemplateDrivenMultiHtmlAsync);
        }

        /// <summary>
        /// Rewrites asset references in three passes. Null or empty input is returned as is.
        /// </summary>
        private string NormalizeTemplateAssetPaths(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            // Handles quoted src, href and xlink:href values. The attr and end groups put back the
            // original quote characters around the resolved path.
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"(?<attr>\b(?:src|href|xlink:href)\s*=\s*[""'])(?<path>[^""']+)(?<end>[""'])",
                match => match.Groups["attr"].Value + ResolveLocalAssetUrl(match.Groups["path"].Value) + match.Groups["end"].Value,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Handles quoted CSS url('...') and url("..."). The \k<quote> backreference requires
            // the closing quote to match the opening one.
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"url\(\s*(?<quote>['""])(?<path>.*?)\k<quote>\s*\)",
                match =>
                {
                    string quote = match.Groups["quote"].Value;
                    return "url(" + quote + ResolveLocalAssetUrl(match.Groups["path"].Value) + quote + ")";
                },
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Handles unquoted url(...). Quotes are excluded from the path class, so values
            // already handled by the previous pass are skipped. The result is always wrapped in
            // double quotes, e.g. url(img/a.png) becomes url("<resolved path>").
            html = System.Text.RegularExpressions.Regex.Replace(
                html,
                @"url\(\s*(?<path>[^)'""\s]+)\s*\)",
                match => "url(\"" + ResolveLocalAssetUrl(match.Groups["path"].Value) + "\")",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            return html;
        }
    }
}
