/*
 * Holds the shared static state and nested data types for the main poster editor window. It has
 * compiled regexes that find {{key}} and {{customText:key|default}} placeholders, a media-name
 * map, status brushes, paper sizes and shapes for saved posters, cart items, media, style
 * snapshots and validation issues. ResolveLocalAssetUrl turns a relative asset path into a file
 * URL by probing folders under the application base directory. If nothing exists there, it hands
 * back the raw input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using WPFPasterEditor.ImagePipeline;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so one lock object is shared by every MainWindow instance.
        /// </summary>
        private static readonly object _printLock = new object();

        /// <summary>
        /// Matches a plain indexed placeholder with optional inner spaces; the key must start with
        /// a letter and may then hold letters, digits and underscores, so "{{ price1 }}" yields key
        /// "price1" but "{{1price}}" does not match.
        /// </summary>
        private static readonly Regex IndexedPlaceholderRegex = new Regex(
            @"\{\{\s*(?<key>[A-Za-z][A-Za-z0-9_]*)\s*\}\}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Accepts both "customText:" and "text:" prefixes, allows dots and hyphens in the key, and
        /// captures an optional default after a pipe. The lazy default stops before trailing
        /// spaces, so "{{text: title | Hello }}" gives key "title" and default " Hello".
        /// </summary>
        private static readonly Regex TemplateCustomTextPlaceholderRegex = new Regex(
            @"\{\{\s*(?:customText|text)\s*:\s*(?<key>[A-Za-z][A-Za-z0-9_.-]*)\s*(?:\|(?<default>.*?))?\s*\}\}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Read once at type initialization from TemplateFieldCatalog.
        /// </summary>
        private static readonly string[] IndexedProductFieldNames = TemplateFieldCatalog.IndexedFieldNames;

        /// <summary>
        /// Lookups ignore case, so "StoreMap" finds "storeMapImage".
        /// </summary>
        private static readonly Dictionary<string, string> PosterMediaPlaceholders =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["storefront"] = "storefrontImage",
                ["storeMap"] = "storeMapImage",
                ["bottomBanner"] = "bottomBannerImage",
                ["freeImage"] = "posterMediaImage"
            };

        /// <summary>
        /// Built once from RGB components and shared across windows: blue for normal, green for up
        /// to date, amber for attention.
        /// </summary>
        private static readonly System.Windows.Media.Brush ImageDbVersionNormalBrush =
            CreateFrozenBrush(147, 197, 253);
        private static readonly System.Windows.Media.Brush ImageDbVersionUpToDateBrush =
            CreateFrozenBrush(34, 197, 94);
        private static readonly System.Windows.Media.Brush ImageDbVersionAttentionBrush =
            CreateFrozenBrush(245, 158, 11);

        /// <summary>
        /// Portrait width by height in millimetres; keys ignore case, so "a4" gives (210, 297).
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (double w, double h)> PaperSizes =
            new System.Collections.Generic.Dictionary<string, (double w, double h)>(
                System.StringComparer.OrdinalIgnoreCase)
            {
                ["A1"] = (594, 841),
                ["A2"] = (420, 594),
                ["A3"] = (297, 420),
                ["A4"] = (210, 297),
            };

        /// <summary>
        /// Owned by MainWindow; what it does depends on the command binding that handles it.
        /// </summary>
        public static readonly RoutedCommand FocusBatchSearchCommand =
            new RoutedCommand("FocusBatchSearch", typeof(MainWindow));

        /// <summary>
        /// String properties start as "" rather than null.
        /// </summary>
        private sealed class PosterImageActionTarget
        {
            public string Barcode { get; set; } = "";
            public int Index { get; set; }
            public string ImageSource { get; set; } = "";
            public string MediaKey { get; set; } = "";
            public string TargetType { get; set; } = "";
        }

        /// <summary>
        /// Ordinal starts at -1 and FontPt at NaN, values that cannot be mistaken for a real zero.
        /// </summary>
        private sealed class PosterElementStyleSnapshot
        {
            public string LayoutId { get; set; }
            public string Key { get; set; }
            public string Selector { get; set; }
            public int Index { get; set; }
            public int Ordinal { get; set; } = -1;
            public double X { get; set; }
            public double Y { get; set; }
            public double Scale { get; set; }
            public double FontPt { get; set; } = double.NaN;
            public int Z { get; set; }
            public bool HasInlineFont { get; set; }
        }

        /// <summary>
        /// A new item starts with a transform whose Z is 90.
        /// </summary>
        private sealed class PosterMediaItem
        {
            public string Key { get; set; }
            public string BaseKey { get; set; }
            public string Label { get; set; }
            public string Source { get; set; }
            public ImageTransform Transform { get; set; } = new ImageTransform { Z = 90 };
        }

        /// <summary>
        /// Nullable StartDate, EndDate and ShowFecha let "not stored" differ from false or a
        /// default date; both lists start empty rather than null.
        /// </summary>
        private sealed class SavedPosterPackage
        {
            public string FileType { get; set; } = "WPFPasterEditorPoster";
            public int Version { get; set; } = 1;
            public string TemplateHtml { get; set; }
            public string TemplateDisplayName { get; set; }
            public string SourceTemplateFileName { get; set; }
            public string Supermarket { get; set; }
            public string Specification { get; set; }
            public string ProductName { get; set; }
            public string OriginalPrice { get; set; }
            public string SalePrice { get; set; }
            public string Address { get; set; }
            public string BusinessHours { get; set; }
            public string Phone { get; set; }
            public string ImageUrl { get; set; }
            public string Barcode { get; set; }
            public string FechaMode { get; set; } = "DateRange";
            public string FechaCustomText { get; set; } = "OFERTA ESPECIAL";
            public string HuiPriceCount { get; set; }
            public string HuiPrice { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public bool? ShowFecha { get; set; }
            public List<SavedCartItemState> CartItems { get; set; } = new List<SavedCartItemState>();
            public List<SavedPosterMediaState> PosterMediaItems { get; set; } =
                new List<SavedPosterMediaState>();
        }

        /// <summary>
        /// SelectedImageSource is nullable, giving three states: true, false and unset.
        /// </summary>
        private sealed class SavedCartItemState
        {
            public Product Product { get; set; }
            public bool IsSelected { get; set; }
            public int PrintCount { get; set; }
            public int SerialNumber { get; set; }
            public bool? SelectedImageSource { get; set; }
        }

        /// <summary>
        /// Mirrors PosterMediaItem, but Transform has no initializer and can be null.
        /// </summary>
        private sealed class SavedPosterMediaState
        {
            public string Key { get; set; }
            public string BaseKey { get; set; }
            public string Label { get; set; }
            public string Source { get; set; }
            public ImageTransform Transform { get; set; }
        }

        /// <summary>
        /// missingSlots has no initializer, so it can be null when no list was set.
        /// </summary>
        private sealed class IncrementalPreviewPatchResult
        {
            public bool ok { get; set; }
            public int updatedSlots { get; set; }
            public List<int> missingSlots { get; set; }
        }

        /// <summary>
        /// Unlike Progress&lt;T&gt;, it calls the handler directly on the reporting thread without
        /// posting to a synchronization context.
        /// </summary>
        private sealed class AsyncImageProgress : IProgress<ImageBatchProgress>
        {
            private readonly Action<ImageBatchProgress> _handler;

            public AsyncImageProgress(Action<ImageBatchProgress> handler)
            {
                _handler = handler;
            }

            public void Report(ImageBatchProgress value)
            {
                // With no handler, reports are simply dropped.
                if (_handler == null) return;
                // Exceptions from the handler are swallowed, so a failing UI update cannot break
                // the image batch that reports progress.
                try
                {
                    _handler(value);
                }
                catch { }
            }
        }

        /// <summary>
        /// Null arguments become "", so readers never need null checks; properties are read-only
        /// after construction.
        /// </summary>
        private class PosterValidationIssue
        {
            public string Key { get; }
            public string Type { get; }
            public string Display { get; }

            public PosterValidationIssue(string key, string type, string display)
            {
                Key = key ?? "";
                Type = type ?? "";
                Display = display ?? "";
            }
        }

        internal static string ToFileUrl(string fullPath)
        {
            return new Uri(fullPath).AbsoluteUri;
        }

        internal static string ResolveLocalAssetUrl(string raw)
        {
            // Null, empty or blank input is returned unchanged.
            if (string.IsNullOrWhiteSpace(raw)) return raw;

            string s = raw.Trim();

            // http/https、data:、file: 等已是可直接使用的地址，别改
            if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith("#"))
            {
                return raw;
            }

            // Forward slashes become backslashes and leading ones are stripped, so "/photos/a.png"
            // is treated as the relative path "photos\a.png".
            string candidate = s.Replace("/", "\\").TrimStart('\\');

            string fullPath;
            if (Path.IsPathRooted(candidate))
            {
                // 盘符路径按原值用
                fullPath = candidate;
            }
            else if (candidate.StartsWith("Templates\\", StringComparison.OrdinalIgnoreCase))
            {
                // A "Templates\" prefix already names the folder, so it is combined with the base
                // directory only.
                fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, candidate);
            }
            else if (candidate.StartsWith("photos\\", StringComparison.OrdinalIgnoreCase))
            {
                // A "photos\" path lives inside the Templates folder.
                fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", candidate);
            }
            else
            {
                // For other relative names the probe order is Templates, then the base directory,
                // then Templates\photos, then a recursive search by file name.
                fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", candidate);
                if (!File.Exists(fullPath))
                    fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, candidate);
                if (!File.Exists(fullPath))
                    fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "photos", candidate);
                if (!File.Exists(fullPath))
                {
                    try
                    {
                        string templatesRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");
                        string fileName = Path.GetFileName(candidate);
                        // Takes the first file with the same name anywhere under Templates; if
                        // none is found it keeps the last probed path. Errors such as a missing
                        // Templates folder are ignored.
                        fullPath = Directory.EnumerateFiles(templatesRoot, fileName, SearchOption.AllDirectories)
                                            .FirstOrDefault() ?? fullPath;
                    }
                    catch { }
                }
            }

            // When nothing exists, the original untrimmed string is returned rather than a guessed
            // path.
            if (!File.Exists(fullPath)) return raw;

            return ToFileUrl(fullPath);
        }

        /// <summary>
        /// Items has no initializer and can be null.
        /// </summary>
        private sealed class SavedCollection<T>
        {
            public List<T> Items { get; set; }
        }
    }
}
