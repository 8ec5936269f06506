/*
 * Wraps an optional Product as a bindable list row. Every display property reads through Product
 * on each get and falls back to an empty or placeholder value when Product is null. Only
 * IsSelected holds its own state and raises change notifications.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WPFPasterEditor
{
    public class ProductRow : INotifyPropertyChanged
    {
        private bool _isSelected = false;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // PropertyChanged is raised only on an actual change, so assigning the same value
                // twice notifies once.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// This plain auto-property raises no notification, so replacing Product does not tell
        /// bindings to refresh derived properties such as Name or PriceDisplay.
        /// </summary>
        public Product? Product { get; set; }

        public string Barcode => Product?.Barcode ?? "";
        public string Name => Product?.Name ?? "";
        /// <summary>列表/海报用分类名（经营类别名称，无则回退经营类型）</summary>
        public string CategoryName
        {
            get
            {
                // Whitespace-only values are skipped, so a TypeName of "  " falls through to
                // ClassCode, then to the fixed label; a chosen value is returned trimmed.
                if (!string.IsNullOrWhiteSpace(Product?.TypeName))
                    return Product.TypeName.Trim();
                if (!string.IsNullOrWhiteSpace(Product?.ClassCode))
                    return Product.ClassCode.Trim();
                return "未分类";
            }
        }
        public string Spec => Product?.SpecDisplay ?? "";
        public string Unit => Product?.Unit ?? "";
        public DateTime GUpdateTime => Product?.GUpdateTime ?? DateTime.MinValue;
        public string UpdateDateDisplay
        {
            get
            {
                var d = Product?.GUpdateTime ?? DateTime.MinValue;
                // DateTime.MinValue stands for a missing product or an unset time and shows as
                // empty text; any other value is shown to the minute.
                return d == DateTime.MinValue ? "" : d.ToString("yyyy-MM-dd HH:mm");
            }
        }
        /// <summary>
        /// SalePrice is formatted with two decimals and group separators in the current culture,
        /// for example 1234.5 becomes "1,234.50" under en-US; the ?? fallback applies only when
        /// Product is null.
        /// </summary>
        public string PriceDisplay => Product?.SalePrice.ToString("N2") ?? "";
        public string ImageStatusDisplay => Product?.ImageStatusDisplay ?? "";
        public string LanImageStatusDisplay => Product?.LanImageStatusDisplay ?? "";
        public string LocalImageStatusDisplay => Product?.LocalImageStatusDisplay ?? "";
        /// <summary>
        /// Unlike the other status columns, a missing product or a null status shows a dash instead
        /// of empty text.
        /// </summary>
        public string PromotionStatusDisplay => Product?.PromotionStatusDisplay ?? "—";

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
