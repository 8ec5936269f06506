/*
 * Turns a template and cart items into a printable batch. The template supplies a per-page item
 * count and paper settings, each item is repeated by its print count, and the resulting list is
 * cut into pages. A caller-supplied generator then renders the pages into one HTML string. Parsing
 * and rendering are injected as delegates, so the builder itself only fixes the order: parse,
 * expand, paginate, run the pre-render hook, render. BuildAsync follows the same steps but prefers
 * the async generator and passes it a page callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WPFPasterEditor
{
    /// <summary>
    /// 多条码打印文档：展开打印份数、分页并生成完整 HTML，供预览与实际打印共用。
    /// </summary>
    internal sealed class BatchPrintDocument
    {
        public string Html { get; set; }
        public List<CartItem> ExpandedItems { get; set; } = new List<CartItem>();
        public List<List<CartItem>> Pages { get; set; } = new List<List<CartItem>>();
        public MultiPrintConfig Config { get; set; }
        public string PaperSizeName { get; set; }
        public bool IsLandscape { get; set; }
        /// <summary>
        /// Products per page after clamping to at least 1; always equal to Config.ProductsPerPage.
        /// </summary>
        public int PageSize { get; set; }
    }

    internal sealed class BatchPrintDocumentBuilder
    {
        private readonly Func<string, MultiPrintConfig> _parseMultiPrintConfig;
        private readonly Func<string, (string paperSizeName, bool isLandscape, double width, double height)> _parsePaperSizeAndOrientation;
        private readonly Func<string, List<List<CartItem>>, MultiPrintConfig, string, bool, string> _generateFullBatchHtml;
        /// <summary>
        /// Optional; when it is null, BuildAsync uses the synchronous generator and its page
        /// callback is never called.
        /// </summary>
        private readonly Func<string, List<List<CartItem>>, MultiPrintConfig, string, bool, Func<int, int, Task>, Task<string>> _generateFullBatchHtmlAsync;

        public BatchPrintDocumentBuilder(
            Func<string, MultiPrintConfig> parseMultiPrintConfig,
            Func<string, (string paperSizeName, bool isLandscape, double width, double height)> parsePaperSizeAndOrientation,
            Func<string, List<List<CartItem>>, MultiPrintConfig, string, bool, string> generateFullBatchHtml,
            Func<string, List<List<CartItem>>, MultiPrintConfig, string, bool, Func<int, int, Task>, Task<string>> generateFullBatchHtmlAsync = null)
        {
            // The three required delegates are checked here, so Build never has to test them.
            _parseMultiPrintConfig = parseMultiPrintConfig ?? throw new ArgumentNullException(nameof(parseMultiPrintConfig));
            _parsePaperSizeAndOrientation = parsePaperSizeAndOrientation ?? throw new ArgumentNullException(nameof(parsePaperSizeAndOrientation));
            _generateFullBatchHtml = generateFullBatchHtml ?? throw new ArgumentNullException(nameof(generateFullBatchHtml));
            _generateFullBatchHtmlAsync = generateFullBatchHtmlAsync;
        }

        public BatchPrintDocument Build(
            string templateHtml,
            IEnumerable<CartItem> sourceItems,
            bool useAtLeastOneCopyForPreview,
            bool includeEmptyPage,
            Action<List<CartItem>> beforeRender = null)
        {
            if (string.IsNullOrWhiteSpace(templateHtml))
                throw new ArgumentException("模板内容不能为空", nameof(templateHtml));

            var config = _parseMultiPrintConfig(templateHtml) ?? new MultiPrintConfig();
            // A zero or negative count from the template becomes 1 and is written back into the
            // config, so the renderer sees the same value that pagination used.
            int pageSize = Math.Max(1, config.ProductsPerPage);
            config.ProductsPerPage = pageSize;

            // Only the paper name and orientation from this tuple are used; its width and height
            // are ignored.
            var paperInfo = _parsePaperSizeAndOrientation(templateHtml);
            var expandedItems = ExpandItems(sourceItems, useAtLeastOneCopyForPreview);
            var pages = Paginate(expandedItems, pageSize, includeEmptyPage);

            // The hook sees the expanded list after pagination. Pages hold the same item
            // references, so changes to items appear in the render, but adding or removing list
            // entries does not change the pages.
            beforeRender?.Invoke(expandedItems);
            string html = _generateFullBatchHtml(templateHtml, pages, config, paperInfo.paperSizeName, paperInfo.isLandscape);

            return new BatchPrintDocument
            {
                Html = html,
                ExpandedItems = expandedItems,
                Pages = pages,
                Config = config,
                PaperSizeName = paperInfo.paperSizeName,
                IsLandscape = paperInfo.isLandscape,
                PageSize = pageSize
            };
        }

        /// <summary>异步构建；有异步生成器时使用它，并把 <paramref name="pageRenderedAsync"/> 传给它。</summary>
        public async Task<BatchPrintDocument> BuildAsync(
            string templateHtml,
            IEnumerable<CartItem> sourceItems,
            bool useAtLeastOneCopyForPreview,
            bool includeEmptyPage,
            Func<List<CartItem>, Task> beforeRenderAsync = null,
            Func<int, int, Task> pageRenderedAsync = null)
        {
            if (string.IsNullOrWhiteSpace(templateHtml))
                throw new ArgumentException("模板内容不能为空", nameof(templateHtml));

            var config = _parseMultiPrintConfig(templateHtml) ?? new MultiPrintConfig();
            int pageSize = Math.Max(1, config.ProductsPerPage);
            config.ProductsPerPage = pageSize;

            var paperInfo = _parsePaperSizeAndOrientation(templateHtml);
            var expandedItems = ExpandItems(sourceItems, useAtLeastOneCopyForPreview);
            var pages = Paginate(expandedItems, pageSize, includeEmptyPage);

            if (beforeRenderAsync != null)
                await beforeRenderAsync(expandedItems);

            string html;
            if (_generateFullBatchHtmlAsync != null)
            {
                html = await _generateFullBatchHtmlAsync(
                    templateHtml, pages, config, paperInfo.paperSizeName, paperInfo.isLandscape, pageRenderedAsync);
            }
            else
            {
                html = _generateFullBatchHtml(templateHtml, pages, config, paperInfo.paperSizeName, paperInfo.isLandscape);
            }
            return new BatchPrintDocument
            {
                Html = html,
                ExpandedItems = expandedItems,
                Pages = pages,
                Config = config,
                PaperSizeName = paperInfo.paperSizeName,
                IsLandscape = paperInfo.isLandscape,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// Copies are the same CartItem reference repeated, not clones. Example: PrintCount 3 adds
        /// the item three times; PrintCount 0 adds nothing unless useAtLeastOneCopyForPreview
        /// raises it to 1. Null items are skipped.
        /// </summary>
        private static List<CartItem> ExpandItems(IEnumerable<CartItem> sourceItems, bool useAtLeastOneCopyForPreview)
        {
            var expanded = new List<CartItem>();
            if (sourceItems == null)
                return expanded;

            foreach (var item in sourceItems.Where(x => x != null))
            {
                int copies = useAtLeastOneCopyForPreview
                    ? Math.Max(1, item.PrintCount)
                    : item.PrintCount;

                // A negative count skips the loop, the same as zero.
                for (int i = 0; i < copies; i++)
                    expanded.Add(item);
            }

            return expanded;
        }

        private static List<List<CartItem>> Paginate(List<CartItem> expandedItems, int pageSize, bool includeEmptyPage)
        {
            var pages = new List<List<CartItem>>();
            // With no items, includeEmptyPage decides between one empty page and no pages at all.
            if (expandedItems == null || expandedItems.Count == 0)
            {
                if (includeEmptyPage)
                    pages.Add(new List<CartItem>());
                return pages;
            }

            // Example: 7 items with pageSize 3 give pages of 3, 3 and 1; pageSize is at least 1,
            // so the loop always advances.
            for (int i = 0; i < expandedItems.Count; i += pageSize)
                pages.Add(expandedItems.Skip(i).Take(pageSize).ToList());

            return pages;
        }
    }
}
