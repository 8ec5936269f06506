/*
 * Produces the HTML and JavaScript pieces that the poster preview uses: img tags for poster media
 * items, a runtime script that reapplies each item's source and transform, screen-only preview
 * styling, and a wheel-zoom script for product images that reports changes to the host. The media
 * markup and the runtime script work as a pair, because the script finds elements by the
 * data-editable and data-media-key attributes that BuildPosterMediaElement writes. Insertion uses
 * case-insensitive regex on closing head and body tags, and prepends or appends when the tag is
 * absent. Preview HTML is written to a temp file whose path is kept in a field and reused, and the
 * caller gets back a file URI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using WinDrawing = System.Drawing;
using WinColor = System.Windows.Media.Color;
using DecodeHintType = ZXing.DecodeHintType;
using BarcodeFormat = ZXing.BarcodeFormat;
using System.Windows.Media.Animation;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        #region 模板打印
        /// <summary>
        /// Builds one img tag for a media item. Every attribute value goes through
        /// HtmlAttributeEncode, so a null Key gives empty attributes instead of throwing.
        /// </summary>
        private string BuildPosterMediaElement(PosterMediaItem media)
        {
            string key = HtmlAttributeEncode(media.Key);
            // BaseKey falls back to Key, so Key "logo" with no BaseKey gives class "poster-media
            // poster-media-logo". The baseKey is only encoded for quotes and angle brackets, so a
            // value with spaces adds extra classes.
            string baseKey = HtmlAttributeEncode(media.BaseKey ?? media.Key);
            string label = HtmlAttributeEncode(media.Label ?? media.Key);
            string classes = "poster-media poster-media-" + baseKey;
            string source = HtmlAttributeEncode(media.Source ?? "");
            // 90 is the default layer when the item has no Transform.
            // InjectPosterMediaRuntimeScript uses the same default, so the tag and the runtime
            // script agree.
            int zIndex = media.Transform?.Z ?? 90;

            // The key in data-media-key is what the runtime script matches on, so it must stay
            // identical to item.Key as serialized in InjectPosterMediaRuntimeScript.
            return "<img class=\"" + classes + "\" data-editable=\"poster-media\" data-media-key=\"" + key + "\" alt=\"" + label + "\" draggable=\"false\" src=\"" + source + "\" style=\"z-index:" + zIndex.ToString(CultureInfo.InvariantCulture) + ";\" />";
        }

        /// <summary>
        /// Embeds the current source and transform of each active media item into the page, so that
        /// elements already in the HTML take on the latest edits when the page loads.
        /// </summary>
        private string InjectPosterMediaRuntimeScript(string html, List<PosterMediaItem> activeItems)
        {
            // Missing transforms serialize as x 0, y 0, scale 1, z 90, so the script always
            // receives numbers. Keys are written as they stand, so they must match the
            // data-media-key values emitted for the tags.
            string mediaJson = System.Text.Json.JsonSerializer.Serialize(activeItems.Select(item => new
            {
                key = item.Key,
                baseKey = item.BaseKey ?? item.Key,
                source = item.Source,
                x = item.Transform?.X ?? 0,
                y = item.Transform?.Y ?? 0,
                scale = item.Transform?.Scale ?? 1,
                z = item.Transform?.Z ?? 90
            }).ToList());

            // For each item, the script replaces src only when it differs, and sets
            // translate-then-scale around the center. It also turns off native image dragging. A z
            // of 0 becomes 90 through the || fallback.
            string script = @"
<script id=""poster-media-runtime"">
(function(){
  const mediaItems = " + mediaJson + @";
  mediaItems.forEach(function(item){
    document.querySelectorAll('[data-editable=""poster-media""][data-media-key=""' + item.key + '""]').forEach(function(el){
      if (item.source && el.getAttribute('src') !== item.source) el.setAttribute('src', item.source);
      el.style.transform = 'translate(' + item.x + 'px, ' + item.y + 'px) scale(' + item.scale + ')';
      el.style.transformOrigin = 'center center';
      el.style.zIndex = String(item.z || 90);
      el.draggable = false;
      el.style.webkitUserDrag = 'none';
    });
  });
})();
</script>";

            // Pages without a closing body tag still get the script, appended after all other
            // content.
            if (!Regex.IsMatch(html, "</body>", RegexOptions.IgnoreCase))
            {
                return html + script;
            }

            // Regex.Replace inserts the script before every closing body tag found, in any letter
            // case, and writes the tag itself back in lowercase.
            return Regex.Replace(html, "</body>", script + "</body>", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Minimal encoder for double-quoted attribute values; single quotes are left as they are.
        /// </summary>
        private static string HtmlAttributeEncode(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // The ampersand is replaced first so the entities added next are not encoded a second
            // time. For example, a"<b becomes a&quot;&lt;b.
            return value
                .Replace("&", "&amp;")
                .Replace("\"", "&quot;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        /// <summary>
        /// Writes the preview HTML to disk and returns a URI that a browser control can navigate
        /// to.
        /// </summary>
        private string SavePreviewHtmlToTempFile(string html)
        {
            // The path is created only on the first call. Later calls overwrite the same file, so
            // one window keeps a single preview file rather than creating a new one each time.
            if (string.IsNullOrEmpty(_previewTempHtmlFile))
            {
                var tempDir = Path.Combine(Path.GetTempPath(), "PosterPreview");
                Directory.CreateDirectory(tempDir);
                // The GUID in "N" format (32 hex digits, no dashes) keeps file names from
                // different windows or runs from colliding in the shared PosterPreview folder.
                _previewTempHtmlFile = Path.Combine(tempDir, "preview_" + Guid.NewGuid().ToString("N") + ".html");
            }

            // A null html writes an empty file instead of throwing.
            File.WriteAllText(_previewTempHtmlFile, html ?? "", Encoding.UTF8);
            return new Uri(_previewTempHtmlFile).AbsoluteUri;
        }

        private string AddPreviewScreenShell(string html)
        {
            // Without a closing head tag, the style block is placed before the whole document.
            if (!Regex.IsMatch(html, "</head>", RegexOptions.IgnoreCase))
            {
                return @"
<style id=""poster-preview-screen-style"">
@media screen {
  :root { --poster-preview-zoom:1; }
  html, body { background:#d1d5db !important; min-height:100%; }
  body { padding:18px 18px 56px 18px !important; box-sizing:border-box; }
  .print-page {
    margin:0 auto 18px auto !important;
    background:white !important;
    box-shadow:0 10px 35px rgba(15,23,42,.28);
    overflow:visible !important;
    zoom:var(--poster-preview-zoom);
  }
  .poster-edit-active {
    outline:2px dashed #22c55e !important;
    outline-offset:2px;
    cursor:move !important;
  }
}
</style>" + html;
            }

            // Otherwise the same style block is inserted before every closing head tag,
            // case-insensitively. The --poster-preview-zoom variable defaults to 1 and drives the
            // zoom of each page; .poster-edit-active draws the dashed green outline.
            return Regex.Replace(html, "</head>", @"
<style id=""poster-preview-screen-style"">
@media screen {
  :root { --poster-preview-zoom:1; }
  html, body { background:#d1d5db !important; min-height:100%; }
  body { padding:18px 18px 56px 18px !important; box-sizing:border-box; }
  .print-page {
    margin:0 auto 18px auto !important;
    background:white !important;
    box-shadow:0 10px 35px rgba(15,23,42,.28);
    overflow:visible !important;
    zoom:var(--poster-preview-zoom);
  }
  .poster-edit-active {
    outline:2px dashed #22c55e !important;
    outline-offset:2px;
    cursor:move !important;
  }
}
</style></head>", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns a self-contained script that lets the mouse wheel scale a selected product
        /// image. The window.__posterProductImageWheelInstalled flag makes a second injection into
        /// the same page do nothing. Product images are matched by a list of selectors, but
        /// anything inside .barcode is excluded. A left mousedown, caught in the capture phase,
        /// selects the image under the pointer, found first from the event path and then from the
        /// element stack at the point. A mousedown on text-like editables such as prices and names
        /// clears the selection instead.
        /// </summary>
        private static string GetProductImageWheelCompatibilityScript()
        {
            // The wheel listener is registered with capture and passive:false so that
            // preventDefault can stop page scrolling. It ignores wheel events while Ctrl, Meta or
            // Alt is held. Each notch multiplies or divides scale by 1.06, or by 1.12 with Shift,
            // and the result is clamped between 0.01 and 8; scrolling up from 1 gives 1.06, and
            // 7.9 grows to 8, not 8.374. readTransform starts from the data-edit attributes and
            // lets the inline translate and scale override them. applyTransform sets position
            // relative on static elements so that z-index takes effect. postTransform sends a
            // posterElementTransform message to chrome.webview only when the host exposes it. Its
            // index is 1-based across pages: with __posterPreviewPageSize 4, the second image on
            // page two is 6. Without a page size, the count of earlier pages uses their highest
            // data-index, or their image count. Locally, an image's index comes from data-index,
            // then from the trailing digits of its id, then from its position on the page.
            return
@"
(function(){
  if (window.__posterProductImageWheelInstalled) return;
  window.__posterProductImageWheelInstalled = true;

  const productImageSelector = [
    'img[data-editable=""image""]',
    'svg image[data-editable=""image""]',
    'img[data-transform-key=""image""]',
    'img[data-preview-field=""imageUrl""]',
    'img[id^=""productImage""]',
    'img.product-image',
    'img.productImage',
    '.stage img'
  ].join(',');
  const MAX_PRODUCT_IMAGE_SCALE = 8;
  const nonImageEditableSelector = [
    '[data-editable=""poster-element""]',
    '[data-editable=""store-name""]',
    '.store-name',
    '.brand-title.store',
    '.product-name',
    '.prod-name',
    '.category',
    '.category-name',
    '.product-category',
    '.prod-category',
    '.specification',
    '.specification-display',
    '.product-spec',
    '.prod-spec',
    '.spec',
    '.price',
    '.prod-price',
    '.price-value',
    '.sale-price',
    '.new-price',
    '.original-price',
    '.orig-price',
    '.old-price',
    '.last-price',
    '.hui-price',
    '.bulk-price',
    '.promo-price',
    '[id^=""productName""]',
    '[id^=""prodName""]',
    '[id^=""specificationDisplay""]',
    '[id^=""specification""]',
    '[id^=""productSpec""]',
    '[id^=""spec""]',
    '[id^=""salePrice""]',
    '[id^=""price""]',
    '[id^=""originalPrice""]',
    '[id^=""origPrice""]',
    '[id^=""huiPrice""]'
  ].join(',');
  let activeProductImage = null;

  function isProductImage(el) {
    return !!(el && el.nodeType === 1 && el.matches &&
      el.matches(productImageSelector) &&
      !(el.closest && el.closest('.barcode')));
  }

  function asProductImage(node) {
    if (!node || node.nodeType !== 1) return null;
    if (isProductImage(node)) return node;
    if (!node.closest) return null;
    const image = node.closest(productImageSelector);
    return isProductImage(image) ? image : null;
  }

  function getImages(root) {
    return Array.from((root || document).querySelectorAll(productImageSelector))
      .filter(isProductImage);
  }

  function pointInsideRect(rect, ev, padding) {
    if (!rect || rect.width <= 0 || rect.height <= 0) return false;
    const pad = padding || 0;
    return ev.clientX >= rect.left - pad && ev.clientX <= rect.right + pad &&
      ev.clientY >= rect.top - pad && ev.clientY <= rect.bottom + pad;
  }

  function pointInsideImage(el, ev) {
    return isProductImage(el) && pointInsideRect(el.getBoundingClientRect(), ev, 2);
  }

  function pointInsideEditingArea(el, ev) {
    if (pointInsideImage(el, ev)) return true;
    const area = el && el.closest
      ? el.closest('.stage, .product-arena, .product-slot, .slot')
      : null;
    return !!(area && pointInsideRect(area.getBoundingClientRect(), ev, 0));
  }

  function isNonImageEditable(el) {
    return !!(el && el.nodeType === 1 && el.matches &&
      el.matches(nonImageEditableSelector) &&
      !isProductImage(el));
  }

  function nonImageEditableFromEvent(ev) {
    if (!ev || !ev.target) return null;
    if (ev.target.closest) {
      const direct = ev.target.closest(nonImageEditableSelector);
      if (isNonImageEditable(direct) && pointInsideRect(direct.getBoundingClientRect(), ev, 2)) return direct;
    }
    if (!document.elementsFromPoint) return null;
    const stack = document.elementsFromPoint(ev.clientX, ev.clientY);
    for (let i = 0; i < stack.length; i++) {
      if (asProductImage(stack[i])) return null;
      const candidate = stack[i] && stack[i].closest ? stack[i].closest(nonImageEditableSelector) : stack[i];
      if (isNonImageEditable(candidate) && pointInsideRect(candidate.getBoundingClientRect(), ev, 2)) return candidate;
    }
    return null;
  }

  function imageFromEventPath(ev) {
    const direct = asProductImage(ev.target);
    if (direct) return direct;
    const path = typeof ev.composedPath === 'function' ? ev.composedPath() : [];
    for (let i = 0; i < path.length; i++) {
      const image = asProductImage(path[i]);
      if (image) return image;
    }
    return null;
  }

  function imageFromPoint(ev) {
    if (!document.elementsFromPoint) return null;
    const stack = document.elementsFromPoint(ev.clientX, ev.clientY);
    for (let i = 0; i < stack.length; i++) {
      const image = asProductImage(stack[i]);
      if (image) return image;
    }
    return null;
  }

  function bestImageAtPoint(ev) {
    const images = getImages(document);
    let best = null;
    let bestArea = Number.POSITIVE_INFINITY;
    for (let i = 0; i < images.length; i++) {
      const image = images[i];
      if (!pointInsideEditingArea(image, ev)) continue;
      const rect = image.getBoundingClientRect();
      const area = Math.max(1, rect.width * rect.height);
      if (area < bestArea) {
        best = image;
        bestArea = area;
      }
    }
    return best;
  }

  function findProductImage(ev) {
    const direct = imageFromEventPath(ev);
    if (direct) return direct;

    // Continue controlling the selected image when it has grown behind a
    // higher layer, or has shrunk away from the pointer inside its stage.
    if (activeProductImage && activeProductImage.isConnected &&
        (ev.deltaY > 0 || pointInsideEditingArea(activeProductImage, ev))) {
      return activeProductImage;
    }

    return imageFromPoint(ev) || bestImageAtPoint(ev);
  }

  function readTransform(el) {
    let x = parseFloat(el.dataset.editX || '0') || 0;
    let y = parseFloat(el.dataset.editY || '0') || 0;
    let scale = parseFloat(el.dataset.editScale || '1') || 1;
    let z = parseInt(el.dataset.editZ || el.style.zIndex || '20', 10);
    if (!Number.isFinite(z)) z = 20;

    const transform = el.style.transform || '';
    const translateMatch = transform.match(/translate\((-?\d+(?:\.\d+)?)px,\s*(-?\d+(?:\.\d+)?)px\)/);
    const scaleMatch = transform.match(/scale\((-?\d+(?:\.\d+)?)\)/);
    if (translateMatch) {
      x = parseFloat(translateMatch[1]);
      y = parseFloat(translateMatch[2]);
    }
    if (scaleMatch) scale = parseFloat(scaleMatch[1]);
    return { x:x, y:y, scale:scale, z:z };
  }

  function applyTransform(el, state) {
    if (isProductImage(el) && state.scale > MAX_PRODUCT_IMAGE_SCALE) {
      state.scale = MAX_PRODUCT_IMAGE_SCALE;
    }
    el.dataset.editX = String(state.x);
    el.dataset.editY = String(state.y);
    el.dataset.editScale = String(state.scale);
    el.dataset.editZ = String(state.z);
    el.style.setProperty(
      'transform',
      'translate(' + state.x + 'px, ' + state.y + 'px) scale(' + state.scale + ')',
      'important');
    el.style.setProperty('transform-origin', 'center center', 'important');
    if (window.getComputedStyle(el).position === 'static') {
      el.style.setProperty('position', 'relative', 'important');
    }
    el.style.setProperty('z-index', String(state.z || 20), 'important');
    if (el.tagName && el.tagName.toLowerCase() === 'img') {
      el.draggable = false;
      el.style.webkitUserDrag = 'none';
    }
  }

  function getLocalIndex(el, page) {
    const dataIndex = parseInt(el.getAttribute('data-index') || '0', 10);
    if (dataIndex > 0) return dataIndex;
    const idMatch = (el.id || '').match(/(\d+)$/);
    if (idMatch) return Math.max(1, parseInt(idMatch[1], 10) || 1);
    const images = getImages(page || document);
    const imageIndex = images.indexOf(el);
    return imageIndex >= 0 ? imageIndex + 1 : 1;
  }

  function getIndex(el) {
    const pages = Array.from(document.querySelectorAll('.print-page'));
    const page = el.closest ? el.closest('.print-page') : null;
    const pageIndex = page ? Math.max(0, pages.indexOf(page)) : 0;
    const localIndex = getLocalIndex(el, page);
    const configuredPageSize = parseInt(window.__posterPreviewPageSize || '0', 10);
    if (configuredPageSize > 0) {
      return pageIndex * configuredPageSize + localIndex;
    }

    let precedingCount = 0;
    for (let i = 0; i < pageIndex; i++) {
      const images = getImages(pages[i]);
      const indexed = images
        .map(function(image){ return parseInt(image.getAttribute('data-index') || '0', 10); })
        .filter(function(index){ return index > 0; });
      precedingCount += indexed.length > 0 ? Math.max.apply(null, indexed) : images.length;
    }
    return precedingCount + localIndex;
  }

  function postTransform(el, state) {
    if (!window.chrome || !window.chrome.webview) return;
    window.chrome.webview.postMessage({
      type: 'posterElementTransform',
      elementKind: 'image',
      elementKey: 'image',
      selector: '[data-editable=""image""][data-transform-key=""image""]',
      index: getIndex(el),
      x: state.x,
      y: state.y,
      scale: state.scale,
      z: state.z || 20,
      fontPt: 0
    });
  }

  function handleProductImageWheel(ev) {
    if (ev.ctrlKey || ev.metaKey || ev.altKey) return;
    if (activeProductImage && activeProductImage.isConnected) {
      ev.preventDefault();
      ev.stopPropagation();
      ev.stopImmediatePropagation();
      const activeState = readTransform(activeProductImage);
      const activeFactor = ev.shiftKey ? 1.12 : 1.06;
      activeState.scale = Math.max(
        0.01,
        ev.deltaY < 0 ? activeState.scale * activeFactor : activeState.scale / activeFactor);
      activeState.scale = Math.min(MAX_PRODUCT_IMAGE_SCALE, activeState.scale);
      applyTransform(activeProductImage, activeState);
      postTransform(activeProductImage, activeState);
      return false;
    }
    if (nonImageEditableFromEvent(ev)) return;
  }

  function initializeActiveImage() {
    activeProductImage = null;
  }

  window.addEventListener('wheel', handleProductImageWheel, { capture:true, passive:false });
  window.addEventListener('mousedown', function(ev) {
    if (ev.button !== 0) return;
    if (nonImageEditableFromEvent(ev)) {
      activeProductImage = null;
      return;
    }
    const image = imageFromEventPath(ev) || imageFromPoint(ev);
    if (image) {
      activeProductImage = image;
      return;
    }
    activeProductImage = null;
  }, true);

  if (document.readyState === 'loading') {
    document.addEventListener('DOMContentLoaded', initializeActiveImage, { once:true });
  } else {
    initializeActiveImage();
  }
})();";
        }

        #endregion
    }
}
