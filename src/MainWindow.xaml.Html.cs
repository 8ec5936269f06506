/*
 * Injects an editing layer into the poster preview shown in WebView2. The C# method turns the
 * preview items' barcodes and the page size into a JavaScript block and runs it in the page. The
 * script lets users drag and wheel-resize product images, names, categories, specifications,
 * prices, store names, custom text and poster media. It reports each finished change to the host
 * through chrome.webview.postMessage, with message types such as posterElementTransform,
 * posterMediaTransform, posterTemplateElementStyle, posterCustomTextEdit, posterImageAction and
 * posterImageContextMenu. Positions are kept in data-edit attributes and inline transforms, so
 * each new edit continues from the last one. The script also adds window functions that the host
 * calls with client coordinates to find editable content or to open the image menu.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.OleDb;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using ZXing;
using ZXing.QrCode;


namespace WPFPasterEditor {
    public partial class MainWindow {

        /// <summary>
        /// Installs drag, wheel and context-menu editing into the poster preview page loaded in the
        /// WebView2 control. The barcodes let the page tag each product image with its item's
        /// barcode, and image actions and context-menu requests carry that barcode back to the
        /// host. The index in those messages counts from 1 across all pages. With a page size of 4,
        /// an element with id productImage3 on the second print page gets 1 * 4 + 3 = 7 and takes
        /// the barcode at array position 6. Awaiting this method waits only for the script to run.
        /// </summary>
        private async Task EnablePosterPreviewEditingAsync()
        {
            // Does nothing when the control or its core is not initialized yet. No script is
            // queued, so a caller must call this again once CoreWebView2 exists.
            if (webView?.CoreWebView2 == null) return;
            // The name is fully qualified because Newtonsoft.Json, also imported, declares its own
            // JsonSerializer, and the short name would be ambiguous. One string is kept per
            // preview item, in item order. A missing item, product or barcode becomes an empty
            // string, so later positions do not shift: items with barcode " 123 ", a null product
            // and barcode "456" serialize as ["123","","456"]. The resulting JSON array text is
            // pasted into the script as an array literal.
            var barcodeJson = System.Text.Json.JsonSerializer.Serialize(
                _currentPreviewItems.Select(item => item?.Product?.Barcode?.Trim() ?? "").ToList());
            // This is a verbatim C# string, so each doubled quote reaches the page as a single
            // quote inside the CSS selectors. Its two placeholder tokens are replaced as plain
            // text below. The page size is raised to at least 1 and written with invariant
            // culture, so a stored size of 0 becomes 1. The script's index formula, page position
            // times page size plus the element's 1-based place on its page, then still gives each
            // page its own range. The barcode array is read at that index minus one, so it has to
            // follow the order in which the pages render items.
            var script = @"
(function(){
  if (window.__posterPreviewEditorInstalled) return;
  window.__posterPreviewEditorInstalled = true;
  const previewPageSize = __PAGE_SIZE__;
  window.__posterPreviewPageSize = previewPageSize;
  const previewBarcodes = __PREVIEW_BARCODES__;
  const MAX_EDIT_SCALE = Number.POSITIVE_INFINITY;
  const MAX_PRODUCT_IMAGE_SCALE = 8;
  let activeProductImage = null;
  let selectedEditableElement = null;

  function handlePreviewZoom(ev) {
    if (!document.documentElement) return;
    if (!ev.ctrlKey && !ev.metaKey) return;
    ev.preventDefault();
    ev.stopImmediatePropagation();
    const current = parseFloat(document.documentElement.dataset.posterPreviewZoom || '1') || 1;
    const next = Math.max(0.35, Math.min(2.5, current + (ev.deltaY < 0 ? 0.06 : -0.06)));
    document.documentElement.dataset.posterPreviewZoom = String(next);
    document.documentElement.style.setProperty('--poster-preview-zoom', next);
    return false;
  }

  if (!window.__posterPreviewZoomWheelInstalled) {
    window.__posterPreviewZoomWheelInstalled = true;
    window.addEventListener('wheel', handlePreviewZoom, { capture:true, passive:false });
    document.addEventListener('wheel', handlePreviewZoom, { capture:true, passive:false });
  }

  function blockBrowserZoom(ev) {
    if (ev.altKey) {
      ev.preventDefault();
      ev.stopImmediatePropagation();
      return false;
    }
  }

  window.addEventListener('wheel', blockBrowserZoom, { capture:true, passive:false });
  document.addEventListener('wheel', blockBrowserZoom, { capture:true, passive:false });

  function parseTransform(el) {
    let x = parseFloat(el.dataset.editX || '0') || 0;
    let y = parseFloat(el.dataset.editY || '0') || 0;
    let scale = parseFloat(el.dataset.editScale || '1') || 1;
    let z = parseInt(el.dataset.editZ || el.style.zIndex || '20', 10);
    if (!Number.isFinite(z)) z = 20;
    const t = el.style.transform || '';
    const tm = t.match(/translate\((-?\d+(?:\.\d+)?)px,\s*(-?\d+(?:\.\d+)?)px\)/);
    const sm = t.match(/scale\((-?\d+(?:\.\d+)?)\)/);
    if (tm) { x = parseFloat(tm[1]); y = parseFloat(tm[2]); }
    if (sm) scale = parseFloat(sm[1]);
    return { x, y, scale, z };
  }

  function applyTransform(el, state) {
    if (isProductImage(el) && state.scale > MAX_PRODUCT_IMAGE_SCALE) {
      state.scale = MAX_PRODUCT_IMAGE_SCALE;
    }
    el.dataset.editX = state.x;
    el.dataset.editY = state.y;
    el.dataset.editScale = state.scale;
    el.dataset.editZ = state.z;
    el.style.setProperty('transform', `translate(${state.x}px, ${state.y}px) scale(${state.scale})`, 'important');
    el.style.setProperty('transform-origin', 'center center', 'important');
    const pos = window.getComputedStyle(el).position;
    if (!pos || pos === 'static') el.style.position = 'relative';
    el.style.setProperty('z-index', String(state.z || 20), 'important');
    if (el.tagName && el.tagName.toLowerCase() === 'img') {
      el.draggable = false;
      el.style.webkitUserDrag = 'none';
    }
  }

  function getIndex(el) {
    const raw = (el.id || el.getAttribute('data-field') || '').match(/(\d+)$/);
    const pages = Array.from(document.querySelectorAll('.print-page'));
    const page = el.closest('.print-page');
    const pageIndex = page ? Math.max(0, pages.indexOf(page)) : 0;
    let localIndex = raw ? parseInt(raw[1], 10) : 1;
    if (!raw && el.dataset.index) {
      localIndex = parseInt(el.dataset.index, 10) || 1;
    } else if (!raw && getElementKey(el) === 'image') {
      let imageList = Array.from((page || document).querySelectorAll('img[data-editable=""image""], svg image[data-editable=""image""]'));
      if (imageList.length === 0) imageList = Array.from((page || document).querySelectorAll('img, svg image'));
      const imageIndex = imageList.indexOf(el);
      if (imageIndex >= 0) localIndex = imageIndex + 1;
    } else if (!raw) {
      const key = getElementKey(el);
      const selector = isPriceKey(key)
        ? getPriceSelector(key)
        : key === 'productName'
          ? '.product-name, .prod-name, [data-transform-key=""productName""]'
          : key === 'category'
            ? '.category, .category-name, .product-category, .prod-category, [id^=""category""], [id^=""categoryName""], [id^=""productCategory""], [data-transform-key=""category""]'
            : isSpecificationKey(key)
              ? getSpecificationSelector()
          : '[data-editable=""poster-element""]';
      const elements = Array.from((page || document).querySelectorAll(selector));
      const elementIndex = elements.indexOf(el);
      if (elementIndex >= 0) localIndex = elementIndex + 1;
    }
    return pageIndex * previewPageSize + localIndex;
  }

  function getElementKey(el) {
    const explicit = el.getAttribute('data-transform-key');
    if (explicit) return explicit;
    const id = el.id || '';
    if (/^(productImage|image|img)\d*$/i.test(id) || (el.tagName && el.tagName.toLowerCase() === 'img')) return 'image';
    if (/^(productName|prodName|name)\d*$/i.test(id)) return 'productName';
    if (/^(category|categoryName|productCategory)\d*$/i.test(id)) return 'category';
    if (/^(specificationDisplay|specification|spec|productSpec)\d*$/i.test(id)) return 'specification';
    if (/^(originalPrice|origPrice|oldPrice|lastPrice)\d*$/i.test(id)) return 'originalPrice';
    if (/^(salePrice|newPrice)\d*$/i.test(id)) return 'price';
    if (/^(huiPrice|bulkPrice|promoPrice)\d*$/i.test(id)) return 'huiPrice';
    if (/^price\d*$/i.test(id)) return 'price';
    const cls = el.className || '';
    const classText = typeof cls === 'string' ? cls : (cls.baseVal || '');
    if (/(^|\s)(product-name|prod-name)(\s|$)/i.test(classText)) return 'productName';
    if (/(^|\s)(category|category-name|product-category|prod-category)(\s|$)/i.test(classText)) return 'category';
    if (/(^|\s)(specification|specification-display|product-spec|prod-spec|spec)(\s|$)/i.test(classText)) return 'specification';
    if (/(^|\s)(original-price|orig-price|old-price|last-price)(\s|$)/i.test(classText)) return 'originalPrice';
    if (/(^|\s)(sale-price|new-price)(\s|$)/i.test(classText)) return 'price';
    if (/(^|\s)(hui-price|bulk-price|promo-price)(\s|$)/i.test(classText)) return 'huiPrice';
    if (/(^|\s)(price|prod-price|price-value)(\s|$)/i.test(classText)) return 'price';
    return id ? id.replace(/\d+$/, '') : 'element';
  }

  function isPriceKey(key) {
    return ['price', 'salePrice', 'originalPrice', 'origPrice', 'huiPrice'].indexOf(key) >= 0;
  }

  function isSpecificationKey(key) {
    return ['specification', 'specificationDisplay', 'productSpec', 'spec'].indexOf(key) >= 0;
  }

  function getPriceSelector(key) {
    if (key === 'originalPrice' || key === 'origPrice') {
      return '.original-price, .orig-price, .old-price, .last-price, [id^=""originalPrice""], [id^=""origPrice""], [data-transform-key=""originalPrice""], [data-transform-key=""origPrice""]';
    }
    if (key === 'huiPrice') {
      return '.hui-price, .bulk-price, .promo-price, [id^=""huiPrice""], [data-transform-key=""huiPrice""]';
    }
    return '.price, .prod-price, .price-value, .sale-price, .new-price, [id^=""salePrice""], [id^=""price""], [data-transform-key=""price""], [data-transform-key=""salePrice""]';
  }

  function getSpecificationSelector() {
    return '.specification, .specification-display, .product-spec, .prod-spec, .spec, [id^=""specificationDisplay""], [id^=""specification""], [id^=""productSpec""], [id^=""spec""], [data-transform-key=""specification""], [data-transform-key=""specificationDisplay""], [data-transform-key=""productSpec""], [data-transform-key=""spec""]';
  }

  function post(el, state) {
    if (!window.chrome || !window.chrome.webview) return;
    if (el.getAttribute('data-editable') === 'poster-media') {
      window.chrome.webview.postMessage({
        type: 'posterMediaTransform',
        mediaKey: el.getAttribute('data-media-key') || '',
        x: state.x,
        y: state.y,
        scale: state.scale,
        z: state.z || 90
      });
      return;
    }

    const key = getElementKey(el);
    const fontPx = parseFloat(window.getComputedStyle(el).fontSize || '0') || 0;
    const explicitFontPt = parseFloat(el.dataset.editFontPt || '');
    const fontPt = Number.isFinite(explicitFontPt) && explicitFontPt > 0
      ? explicitFontPt
      : (fontPx > 0 ? fontPx * 0.75 : 0);
    window.chrome.webview.postMessage({
      type: 'posterElementTransform',
      elementKind: el.tagName && el.tagName.toLowerCase() === 'img' ? 'image' : 'element',
      elementKey: key,
      selector: '[data-editable=""poster-element""][data-transform-key=""' + key.replace(/""/g, '\\""') + '""]',
      index: getIndex(el),
      x: state.x,
      y: state.y,
      scale: state.scale,
      z: state.z || 20,
      fontPt: isPriceKey(key) ? 0 : fontPt
    });
  }

  function postImageAction(el, action) {
    if (!window.chrome || !window.chrome.webview) return;
    const target = getImageActionTarget(el);
    window.chrome.webview.postMessage({
      type: 'posterImageAction',
      action: action,
      index: target.index,
      barcode: target.barcode,
      imageSource: target.imageSource
    });
  }

  function getImageActionTarget(el) {
    const index = getIndex(el);
    const barcode = (el && el.dataset && el.dataset.barcode) || previewBarcodes[index - 1] || '';
    const imageSource = el ? (el.currentSrc || el.src || (el.href && el.href.baseVal) || el.getAttribute('href') || el.getAttribute('xlink:href') || '') : '';
    return {
      targetType: 'productImage',
      index: index,
      barcode: barcode,
      imageSource: imageSource
    };
  }

  function getPosterMediaActionTarget(el) {
    const imageSource = el ? (el.currentSrc || el.src || (el.href && el.href.baseVal) || el.getAttribute('href') || el.getAttribute('xlink:href') || '') : '';
    return {
      targetType: 'posterMedia',
      mediaKey: (el && el.getAttribute && el.getAttribute('data-media-key')) || '',
      index: 0,
      barcode: '',
      imageSource: imageSource
    };
  }

  function sendHostImageContextMenu(el) {
    if (!window.chrome || !window.chrome.webview) return false;
    const target = getImageActionTarget(el);
    window.chrome.webview.postMessage({
      type: 'posterImageContextMenu',
      index: target.index,
      barcode: target.barcode,
      imageSource: target.imageSource
    });
    return true;
  }

  function sendHostPosterMediaContextMenu(el) {
    if (!window.chrome || !window.chrome.webview) return false;
    const target = getPosterMediaActionTarget(el);
    if (!target.mediaKey) return false;
    window.chrome.webview.postMessage({
      type: 'posterImageContextMenu',
      targetType: target.targetType,
      mediaKey: target.mediaKey,
      index: target.index,
      barcode: target.barcode,
      imageSource: target.imageSource
    });
    return true;
  }

  function canWheelScale(el, ev) {
    if (ev.ctrlKey || ev.metaKey || ev.altKey) return false;
    if (isPageContainer(el)) return false;
    const key = getElementKey(el);
    if (key === 'image') return true;
    const path = typeof ev.composedPath === 'function' ? ev.composedPath() : [];
    const selectedHit = selectedEditableElement === el;
    const directHit = ev.target === el ||
      (el.contains && el.contains(ev.target)) ||
      path.indexOf(el) >= 0;
    if (!selectedHit && !directHit && !eventPointInsideRect(el, ev)) return false;
    if (el.getAttribute('data-editable') === 'poster-media') return true;
    if (isLayoutEditableTarget(el, key)) return false;
    if (isDirectWheelEditableKey(key)) return true;
    if (!ev.shiftKey) return false;
    return isSupportedEditableKey(key);
  }

  function isPageContainer(el) {
    if (!el) return false;
    const cls = el.className || '';
    const classText = typeof cls === 'string' ? cls : (cls.baseVal || '');
    if (/(^|\s)(print-page|poster|page|sheet|flyer|product-card|product-item|hero|side-item|grid-item|footer|container|content|row|barcode)(\s|$)/i.test(classText)) return true;
    const rect = el.getBoundingClientRect();
    const page = el.closest('.print-page');
    const pageRect = page ? page.getBoundingClientRect() : null;
    if (!pageRect) return false;
    if (rect.width > pageRect.width * 0.65) return true;
    return rect.width > pageRect.width * 0.55 && rect.height > pageRect.height * 0.18;
  }

  function isLayoutEditableTarget(el, key) {
    if (!el || key === 'image') return false;
    const cls = el.className || '';
    const classText = typeof cls === 'string' ? cls : (cls.baseVal || '');
    if (/(^|\s)(product-card|product-item|hero|side-item|grid-item|copy-block|info|details|content|container|row|col|footer)(\s|$)/i.test(classText)) return true;

    const allowedInline = ['SPAN', 'BR', 'SMALL', 'B', 'I', 'STRONG', 'EM', 'SUP', 'SUB'];
    const children = Array.from(el.children || []);
    if (children.some(function(child){ return allowedInline.indexOf(child.tagName) < 0; })) return true;

    const rect = el.getBoundingClientRect();
    const page = el.closest('.print-page');
    const pageRect = page ? page.getBoundingClientRect() : null;
    if (pageRect && rect.width > pageRect.width * 0.42 && rect.height > pageRect.height * 0.08) return true;

    return false;
  }

  function isSupportedEditableKey(key) {
    if (key && key.indexOf('layout:') === 0) return true;
    return [
      'productName',
      'category',
      'specification',
      'specificationDisplay',
      'productSpec',
      'spec',
      'price',
      'salePrice',
      'originalPrice',
      'origPrice',
      'huiPrice',
      'fecha',
      'address',
      'phone',
      'horarios',
      'businessHours',
      'cashPanelTitle',
      'cardPanelTitle'
    ].indexOf(key) >= 0;
  }

  function isDirectWheelEditableKey(key) {
    return [
      'productName',
      'category',
      'specification',
      'specificationDisplay',
      'productSpec',
      'spec',
      'price',
      'salePrice',
      'originalPrice',
      'origPrice',
      'huiPrice',
      'fecha',
      'address',
      'phone',
      'horarios',
      'businessHours',
      'cashPanelTitle',
      'cardPanelTitle'
    ].indexOf(key) >= 0;
  }

  function isProductImage(el) {
    return getElementKey(el) === 'image';
  }

  function rememberActiveProductImage(el) {
    if (el && isProductImage(el)) activeProductImage = el;
  }

  function forgetActiveProductImage() {
    activeProductImage = null;
  }

  function rememberSelectedEditableElement(el) {
    selectedEditableElement = el && isInDocument(el) ? el : null;
    if (selectedEditableElement && isProductImage(selectedEditableElement)) {
      rememberActiveProductImage(selectedEditableElement);
    } else {
      forgetActiveProductImage();
    }
  }

  function forgetSelectedEditableElement() {
    selectedEditableElement = null;
    forgetActiveProductImage();
  }

  function hideLayerMenu() {
    const old = document.getElementById('poster-layer-menu');
    if (old) old.remove();
  }

  function showLayerMenu(el, ev) {
    hideLayerMenu();
    const rect = el.getBoundingClientRect();
    const left = Math.max(8, Math.min(window.innerWidth - 136, rect.right + 6));
    const top = Math.max(8, Math.min(window.innerHeight - 210, rect.top));
    const menu = document.createElement('div');
    menu.id = 'poster-layer-menu';
    menu.style.cssText = 'position:fixed;left:' + left + 'px;top:' + top + 'px;z-index:2147483647;background:#111827;color:#fff;border:1px solid #22c55e;border-radius:6px;box-shadow:0 8px 24px rgba(0,0,0,.25);font:13px Microsoft YaHei,Arial,sans-serif;overflow:hidden;';
    menu.addEventListener('mousedown', function(menuEv) {
      menuEv.stopPropagation();
    }, false);
    menu.addEventListener('wheel', function(menuEv) {
      menuEv.stopPropagation();
    }, true);
    function makeButton(text) {
      const btn = document.createElement('button');
      btn.type = 'button';
      btn.textContent = text;
      btn.style.cssText = 'display:block;width:124px;padding:7px 10px;border:0;background:transparent;color:#fff;text-align:left;cursor:pointer;';
      btn.onmouseenter = function(){ btn.style.background = '#16a34a'; };
      btn.onmouseleave = function(){ btn.style.background = 'transparent'; };
      return btn;
    }
    function addButton(text, delta) {
      const btn = makeButton(text);
      let handled = false;
      function run(buttonEv) {
        if (handled) return;
        handled = true;
        buttonEv.preventDefault();
        buttonEv.stopPropagation();
        let state = parseTransform(el);
        state.z = Math.max(1, Math.min(999, (state.z || 20) + delta));
        applyTransform(el, state);
        post(el, state);
        hideLayerMenu();
      }
      btn.addEventListener('pointerdown', run, true);
      btn.addEventListener('mousedown', run, true);
      btn.addEventListener('click', run, true);
      menu.appendChild(btn);
    }
    function addActionButton(text, action) {
      const btn = makeButton(text);
      let handled = false;
      function run(buttonEv) {
        if (handled) return;
        handled = true;
        buttonEv.preventDefault();
        buttonEv.stopPropagation();
        postImageAction(el, action);
        hideLayerMenu();
      }
      btn.onmousedown = run;
      btn.onclick = run;
      menu.appendChild(btn);
    }
    addActionButton('自动抠白底', 'removeWhiteBackground');
    addActionButton('恢复原图', 'restoreOriginal');
    addActionButton('重新自动处理', 'reprocessAutomatically');
    addActionButton('清除图片缓存', 'clearImageCache');
    addButton('上一层', 100);
    addButton('下一层', -100);
    document.body.appendChild(menu);
    setTimeout(function(){
      document.addEventListener('mousedown', hideLayerMenu, { once:true });
      document.addEventListener('wheel', hideLayerMenu, { once:true, passive:true });
    }, 0);
  }

  function getCustomTextTarget(raw) {
    if (!raw || !raw.closest) return null;
    const direct = raw.closest('[data-editable-text=""true""],[data-custom-text-key]');
    if (!direct) return null;
    const key = (direct.getAttribute('data-custom-text-key') || '').trim();
    return key ? direct : null;
  }

  function findCustomTextTargetFromEvent(ev) {
    const direct = getCustomTextTarget(ev && ev.target);
    if (direct && eventPointInsideRect(direct, ev)) return direct;
    if (document.elementsFromPoint && ev) {
      const stack = document.elementsFromPoint(ev.clientX, ev.clientY);
      for (let i = 0; i < stack.length; i++) {
        const candidate = getCustomTextTarget(stack[i]);
        if (candidate && eventPointInsideRect(candidate, ev)) return candidate;
      }
    }
    return null;
  }

  function postCustomTextEdit(el, value) {
    if (!window.chrome || !window.chrome.webview || !el) return;
    window.chrome.webview.postMessage({
      type: 'posterCustomTextEdit',
      key: el.getAttribute('data-custom-text-key') || '',
      value: value == null ? '' : String(value)
    });
  }

  function showCustomTextMenu(el, ev) {
    hideLayerMenu();
    const rect = el.getBoundingClientRect();
    const left = Math.max(8, Math.min(window.innerWidth - 146, rect.right + 6));
    const top = Math.max(8, Math.min(window.innerHeight - 90, rect.top));
    const menu = document.createElement('div');
    menu.id = 'poster-layer-menu';
    menu.style.cssText = 'position:fixed;left:' + left + 'px;top:' + top + 'px;z-index:2147483647;background:#111827;color:#fff;border:1px solid #22c55e;border-radius:6px;box-shadow:0 8px 24px rgba(0,0,0,.25);font:13px Microsoft YaHei,Arial,sans-serif;overflow:hidden;';
    menu.addEventListener('mousedown', function(menuEv) { menuEv.stopPropagation(); }, false);
    function makeButton(text) {
      const btn = document.createElement('button');
      btn.type = 'button';
      btn.textContent = text;
      btn.style.cssText = 'display:block;width:136px;padding:7px 10px;border:0;background:transparent;color:#fff;text-align:left;cursor:pointer;';
      btn.onmouseenter = function(){ btn.style.background = '#16a34a'; };
      btn.onmouseleave = function(){ btn.style.background = 'transparent'; };
      return btn;
    }
    const edit = makeButton('编辑文字');
    edit.onclick = function(buttonEv) {
      buttonEv.preventDefault();
      buttonEv.stopPropagation();
      const oldValue = (el.innerText || el.textContent || '').trim();
      const next = window.prompt('编辑文字', oldValue);
      if (next !== null) {
        el.textContent = next;
        postCustomTextEdit(el, next);
      }
      hideLayerMenu();
    };
    menu.appendChild(edit);
    document.body.appendChild(menu);
    setTimeout(function(){
      document.addEventListener('mousedown', hideLayerMenu, { once:true });
      document.addEventListener('wheel', hideLayerMenu, { once:true, passive:true });
    }, 0);
  }

  const storeNameSelector = '[data-editable=""store-name""], .store-name, .brand-title.store';

  function isStoreNameTarget(el) {
    return !!(el && el.matches && el.matches(storeNameSelector));
  }

  function findStoreNameTargetFromEvent(ev) {
    if (!ev) return null;
    if (ev.target && ev.target.closest) {
      const direct = ev.target.closest(storeNameSelector);
      if (direct && eventPointInsideRect(direct, ev)) return direct;
    }

    if (document.elementsFromPoint) {
      const stack = document.elementsFromPoint(ev.clientX, ev.clientY);
      for (let i = 0; i < stack.length; i++) {
        const candidate = stack[i] && stack[i].closest ? stack[i].closest(storeNameSelector) : null;
        if (candidate && eventPointInsideRect(candidate, ev)) return candidate;
      }
    }

    const names = Array.from(document.querySelectorAll(storeNameSelector));
    for (let i = 0; i < names.length; i++) {
      if (eventPointInsideRect(names[i], ev)) return names[i];
    }
    return null;
  }

  function getStoreNameSelector(el) {
    return el && el.getAttribute('data-editable') === 'store-name'
      ? '[data-editable=""store-name""]'
      : (el && el.classList && el.classList.contains('store-name') ? '.store-name' : '.brand-title.store');
  }

  function getStoreNameMetrics(el) {
    const poster = el.closest('.flyer') || el.closest('.poster') || el.offsetParent || document.body;
    const rect = poster.getBoundingClientRect();
    const cs = window.getComputedStyle(poster);
    const cssWidthPx = parseFloat(cs.width || '0') || poster.offsetWidth || rect.width || 0;
    const zoom = cssWidthPx > 0 && rect.width > 0 ? rect.width / cssWidthPx : 1;
    return {
      pxPerMm: 96 / 25.4,
      zoom: Number.isFinite(zoom) && zoom > 0 ? zoom : 1
    };
  }

  function readStoreNameState(el) {
    const cs = window.getComputedStyle(el);
    const metrics = getStoreNameMetrics(el);
    const leftPx = parseFloat(cs.left || '0') || 0;
    const topPx = parseFloat(cs.top || '0') || 0;
    const fontPx = parseFloat(cs.fontSize || '0') || 0;
    return {
      leftPx: leftPx,
      topPx: topPx,
      fontPt: fontPx * 0.75,
      pxPerMm: metrics.pxPerMm,
      zoom: metrics.zoom
    };
  }

  function applyStoreNameState(el, state) {
    const pxPerMm = state.pxPerMm || getStoreNameMetrics(el).pxPerMm;
    const cs = window.getComputedStyle(el);
    if (cs.position === 'static') el.style.position = 'absolute';
    el.style.left = (state.leftPx / pxPerMm).toFixed(3) + 'mm';
    el.style.top = (state.topPx / pxPerMm).toFixed(3) + 'mm';
    el.style.setProperty('font-size', Math.max(6, Math.min(140, state.fontPt)).toFixed(2) + 'pt', 'important');
    el.style.setProperty('line-height', Math.max(6, Math.min(140, state.fontPt) * 1.05).toFixed(2) + 'pt', 'important');
  }

  function postStoreNameState(el, state) {
    if (!window.chrome || !window.chrome.webview) return;
    const pxPerMm = state.pxPerMm || getStoreNameMetrics(el).pxPerMm;
    window.chrome.webview.postMessage({
      type: 'posterTemplateElementStyle',
      selector: getStoreNameSelector(el),
      leftMm: state.leftPx / pxPerMm,
      topMm: state.topPx / pxPerMm,
      fontPt: Math.max(6, Math.min(140, state.fontPt))
    });
  }

  function beginStoreNameDrag(el, ev) {
    if (!el || !ev || ev.button !== 0) return false;
    ev.preventDefault();
    ev.stopPropagation();
    ev.stopImmediatePropagation();
    hideLayerMenu();
    el.classList.add('poster-edit-active');
    document.body.style.userSelect = 'none';

    const startX = ev.clientX;
    const startY = ev.clientY;
    const base = readStoreNameState(el);
    let state = base;

    function move(mev) {
      mev.preventDefault();
      mev.stopPropagation();
      mev.stopImmediatePropagation();
      state = {
        topPx: base.topPx + ((mev.clientY - startY) / (base.zoom || 1)),
        leftPx: base.leftPx + ((mev.clientX - startX) / (base.zoom || 1)),
        fontPt: base.fontPt,
        pxPerMm: base.pxPerMm,
        zoom: base.zoom
      };
      applyStoreNameState(el, state);
    }

    function up(uev) {
      if (uev) {
        uev.preventDefault();
        uev.stopPropagation();
        uev.stopImmediatePropagation();
      }
      document.removeEventListener('mousemove', move, true);
      document.removeEventListener('mouseup', up, true);
      el.classList.remove('poster-edit-active');
      document.body.style.userSelect = '';
      postStoreNameState(el, state);
    }

    document.addEventListener('mousemove', move, true);
    document.addEventListener('mouseup', up, true);
    return true;
  }

  function changeStoreNameFont(el, ev) {
    if (!el || !ev || ev.ctrlKey || ev.metaKey || ev.altKey) return false;
    ev.preventDefault();
    ev.stopPropagation();
    ev.stopImmediatePropagation();
    const state = readStoreNameState(el);
    state.fontPt = Math.max(6, Math.min(140, state.fontPt + (ev.deltaY < 0 ? 2 : -2)));
    applyStoreNameState(el, state);
    postStoreNameState(el, state);
    return true;
  }

  function findEditableTarget(raw) {
    if (!raw || !raw.closest) return null;
    if (raw.closest('.barcode')) {
      const barcodeEditable = raw.closest('.barcode [data-editable=""poster-element""], .barcode img[data-editable=""image""]');
      if (!barcodeEditable) return null;
    }

    const marked = raw.closest('[data-editable=""poster-media""], [data-editable=""poster-element""], img[data-editable=""image""], svg image[data-editable=""image""]');
    if (marked && !isPageContainer(marked)) {
      if (marked.getAttribute('data-editable') === 'poster-media') return marked;
      const markedKey = getElementKey(marked);
      if (markedKey !== 'image' && isLayoutEditableTarget(marked, markedKey)) return null;
      if (markedKey === 'image' || isSupportedEditableKey(markedKey)) return marked;
    }

    const fallback = raw.closest('[data-editable=""poster-media""], img[id^=""productImage""], .stage img, .product-name, .prod-name, .specification, .specification-display, .product-spec, .prod-spec, .spec, .price, .prod-price, .sale-price, .new-price, .original-price, .orig-price, .old-price, .last-price, .hui-price, .bulk-price, .promo-price, [id^=""productName""], [id^=""prodName""], [id^=""specificationDisplay""], [id^=""specification""], [id^=""productSpec""], [id^=""spec""], [id^=""salePrice""], [id^=""price""], [id^=""originalPrice""], [id^=""origPrice""], [id^=""huiPrice""]');
    if (!fallback || isPageContainer(fallback)) return null;
    if (fallback.getAttribute('data-editable') === 'poster-media') return fallback;
    const key = getElementKey(fallback);
    if (key !== 'image' && isLayoutEditableTarget(fallback, key)) return null;
    return key === 'image' || isSupportedEditableKey(key) ? fallback : null;
  }

  const productImageSelector = 'img[data-editable=""image""], svg image[data-editable=""image""], img[id^=""productImage""], img.product-image, img.productImage, .stage img';

  function isInDocument(el) {
    return !!(el && document.documentElement &&
      (el === document.documentElement || document.documentElement.contains(el)));
  }

  function getVisualRect(el) {
    if (!el) return null;
    const rect = el.getBoundingClientRect();
    if (!rect || rect.width <= 0 || rect.height <= 0) return rect;
    if (!isProductImage(el)) return rect;

    const state = parseTransform(el);
    const layoutWidth = el.offsetWidth || rect.width;
    const layoutHeight = el.offsetHeight || rect.height;
    const expectedWidth = layoutWidth * Math.max(0.01, state.scale || 1);
    const expectedHeight = layoutHeight * Math.max(0.01, state.scale || 1);

    if (expectedWidth <= rect.width + 1 && expectedHeight <= rect.height + 1) return rect;

    const centerX = rect.left + rect.width / 2;
    const centerY = rect.top + rect.height / 2;
    return {
      left: centerX - expectedWidth / 2,
      right: centerX + expectedWidth / 2,
      top: centerY - expectedHeight / 2,
      bottom: centerY + expectedHeight / 2,
      width: expectedWidth,
      height: expectedHeight
    };
  }

  function eventPointInsideRect(el, ev) {
    if (!el || !ev) return false;
    const rect = getVisualRect(el);
    if (!rect || rect.width <= 0 || rect.height <= 0) return false;
    const pad = 2;
    return ev.clientX >= rect.left - pad && ev.clientX <= rect.right + pad &&
      ev.clientY >= rect.top - pad && ev.clientY <= rect.bottom + pad;
  }

  function eventPointInsideProductImageEditingArea(el, ev) {
    if (!el || !ev) return false;
    if (eventPointInsideRect(el, ev)) return true;

    // Keep the selected product image controllable while it grows behind
    // higher stacking layers or shrinks away from the mouse pointer.
    const area = el.closest('.stage, .product-arena, .product-slot, .slot');
    if (!area) return false;
    const rect = area.getBoundingClientRect();
    if (!rect || rect.width <= 0 || rect.height <= 0) return false;
    return ev.clientX >= rect.left && ev.clientX <= rect.right &&
      ev.clientY >= rect.top && ev.clientY <= rect.bottom;
  }

  function asProductImageCandidate(node) {
    if (!node || node.nodeType !== 1) return null;
    if (node.matches && node.matches(productImageSelector) && !node.closest('.barcode')) return node;
    const editable = findEditableTarget(node);
    return editable && isProductImage(editable) ? editable : null;
  }

  function findProductImageFromEvent(ev) {
    const direct = findEditableTarget(ev.target);
    if (direct && isProductImage(direct)) return direct;

    if (document.elementsFromPoint) {
      const stack = document.elementsFromPoint(ev.clientX, ev.clientY);
      for (let i = 0; i < stack.length; i++) {
        const candidate = asProductImageCandidate(stack[i]);
        if (candidate) return candidate;
      }
    }

    const images = Array.from(document.querySelectorAll(productImageSelector));
    let best = null;
    let bestArea = Number.MAX_VALUE;
    images.forEach(function(img){
      if (img.closest && img.closest('.barcode')) return;
      if (!eventPointInsideRect(img, ev)) return;
      const rect = img.getBoundingClientRect();
      const area = rect.width * rect.height;
      if (area < bestArea) {
        best = img;
        bestArea = area;
      }
    });
    return best;
  }

  function findPreferredProductImageFromWheelEvent(ev) {
    if (!ev) return null;
    if (activeProductImage && isInDocument(activeProductImage)) {
      if (ev.deltaY > 0) return activeProductImage;
      if (eventPointInsideProductImageEditingArea(activeProductImage, ev)) {
        return activeProductImage;
      }
    }
    return null;
  }

  function findEditableTargetFromEvent(ev) {
    const direct = findEditableTarget(ev.target);
    if (direct) return direct;
    return findProductImageFromEvent(ev);
  }

  function findWheelEditableTargetFromEvent(ev) {
    if (selectedEditableElement && isInDocument(selectedEditableElement)) {
      return selectedEditableElement;
    }

    const direct = findEditableTarget(ev.target);
    if (direct && isProductImage(direct)) return direct;
    if (direct) return direct;

    const preferredImage = findPreferredProductImageFromWheelEvent(ev);
    if (preferredImage) return preferredImage;

    const image = findProductImageFromEvent(ev);
    if (image) return image;

    return image;
  }

  window.__posterPreviewHasEditableAtPoint = function(clientX, clientY) {
    const target = document.elementFromPoint
      ? (document.elementFromPoint(clientX, clientY) || document.body)
      : document.body;
    const ev = {
      clientX: Number(clientX) || 0,
      clientY: Number(clientY) || 0,
      target: target
    };
    return !!findEditableTargetFromEvent(ev);
  };

  function markEditableElement(el) {
    if (!el) return;
    if (el.getAttribute('data-editable') === 'poster-media') {
      forgetActiveProductImage();
      let mediaState = parseTransform(el);
      if (!el.dataset.editZ && !el.style.zIndex) mediaState.z = 90;
      applyTransform(el, mediaState);
      el.style.cursor = 'move';
      el.style.userSelect = 'none';
      el.style.webkitUserSelect = 'none';
      el.draggable = false;
      el.style.webkitUserDrag = 'none';
      return;
    }

    const key = getElementKey(el);
    let state = parseTransform(el);
    if (isProductImage(el)) rememberActiveProductImage(el);
    if ((key === 'productName' || key === 'category' || isSpecificationKey(key) || isPriceKey(key)) && (!el.dataset.editZ && !el.style.zIndex)) {
      state.z = 120;
    }
    applyTransform(el, state);
    el.style.cursor = 'move';
    el.style.userSelect = 'none';
    el.style.webkitUserSelect = 'none';
    if (el.tagName && el.tagName.toLowerCase() === 'img') {
      el.draggable = false;
      el.style.webkitUserDrag = 'none';
    }
  }

  function changeEditableFont(el, ev) {
    let state = parseTransform(el);
    const fontPx = parseFloat(window.getComputedStyle(el).fontSize || '0') || 0;
    const nextFontPt = Math.max(4, Math.min(160, (fontPx * 0.75) + (ev.deltaY < 0 ? 1.5 : -1.5)));
    el.dataset.editFontPt = nextFontPt.toFixed(2);
    el.style.setProperty('font-size', nextFontPt.toFixed(2) + 'pt', 'important');
    el.style.setProperty('line-height', Math.max(6, nextFontPt * 1.18).toFixed(2) + 'pt', 'important');
    state.scale = 1;
    applyTransform(el, state);
    post(el, state);
  }

  function changeEditableScale(el, ev) {
    const key = getElementKey(el);
    let state = parseTransform(el);
    if (isPriceKey(key)) {
      el.style.removeProperty('font-size');
      el.style.removeProperty('line-height');
    }
    state.scale = getNextScale(state.scale, ev);
    if (isProductImage(el)) state.scale = Math.min(MAX_PRODUCT_IMAGE_SCALE, state.scale);
    applyTransform(el, state);
    rememberActiveProductImage(el);
    post(el, state);
  }

  function getNextScale(currentScale, ev) {
    const scale = Number.isFinite(currentScale) && currentScale > 0 ? currentScale : 1;
    const factor = ev.shiftKey ? 1.12 : 1.06;
    const next = ev.deltaY < 0 ? scale * factor : scale / factor;
    return Math.max(0.01, Math.min(MAX_EDIT_SCALE, next));
  }

  document.addEventListener('mousedown', function(ev) {
    if (ev.target && ev.target.closest && ev.target.closest('#poster-layer-menu')) return;
    const storeNameEl = findStoreNameTargetFromEvent(ev);
    if (storeNameEl && beginStoreNameDrag(storeNameEl, ev)) return;

    const el = findEditableTargetFromEvent(ev);
    if (!el || ev.button !== 0) {
      if (ev.button === 0) forgetSelectedEditableElement();
      return;
    }
    rememberSelectedEditableElement(el);
    ev.preventDefault();
    ev.stopPropagation();
    ev.stopImmediatePropagation();
    hideLayerMenu();
    markEditableElement(el);
    el.classList.add('poster-edit-active');
    document.body.style.userSelect = 'none';
    document.body.style.webkitUserSelect = 'none';

    const startX = ev.clientX;
    const startY = ev.clientY;
    const base = parseTransform(el);
    let state = base;

    function move(mev) {
      mev.preventDefault();
      mev.stopPropagation();
      mev.stopImmediatePropagation();
      state = {
        x: base.x + (mev.clientX - startX),
        y: base.y + (mev.clientY - startY),
        scale: base.scale,
        z: base.z || 20
      };
      applyTransform(el, state);
    }

    function up(uev) {
      if (uev) {
        uev.preventDefault();
        uev.stopPropagation();
        uev.stopImmediatePropagation();
      }
      document.removeEventListener('mousemove', move, true);
      document.removeEventListener('mouseup', up, true);
      el.classList.remove('poster-edit-active');
      document.body.style.userSelect = '';
      document.body.style.webkitUserSelect = '';
      post(el, state);
    }

    document.addEventListener('mousemove', move, true);
    document.addEventListener('mouseup', up, true);
  }, true);

  document.addEventListener('wheel', function(ev) {
    if (ev.ctrlKey || ev.metaKey) return;

    const el = findWheelEditableTargetFromEvent(ev);
    if (!el) return;
    const key = getElementKey(el);
    if (selectedEditableElement !== el && !canWheelScale(el, ev)) return;
    ev.preventDefault();
    ev.stopPropagation();
    ev.stopImmediatePropagation();
    markEditableElement(el);

    if (isPriceKey(key)) {
      changeEditableScale(el, ev);
      return;
    }

    if (isDirectWheelEditableKey(key)) {
      changeEditableFont(el, ev);
      return;
    }

    changeEditableScale(el, ev);
  }, { passive:false, capture:true });

  document.addEventListener('contextmenu', function(ev) {
    if (ev.target && ev.target.closest && ev.target.closest('#poster-layer-menu')) return;
    const customText = findCustomTextTargetFromEvent(ev);
    if (customText) {
      ev.preventDefault();
      ev.stopPropagation();
      ev.stopImmediatePropagation();
      markEditableElement(customText);
      showCustomTextMenu(customText, ev);
      return false;
    }
    const editable = findEditableTargetFromEvent(ev);
    if (editable && editable.getAttribute && editable.getAttribute('data-editable') === 'poster-media') {
      ev.preventDefault();
      ev.stopPropagation();
      ev.stopImmediatePropagation();
      markEditableElement(editable);
      sendHostPosterMediaContextMenu(editable);
      return false;
    }
    const el = findProductImageFromEvent(ev);
    if (!el) return;
    ev.preventDefault();
    ev.stopPropagation();
    ev.stopImmediatePropagation();
    markEditableElement(el);
    if (sendHostImageContextMenu(el)) return false;
    showLayerMenu(el, ev);
    return false;
  }, true);

  window.__posterPreviewGetImageActionTargetAt = function(clientX, clientY) {
    const x = Number(clientX) || 0;
    const y = Number(clientY) || 0;
    const target = document.elementFromPoint ? (document.elementFromPoint(x, y) || document.body) : document.body;
    const ev = {
      clientX: x,
      clientY: y,
      target: target,
      preventDefault: function(){},
      stopPropagation: function(){},
      stopImmediatePropagation: function(){}
    };
    const el = findProductImageFromEvent(ev);
    if (!el) return null;
    markEditableElement(el);
    return getImageActionTarget(el);
  };

  window.__posterPreviewGetContextMenuTargetAt = function(clientX, clientY) {
    const x = Number(clientX) || 0;
    const y = Number(clientY) || 0;
    const target = document.elementFromPoint ? (document.elementFromPoint(x, y) || document.body) : document.body;
    const ev = {
      clientX: x,
      clientY: y,
      target: target,
      preventDefault: function(){},
      stopPropagation: function(){},
      stopImmediatePropagation: function(){}
    };
    const editable = findEditableTargetFromEvent(ev);
    if (editable && editable.getAttribute && editable.getAttribute('data-editable') === 'poster-media') {
      markEditableElement(editable);
      return getPosterMediaActionTarget(editable);
    }
    const image = findProductImageFromEvent(ev);
    if (!image) return null;
    markEditableElement(image);
    return getImageActionTarget(image);
  };

  window.__posterPreviewShowImageMenuAt = function(clientX, clientY) {
    const x = Number(clientX) || 0;
    const y = Number(clientY) || 0;
    const target = document.elementFromPoint ? (document.elementFromPoint(x, y) || document.body) : document.body;
    const ev = {
      clientX: x,
      clientY: y,
      target: target,
      preventDefault: function(){},
      stopPropagation: function(){},
      stopImmediatePropagation: function(){}
    };
    const el = findProductImageFromEvent(ev);
    if (!el) return false;
    markEditableElement(el);
    showLayerMenu(el, ev);
    return true;
  };

  function installStoreNameEditor() {
    const names = Array.from(document.querySelectorAll('[data-editable=""store-name""], .store-name, .brand-title.store'));
    names.forEach(function(el){
      if (el.__storeNameEditable) return;
      el.__storeNameEditable = true;
      el.style.cursor = 'move';
      el.title = '拖动移动店名，滚轮调整店名字号';

      el.addEventListener('mousedown', function(ev){
        beginStoreNameDrag(el, ev);
      }, true);

      el.addEventListener('wheel', function(ev){
        changeStoreNameFont(el, ev);
      }, { passive:false, capture:true });
    });
  }

  installStoreNameEditor();

  function installCustomTextEditors() {
    const fields = Array.from(document.querySelectorAll('[data-editable-text=""true""],[data-custom-text-key]'));
    fields.forEach(function(el){
      if (el.__posterCustomTextEditable) return;
      el.__posterCustomTextEditable = true;
      el.style.cursor = 'context-menu';
      el.title = '右键编辑文字';
      el.addEventListener('contextmenu', function(ev){
        ev.preventDefault();
        ev.stopPropagation();
        ev.stopImmediatePropagation();
        markEditableElement(el);
        showCustomTextMenu(el, ev);
        return false;
      }, true);
    });
  }

  installCustomTextEditors();

  const candidates = Array.from(document.querySelectorAll(
    'img[data-editable=""image""], svg image[data-editable=""image""], img[id^=""productImage""], img.product-image, img.productImage, .stage img, .product-name, .prod-name, .category, .category-name, .product-category, .prod-category, .specification, .specification-display, .product-spec, .prod-spec, .spec, .price, .prod-price, .price-value, .sale-price, .new-price, .original-price, .orig-price, .old-price, .last-price, .hui-price, .bulk-price, .promo-price, [id^=""productName""], [id^=""prodName""], [id^=""category""], [id^=""categoryName""], [id^=""productCategory""], [id^=""specificationDisplay""], [id^=""specification""], [id^=""productSpec""], [id^=""spec""], [id^=""salePrice""], [id^=""price""], [id^=""originalPrice""], [id^=""origPrice""], [id^=""huiPrice""], [data-transform-key=""category""], [data-editable=""poster-element""]'
  ));

  candidates.forEach(function(el){
    if (el.__posterEditable) return;
    let state = parseTransform(el);
    const key = getElementKey(el);
    if (isPageContainer(el)) return;
    const parentEditable = el.parentElement ? el.parentElement.closest('[data-editable=""poster-element""]') : null;
    if (parentEditable && parentEditable !== el) return;
    if (key !== 'image' && !isSupportedEditableKey(key)) return;
    if (key === 'image') {
      const index = getIndex(el);
      if (index > 0 && previewBarcodes[index - 1]) el.dataset.barcode = previewBarcodes[index - 1];
    }
    el.__posterEditable = true;
    if ((key === 'productName' || key === 'category' || isSpecificationKey(key) || isPriceKey(key)) && (!el.dataset.editZ && !el.style.zIndex)) {
      state.z = 120;
    }
    applyTransform(el, state);
    el.addEventListener('dragstart', function(ev){
      ev.preventDefault();
      ev.stopPropagation();
      return false;
    }, true);

    el.addEventListener('mousedown', function(ev){
      if (ev.button !== 0) return;
      rememberSelectedEditableElement(el);
      ev.preventDefault();
      ev.stopPropagation();
      el.classList.add('poster-edit-active');
      document.body.style.userSelect = 'none';
      const startX = ev.clientX;
      const startY = ev.clientY;
      const base = parseTransform(el);

      function move(mev) {
        mev.preventDefault();
        mev.stopPropagation();
        state = {
          x: base.x + (mev.clientX - startX),
          y: base.y + (mev.clientY - startY),
          scale: base.scale,
          z: base.z || 20
        };
        applyTransform(el, state);
      }

      function up() {
        document.removeEventListener('mousemove', move, true);
        document.removeEventListener('mouseup', up, true);
        el.classList.remove('poster-edit-active');
        document.body.style.userSelect = '';
        post(el, state);
      }

      document.addEventListener('mousemove', move, true);
      document.addEventListener('mouseup', up, true);
    });

    el.addEventListener('wheel', function(ev){
      const key = getElementKey(el);
      if (ev.ctrlKey || ev.metaKey) return;
      if (!canWheelScale(el, ev)) return;
      ev.preventDefault();
      ev.stopPropagation();
      ev.stopImmediatePropagation();
      state = parseTransform(el);
      if (isProductImage(el)) rememberActiveProductImage(el);
      if (isPriceKey(key)) {
        el.style.removeProperty('font-size');
        el.style.removeProperty('line-height');
        state.scale = getNextScale(state.scale, ev);
        applyTransform(el, state);
        post(el, state);
        return;
      }
      if (key === 'address') {
        const fontPx = parseFloat(window.getComputedStyle(el).fontSize || '0') || 0;
        const nextFontPt = Math.max(4, Math.min(160, (fontPx * 0.75) + (ev.deltaY < 0 ? 1.5 : -1.5)));
        el.dataset.editFontPt = nextFontPt.toFixed(2);
        el.style.setProperty('font-size', nextFontPt.toFixed(2) + 'pt', 'important');
        el.style.setProperty('line-height', Math.max(6, nextFontPt * 1.18).toFixed(2) + 'pt', 'important');
        state.scale = 1;
        applyTransform(el, state);
        post(el, state);
        return;
      }
      if (isDirectWheelEditableKey(key)) {
        const fontPx = parseFloat(window.getComputedStyle(el).fontSize || '0') || 0;
        const nextFontPt = Math.max(4, Math.min(160, (fontPx * 0.75) + (ev.deltaY < 0 ? 1.5 : -1.5)));
        el.dataset.editFontPt = nextFontPt.toFixed(2);
        el.style.setProperty('font-size', nextFontPt.toFixed(2) + 'pt', 'important');
        el.style.setProperty('line-height', Math.max(6, nextFontPt * 1.18).toFixed(2) + 'pt', 'important');
        state.scale = 1;
        applyTransform(el, state);
        post(el, state);
        return;
      }
      state.scale = getNextScale(state.scale, ev);
      if (isProductImage(el)) state.scale = Math.min(MAX_PRODUCT_IMAGE_SCALE, state.scale);
      applyTransform(el, state);
      post(el, state);
    }, { passive:false, capture:true });

    el.addEventListener('contextmenu', function(ev){
      if (!isProductImage(el)) return;
      ev.preventDefault();
      ev.stopPropagation();
      showLayerMenu(el, ev);
    }, true);
  });
})();".Replace("__PAGE_SIZE__", Math.Max(1, _currentPreviewPageSize).ToString(CultureInfo.InvariantCulture))
  .Replace("__PREVIEW_BARCODES__", barcodeJson);

            // Runs the whole script in the current document and ignores its return value. Repeat
            // calls in the same document stop at the window install flag, but a newly loaded
            // document needs this call again. Inside, Ctrl or Meta wheel changes the page zoom
            // variable by 0.06 within 0.35 to 2.5. Prices, images and media scale by 1.06 per
            // notch, or 1.12 with Shift, and product images stop at 8. Text keys change font size
            // by 1.5 pt within 4 to 160, and store names by 2 pt within 6 to 140. A store-name
            // left offset of 96 px is posted as 96 / (96 / 25.4) = 25.4 mm.
            await webView.CoreWebView2.ExecuteScriptAsync(script);
        }
    }
}
