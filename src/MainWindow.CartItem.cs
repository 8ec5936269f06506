/*
 * A cart entry wraps a Product and exposes bindable display and edit properties for it. Price and
 * count setters write through to the Product, record a manual value, and raise change
 * notifications for every dependent price display. A static ShowDecimal switch controls decimal
 * display for all entries, but instances refresh only when NotifyFormattingChanged is called on
 * them. Image lookup picks the LAN database, the local LiteDb store or the Product's loaded data
 * according to SelectedImageSource, which ApplyDefaultImageSource initializes from image
 * availability.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Newtonsoft.Json;

namespace WPFPasterEditor
{
    // ========================
    // CartItem 輔助類（增加 INotifyPropertyChanged）
    // ========================
    public class CartItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private int _serialNumber;

        public Product? Product { get; set; }

        public int SerialNumber
        {
            get => _serialNumber;
            // Raises PropertyChanged on every set, even when the value is unchanged, unlike
            // IsSelected below.
            set { _serialNumber = value; OnPropertyChanged(nameof(SerialNumber)); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        private int _printCount = 1;

        public int PrintCount
        {
            get => _printCount;
            // Values below 1 are stored as 1, so 0 or -3 become 1.
            set { _printCount = value < 1 ? 1 : value; OnPropertyChanged(nameof(PrintCount)); }
        }

        // ========================
        // 格式顯示設定（靜態屬性）
        // ========================

        public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

        private static bool _showDecimal = true;
        /// <summary>
        /// Shared by all items. A change raises StaticPropertyChanged with a null sender but no
        /// per-instance PropertyChanged, so each item's formatted strings update only after
        /// NotifyFormattingChanged.
        /// </summary>
        public static bool ShowDecimal
        {
            get => _showDecimal;
            set
            {
                if (_showDecimal != value)
                {
                    _showDecimal = value;
                    StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(ShowDecimal)));
                }
            }
        }

        /// <summary>
        /// Assigned once when the instance is created and never changed. RemoveByInstanceId matches
        /// on it.
        /// </summary>
        public Guid CardInstanceId { get; } = Guid.NewGuid();

        // ========================
        // 商品資訊屬性
        // ========================
        public string Barcode => Product?.Barcode ?? "";
        /// <summary>
        /// The setter does nothing without a Product. It turns null into "" and raises a
        /// notification only when the name actually changes.
        /// </summary>
        public string BrandName
        {
            get => Product?.Name ?? "";
            set
            {
                if (Product is null)
                {
                    return;
                }

                var normalized = value ?? "";
                if (Product.Name == normalized)
                {
                    return;
                }

                Product.Name = normalized;
                OnPropertyChanged(nameof(BrandName));
            }
        }
        public string Specification => Product?.SpecificationDisplay ?? "";
        /// <summary>
        /// Uses the trimmed TypeName, then the trimmed ClassCode, and falls back to a fixed label
        /// when both are blank.
        /// </summary>
        public string CategoryName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Product?.TypeName))
                {
                    return Product.TypeName.Trim();
                }

                if (!string.IsNullOrWhiteSpace(Product?.ClassCode))
                {
                    return Product.ClassCode.Trim();
                }

                return "未分类";
            }
        }

        /// <summary>
        /// Items without a class code get a single U+FFFF character as their key, which orders
        /// after keys made of ordinary characters under ordinal comparison.
        /// </summary>
        public string CategorySortKey
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Product?.ClassCode))
                {
                    return Product.ClassCode.Trim();
                }
                return "\uFFFF";
            }
        }

        // 原價和促銷價（支援更新通知與解析）
        public decimal OriginalPrice
        {
            get => Product?.LastPrice ?? 0;
            // The manual value is recorded before the equality check, so setting the current price
            // still marks it as manually entered. LastPrice and OldPrice are both updated on a
            // real change.
            set
            {
                if (Product is null)
                {
                    return;
                }

                Product.ManualOriginalPrice = value;
                if (Product.LastPrice == value)
                {
                    return;
                }
                Product.LastPrice = value;
                Product.OldPrice = value; // 維持舊欄位同步，避免其他畫面還吃舊值
                NotifyPriceChanged();
            }
        }

        public decimal SalePrice
        {
            get => Product?.SalePrice ?? 0;
            set
            {
                if (Product is null)
                {
                    return;
                }

                // Same pattern as OriginalPrice: the manual sale price is stored even when
                // unchanged, and notifications fire only on a real change.
                Product.ManualSalePrice = value;
                if (Product.SalePrice == value)
                {
                    return;
                }
                Product.SalePrice = value;
                NotifyPriceChanged();
            }
        }

        public decimal HuiPrice
        {
            get => Product?.HuiPrice ?? 0;
            set
            {
                if (Product is null)
                {
                    return;
                }

                Product.ManualHuiPrice = value;
                if (Product.HuiPrice == value)
                {
                    return;
                }
                Product.HuiPrice = value;
                NotifyPriceChanged();
            }
        }

        public int HuiCount
        {
            get => Product?.HuiCount ?? 0;
            set
            {
                if (Product is null)
                {
                    return;
                }

                // Negative counts are stored as 0 in both the manual and the current field. For
                // example, -2 becomes 0.
                int normalized = value < 0 ? 0 : value;
                Product.ManualHuiCount = normalized;
                if (Product.HuiCount == normalized)
                {
                    return;
                }

                Product.HuiCount = normalized;
                NotifyPriceChanged();
            }
        }

        /// <summary>
        /// Blank input sets the price to 0. Text that fails both parses leaves the price unchanged,
        /// and the getter shows blank for 0. The sale and discount inputs below follow the same
        /// rules.
        /// </summary>
        public string OriginalPriceInput
        {
            get => FormatEditablePrice(OriginalPrice);
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    OriginalPrice = 0M;
                    return;
                }

                if (TryParseDecimal(value, out var parsed))
                {
                    OriginalPrice = parsed;
                }
            }
        }

        public string SalePriceInput
        {
            get => FormatEditablePrice(SalePrice);
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    SalePrice = 0M;
                    return;
                }

                if (TryParseDecimal(value, out var parsed))
                {
                    SalePrice = parsed;
                }
            }
        }

        public string HuiPriceInput
        {
            get => FormatEditablePrice(HuiPrice);
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    HuiPrice = 0M;
                    return;
                }

                if (TryParseDecimal(value, out var parsed))
                {
                    HuiPrice = parsed;
                }
            }
        }

        public string HuiCountInput
        {
            // Zero displays as blank. Parsing uses the current culture, and negative numbers are
            // then clamped to 0 by HuiCount.
            get => HuiCount > 0 ? HuiCount.ToString() : "";
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    HuiCount = 0;
                    return;
                }

                if (int.TryParse(value.Trim(), out var parsed))
                {
                    HuiCount = parsed;
                }
            }
        }

        /// <summary>
        /// Divides by 1.21 and rounds to two places. For example, a sale price of 121 gives 100.00,
        /// and 10 gives 8.26.
        /// </summary>
        public decimal SalePriceTaxFree => Math.Round(SalePrice / 1.21m, 2);
        public decimal HuiPriceTaxFree => Math.Round(HuiPrice / 1.21m, 2);

        // 圖片來源選擇
        private bool? _selectedImageSource;
        /// <summary>
        /// Notifies the two radio-style flags along with the value and mirrors the choice onto the
        /// Product: true for LAN, false for local, null for automatic.
        /// </summary>
        public bool? SelectedImageSource
        {
            get => _selectedImageSource;
            set
            {
                if (!Nullable.Equals(_selectedImageSource, value))
                {
                    _selectedImageSource = value;
                    OnPropertyChanged(nameof(SelectedImageSource));
                    OnPropertyChanged(nameof(IsLanSelected));
                    OnPropertyChanged(nameof(IsLocalSelected));
                    if (Product is not null)
                    {
                        Product.SelectedImageSource = value; // true=局域網, false=本機, null=自動
                    }
                }
            }
        }

        public bool IsLanImageAvailable => Product?.HasLanImage ?? false;
        public bool IsLocalImageAvailable => Product?.HasLocalImage ?? false;

        public bool IsLanSelected
        {
            get => SelectedImageSource == true;
            // Setting false does nothing, so the choice changes only when the other option is set
            // to true.
            set { if (value) SelectedImageSource = true; }
        }

        public bool IsLocalSelected
        {
            get => SelectedImageSource == false;
            set { if (value) SelectedImageSource = false; }
        }

        // 促銷顯示（從 Product 讀取促銷資訊）
        public bool HasPromotion => Product?.HasPromotion ?? false;

        public string PromotionDisplay => Product?.PromotionDisplay ?? "无";

        // 促銷組合顯示獨立欄位
        public string PromotionTiersDisplay
        {
            get
            {
                // One line per tier, in the form count 件 = $price, with prices formatted N0. It is
                // empty when there are no tiers.
                var tiers = Product?.LegacyTemplateTiers;
                if (tiers != null && tiers.Count > 0)
                {
                    var lines = new System.Collections.Generic.List<string>();
                    for (int i = 0; i < tiers.Count; i++)
                    {
                        lines.Add($"{tiers[i].Count}件 = ${tiers[i].Price:N0}");
                    }
                    return string.Join("\n", lines);
                }
                return "";
            }
        }

        public string PromotionTier1Text
        {
            get
            {
                var tiers = Product?.LegacyTemplateTiers;
                if (tiers != null && tiers.Count >= 1)
                {
                    return string.Format("{0}件 = ${1:N0}", tiers[0].Count, tiers[0].Price);
                }
                return "";
            }
        }

        public string PromotionTier2Text
        {
            get
            {
                var tiers = Product?.LegacyTemplateTiers;
                if (tiers != null && tiers.Count >= 2)
                {
                    return string.Format("{0}件 = ${1:N0}", tiers[1].Count, tiers[1].Price);
                }
                return "";
            }
        }

        // 促銷階梯屬性 (1-6)
        public int MDSALECOUNT1 => GetTierCount(0);
        public int MDSALECOUNT2 => GetTierCount(1);
        public int MDSALECOUNT3 => GetTierCount(2);
        public int MDSALECOUNT4 => GetTierCount(3);
        public int MDSALECOUNT5 => GetTierCount(4);
        public int MDSALECOUNT6 => GetTierCount(5);

        public decimal MDSALEMONEY1 => GetTierPrice(0);
        public decimal MDSALEMONEY2 => GetTierPrice(1);
        public decimal MDSALEMONEY3 => GetTierPrice(2);
        public decimal MDSALEMONEY4 => GetTierPrice(3);
        public decimal MDSALEMONEY5 => GetTierPrice(4);
        public decimal MDSALEMONEY6 => GetTierPrice(5);

        public string FormattedMDSALEMONEY1 => FormatSaleMoney(MDSALEMONEY1);
        public string FormattedMDSALEMONEY2 => FormatSaleMoney(MDSALEMONEY2);
        public string FormattedMDSALEMONEY3 => FormatSaleMoney(MDSALEMONEY3);
        public string FormattedMDSALEMONEY4 => FormatSaleMoney(MDSALEMONEY4);
        public string FormattedMDSALEMONEY5 => FormatSaleMoney(MDSALEMONEY5);
        public string FormattedMDSALEMONEY6 => FormatSaleMoney(MDSALEMONEY6);

        /// <summary>
        /// Adds a dollar sign to the current-culture N0 or N2 format. Under an en-US style culture,
        /// 1234.56 gives "$1,235" or "$1,234.56".
        /// </summary>
        private string FormatSaleMoney(decimal money)
        {
            if (!ShowDecimal)
            {
                return $"${money:N0}";
            }
            return $"${money:N2}";
        }

        private int GetTierCount(int index)
        {
            var tiers = Product?.LegacyTemplateTiers;
            if (tiers != null && tiers.Count > index)
            {
                return tiers[index].Count;
            }
            return 0;
        }

        private decimal GetTierPrice(int index)
        {
            var tiers = Product?.LegacyTemplateTiers;
            if (tiers != null && tiers.Count > index)
            {
                return tiers[index].Price;
            }
            return 0m;
        }

        /// <summary>
        /// Returns the text "true" or "false" rather than a bool.
        /// </summary>
        public string HasQuantityPromotion => Product != null && Product.LegacyTemplateTiers.Count > 0 ? "true" : "false";
        public string QuantityPromotionHtml
        {
            get
            {
                var tiers = Product?.LegacyTemplateTiers;
                if (tiers == null || tiers.Count == 0) return "";

                var sb = new System.Text.StringBuilder();
                foreach (var t in tiers)
                {
                    // A tier of 3 units for 10 gives a unit price of 3.33, shown as "3" with N0. A
                    // zero count yields 0 and avoids dividing by zero.
                    decimal unitPrice = t.Count > 0 ? (t.Price / t.Count) : 0;
                    sb.Append("<div class=\"promo-item\">");
                    sb.Append($"<span>{t.Count}U</span>");
                    sb.Append("<div class=\"price-group\">");
                    sb.Append($"<span class=\"total-price\">${t.Price:N0}</span>");
                    sb.Append($"<span class=\"unit-price\">$: {unitPrice:N0} c/u</span>");
                    sb.Append("</div>");
                    sb.Append("</div>");
                }
                return sb.ToString();
            }
        }

        // ====== LAN / 本機資訊 ======
        public bool HasLanImage => Product?.HasLanImage ?? false;
        public bool HasLocalImage => Product?.HasLocalImage ?? false;

        // ====== 圖片解析 ======
        /// <summary>取得實際使用的圖片 byte[]</summary>
        public byte[]? GetEffectiveImageData(string? connectionString)
        {
            // A blank barcode returns null before any lookup. An explicit LAN or local choice
            // returns that store's result without falling back, and only the automatic choice uses
            // the Product's loaded bytes.
            if (string.IsNullOrWhiteSpace(Product?.Barcode)) return null;

            // 1. 如果用戶明確選了LAN，從數據庫獲取
            if (SelectedImageSource == true)
            {
                return DbHelper.GetImageFromLan(Product.Barcode, connectionString);
            }

            // 2. 如果用戶明確選了本機，從內存或本地緩存獲取
            if (SelectedImageSource == false)
            {
                return DbHelper.GetImageFromLocalLiteDb(Product.Barcode);
            }

            // 3. 默認返回Product中已載入的圖片
            return Product?.ImageData;
        }

        /// <summary>
        /// An image URL on the Product wins over every stored image. LAN bytes are labelled JPEG
        /// and local bytes WebP in the data URI. An empty or null lookup falls through to the
        /// Product's Base64 value, or to "" when there is none.
        /// </summary>
        public string GetEffectiveImageBase64(string? connectionString)
        {
            // 優先使用外部圖片 URL
            if (!string.IsNullOrWhiteSpace(Product?.ImageUrl))
            {
                return Product.ImageUrl;
            }

            if (SelectedImageSource == true)
            {
                // 從數據庫重新獲取圖片
                var data = DbHelper.GetImageFromLan(Product?.Barcode, connectionString);
                if (data != null && data.Length > 0)
                {
                    return "data:image/jpeg;base64," + Convert.ToBase64String(data);
                }
            }
            else if (SelectedImageSource == false)
            {
                // 從本機緩存獲取圖片
                var data = DbHelper.GetImageFromLocalLiteDb(Product?.Barcode);
                if (data != null && data.Length > 0)
                {
                    return "data:image/webp;base64," + Convert.ToBase64String(data);
                }
            }

            // 默認使用Product中的Base64
            return Product?.ImageBase64 ?? "";
        }

        // ====== 價格字串 ======
        public string FormattedOriginalPrice => FormatPrice(OriginalPrice);
        public string FormattedSalePrice => FormatPrice(SalePrice);
        public string FormattedHuiPrice => FormatPrice(HuiPrice);
        public string FormattedSalePriceTaxFree => FormatPrice(SalePriceTaxFree);
        public string FormattedHuiPriceTaxFree => FormatPrice(HuiPriceTaxFree);

        private string FormatPrice(decimal price)
        {
            if (!ShowDecimal)
            {
                return price.ToString("N0");
            }
            return price.ToString("N2");
        }

        /// <summary>
        /// Zero shows as blank. Other values keep up to two decimals with no grouping, so 12.50
        /// gives "12.5" and 3.00 gives "3".
        /// </summary>
        private string FormatEditablePrice(decimal price)
        {
            return price == 0 ? "" : price.ToString("0.##");
        }

        /// <summary>
        /// The first parse uses the current culture and allows exponents but not group separators.
        /// The second uses invariant rules with group separators. Under a culture with a comma
        /// decimal separator, "12.5" fails the first parse and the second reads it as 12.5.
        /// </summary>
        private bool TryParseDecimal(string? text, out decimal value)
        {
            text = (text ?? "").Trim();
            return decimal.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Raises notifications for every base, tax-free and formatted price, whichever one
        /// changed, so derived displays refresh after any single edit.
        /// </summary>
        private void NotifyPriceChanged()
        {
            OnPropertyChanged(nameof(OriginalPrice));
            OnPropertyChanged(nameof(SalePrice));
            OnPropertyChanged(nameof(HuiPrice));
            OnPropertyChanged(nameof(HuiCount));
            OnPropertyChanged(nameof(SalePriceTaxFree));
            OnPropertyChanged(nameof(HuiPriceTaxFree));
            OnPropertyChanged(nameof(FormattedOriginalPrice));
            OnPropertyChanged(nameof(FormattedSalePrice));
            OnPropertyChanged(nameof(FormattedHuiPrice));
            OnPropertyChanged(nameof(FormattedSalePriceTaxFree));
            OnPropertyChanged(nameof(FormattedHuiPriceTaxFree));
        }

        /// <summary>當格式改變時通知 UI 更新顯示</summary>
        public void NotifyFormattingChanged()
        {
            OnPropertyChanged(nameof(FormattedOriginalPrice));
            OnPropertyChanged(nameof(FormattedSalePrice));
            OnPropertyChanged(nameof(FormattedHuiPrice));
            OnPropertyChanged(nameof(FormattedSalePriceTaxFree));
            OnPropertyChanged(nameof(FormattedHuiPriceTaxFree));
            OnPropertyChanged(nameof(FormattedMDSALEMONEY1));
            OnPropertyChanged(nameof(FormattedMDSALEMONEY2));
            OnPropertyChanged(nameof(FormattedMDSALEMONEY3));
            OnPropertyChanged(nameof(FormattedMDSALEMONEY4));
            OnPropertyChanged(nameof(FormattedMDSALEMONEY5));
            OnPropertyChanged(nameof(FormattedMDSALEMONEY6));
        }

        /// <summary>
        /// Local is preferred whenever a local image exists, LAN is used only when it alone exists,
        /// and null means automatic. The final write keeps the Product in step even when the setter
        /// saw no change and skipped mirroring.
        /// </summary>
        public void ApplyDefaultImageSource()
        {
            if (Product is null)
            {
                return;
            }

            if (Product.HasLanImage && Product.HasLocalImage)
            {
                SelectedImageSource = false;
            }
            else if (Product.HasLocalImage)
            {
                SelectedImageSource = false;
            }
            else if (Product.HasLanImage)
            {
                SelectedImageSource = true;
            }
            else
            {
                SelectedImageSource = null;
            }

            Product.SelectedImageSource = SelectedImageSource;
        }

        // ====== INotifyPropertyChanged ======
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string? propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
