/*
 * CloudNotice maps a JSON notice record and adds JsonIgnore properties that turn its raw fields
 * into values a WPF view can bind to: a label, a clamped font size and weight, brushes, image
 * visibility and a local "updated" stamp. The label and the accent brush both read
 * NormalizeNoticeType, so they always agree for one notice. Every colour goes through ToBrush,
 * which substitutes a fixed fallback colour. UpdateResult is a separate data holder with no logic.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WPFPasterEditor
{
    public class CloudNotice
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("content")] public string Content { get; set; }
        [JsonProperty("notice_type")] public string NoticeType { get; set; }
        [JsonProperty("image_url")] public string ImageUrl { get; set; }
        [JsonProperty("font_size")] public double? FontSize { get; set; }
        [JsonProperty("font_weight")] public string FontWeightText { get; set; }
        [JsonProperty("text_color")] public string TextColor { get; set; }
        [JsonProperty("background_color")] public string BackgroundColor { get; set; }
        /// <summary>
        /// A payload without "is_active" yields an active notice because of this initializer; an
        /// explicit false from JSON still overrides it.
        /// </summary>
        [JsonProperty("is_active")] public bool IsActive { get; set; } = true;
        [JsonProperty("sort_order")] public int SortOrder { get; set; }
        [JsonProperty("start_at")] public DateTime? StartAt { get; set; }
        [JsonProperty("end_at")] public DateTime? EndAt { get; set; }
        [JsonProperty("target_version")] public string TargetVersion { get; set; }
        [JsonProperty("target_user_type")] public string TargetUserType { get; set; }
        [JsonProperty("created_at")] public DateTime? CreatedAt { get; set; }
        [JsonProperty("updated_at")] public DateTime? UpdatedAt { get; set; }

        [JsonIgnore]
        public string TypeLabel
        {
            get
            {
                // Unknown, blank or null types, and the canonical "notice" key, all fall through
                // to the default label.
                switch (NormalizeNoticeType())
                {
                    case "tutorial": return "教程";
                    case "warning": return "提醒";
                    case "promo": return "活动";
                    default: return "公告";
                }
            }
        }

        [JsonIgnore]
        public double DisplayFontSize => Clamp(FontSize ?? 13, 12, 22);

        [JsonIgnore]
        public System.Windows.FontWeight DisplayFontWeight
        {
            get
            {
                // Names and numeric weights are both accepted after trimming and lowercasing, so
                // "BOLD " and "700" both give Bold; anything else, including null or "800", gives
                // Normal.
                string value = (FontWeightText ?? "").Trim().ToLowerInvariant();
                if (value == "bold" || value == "700") return System.Windows.FontWeights.Bold;
                if (value == "semibold" || value == "600") return System.Windows.FontWeights.SemiBold;
                if (value == "light" || value == "300") return System.Windows.FontWeights.Light;
                return System.Windows.FontWeights.Normal;
            }
        }

        [JsonIgnore]
        public System.Windows.Media.Brush DisplayTextBrush => ToBrush(TextColor, "#D1D5DB");

        [JsonIgnore]
        public System.Windows.Media.Brush DisplayBackgroundBrush => ToBrush(BackgroundColor, "#0B1220");

        [JsonIgnore]
        public System.Windows.Media.Brush AccentBrush
        {
            get
            {
                // This switch uses the same normalized key as TypeLabel, so each label keeps its
                // own accent colour and unknown types share the default one.
                switch (NormalizeNoticeType())
                {
                    case "tutorial": return ToBrush("#3B82F6", "#3B82F6");
                    case "warning": return ToBrush("#F59E0B", "#F59E0B");
                    case "promo": return ToBrush("#22C55E", "#22C55E");
                    default: return ToBrush("#38BDF8", "#38BDF8");
                }
            }
        }

        [JsonIgnore]
        public System.Windows.Visibility ImageVisibility =>
            string.IsNullOrWhiteSpace(ImageUrl) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        [JsonIgnore]
        public string UpdatedText
        {
            get
            {
                // A missing timestamp gives an empty string rather than null, so the bound text
                // simply shows nothing.
                if (!UpdatedAt.HasValue) return "";
                // An Unspecified value is treated as UTC before conversion: 12:00 Unspecified on a
                // UTC+8 machine is shown as "…08-01 20:00"-style MM-dd HH:mm local time.
                var local = Normalize(UpdatedAt.Value).ToLocalTime();
                return "更新 " + local.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// If ConvertFromString throws on bad text, the catch retries with the fallback; that
        /// fallback must itself parse, or the second conversion's exception reaches the caller.
        /// </summary>
        private static System.Windows.Media.Brush ToBrush(string colorText, string fallback)
        {
            try
            {
                var conv = new System.Windows.Media.BrushConverter();
                return (System.Windows.Media.Brush)conv.ConvertFromString(string.IsNullOrWhiteSpace(colorText) ? fallback : colorText);
            }
            catch
            {
                return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(fallback);
            }
        }

        /// <summary>
        /// The value is trimmed and lowercased, and listed synonyms map to a canonical key; any
        /// other value, such as "warning" or "promo", is returned as it is, and null becomes "".
        /// </summary>
        private string NormalizeNoticeType()
        {
            string value = (NoticeType ?? "").Trim().ToLowerInvariant();
            if (value == "教程" || value == "教学" || value == "turorial") return "tutorial";
            if (value == "公告" || value == "通知") return "notice";
            if (value == "提醒" || value == "警告") return "warning";
            if (value == "活动" || value == "促销") return "promo";
            return value;
        }

        /// <summary>
        /// Utc is kept, Local is converted, and Unspecified is relabelled as UTC without shifting
        /// the clock value.
        /// </summary>
        private static DateTime Normalize(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Utc) return dt;
            if (dt.Kind == DateTimeKind.Local) return dt.ToUniversalTime();
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Settable data holder with no validation; every flag starts false and every string null until
    /// assigned.
    /// </summary>
    public class UpdateResult
    {
        public bool HasAppUpdate { get; set; }
        public bool HasDatabaseUpdate { get; set; }
        public bool HasTemplatesUpdate { get; set; }
        public bool HasImagesUpdate { get; set; }
        public bool HasContentUpdate { get; set; }
        public bool HasPrinoroDatabaseUpdate { get; set; }
        public bool HasPrivateContentUpdate { get; set; }
        public bool DatabaseUpdated { get; set; }
        public bool TemplatesUpdated { get; set; }
        public bool ImagesUpdated { get; set; }
        public bool ContentUpdated { get; set; }
        public bool PrinoroDatabaseUpdated { get; set; }
        public bool PrivateContentUpdated { get; set; }
        public string AppVersion { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
    }
}
