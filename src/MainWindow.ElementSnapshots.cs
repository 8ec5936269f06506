/*
 * Rewrites preview poster HTML so that per-element position, scale, z-index and font edits carry
 * into a rebuilt page, and manages template loading, refresh timing and navigation for the
 * WebView2 preview. Snapshots are routed by identifier. A layout id patches every element tagged
 * with it. An indexed key patches the slot-th item inside its print page. A global key patches the
 * Nth matching element across the whole document. Indexed rows are also replayed by an injected
 * script that re-applies the same styles in the browser. All patching runs through a start-tag
 * regex that hands each matched element's style text to a callback. The page and slot math treats
 * _currentPreviewPageSize, floored at 1, as the number of items per print-page div. The address
 * font helpers read a size from the live page and write it back into HTML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Interop;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using LiteDB;
using ZXing;
using System.Printing;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Applies the snapshots in list order, each on the output of the previous one, and returns
        /// the rewritten string. The input is returned untouched when it is empty or the list is
        /// null or empty.
        /// </summary>
        private string ApplyPreviewPosterElementSnapshotsToHtml(string html, List<PosterElementStyleSnapshot> snapshots)
        {
            if (string.IsNullOrEmpty(html) || snapshots == null || snapshots.Count == 0)
            {
                return html;
            }

            // Holds one anonymous row per indexed snapshot. The rows are serialized into the
            // injected script so the browser can find the same elements by page and slot and
            // re-apply the styles.
            var globalForceRows = new List<object>();
            foreach (PosterElementStyleSnapshot snapshot in snapshots)
            {
                if (snapshot == null)
                {
                    continue;
                }

                // An explicit Selector takes priority over one built from Key.
                string selector = !string.IsNullOrWhiteSpace(snapshot.Selector)
                    ? snapshot.Selector
                    : BuildPosterElementSelector(snapshot.Key);

                // A transform counts only if it differs from identity by more than 0.001. For
                // example, X=0, Y=0.0005, Scale=1.0004 counts as no transform, while X=2 or
                // Scale=1.1 does.
                bool hasTransform = Math.Abs(snapshot.X) > 0.001
                    || Math.Abs(snapshot.Y) > 0.001
                    || Math.Abs(snapshot.Scale - 1d) > 0.001;
                // A font is written only when the snapshot marks an inline font and FontPt is a
                // real positive number. NaN or 0 means no font change.
                bool hasFont = snapshot.HasInlineFont
                    && !double.IsNaN(snapshot.FontPt)
                    && snapshot.FontPt > 0d;

                // Snapshots with neither change are skipped entirely, so they cause no HTML edit
                // and add no script row.
                if (!hasTransform && !hasFont)
                {
                    continue;
                }


                // LayoutId takes priority over Key, and every start tag carrying that
                // data-layout-id gets the declarations, not just the first one.
                if (!string.IsNullOrWhiteSpace(snapshot.LayoutId))
                {
                    html = UpdateLayoutIdElementInlineStyle(html, snapshot.LayoutId, declarations =>
                        ApplyPosterElementSnapshotDeclarations(declarations, snapshot, hasTransform, hasFont));
                }
                else if (!IsGlobalPosterElementKey(snapshot.Key))
                {
                    // Non-global keys are located by their 1-based Index, split into page and
                    // slot. The row added below carries the same values, with null for any part
                    // not being written so the script skips it.
                    html = ApplyIndexedPosterElementSnapshotToHtml(html, snapshot, hasTransform, hasFont);

                    // The short property names k, i, tx, ty, ts, tz and fs are read by the
                    // injected script as r.k, r.i and so on, so renaming them here breaks the
                    // script. A null Key becomes an empty string.
                    globalForceRows.Add(new
                    {
                        k = snapshot.Key ?? "",
                        i = snapshot.Index,
                        tx = hasTransform ? snapshot.X : (double?)null,
                        ty = hasTransform ? snapshot.Y : (double?)null,
                        ts = hasTransform ? snapshot.Scale : (double?)null,
                        tz = hasTransform ? snapshot.Z : (int?)null,
                        fs = hasFont ? snapshot.FontPt : (double?)null
                    });
                }
                else
                {
                    // Keys that IsGlobalPosterElementKey accepts are matched by data-transform-key
                    // or IsLikelySpecificGlobalElement and narrowed by Ordinal. They get no script
                    // row.
                    html = ApplyGlobalPosterElementSnapshotToHtml(html, snapshot, hasTransform, hasFont);
                }
            }

            // The script is injected only when at least one indexed snapshot was applied.
            if (globalForceRows.Count > 0)
            {
                string forceScriptJson = "{}";
                // The script runs once at load and derives page and slot with the same formula as
                // ApplyIndexedPosterElementSnapshotToHtml; with pageSize 6 and i=8, pageIndex is 1
                // and localIndex is 2. targets() prefers elements marked by the id key+slot or by
                // data-transform-key plus data-index, and falls back to the slot-th match of a
                // class selector list only when none are marked. apply() sets font-size,
                // line-height, transform, origin and z-index with important priority, using 120
                // when tz is 0 or missing, and makes static elements relative. A missing page
                // means the whole document is searched. pageSize is fixed into the text at build
                // time.
                string forceScript = "<script id=\"poster-global-element-force\">(function(){"
                    + "var d=" + forceScriptJson + ";"
                    + "Object.keys(d).forEach(function(k){"
                    + "var v=d[k];var el=document.querySelector(v.s);if(!el)return;"
                    + "if(v.fs!==undefined){el.dataset.editFontPt=String(v.fs);el.style.setProperty('font-size',v.fs+'pt','important');el.style.setProperty('line-height',Math.max(6,v.fs*1.18).toFixed(2)+'pt','important');}"
                    + "if(v.tx!==undefined){el.style.setProperty('transform','translate('+v.tx+'px, '+v.ty+'px) scale('+v.ts+')','important');el.style.setProperty('transform-origin','center center','important');el.style.setProperty('z-index',String(v.tz),'important');}"
                    + "});"
                    + "var rows=" + System.Text.Json.JsonSerializer.Serialize(globalForceRows) + ";"
                    + "var pageSize=" + Math.Max(1, _currentPreviewPageSize).ToString(CultureInfo.InvariantCulture) + ";"
                    + "function priceKey(k){return ['price','salePrice','originalPrice','origPrice','huiPrice'].indexOf(k)>=0;}"
                    + "function specKey(k){return ['specification','specificationDisplay','productSpec','spec'].indexOf(k)>=0;}"
                    + "function priceSelector(k){if(k==='originalPrice'||k==='origPrice')return '.original-price,.orig-price,.old-price,.last-price,[id^=\"originalPrice\"],[id^=\"origPrice\"],[data-transform-key=\"originalPrice\"],[data-transform-key=\"origPrice\"]';if(k==='huiPrice')return '.hui-price,.bulk-price,.promo-price,[id^=\"huiPrice\"],[data-transform-key=\"huiPrice\"]';return '.price,.prod-price,.price-value,.sale-price,.new-price,[id^=\"salePrice\"],[id^=\"price\"],[data-transform-key=\"price\"],[data-transform-key=\"salePrice\"]';}"
                    + "function specSelector(){return '.specification,.specification-display,.product-spec,.prod-spec,.spec,[id^=\"specificationDisplay\"],[id^=\"specification\"],[id^=\"productSpec\"],[id^=\"spec\"],[data-transform-key=\"specification\"],[data-transform-key=\"specificationDisplay\"],[data-transform-key=\"productSpec\"],[data-transform-key=\"spec\"]';}"
                    + "function targets(page,localIndex,key){var suffix=String(localIndex);var marked=page.querySelectorAll('#'+key+suffix+',[data-transform-key=\"'+key+'\"][data-index=\"'+suffix+'\"],[data-editable=\"poster-element\"][data-transform-key=\"'+key+'\"][data-index=\"'+suffix+'\"]');if(marked.length>0)return marked;var selector=priceKey(key)?priceSelector(key):(key==='productName'?'.product-name,.prod-name,[id^=\"productName\"],[id^=\"prodName\"],[data-transform-key=\"productName\"]':(specKey(key)?specSelector():'[data-editable=\"poster-element\"]'));var fallback=Array.from(page.querySelectorAll(selector));return fallback[localIndex-1]?[fallback[localIndex-1]]:[];}"
                    + "function apply(el,r){if(!el)return;"
                    + "if(r.fs!==null&&r.fs!==undefined){el.dataset.editFontPt=String(r.fs);el.style.setProperty('font-size',r.fs+'pt','important');el.style.setProperty('line-height',Math.max(6,r.fs*1.18).toFixed(2)+'pt','important');}"
                    + "if(r.tx!==null&&r.tx!==undefined){"
                    + "el.style.setProperty('transform','translate('+r.tx+'px, '+r.ty+'px) scale('+r.ts+')','important');"
                    + "el.style.setProperty('transform-origin','center center','important');"
                    + "el.style.setProperty('z-index',String(r.tz||120),'important');"
                    + "var pos=getComputedStyle(el).position;if(!pos||pos==='static')el.style.setProperty('position','relative','important');}}"
                    + "var pages=Array.from(document.querySelectorAll('.print-page'));"
                    + "rows.forEach(function(r){if(!r||!r.i)return;var pageIndex=Math.floor((r.i-1)/pageSize);var localIndex=((r.i-1)%pageSize)+1;var page=pages[pageIndex]||document;targets(page,localIndex,r.k).forEach(function(el){apply(el,r);});});"
                    + "})();</script>";

                // Remove any earlier force script.
                html = Regex.Replace(
                    html,
                    "<script\\s+id\\s*=\\s*[\"']poster-global-element-force[\"'][^>]*>[\\s\\S]*?</script>",
                    "",
                    RegexOptions.IgnoreCase);

                // The script is inserted before each </body> match, or appended at the end when
                // the HTML has no body close tag.
                html = Regex.IsMatch(html, "</body>", RegexOptions.IgnoreCase)
                    ? Regex.Replace(html, "</body>", forceScript + "</body>", RegexOptions.IgnoreCase)
                    : html + forceScript;
            }

            return html;
        }

        /// <summary>
        /// Converts the 1-based global Index into a print-page index and a 1-based slot, then
        /// patches only that page's HTML segment. With pageSize 4 and Index 9, pageIndex = 8/4 = 2
        /// and localIndex = 8%4+1 = 1, which is the first item on the third page. An Index below 1
        /// leaves the HTML unchanged, and a page size of 0 or less is treated as 1.
        /// </summary>
        private string ApplyIndexedPosterElementSnapshotToHtml(
            string html,
            PosterElementStyleSnapshot snapshot,
            bool hasTransform,
            bool hasFont)
        {
            if (string.IsNullOrEmpty(html) || snapshot == null || snapshot.Index < 1)
            {
                return html;
            }

            int pageSize = Math.Max(1, _currentPreviewPageSize);
            int pageIndex = (snapshot.Index - 1) / pageSize;
            int localIndex = ((snapshot.Index - 1) % pageSize) + 1;

            return UpdatePrintPageSegment(html, pageIndex, segment =>
                UpdateIndexedPosterElementInlineStyle(
                    segment,
                    snapshot.Key,
                    localIndex,
                    declarations =>
                        ApplyPosterElementSnapshotDeclarations(declarations, snapshot, hasTransform, hasFont)));
        }

        /// <summary>
        /// Requires a non-blank Key. Ordinal picks which match is patched; a negative Ordinal
        /// patches the first match, as traced in UpdateGlobalPosterElementInlineStyle.
        /// </summary>
        private static string ApplyGlobalPosterElementSnapshotToHtml(
            string html,
            PosterElementStyleSnapshot snapshot,
            bool hasTransform,
            bool hasFont)
        {
            if (string.IsNullOrEmpty(html) || snapshot == null || string.IsNullOrWhiteSpace(snapshot.Key))
            {
                return html;
            }

            return UpdateGlobalPosterElementInlineStyle(
                html,
                snapshot.Key,
                snapshot.Ordinal,
                declarations => ApplyPosterElementSnapshotDeclarations(declarations, snapshot, hasTransform, hasFont));
        }

        /// <summary>
        /// Builds one element's style text from a snapshot. The two flags decide independently
        /// whether the transform group and the font group are written, and values already present
        /// for other properties are passed through.
        /// </summary>
        private static string ApplyPosterElementSnapshotDeclarations(
            string declarations,
            PosterElementStyleSnapshot snapshot,
            bool hasTransform,
            bool hasFont)
        {
            if (hasTransform)
            {
                // The transform is written as translate then scale. X=12, Y=-4, Scale=1.5 gives a
                // value shaped like translate(12px, -4px) scale(1.5).
                declarations = UpsertCssDeclaration(
                    declarations,
                    "transform",
                    $"translate({FormatCssNumber(snapshot.X)}px, {FormatCssNumber(snapshot.Y)}px) scale({FormatCssNumber(snapshot.Scale)})");
                // A center origin makes scaling grow around the element's middle, which matches
                // the transform-origin the injected script sets.
                declarations = UpsertCssDeclaration(declarations, "transform-origin", "center center");
                // Z is written as an invariant-culture integer. Unlike the script, this path
                // writes Z as it is, with no fallback to 120 when it is 0.
                declarations = UpsertCssDeclaration(declarations, "z-index", snapshot.Z.ToString(CultureInfo.InvariantCulture));
            }


            if (hasFont)
            {
                // Font values carry !important so they win over stylesheet rules. Line height is
                // 1.18 times the size with a 6pt floor, so 10pt gives 11.8pt and 4pt gives 6pt.
                declarations = UpsertCssDeclaration(
                    declarations,
                    "font-size",
                    $"{FormatCssNumber(snapshot.FontPt)}pt !important");
                declarations = UpsertCssDeclaration(
                    declarations,
                    "line-height",
                    $"{FormatCssNumber(Math.Max(6, snapshot.FontPt * 1.18))}pt !important");
            }

            return declarations;
        }

        /// <summary>
        /// Applies update to the HTML of one print page only: from that page's opening div to the
        /// next page's opening div, or to &lt;/body&gt; for the last page. If there are no
        /// print-page divs, or pageIndex is past the last one, update gets the whole document, so
        /// the element search becomes document-wide. A negative pageIndex or null update leaves the
        /// HTML unchanged.
        /// </summary>
        private static string UpdatePrintPageSegment(string html, int pageIndex, Func<string, string> update)
        {
            if (string.IsNullOrEmpty(html) || update == null || pageIndex < 0)
            {
                return html;
            }

            // Matches opening div tags whose quoted class attribute contains print-page as a whole
            // word. The lookahead checks the class value between matching quotes without consuming
            // it, so the match still starts at the <div of the tag.
            MatchCollection pageMatches = Regex.Matches(
                html,
                "<div\\b(?=[^>]*\\bclass\\s*=\\s*([\"'])(?:(?!\\1).)*\\bprint-page\\b(?:(?!\\1).)*\\1)[^>]*>",
                RegexOptions.IgnoreCase);

            if (pageMatches.Count == 0 || pageIndex >= pageMatches.Count)
            {
                return update(html);
            }

            int start = pageMatches[pageIndex].Index;
            // For the last page the segment ends at the first </body> after the page start. If
            // there is none, end is -1 and is reset to the HTML length below.
            int end = pageIndex + 1 < pageMatches.Count
                ? pageMatches[pageIndex + 1].Index
                : html.IndexOf("</body>", start, StringComparison.OrdinalIgnoreCase);

            if (end < 0)
            {
                end = html.Length;
            }

            // Slicing keeps everything outside the segment character for character, so only the
            // chosen page is rewritten.
            string prefix = html.Substring(0, start);
            string segment = html.Substring(start, end - start);
            string suffix = html.Substring(end);

            return prefix + update(segment) + suffix;
        }

        /// <summary>
        /// Rewrites the style of the first start tag, in document order, that
        /// IsIndexedPosterElementAttributes accepts for the key and slot. The updated flag passes
        /// every later tag through unchanged. The regex has a 200 ms timeout, and a
        /// RegexMatchTimeoutException propagates to the caller.
        /// </summary>
        private static string UpdateIndexedPosterElementInlineStyle(
            string html,
            string elementKey,
            int localIndex,
            Func<string, string> update)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrWhiteSpace(elementKey) || localIndex < 1 || update == null)
            {
                return html;
            }

            // The pattern sees only start tags. Closing tags, comments and doctype do not have a
            // letter right after <, so they are skipped.
            string startTagPattern = "<(?<tag>[A-Za-z][\\w:-]*)(?<attrs>[^>]*)>";
            bool updated = false;

            return Regex.Replace(
                html,
                startTagPattern,
                match =>
                {
                    if (updated)
                    {
                        return match.Value;
                    }

                    string attrs = match.Groups["attrs"].Value;
                    if (!IsIndexedPosterElementAttributes(attrs, elementKey, localIndex))
                    {
                        return match.Value;
                    }

                    updated = true;
                    attrs = UpdateStartTagStyleAttribute(attrs, update);
                    // The tag is rebuilt from its name and the edited attribute text, which
                    // together are everything the pattern captured between < and >.
                    return "<" + match.Groups["tag"].Value + attrs + ">";
                },
                RegexOptions.IgnoreCase,
                TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Patches every start tag whose data-layout-id equals layoutId exactly (escaped,
        /// case-insensitive), not only the first. Blank html or a blank id returns the input
        /// unchanged.
        /// </summary>
        private static string UpdateLayoutIdElementInlineStyle(string html, string layoutId, Func<string, string> update)
        {
            if (string.IsNullOrWhiteSpace(html) || string.IsNullOrWhiteSpace(layoutId))
            {
                return html;
            }

            return Regex.Replace(
                html,
                "<(?<tag>[A-Za-z][\\w:-]*)(?<attrs>[^>]*)>",
                match =>
                {
                    string attrs = match.Groups["attrs"].Value;
                    if (!Regex.IsMatch(attrs, "\\bdata-layout-id\\s*=\\s*([\"'])" + Regex.Escape(layoutId) + "\\1", RegexOptions.IgnoreCase))
                    {
                        return match.Value;
                    }

                    attrs = UpdateStartTagStyleAttribute(attrs, update);
                    return "<" + match.Groups["tag"].Value + attrs + ">";
                },
                RegexOptions.IgnoreCase,
                TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Counts matching start tags in document order, from 0, and patches the one whose count
        /// equals ordinal, so ordinal 2 patches the third match. A negative ordinal patches the
        /// first match. If there are fewer matches than the ordinal, nothing changes.
        /// </summary>
        private static string UpdateGlobalPosterElementInlineStyle(
            string html,
            string elementKey,
            int ordinal,
            Func<string, string> update)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrWhiteSpace(elementKey) || update == null)
            {
                return html;
            }

            string startTagPattern = "<(?<tag>[A-Za-z][\\w:-]*)(?<attrs>[^>]*)>";
            int seen = 0;
            bool updated = false;

            return Regex.Replace(html, startTagPattern, match =>
            {
                if (updated)
                {
                    return match.Value;
                }

                string attrs = match.Groups["attrs"].Value;
                // A tag matches if it has the exact data-transform-key or passes
                // IsLikelySpecificGlobalElement. Both kinds share one counter, so the ordinal
                // counts positions in the combined sequence.
                bool isMatched = HasDataTransformKey(attrs, elementKey)
                    || IsLikelySpecificGlobalElement(attrs, elementKey);
                if (!isMatched)
                {
                    return match.Value;
                }

                // seen grows for every matched tag, including the ones skipped here, so an ordinal
                // always refers to the same position.
                int currentOrdinal = seen++;
                if (ordinal >= 0 && currentOrdinal != ordinal)
                {
                    return match.Value;
                }

                updated = true;
                attrs = UpdateStartTagStyleAttribute(attrs, update);
                return "<" + match.Groups["tag"].Value + attrs + ">";
            }, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Passes the current style value to update and writes the trimmed result back with its
        /// original quote character. If the tag has no style attribute, update gets an empty string
        /// and a double-quoted style attribute is appended. Every style match in the attribute text
        /// is rewritten.
        /// </summary>
        private static string UpdateStartTagStyleAttribute(string attrs, Func<string, string> update)
        {
            string styleAttributePattern = "\\bstyle\\s*=\\s*([\"'])(?<style>.*?)\\1";
            if (Regex.IsMatch(attrs, styleAttributePattern, RegexOptions.IgnoreCase))
            {
                attrs = Regex.Replace(attrs, styleAttributePattern, styleMatch =>
                {
                    string quote = styleMatch.Groups[1].Value;
                    string declarations = update(styleMatch.Groups["style"].Value).Trim();
                    return "style=" + quote + declarations + quote;
                }, RegexOptions.IgnoreCase);
            }
            else
            {
                string declarations = update("").Trim();
                attrs += " style=\"" + declarations + "\"";
            }

            return attrs;
        }

        /// <summary>
        /// Decides whether a start tag is the slot-th element for a key. It tries, in order: a
        /// matching data-index plus an exact data-transform-key; for key image, a data-index plus
        /// data-editable image or poster-media; an id equal to key plus slot, which needs no
        /// data-index; and finally a data-index plus a known class for product name, specification
        /// or price keys. A tag without data-index can only pass through the id check.
        /// </summary>
        private static bool IsIndexedPosterElementAttributes(string attrs, string elementKey, int localIndex)
        {
            if (string.IsNullOrWhiteSpace(attrs))
            {
                return false;
            }

            string indexValue = localIndex.ToString(CultureInfo.InvariantCulture);
            bool hasIndex = Regex.IsMatch(attrs, "\\bdata-index\\s*=\\s*([\"'])" + Regex.Escape(indexValue) + "\\1", RegexOptions.IgnoreCase);
            if (hasIndex && HasDataTransformKey(attrs, elementKey))
            {
                return true;
            }

            if (hasIndex
                && string.Equals(elementKey, "image", StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(attrs, "\\bdata-editable\\s*=\\s*([\"'])(image|poster-media)\\1", RegexOptions.IgnoreCase))
            {
                return true;
            }

            // Key and slot are joined in the id, so productName with slot 12 matches id
            // "productName12". The value must end at the closing quote, so "productName123" does
            // not match.
            string idMatch = "\\bid\\s*=\\s*([\"'])" + Regex.Escape(elementKey) + Regex.Escape(indexValue) + "\\1";
            if (Regex.IsMatch(attrs, idMatch, RegexOptions.IgnoreCase))
            {
                return true;
            }

            if (!hasIndex)
            {
                return false;
            }

            if (string.Equals(elementKey, "productName", StringComparison.OrdinalIgnoreCase))
            {
                return HasCssClass(attrs, "product-name") || HasCssClass(attrs, "prod-name");
            }

            // These four specification keys share one class list. The same names appear in the
            // script's specSelector, so the two lists must be changed together.
            if (string.Equals(elementKey, "specification", StringComparison.OrdinalIgnoreCase)
                || string.Equals(elementKey, "specificationDisplay", StringComparison.OrdinalIgnoreCase)
                || string.Equals(elementKey, "productSpec", StringComparison.OrdinalIgnoreCase)
                || string.Equals(elementKey, "spec", StringComparison.OrdinalIgnoreCase))
            {
                return HasCssClass(attrs, "specification")
                    || HasCssClass(attrs, "specification-display")
                    || HasCssClass(attrs, "product-spec")
                    || HasCssClass(attrs, "prod-spec")
                    || HasCssClass(attrs, "spec");
            }

            // Only price and salePrice have a class check here. originalPrice and huiPrice are
            // matched in this method only by data-transform-key or id, while the script also has
            // class selectors for them.
            if (string.Equals(elementKey, "price", StringComparison.OrdinalIgnoreCase)
                || string.Equals(elementKey, "salePrice", StringComparison.OrdinalIgnoreCase))
            {
                return HasCssClass(attrs, "price")
                    || HasCssClass(attrs, "prod-price")
                    || HasCssClass(attrs, "price-value")
                    || HasCssClass(attrs, "sale-price")
                    || HasCssClass(attrs, "new-price");
            }

            return false;
        }

        /// <summary>
        /// Compares the data-transform-key value exactly, case-insensitively and with the key
        /// escaped. Null attributes or a null key are treated as empty strings.
        /// </summary>
        private static bool HasDataTransformKey(string attrs, string elementKey)
        {
            return Regex.IsMatch(
                attrs ?? "",
                "\\bdata-transform-key\\s*=\\s*([\"'])" + Regex.Escape(elementKey ?? "") + "\\1",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reads only the first class attribute and looks for the name as a whitespace-separated
        /// token, so "price" matches class "tag price" but not "price-value".
        /// </summary>
        private static bool HasCssClass(string attrs, string className)
        {
            Match classMatch = Regex.Match(
                attrs ?? "",
                "\\bclass\\s*=\\s*([\"'])(?<value>.*?)\\1",
                RegexOptions.IgnoreCase);
            if (!classMatch.Success)
            {
                return false;
            }

            return Regex.IsMatch(
                classMatch.Groups["value"].Value,
                "(^|\\s)" + Regex.Escape(className ?? "") + "(\\s|$)",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Asks the rendered page for the font size of the largest visible address element and
        /// returns it in points. It returns NaN when WebView2 is not ready, no visible address
        /// exists, or the script or parsing fails. The script converts CSS pixels to points by
        /// 0.75, so 16px becomes 12pt.
        /// </summary>
        private async Task<double> GetPreviewAddressFontPtAsync()
        {
            if (webView?.CoreWebView2 == null)
            {
                return double.NaN;
            }

            try
            {
                // A candidate needs a nonzero box and must not be display none or visibility
                // hidden. Sorting by area, largest first, makes the biggest one win when a
                // template has several.
                string script = @"
(function(){
  const candidates = Array.from(document.querySelectorAll('[data-transform-key=""address""], .address, #address'))
    .filter(function(node) {
      const rect = node.getBoundingClientRect();
      const style = window.getComputedStyle(node);
      return rect.width > 0 && rect.height > 0 && style.display !== 'none' && style.visibility !== 'hidden';
    })
    .sort(function(a, b) {
      const ar = a.getBoundingClientRect();
      const br = b.getBoundingClientRect();
      return (br.width * br.height) - (ar.width * ar.height);
    });
  const el = candidates[0];
  if (!el) return null;
  const fontPx = parseFloat(window.getComputedStyle(el).fontSize || '0') || 0;
  return fontPx > 0 ? fontPx * 0.75 : null;
})();";

                // ExecuteScriptAsync returns the result as JSON text, so a null result arrives as
                // the string "null".
                string raw = await webView.CoreWebView2.ExecuteScriptAsync(script);
                if (string.IsNullOrWhiteSpace(raw) || raw == "null")
                {
                    return double.NaN;
                }

                // The JSON text is parsed into an object, and GetJsonDouble turns that into the
                // returned number.
                object parsedValue = System.Text.Json.JsonSerializer.Deserialize<object>(raw);
                return GetJsonDouble(parsedValue);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Writes the address font size into the HTML in four layers, each with !important: inline
        /// styles on address elements, existing .address CSS rules, an injected head style block
        /// and an injected body script. Earlier blocks and scripts with the same ids are removed
        /// first, so repeated calls leave one of each. A NaN, zero or negative size leaves the HTML
        /// unchanged.
        /// </summary>
        private string ApplyAddressFontSizeToHtml(string html, double fontPt)
        {
            if (string.IsNullOrEmpty(html) || double.IsNaN(fontPt) || fontPt <= 0)
            {
                return html;
            }

            html = UpdateNamedGlobalElementInlineStyle(html, "address", declarations =>
                ApplyAddressFontDeclarations(declarations, fontPt));
            html = UpdateCssRuleDeclarations(html, ".address", declarations =>
                ApplyAddressFontDeclarations(declarations, fontPt));

            // Uses the same 1.18 ratio and 6pt floor as the snapshot font code, so 12pt gives
            // 14.16pt.
            string lineHeight = FormatCssNumber(Math.Max(6, fontPt * 1.18));
            string styleBlock = "<style id=\"poster-address-font-export-style\">"
                + ".address,[data-transform-key=\"address\"]{"
                + "font-size:" + FormatCssNumber(fontPt) + "pt !important;"
                + "line-height:" + lineHeight + "pt !important;"
                + "}</style>";

            html = Regex.Replace(
                html,
                "<style\\s+id\\s*=\\s*[\"']poster-address-font-export-style[\"'][^>]*>[\\s\\S]*?</style>",
                "",
                RegexOptions.IgnoreCase);

            // The style block goes before each </head> match, or at the very start when there is
            // none.
            html = Regex.IsMatch(html, "</head>", RegexOptions.IgnoreCase)
                ? Regex.Replace(html, "</head>", styleBlock + "</head>", RegexOptions.IgnoreCase)
                : styleBlock + html;

            // The script sets only the first element that matches its selector, while the style
            // block covers every .address and data-transform-key address element.
            string addressFontScript =
                "<script id=\"poster-address-font-force\">(function(){var el=document.querySelector('[data-transform-key=\"address\"], .address, #address');if(el){el.style.setProperty('font-size','" +
                FormatCssNumber(fontPt) + "pt','important');el.style.setProperty('line-height','" + lineHeight +
                "pt','important');}})();</script>";
            html = Regex.Replace(
                html,
                "<script\\s+id\\s*=\\s*[\"']poster-address-font-force[\"'][^>]*>[\\s\\S]*?</script>",
                "",
                RegexOptions.IgnoreCase);
            // The script goes before each </body> match, or at the end when there is no body close
            // tag.
            html = Regex.IsMatch(html, "</body>", RegexOptions.IgnoreCase)
                ? Regex.Replace(html, "</body>", addressFontScript + "</body>", RegexOptions.IgnoreCase)
                : html + addressFontScript;
            return html;
        }

        /// <summary>
        /// Writes the same font-size and line-height pair that
        /// ApplyPosterElementSnapshotDeclarations writes for a font change.
        /// </summary>
        private static string ApplyAddressFontDeclarations(string declarations, double fontPt)
        {
            declarations = UpsertCssDeclaration(
                declarations,
                "font-size",
                FormatCssNumber(fontPt) + "pt !important");
            declarations = UpsertCssDeclaration(
                declarations,
                "line-height",
                FormatCssNumber(Math.Max(6, fontPt * 1.18)) + "pt !important");
            return declarations;
        }

        /// <summary>
        /// Patches every start tag that IsLikelySpecificGlobalElement accepts for the key, not only
        /// the first. EnsurePosterElementAttributes runs before the style is looked up, so the
        /// lookup sees any attributes it adds.
        /// </summary>
        private static string UpdateNamedGlobalElementInlineStyle(
            string html,
            string transformKey,
            Func<string, string> update)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrWhiteSpace(transformKey) || update == null)
            {
                return html;
            }

            string startTagPattern = "<(?<tag>[A-Za-z][\\w:-]*)(?<attrs>[^>]*)>";
            return Regex.Replace(html, startTagPattern, match =>
            {
                string attrs = match.Groups["attrs"].Value;
                if (!IsLikelySpecificGlobalElement(attrs, transformKey))
                {
                    return match.Value;
                }

                attrs = EnsurePosterElementAttributes(attrs, transformKey);
                string styleAttributePattern = "\\bstyle\\s*=\\s*([\"'])(?<style>.*?)\\1";
                if (Regex.IsMatch(attrs, styleAttributePattern, RegexOptions.IgnoreCase))
                {
                    attrs = Regex.Replace(attrs, styleAttributePattern, styleMatch =>
                    {
                        string quote = styleMatch.Groups[1].Value;
                        string declarations = update(styleMatch.Groups["style"].Value).Trim();
                        return "style=" + quote + declarations + quote;
                    }, RegexOptions.IgnoreCase);
                }
                else
                {
                    string declarations = update("").Trim();
                    attrs += " style=\"" + declarations + "\"";
                }

                return "<" + match.Groups["tag"].Value + attrs + ">";
            }, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Repeated calls restart the timer, so a burst of edits causes one preview rebuild after
        /// the last call plus the delay. forceFullRender drops the cached HTML and snapshot so the
        /// rebuild renders the whole page instead of patching it.
        /// </summary>
        private void SchedulePreviewUpdate(int delayMs = 220, bool allowFromEditPanel = false, bool forceFullRender = false)
        {
            // Once the app is closing, nothing is scheduled and the cache is not invalidated.
            if (_isApplicationClosing)
            {
                return;
            }

            // Invalidation runs before the tab check, so a forced full render applies to the next
            // rebuild even when this call schedules nothing.
            if (forceFullRender) InvalidatePreviewRenderCache();

            // Outside the preview tab, requests are ignored unless allowFromEditPanel is set.
            if (!allowFromEditPanel && MainTabControl?.SelectedItem != PreviewTabItem)
            {
                return;
            }

            // While WebView2 is not ready, the request is only recorded in
            // _previewRefreshRequested and no timer starts.
            if (!_isWebViewReady || webView?.CoreWebView2 == null)
            {
                _previewRefreshRequested = true;
                return;
            }

            // The timer is created once and reused. Its tick stops it before calling
            // UpdatePreview, so each Start leads to a single rebuild.
            if (_previewRefreshTimer == null)
            {
                _previewRefreshTimer = new DispatcherTimer();
                _previewRefreshTimer.Tick += delegate
                {
                    _previewRefreshTimer.Stop();
                    UpdatePreview();
                };
            }

            // Stop then Start restarts the countdown, and the latest delayMs replaces any earlier
            // interval.
            _previewRefreshTimer.Stop();
            _previewRefreshTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
            _previewRefreshTimer.Start();
        }

        /// <summary>
        /// Navigates and waits for NavigationCompleted. It returns true if the event fires within
        /// 10 seconds and false on timeout; true means only that the event fired. The handler is
        /// attached before Navigate so an early completion is not missed. It detaches itself when
        /// it fires and is also detached on timeout, so handlers do not pile up.
        /// </summary>
        private async Task<bool> NavigatePreviewHtmlAsync(string previewUri)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null;
            handler = (s, e) =>
            {
                webView.CoreWebView2.NavigationCompleted -= handler;
                tcs.TrySetResult(true);
            };

            webView.CoreWebView2.NavigationCompleted += handler;
            webView.CoreWebView2.Navigate(previewUri);

            if (await Task.WhenAny(tcs.Task, Task.Delay(10000)) == tcs.Task)
            {
                return await tcs.Task;
            }

            webView.CoreWebView2.NavigationCompleted -= handler;
            return false;
        }

        /// <summary>
        /// Finds the cart item whose product barcode equals the trimmed text box value and passes
        /// its image scale and offsets to a page-side setTransform function if the page defines
        /// one. Nothing happens when no item matches or WebView2 is not ready.
        /// </summary>
        private async Task ApplyImageTransformFromProduct()
        {
            string barcode = barcodeTb.Text.Trim();
            CartItem item = _cart.FirstOrDefault(c => c.Product?.Barcode == barcode);
            if (item == null || webView.CoreWebView2 == null) return;

            Product p = item.Product;

            string script = $@"
        if(window.setTransform){{
            setTransform({p.ImageScale}, {p.ImageX}, {p.ImageY});
        }}
    ";

            await webView.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Loads the selected template from the Templates folder under the application base
        /// directory and resets the preview state tied to the previous template. .tpl files are
        /// read through TemplateAssetLifecycle.ReadTemplateContent, and other files as UTF-8 text.
        /// Returns false when nothing is selected, the file is missing or the content is blank.
        /// </summary>
        private bool LoadSelectedTemplateForPreview()
        {
            if (TemplateComboBox?.SelectedItem == null)
            {
                return false;
            }

            string tplName = TemplateComboBox.SelectedItem.ToString();
            string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", tplName);
            if (!File.Exists(fullPath))
            {
                return false;
            }

            FileInfo templateFile = new FileInfo(fullPath);
            _currentCleanTemplate = tplName.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase)
                ? TemplateAssetLifecycle.ReadTemplateContent(fullPath)
                : File.ReadAllText(fullPath, Encoding.UTF8);
            _currentTemplateFileName = tplName;
            // IsSelectedTemplateLoadedForPreview compares the write time and length recorded here
            // to detect a changed file.
            _currentTemplateLastWriteTimeUtc = templateFile.LastWriteTimeUtc;
            _currentTemplateFileLength = templateFile.Length;
            _currentTemplateLayoutMemory = LoadTemplateLayoutMemory(tplName);
            // Clearing the stored address font, last HTML, snapshot flag and forced incremental
            // items means nothing from the previous template is reused.
            _addressFontPt = double.NaN;
            _lastPreviewHtml = string.Empty;
            _previewSnapshotValid = false;
            _forcedIncrementalPreviewItems.Clear();
            return !string.IsNullOrWhiteSpace(_currentCleanTemplate);
        }

        /// <summary>
        /// True only when a non-blank template is loaded, its name matches the selection
        /// case-insensitively, and the file still has the last-write time and length recorded at
        /// load. A file change is detected only through these two values.
        /// </summary>
        private bool IsSelectedTemplateLoadedForPreview()
        {
            string selectedName = TemplateComboBox?.SelectedItem?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(_currentCleanTemplate)
                || string.IsNullOrWhiteSpace(selectedName)
                || !string.Equals(_currentTemplateFileName, selectedName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", selectedName);
            if (!File.Exists(fullPath))
            {
                return false;
            }

            FileInfo templateFile = new FileInfo(fullPath);
            return templateFile.LastWriteTimeUtc == _currentTemplateLastWriteTimeUtc
                && templateFile.Length == _currentTemplateFileLength;
        }

        /// <summary>
        /// The current preview can be kept only if WebView2 is ready, no update is running, the
        /// loaded template is still current and IsCurrentPreviewSnapshotUnchanged reports no
        /// change. The checks run in this order and stop at the first false.
        /// </summary>
        private bool CanReuseCurrentPreview()
        {
            return _isWebViewReady
                && webView?.CoreWebView2 != null
                && !_isUpdatingPreview
                && IsSelectedTemplateLoadedForPreview()
                && IsCurrentPreviewSnapshotUnchanged();
        }

        /// <summary>
        /// Returns one entry per printed copy by repeating the same CartItem reference PrintCount
        /// times, at least once. For example, selected items with 2 and 3 copies give a list of 5.
        /// Null entries are skipped, and the order follows CartItemCollection.GetSelected.
        /// </summary>
        private List<CartItem> GetExpandedPreviewItems()
        {
            var selectedItems = CartItemCollection.GetSelected(_cart);
            var expandedItems = new List<CartItem>();
            foreach (CartItem item in selectedItems.Where(x => x != null))
            {
                int copies = Math.Max(1, item.PrintCount);
                for (int copyIndex = 0; copyIndex < copies; copyIndex++)
                {
                    expandedItems.Add(item);
                }
            }

            return expandedItems;
        }

    }
}
