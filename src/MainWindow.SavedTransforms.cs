/*
 * Builds print-ready poster HTML and handles the rest of the main window's life cycle.
 * InjectSavedPosterTransforms turns each cart product's saved image and text offsets into a JSON
 * list and injects a script that applies them to the matching elements on each printed page. A
 * single hidden WebView2 and its host window are shared for printing behind _printLock, and the
 * close path disposes them along with timers, the device session and temporary image files.
 * SaveImageToTempFile writes image bytes under the temp PosterImages folder and caches their file
 * URLs; OnClosed deletes only files under that folder. The remaining handlers reorder cart cards
 * by drag and drop, show session details and handle logout.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WPFPasterEditor
{
public partial class MainWindow : Window
{
private string InjectSavedPosterTransforms(
    string html,
    List<List<CartItem>> pages,
    MultiPrintConfig config
)
{
    // Clamped to at least 1 because the script divides poster indexes by this value; a configured
    // 0 becomes 1.
    int postersPerPage = Math.Max(1, config.ProductsPerPage);
    var transforms = new List<object>();

    for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
    {
        var page = pages[pageIndex];
        for (int itemIndex = 0; itemIndex < page.Count; itemIndex++)
        {
            var product = page[itemIndex].Product;
            if (product == null) continue;

            // Global 1-based poster number across pages, e.g. page 1 (second page), 4 per page,
            // item 2 gives 1*4+2+1 = 7; the script turns 7 back into page 1, slot 3.
            int posterIndex = (pageIndex * postersPerPage) + itemIndex + 1;
            double imageScale = SanitizeProductImageScaleValue(product.ImageScale);

            // This replaces a null dictionary on the product itself, so the caller's product
            // changes, not just this output.
            if (product.ImageTransforms == null)
                product.ImageTransforms = new Dictionary<string, ImageTransform>();

            product.ImageTransforms.TryGetValue("image", out var legacyImageTransform);
            // Every product always gets one image entry, taken from ImageX/ImageY and the
            // sanitized scale; only the z-order comes from a stored "image" transform, defaulting
            // to 20.
            transforms.Add(new
            {
                index = posterIndex,
                key = "image",
                x = product.ImageX,
                y = product.ImageY,
                scale = imageScale,
                z = legacyImageTransform?.Z ?? 20,
                fontPt = (double?)null
            });

            foreach (var kvp in product.ImageTransforms)
            {
                // Skipped so the image entry isn't written twice and null transforms never reach
                // the script.
                if (kvp.Key == "image" || kvp.Value == null) continue;
                transforms.Add(new
                {
                    index = posterIndex,
                    key = kvp.Key,
                    x = kvp.Value.X,
                    y = kvp.Value.Y,
                    scale = kvp.Value.Scale,
                    z = kvp.Value.Z,
                    fontPt = !double.IsNaN(kvp.Value.FontPt) && kvp.Value.FontPt > 0 ? kvp.Value.FontPt : (double?)null
                });
            }
        }
    }

    string transformsJson = JsonSerializer.Serialize(transforms);
    // In the script, page = floor((index-1)/pageSize) and slot = ((index-1)%pageSize)+1; elements
    // are found first by id or data-index and otherwise by taking the slot-th match of a class
    // selector. Image scale is capped at 8 there, and a missing .print-page falls back to the
    // whole document.
    string script = @"
<script id=""poster-saved-transform-script"">
(function(){
  const transforms = " + transformsJson + @";
  const pageSize = " + postersPerPage.ToString(System.Globalization.CultureInfo.InvariantCulture) + @";
  const maxProductImageScale = " + 8d.ToString(System.Globalization.CultureInfo.InvariantCulture) + @";
  function apply(el, t) {
    if (!el) return;
    if (t.key === 'image' && t.scale > maxProductImageScale) t.scale = maxProductImageScale;
    el.style.transform = `translate(${t.x}px, ${t.y}px) scale(${t.scale})`;
    el.style.transformOrigin = 'center center';
    const pos = window.getComputedStyle(el).position;
    if (!pos || pos === 'static') el.style.position = 'relative';
    el.style.zIndex = String(t.z || 20);
    if (t.fontPt) {
      el.dataset.editFontPt = String(t.fontPt);
      el.style.setProperty('font-size', t.fontPt + 'pt', 'important');
      el.style.setProperty('line-height', Math.max(6, t.fontPt * 1.18).toFixed(2) + 'pt', 'important');
    }
  }
  function applyDefaultLayers(root) {
    const scope = root || document;
    scope.querySelectorAll('img[data-editable=""image""], svg image[data-editable=""image""], img[id^=""productImage""], img.product-image, img.productImage').forEach(function(el) {
      const pos = window.getComputedStyle(el).position;
      if (!pos || pos === 'static') el.style.position = 'relative';
      if (!el.style.zIndex) el.style.zIndex = '20';
    });
    scope.querySelectorAll('.product-name, .prod-name, .category, .category-name, .product-category, .prod-category, .specification, .specification-display, .product-spec, .prod-spec, .spec, .price, .prod-price, .price-value, .sale-price, .new-price, .original-price, .orig-price, .old-price, .last-price, .hui-price, .bulk-price, .promo-price, [data-transform-key=""productName""], [data-transform-key=""category""], [data-transform-key=""specification""], [data-transform-key=""specificationDisplay""], [data-transform-key=""productSpec""], [data-transform-key=""spec""], [data-transform-key=""price""], [data-transform-key=""salePrice""], [data-transform-key=""originalPrice""], [data-transform-key=""origPrice""], [data-transform-key=""huiPrice""]').forEach(function(el) {
      const pos = window.getComputedStyle(el).position;
      if (!pos || pos === 'static') el.style.position = 'relative';
      if (!el.style.zIndex) el.style.zIndex = '120';
    });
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
  function targets(page, localIndex, key) {
    const suffix = String(localIndex);
    if (key === 'image') {
      const named = page.querySelectorAll('#productImage' + suffix + ', #image' + suffix + ', #img' + suffix + ', img[data-editable=""image""][data-index=""' + suffix + '""]');
      if (named.length > 0) return named;
      let images = Array.from(page.querySelectorAll('img[data-editable=""image""], svg image[data-editable=""image""]'));
      if (images.length === 0) images = Array.from(page.querySelectorAll('img, svg image'));
      return images[localIndex - 1] ? [images[localIndex - 1]] : [];
    }
    const marked = page.querySelectorAll('#' + key + suffix + ', [data-transform-key=""' + key + '""][data-index=""' + suffix + '""]' + ', [data-editable=""poster-element""][data-transform-key=""' + key + '""][data-index=""' + suffix + '""]');
    if (marked.length > 0) return marked;
    const selector = isPriceKey(key)
      ? getPriceSelector(key)
      : key === 'productName'
        ? '.product-name, .prod-name, [id^=""productName""], [id^=""prodName""], [data-transform-key=""productName""]'
        : key === 'category'
          ? '.category, .category-name, .product-category, .prod-category, [id^=""category""], [id^=""categoryName""], [id^=""productCategory""], [data-transform-key=""category""]'
          : isSpecificationKey(key)
            ? getSpecificationSelector()
        : '[data-editable=""poster-element""]';
    const fallback = Array.from(page.querySelectorAll(selector));
    return fallback[localIndex - 1] ? [fallback[localIndex - 1]] : [];
  }
  const pages = Array.from(document.querySelectorAll('.print-page'));
  pages.forEach(function(page) { applyDefaultLayers(page); });
  if (pages.length === 0) applyDefaultLayers(document);
  transforms.forEach(function(t) {
    const pageIndex = Math.floor((t.index - 1) / pageSize);
    const localIndex = ((t.index - 1) % pageSize) + 1;
    const page = pages[pageIndex] || document;
    targets(page, localIndex, t.key).forEach(function(el) { apply(el, t); });
  });
})();
</script>";

    // The script goes right before the closing body tag, matched case-insensitively, so it runs
    // after the poster markup exists; with no such tag it is appended at the end.
    if (Regex.IsMatch(html, @"</body>", RegexOptions.IgnoreCase))
        return Regex.Replace(html, @"</body>", script + "</body>", RegexOptions.IgnoreCase);

    return html + script;
}

/// <summary>获取共享的 pure WebView2（用于 HTML 打印），复用单 WebView 避免 COM 对象残留</summary>
private async Task<Microsoft.Web.WebView2.Wpf.WebView2> GetSharedPrintWebViewAsync()
{
// A cached view is reused only if its CoreWebView2 has finished initializing.
lock (_printLock)
{
    if (_sharedPrintWebView != null && _sharedPrintWebView.CoreWebView2 != null)
        return _sharedPrintWebView;
}

// 创建一个隐藏的 WebView2 用于打印（离屏显示）
var window = new Window
{
    Width = 1123,
    Height = 794,
    WindowStyle = WindowStyle.None,
    ShowInTaskbar = false,
    Owner = this,
    AllowsTransparency = true,
    Background = Brushes.Transparent,
    Left = -2000,
    Top = -2000
};
// The view must be inside a shown window before EnsureCoreWebView2Async, and the fields are set
// only after initialization completes.
var wv = new Microsoft.Web.WebView2.Wpf.WebView2();
window.Content = wv;
window.Show();
await wv.EnsureCoreWebView2Async();

lock (_printLock)
{
    _sharedPrintWebView = wv;
    _sharedPrintWindow = window;
}
return wv;
}

/// <summary>
/// Each resource is released in its own try, so a failing Dispose still lets the host window close;
/// Content is cleared before Close.
/// </summary>
private static void ReleaseSharedPrintWebView()
{
lock (_printLock)
{
    try
    {
        if (_sharedPrintWebView != null)
        {
            _sharedPrintWebView.Dispose();
            _sharedPrintWebView = null;
        }
    }
    catch { }
    try
    {
        if (_sharedPrintWindow != null)
        {
            _sharedPrintWindow.Content = null;
            _sharedPrintWindow.Close();
            _sharedPrintWindow = null;
        }
    }
    catch { }
}
}

protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
{
    // Set before the base handler runs, while the window is still open.
    _isApplicationClosing = true;
    base.OnClosing(e);
}

protected override void OnClosed(EventArgs e)
{
    // 停止定时器
    try
    {
        _previewRefreshTimer?.Stop();
        _previewRefreshTimer = null;
        _sessionCheckTimer?.Stop();
        _sessionCheckTimer = null;
        _cloudNoticesTimer?.Stop();
        _cloudNoticesTimer = null;
    }
    catch { }
    try
    {
        // The returned task isn't awaited, so closing goes on without waiting for the device
        // release to finish.
        ReleaseCurrentDeviceSessionAsync();
    }
    catch { }

    // 释放 WebView2
    try { webView?.Dispose(); } catch { }

    // 释放共享打印 WebView
    ReleaseSharedPrintWebView();

    // 写入本地图片状态
    try
    {
        LocalImageStateService.Flush();
    }
    catch { }

    // 清理临时图片文件缓存（仅清除自己创建的 PosterImages 目录下的文件）
    try
    {
        if (_imageTempFileCache != null && _imageTempFileCache.Count > 0)
        {
            foreach (var kvp in _imageTempFileCache)
            {
                try
                {
                    string filePath = kvp.Value;
                    // file:/// URL 转本地路径
                    if (filePath.StartsWith("file:///"))
                    {
                        filePath = new Uri(filePath).LocalPath;
                    }
                    string tempRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PosterImages");
                    if (filePath.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                    }
                }
                catch { }
            }
            _imageTempFileCache?.Clear();
        }
    }
    catch { }

    // 清理临时预览 HTML 文件
    try
    {
        // The temporary preview HTML file is deleted only if the field is set and the file still
        // exists.
        if (!string.IsNullOrEmpty(_previewTempHtmlFile) && System.IO.File.Exists(_previewTempHtmlFile))
        {
            System.IO.File.Delete(_previewTempHtmlFile);
        }
    }
    catch { }

    // 调用基类
    base.OnClosed(e);
}

private string SaveImageToTempFile(byte[] imageData, string cacheKey)
{
    if (imageData == null || imageData.Length == 0)
    {
        return "";
    }
    
    // 初始化缓存
    if (_imageTempFileCache == null)
    {
        _imageTempFileCache = new Dictionary<string, string>();
    }
    
    // 检查缓存
    if (_imageTempFileCache.ContainsKey(cacheKey))
    {
        // A cache hit returns the earlier URL without writing, even if the new bytes differ.
        return _imageTempFileCache[cacheKey];
    }
    
    // Failures are not cached, so a later call with the same key tries again.
    try
    {
        // 创建临时目录
        string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PosterImages");
        System.IO.Directory.CreateDirectory(tempDir);
        
        // 生成唯一文件名
        string fileName = cacheKey.Replace("/", "_").Replace("\\", "_") + "_" + Guid.NewGuid().ToString("N") + GetImageFileExtension(imageData);
        string filePath = System.IO.Path.Combine(tempDir, fileName);
        
        // 保存文件
        System.IO.File.WriteAllBytes(filePath, imageData);
        
        // 转换为 file:/// URL
        string fileUrl = "file:///" + filePath.Replace("\\", "/");
        
        // 缓存
        _imageTempFileCache[cacheKey] = fileUrl;
        
        return fileUrl;
    }
    catch (Exception)
    {
        return "";
    }
}

/// <summary>
/// Chooses the extension by comparing the leading signature bytes; fewer than 12 bytes or no match
/// yields ".jpg".
/// </summary>
private static string GetImageFileExtension(byte[] imageData)
{
    if (imageData == null || imageData.Length < 12) return ".jpg";
    if (imageData[0] == 0x89 && imageData[1] == 0x50 && imageData[2] == 0x4E && imageData[3] == 0x47) return ".png";
    if (imageData[0] == 0xFF && imageData[1] == 0xD8) return ".jpg";
    if (imageData[0] == 0x52 && imageData[1] == 0x49 && imageData[2] == 0x46 && imageData[3] == 0x46 && imageData[8] == 0x57 && imageData[9] == 0x45 && imageData[10] == 0x42 && imageData[11] == 0x50) return ".webp";
    return ".jpg";
}

private void ProductCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
{
    // Pressing an input control or button inside a card clears the drag source, so that control
    // keeps its click.
    if (IsInteractiveCardElement(e.OriginalSource as DependencyObject))
    {
        _draggedItem = null;
        return;
    }
    _dragStartPoint = e.GetPosition(null);
    if (sender is Border border && border.DataContext is CartItem item)
    {
        _draggedItem = item;
    }
}

private void ProductCard_PreviewMouseMove(object sender, MouseEventArgs e)
{
    if (e.LeftButton != MouseButtonState.Pressed)
        return;

    var mousePos = e.GetPosition(null);
    var diff = _dragStartPoint - mousePos;

    // Drag starts only once either axis moves 10 units or more from the press point, e.g. a move
    // of (4, 12) starts it and (4, 6) does not.
    if (Math.Abs(diff.X) < 10 && Math.Abs(diff.Y) < 10)
        return;

    if (_draggedItem == null)
        return;

    // The CartItem itself is the drag payload, which ProductCard_Drop reads back by type.
    DragDrop.DoDragDrop((DependencyObject)sender, _draggedItem, DragDropEffects.Move);
}

private void ProductCard_Drop(object sender, DragEventArgs e)
{
    if (!(sender is Border targetBorder)) return;
    if (!(targetBorder.DataContext is CartItem targetItem)) return;

    var draggedItem = e.Data.GetData(typeof(CartItem)) as CartItem;
    if (draggedItem == null) return;

    if (draggedItem == targetItem) return;

    // Both items must still be in the cart; dropping A onto C in A,B,C moves A to index 2, giving
    // B,C,A.
    int draggedIndex = _cart.IndexOf(draggedItem);
    int targetIndex = _cart.IndexOf(targetItem);

    if (draggedIndex < 0 || targetIndex < 0) return;

    _cart.Move(draggedIndex, targetIndex);

    UpdateSerialNumbers();
}

private void UpdateSerialNumbers()
{
    // Serial numbers are 1-based and follow the current cart order.
    for (int i = 0; i < _cart.Count; i++)
    {
        _cart[i].SerialNumber = i + 1;
    }
}

private string GetSpecificationDisplayText(Product p)
{
    // An unchecked or indeterminate checkbox hides the specification text.
    if (ShowSpecificationCheckBox.IsChecked != true)
        return "";
    return p?.SpecificationDisplay ?? "";
}

/// <summary>更新侧边栏用户信息</summary>
private void UpdateUserInfoDisplay()
{
    // With no session the labels keep their previous text.
    if (_currentSession == null)
        return;

    UserEmailText.Text = _currentSession.Email ?? "";

    // The expiry time is converted to local time before formatting.
    if (_currentSession.ExpireAt.HasValue)
        UserExpireText.Text = $"会员到期: {_currentSession.ExpireAt.Value.ToLocalTime():yyyy-MM-dd HH:mm}";
    else
        UserExpireText.Text = "到期时间未知";

    if (App.IsOfflineMode)
        OfflineBadge.Visibility = Visibility.Visible;
    else
        OfflineBadge.Visibility = Visibility.Collapsed;
}

/// <summary>注销登录</summary>
private async void LogoutButton_Click(object sender, RoutedEventArgs e)
{
    var result = MessageBox.Show("确定要注销登录吗？\n\n注销后将清除本地登录状态，并释放该账号的设备绑定。",
        "注销确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
    if (result != MessageBoxResult.Yes)
        return;

    _sessionCheckTimer?.Stop();

    if (_currentSession != null)
    {
        string token = CurrentSessionManager.AccessToken;
        // The server-side device binding is released only for a positive id; errors are ignored so
        // logout still goes on.
        if (_currentSession.DeviceSessionId > 0)
        {
            try { await _supabaseClient.ReleaseDeviceSessionAsync(_currentSession.DeviceSessionId, _currentSession.LoginToken, token); }
            catch (Exception) { }
        }
    }

    // Both the in-memory session and the stored offline session are cleared before the login
    // dialog opens.
    CurrentSessionManager.Clear();
    OfflineLicenseManager.DeleteSession();

    var loginWindow = new LoginWindow
    {
        Owner = this,
        ShowInTaskbar = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
    };
    // A successful login resets session state and creates a new client; cancelling or failing
    // shuts the application down.
    if (loginWindow.ShowDialog() == true && loginWindow.Session != null)
    {
        App.CurrentSession = loginWindow.Session;
        App.IsOfflineMode = false;
        _currentSession = loginWindow.Session;
        _supabaseClient = new SupabaseClient();
        PosterUsageTracker.FlushPendingInBackground();
        UpdateUserInfoDisplay();
        StartSessionCheckTimer();
    }
    else
    {
        System.Windows.Application.Current.Shutdown();
    }
}

/// <summary>停止会话检查定时器</summary>
private void StartSessionCheckTimer()
{
    // 主程序阶段：不再轮询，保留字段只为兼容初始化流程
    _sessionCheckTimer?.Stop();
    // Only stops and clears the timer; no new timer is created.
    _sessionCheckTimer = null;
}

private async Task ReleaseCurrentDeviceSessionAsync()
{
    if (_currentSession == null || _currentSession.DeviceSessionId <= 0)
        return;

    // A new client is used when none exists.
    var client = _supabaseClient ?? new SupabaseClient();
    await client.ReleaseDeviceSessionAsync(
        _currentSession.DeviceSessionId,
        _currentSession.LoginToken,
        CurrentSessionManager.AccessToken);
}

/// <summary>
/// Only records the last run time for the current session; errors are swallowed and the method
/// completes synchronously.
/// </summary>
private async Task CheckSessionAsync()
{
    if (_currentSession == null) return;

    try
    {
        OfflineLicenseManager.UpdateLastRunTime(_currentSession);
    }
    catch { }

    await System.Threading.Tasks.Task.CompletedTask;
}

private void FocusBatchSearch_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
{
    FocusBatchSearch();
}

/// <summary>
/// Only selects the print tab; no control gets keyboard focus here.
/// </summary>
private void FocusBatchSearch()
{
    try
    {
        if (MainTabControl != null && PrintTabItem != null)
        {
            MainTabControl.SelectedItem = PrintTabItem;
        }
    }
    catch (Exception)
    {
        // 忽略错误
    }
}

/// <summary>
/// Walks up from the clicked element, using the logical parent when there is one and the visual
/// parent otherwise, until it finds an input control or button or reaches the root.
/// </summary>
private bool IsInteractiveCardElement(DependencyObject source)
{
    while (source != null)
    {
        if (source is TextBox ||
            source is System.Windows.Controls.PasswordBox ||
            source is ComboBox ||
            source is RadioButton ||
            source is CheckBox ||
            source is System.Windows.Controls.Primitives.ButtonBase)
        {
            return true;
        }

        if (source is System.Windows.FrameworkElement fe && fe.Parent != null)
        {
            source = fe.Parent;
        }
        else if (source is System.Windows.FrameworkContentElement ce)
        {
            source = ce.Parent;
        }
        else
        {
            try
            {
                // Elements with no logical parent, such as template parts, are reached through the
                // visual tree; an InvalidOperationException ends the walk as not interactive.
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }
            catch (InvalidOperationException)
            {
                break;
            }
        }
    }
    return false;
}
}
}
