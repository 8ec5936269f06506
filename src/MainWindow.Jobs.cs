using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        private const string CajaExpressServerLabel = "CAJA EXPRESS";

        #region 选品到打印列表

        private void DatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            // SetOfflineMode turns the button into "重试连接" for Caja Express; a click then
            // searches for the host and loads again.
            if (!_isServerMode && _sourceProfileStore.GetSelectedProfile().SourceType == ProductSourceType.CajaExpress)
            {
                LoadProductsAsync();
                return;
            }

            try
            {
                // While a load is running the window shows the cache it has and waits for the
                // catalogue that the load pushes through UpdateProductCatalog.
                bool loadRunning = System.Threading.Volatile.Read(ref _activeDatabaseLoads) > 0;
                var window = new ProductSelectorWindow(_productCache, _maxUpdateTime, GetActiveProductCatalogProvider(), loadRunning)
                {
                    Owner = this,
                    ShowInTaskbar = false
                };
                window.OnProductAdded += product => AddProductsToCart(new List<Product> { product });
                window.OnProductsAdded += AddProductsToCart;
                window.OnCacheUpdated += (products, maxUpdateTime) =>
                {
                    _productCache = products;
                    _maxUpdateTime = maxUpdateTime;
                };

                _activeProductSelectorWindow = window;
                try
                {
                    window.ShowDialog();
                }
                finally
                {
                    _activeProductSelectorWindow = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开数据库失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each product becomes a selected card with one copy. Products whose barcode is already
        /// in the list are asked about once per add.
        /// </summary>
        private void AddProductsToCart(List<Product> products)
        {
            var toAdd = (products ?? new List<Product>()).Where(p => p != null).ToList();
            var duplicates = toAdd.Where(p => _cart.Any(c => string.Equals(c.Product?.Barcode?.Trim(), p.Barcode?.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
            if (duplicates.Count > 0)
            {
                DuplicateChoice choice = AskDuplicateChoice(duplicates);
                if (choice == DuplicateChoice.Cancel)
                    return;
                if (choice == DuplicateChoice.Skip)
                    toAdd = toAdd.Except(duplicates).ToList();
            }

            // Cards hold copies, so price and name edits on a card don't reach the catalogue.
            foreach (var product in toAdd)
            {
                var item = new CartItem { Product = CloneProduct(product), IsSelected = true, PrintCount = 1 };
                item.ApplyDefaultImageSource();
                _cart.Add(item);
            }

            UpdateSerialNumbers();
            UpdateBatchStatus();
        }

        private void RemoveCartItemButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.DataContext is CartItem item))
                return;

            if (!CartItemCollection.RemoveByInstanceId(_cart, item.CardInstanceId))
                return;

            // Cart_CollectionChanged has already scheduled the preview for the removal.
            UpdateSerialNumbers();
            UpdateBatchStatus();
            InvalidatePreviewForCartChange();
        }

        /// <summary>
        /// Saves a new photo for the card's product; ImageRefreshState then updates the cards, the
        /// catalogue cache and the preview.
        /// </summary>
        private void ReplaceCartImageButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.DataContext is CartItem item))
                return;

            string barcode = item.Product?.Barcode?.Trim();
            if (string.IsNullOrEmpty(barcode))
                return;

            var addWin = new AddImageWindow(barcode, item.Product.Name, item.Product.SpecDisplay, item.Product.Unit)
            {
                Owner = this
            };
            addWin.OnImageProcessed += new ImageRefreshState { window = this, cartItem = item }.RefreshLocalImage;
            addWin.ShowDialog();
        }

        private DuplicateChoice AskDuplicateChoice(List<Product> duplicates)
        {
            var state = new DuplicateDialogState();
            state.dialog = new Window
            {
                Title = "商品已在打印列表中",
                Owner = (Window)_activeProductSelectorWindow ?? this,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            state.buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var root = new StackPanel { Margin = new Thickness(18) };
            string names = string.Join("、", duplicates.Take(3).Select(p => p.Name ?? p.Barcode));
            root.Children.Add(new TextBlock
            {
                Text = duplicates.Count > 3 ? $"{names} 等 {duplicates.Count} 个商品已在打印列表中。" : $"{names} 已在打印列表中。",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360,
                Margin = new Thickness(0, 0, 0, 14)
            });
            root.Children.Add(state.buttons);
            state.dialog.Content = root;
            state.AddChoiceButton("跳过", DuplicateChoice.Skip, true);
            state.AddChoiceButton("重复添加", DuplicateChoice.AddAgain, false);
            state.AddChoiceButton("取消", DuplicateChoice.Cancel, false);

            // Closing the dialog without a button adds nothing.
            return state.dialog.ShowDialog() == true ? state.choice : DuplicateChoice.Cancel;
        }

        #endregion

        #region 数据源选择

        private void LoadServerConfig()
        {
            var selected = _sourceProfileStore.GetSelectedProfile();
            var labels = new List<string> { PrinoroProductService.ServerDisplayName, CajaExpressServerLabel };
            labels.AddRange(AppConfig.Load().SourceProfiles
                .Where(p => p != null && p.IsEnabled && !string.IsNullOrWhiteSpace(p.DisplayName))
                .Select(p => p.DisplayName));

            // Filling the combo box in code must not start a load from its selection handler.
            bool previousInit = _isInitializing;
            _isInitializing = true;
            try
            {
                serverComboBox.Items.Clear();
                foreach (string label in labels.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var item = new ComboBoxItem { Content = label };
                    serverComboBox.Items.Add(item);
                    if (string.Equals(label, selected.DisplayName, StringComparison.OrdinalIgnoreCase))
                        serverComboBox.SelectedItem = item;
                }
            }
            finally
            {
                _isInitializing = previousInit;
            }
        }

        private void serverComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || !(serverComboBox.SelectedItem is ComboBoxItem item))
                return;

            string label = item.Content?.ToString();
            if (string.Equals(label, CajaExpressServerLabel, StringComparison.OrdinalIgnoreCase))
                _sourceProfileStore.SelectCajaExpressAuto();
            else
                _sourceProfileStore.SelectLegacyDisplay(label);

            LoadProductsAsync();
        }

        /// <summary>
        /// The remembered endpoint is tried first; otherwise the LAN is searched, and when the
        /// search can't pick one server the user chooses a host, enters one, or cancels (null).
        /// A load superseded meanwhile also gets null.
        /// </summary>
        private async Task<SourceProfile> ResolveCajaProfileAsync(SourceProfile profile, int loadGeneration)
        {
            var discovery = new CajaExpressDiscoveryService();
            CajaDiscoveredHost host = string.IsNullOrWhiteSpace(profile.Endpoint)
                ? null
                : await discovery.VerifyEndpointAsync(profile.Endpoint, profile.ExpectedServerInstanceId);

            while (host == null)
            {
                if (!IsCurrentDatabaseLoad(loadGeneration))
                    return null;
                if (DataStatusText != null)
                    DataStatusText.Text = "正在搜索 Caja Express 主机...";

                var hosts = await discovery.DiscoverVerifiedAsync();
                if (!IsCurrentDatabaseLoad(loadGeneration))
                    return null;
                host = CajaExpressDiscoveryService.ChooseAutomatic(hosts, profile.ExpectedServerInstanceId);
                if (host != null)
                    break;

                var dialog = new CajaExpressConnectionWindow(hosts, discovery.FoundIncompatibleVersion) { Owner = this };
                dialog.ShowDialog();
                if (dialog.Choice == CajaConnectionChoice.Host)
                {
                    host = dialog.SelectedHost;
                }
                else if (dialog.Choice == CajaConnectionChoice.Manual)
                {
                    host = await discovery.VerifyEndpointAsync(dialog.ManualEndpoint);
                    if (host == null)
                        MessageBox.Show("无法连接到 " + dialog.ManualEndpoint + "，请检查主机和端口。", "连接 CAJA EXPRESS", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (dialog.Choice != CajaConnectionChoice.Retry)
                {
                    return null;
                }
            }

            if (!IsCurrentDatabaseLoad(loadGeneration))
                return null;

            // The verified identity is remembered, so the next search picks this server alone.
            var resolved = profile.Clone();
            resolved.Endpoint = host.Endpoint;
            resolved.NodeCode = host.NodeCode;
            resolved.ExpectedServerInstanceId = host.ServerInstanceId;
            return resolved;
        }

        #endregion

        #region 导出图片

        private async void ExportShareImageButton_Click(object sender, RoutedEventArgs e)
        {
            // The picture is what the preview tab shows, so that tab must be open.
            if (webView?.CoreWebView2 == null || MainTabControl?.SelectedItem != PreviewTabItem)
            {
                MessageBox.Show("请先在预览页打开海报，再导出图片。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = "PNG图片|*.png",
                DefaultExt = ".png",
                FileName = TemplateAssetLifecycle.SanitizeFileName(GetCurrentPosterDisplayName()) + ".png",
                Title = "导出图片"
            };
            if (dlg.ShowDialog() != true)
                return;

            try
            {
                using (var stream = File.Create(dlg.FileName))
                {
                    await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                }
                MessageBox.Show("图片已成功导出", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出图片失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 海报素材

        /// <summary>
        /// Gives a data: URL, so the picture also travels inside a saved poster package. An image
        /// on the clipboard wins; otherwise the user picks a file. Null when nothing is picked.
        /// </summary>
        private string ReadPosterMediaSourceFromClipboardOrFile()
        {
            BitmapSource clipboardImage = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
            if (clipboardImage != null)
            {
                using (var ms = new MemoryStream())
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(clipboardImage));
                    encoder.Save(ms);
                    return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }

            var dlg = new OpenFileDialog
            {
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp",
                Title = "选择素材图片"
            };
            return dlg.ShowDialog() == true ? ImageToBase64(dlg.FileName) : null;
        }

        /// <summary>
        /// Replaces any picture under the same key. A position the current template remembers for
        /// this key is applied over the default; the caller refreshes the preview.
        /// </summary>
        private void AddOrReplacePosterMedia(string key, string label, string source)
        {
            _posterMediaItems[key] = new PosterMediaItem
            {
                Key = key,
                BaseKey = key,
                Label = label,
                Source = source,
                Transform = GetDefaultPosterMediaTransform(key)
            };
            ApplySavedPosterMediaMemoryToItem(key);
        }

        /// <summary>
        /// No offset, scale 1, and the layer EnsurePosterMediaStyle gives the slot: 70 for the
        /// bottom banner, 90 for the others.
        /// </summary>
        private ImageTransform GetDefaultPosterMediaTransform(string key)
        {
            return new ImageTransform
            {
                Scale = 1.0,
                Z = string.Equals(key, "bottomBanner", StringComparison.OrdinalIgnoreCase) ? 70 : 90
            };
        }

        #endregion
    }
}
