/*
 * Builds one printable HTML document from a template and a list of pages of cart items. Each page
 * becomes a fixed-size div sized from a paper-size table, filled by one of several page-generator
 * delegates that the owner supplies. The template's head styles and scripts are reused for the
 * whole document. Asset paths are normalized before and after generation, and saved poster
 * transforms are injected into the finished markup. An optional callback reports item-level
 * progress as a running count against a total that is never zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WPFPasterEditor
{
    internal sealed class BatchPrintHtmlRenderer
    {
        private readonly Func<string, string> _normalizeTemplateAssetPaths;
        private readonly Func<string, string> _extractStylesAndScripts;
        private readonly Func<string, List<CartItem>, MultiPrintConfig, string> _generateTemplateDrivenMultiHtmlV2;
        private readonly Func<string, List<CartItem>, MultiPrintConfig, bool, string> _generateTemplateDrivenMultiHtml;
        private readonly Func<string, List<CartItem>, MultiPrintConfig, Func<int, int, System.Threading.Tasks.Task>, System.Threading.Tasks.Task<string>> _generateTemplateDrivenMultiHtmlV2Async;
        private readonly Func<string, List<CartItem>, MultiPrintConfig, bool, Func<int, int, System.Threading.Tasks.Task>, System.Threading.Tasks.Task<string>> _generateTemplateDrivenMultiHtmlAsync;
        private readonly Func<string, List<List<CartItem>>, MultiPrintConfig, string> _injectSavedPosterTransforms;
        private readonly Func<string, (string Size, bool IsLandscape, double WidthMm, double HeightMm)> _parsePaperSizeAndOrientation;
        private readonly IReadOnlyDictionary<string, (double W, double H)> _paperSizes;

        /// <summary>
        /// The synchronous delegates and the paper table are required and throw
        /// ArgumentNullException when null. The two async generators are optional: when either is
        /// null, that mode renders pages with its synchronous generator even if a progress callback
        /// is passed.
        /// </summary>
        public BatchPrintHtmlRenderer(
            Func<string, string> normalizeTemplateAssetPaths,
            Func<string, string> extractStylesAndScripts,
            Func<string, List<CartItem>, MultiPrintConfig, string> generateTemplateDrivenMultiHtmlV2,
            Func<string, List<CartItem>, MultiPrintConfig, bool, string> generateTemplateDrivenMultiHtml,
            Func<string, List<List<CartItem>>, MultiPrintConfig, string> injectSavedPosterTransforms,
            Func<string, (string Size, bool IsLandscape, double WidthMm, double HeightMm)> parsePaperSizeAndOrientation,
            IReadOnlyDictionary<string, (double W, double H)> paperSizes,
            Func<string, List<CartItem>, MultiPrintConfig, Func<int, int, System.Threading.Tasks.Task>, System.Threading.Tasks.Task<string>>? generateTemplateDrivenMultiHtmlV2Async = null,
            Func<string, List<CartItem>, MultiPrintConfig, bool, Func<int, int, System.Threading.Tasks.Task>, System.Threading.Tasks.Task<string>>? generateTemplateDrivenMultiHtmlAsync = null)
        {
            _normalizeTemplateAssetPaths = normalizeTemplateAssetPaths
                ?? throw new ArgumentNullException(nameof(normalizeTemplateAssetPaths));
            _extractStylesAndScripts = extractStylesAndScripts
                ?? throw new ArgumentNullException(nameof(extractStylesAndScripts));
            _generateTemplateDrivenMultiHtmlV2 = generateTemplateDrivenMultiHtmlV2
                ?? throw new ArgumentNullException(nameof(generateTemplateDrivenMultiHtmlV2));
            _generateTemplateDrivenMultiHtml = generateTemplateDrivenMultiHtml
                ?? throw new ArgumentNullException(nameof(generateTemplateDrivenMultiHtml));
            _generateTemplateDrivenMultiHtmlV2Async = generateTemplateDrivenMultiHtmlV2Async;
            _generateTemplateDrivenMultiHtmlAsync = generateTemplateDrivenMultiHtmlAsync;
            _injectSavedPosterTransforms = injectSavedPosterTransforms
                ?? throw new ArgumentNullException(nameof(injectSavedPosterTransforms));
            _parsePaperSizeAndOrientation = parsePaperSizeAndOrientation
                ?? throw new ArgumentNullException(nameof(parsePaperSizeAndOrientation));
            _paperSizes = paperSizes ?? throw new ArgumentNullException(nameof(paperSizes));
        }

        /// <summary>
        /// Passes a null callback, so every await in the core method is skipped and it completes
        /// synchronously. Blocking on the result here therefore does not wait on any asynchronous
        /// work.
        /// </summary>
        public string GenerateFullBatchHtml(string templateHtml, List<List<CartItem>> pages, MultiPrintConfig config, string? sizeName, bool isLandscape)
        {
            return GenerateFullBatchHtmlCoreAsync(templateHtml, pages, config, sizeName, isLandscape, null)
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>
        /// When pageRenderedAsync is supplied, it is awaited with (completed, total) once before
        /// the first page, during page generation if an async generator exists, and once after each
        /// page.
        /// </summary>
        public System.Threading.Tasks.Task<string> GenerateFullBatchHtmlAsync(
            string templateHtml,
            List<List<CartItem>> pages,
            MultiPrintConfig config,
            string? sizeName,
            bool isLandscape,
            Func<int, int, System.Threading.Tasks.Task>? pageRenderedAsync)
        {
            return GenerateFullBatchHtmlCoreAsync(templateHtml, pages, config, sizeName, isLandscape, pageRenderedAsync);
        }

        private async System.Threading.Tasks.Task<string> GenerateFullBatchHtmlCoreAsync(
            string templateHtml,
            List<List<CartItem>> pages,
            MultiPrintConfig config,
            string? sizeName,
            bool isLandscape,
            Func<int, int, System.Threading.Tasks.Task>? pageRenderedAsync)
        {
            // Normalized first so that size parsing, head extraction and every page generator all
            // see the rewritten paths.
            templateHtml = _normalizeTemplateAssetPaths(templateHtml);

            var templatePageInfo = _parsePaperSizeAndOrientation(templateHtml);
            string paperSize = templatePageInfo.Size;
            bool finalLandscape = templatePageInfo.IsLandscape;

            // A non-empty sizeName replaces both the size and the orientation read from the
            // template. Otherwise the isLandscape argument is ignored.
            if (!string.IsNullOrEmpty(sizeName))
            {
                paperSize = sizeName;
                finalLandscape = isLandscape;
            }

            // An unknown size name falls back to the "A4" entry, so the table must contain that
            // key or the indexer throws.
            if (!_paperSizes.TryGetValue(paperSize, out var pSize))
            {
                pSize = _paperSizes["A4"];
            }

            // Landscape swaps the table's width and height. For example, an entry of (210, 297)
            // with landscape set gives a page 297mm wide and 210mm high.
            double w = finalLandscape ? pSize.H : pSize.W;
            double h = finalLandscape ? pSize.W : pSize.H;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html><head>");
            sb.AppendLine("<meta charset=\"UTF-8\">");

            // Carries the template's own styles and scripts into the combined head, so page
            // fragments render with the template's CSS.
            sb.AppendLine(_extractStylesAndScripts(templateHtml));

            sb.AppendLine("<style>");
            // The @page rule uses the size name and orientation keyword, while the .print-page
            // rule below uses the millimetre values. Zero page margin lets each div fill the
            // sheet.
            sb.AppendLine($"@page {{ size: {paperSize} {(finalLandscape ? "landscape" : "portrait")}; margin: 0; }}");
            sb.AppendLine("  html, body {");
            sb.AppendLine("      margin: 0; padding: 0; background: white; height: 100%;");
            sb.AppendLine("  }");
            sb.AppendLine("  .print-page {");
            sb.AppendLine("      page-break-after: always; break-after: page;");
            // Invariant formatting keeps a dot as the decimal separator, for example 148.5mm,
            // whatever the current culture is.
            sb.AppendLine(FormattableString.Invariant($"      width: {w}mm; height: {h}mm;"));
            sb.AppendLine("      box-sizing: border-box;");
            sb.AppendLine("  }");
            sb.AppendLine("</style>");
            sb.AppendLine("</head><body>");

            int pageCount = pages.Count;
            // Null or empty pages add nothing to this sum, and the floor of 1 keeps the total
            // above zero when every page is empty.
            int totalItemCount = Math.Max(1, pages.Sum(page => page?.Count ?? 0));
            int completedItemCount = 0;
            if (pageRenderedAsync is not null)
            {
                await pageRenderedAsync(0, totalItemCount);
            }

            for (int pIdx = 0; pIdx < pageCount; pIdx++)
            {
                var page = pages[pIdx];
                // Each page advances progress by at least 1, even when it is empty or null.
                int pageItemCount = Math.Max(1, page?.Count ?? 0);
                // Captured per page so the progress lambda below offsets by the items finished
                // before this page, not by a value that changes later.
                int completedBeforePage = completedItemCount;
                sb.AppendLine("<div class=\"print-page\">");
                string pageHtmlPart;

                // Only the exact, case-sensitive string "TEMPLATE" selects the V2 generators.
                // Every other mode uses the generator that also receives the orientation.
                if (config.Mode == "TEMPLATE")
                {
                    if (pageRenderedAsync is not null && _generateTemplateDrivenMultiHtmlV2Async is not null)
                    {
                        // The generator's per-page count is shifted by the earlier pages' total
                        // and capped at the overall total. With pages of 3 and 2 items, an inner
                        // count of 1 on the second page reports 4 of 5.
                        pageHtmlPart = await _generateTemplateDrivenMultiHtmlV2Async(
                            templateHtml,
                            page,
                            config,
                            (current, _) => pageRenderedAsync(Math.Min(totalItemCount, completedBeforePage + Math.Max(0, current)), totalItemCount));
                    }
                    else
                    {
                        pageHtmlPart = _generateTemplateDrivenMultiHtmlV2(templateHtml, page, config);
                    }
                }
                else
                {
                    if (pageRenderedAsync is not null && _generateTemplateDrivenMultiHtmlAsync is not null)
                    {
                        pageHtmlPart = await _generateTemplateDrivenMultiHtmlAsync(
                            templateHtml,
                            page,
                            config,
                            finalLandscape,
                            (current, _) => pageRenderedAsync(Math.Min(totalItemCount, completedBeforePage + Math.Max(0, current)), totalItemCount));
                    }
                    else
                    {
                        pageHtmlPart = _generateTemplateDrivenMultiHtml(templateHtml, page, config, finalLandscape);
                    }
                }

                sb.AppendLine(pageHtmlPart);
                sb.AppendLine("</div>");
                // The cap keeps progress from passing the total when empty pages count as 1. With
                // pages [2 items, null], the total is 2, and after the null page the count is
                // min(2, 3) = 2.
                completedItemCount = Math.Min(totalItemCount, completedItemCount + pageItemCount);
                if (pageRenderedAsync is not null)
                {
                    await pageRenderedAsync(completedItemCount, totalItemCount);
                }
            }

            sb.AppendLine("</body></html>");
            // Transforms are injected into the whole document with the original page grouping, and
            // the result is normalized again so paths added by the page parts or the injection are
            // rewritten too.
            return _normalizeTemplateAssetPaths(_injectSavedPosterTransforms(sb.ToString(), pages, config));
        }
    }
}
