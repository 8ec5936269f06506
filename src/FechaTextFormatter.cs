using System;
using System.Linq;
using System.Net;

namespace WPFPasterEditor
{
    /// <summary>
    /// Derives the {{fecha}} replacement text from the structured selections made in the editor.
    /// Invisible → empty string. CustomText is HTML-escaped (then '{'/'}' masked) so a
    /// user-typed value can never be reinterpreted as a placeholder. Pure logic, no UI.
    /// </summary>
    public static class FechaTextFormatter
    {
        public const string DefaultCustomText = "OFERTA ESPECIAL";

        public static FechaMode ParseMode(string value)
        {
            // IsDefined rejects numeric strings such as "7" that TryParse would otherwise accept
            // as an out-of-range enum value.
            return Enum.TryParse<FechaMode>(value, true, out var mode) && Enum.IsDefined(typeof(FechaMode), mode)
                ? mode
                : FechaMode.DateRange;
        }

        /// <summary>
        /// The returned text is inserted into template HTML as-is, so only the CustomText branch
        /// encodes user input; the date strings are inserted unescaped.
        /// </summary>
        public static string Format(FechaMode mode, bool isVisible, string? startDate, string? endDate, string? customText)
        {
            if (!isVisible)
            {
                return "";
            }

            switch (mode)
            {
                case FechaMode.UntilStockOut:
                    return "OFERTA HASTA AGOTAR STOCK";
                case FechaMode.TodayOnly:
                    return "SOLO POR HOY";
                case FechaMode.CustomText:
                    if (string.IsNullOrWhiteSpace(customText))
                    {
                        return "";
                    }

                    // Braces are masked after encoding, so "{{fecha}}" typed by a user becomes
                    // "&#123;&#123;fecha&#125;&#125;" and is never matched as a placeholder.
                    return WebUtility.HtmlEncode(customText!)
                        .Replace("{", "&#123;")
                        .Replace("}", "&#125;");
                case FechaMode.DateRange:
                // Unknown modes fall back to a date range, matching ParseMode's default.
                default:
                    // A range needs both ends; a single date yields empty text rather than a
                    // half-filled sentence.
                    if (string.IsNullOrEmpty(startDate) || string.IsNullOrEmpty(endDate))
                    {
                        return "";
                    }

                    return $"Válido del {startDate} al {endDate}";
            }
        }

        /// <summary>
        /// Replaces the template's {{fecha}} marker. A null or empty fechaText yields an
        /// empty string in its place — never falls through to showing the raw "{{fecha}}".
        /// </summary>
        public static string ReplacePlaceholder(string templateHtml, string? fechaText)
        {
            return (templateHtml ?? "").Replace("{{fecha}}", fechaText ?? "");
        }
    }
}
