/*
 * Builds image-search queries from a product's name, specification and unit, turns a query into a
 * Google Images URL, and opens that URL in the default browser. A failure to open is returned
 * through the out error and appended, with a timestamp, to update.log in the application's base
 * directory. Logging swallows its own errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace WPFPasterEditor
{
    public static class ProductImageSearch
    {
        private const string GoogleImagesSearchEndpoint = "https://www.google.com/search?tbm=isch&q=";

        public static string BuildImageSearchQuery(string productName)
        {
            return (productName ?? string.Empty).Trim();
        }

        public static string BuildImageSearchQuery(string productName, string specification, string unit)
        {
            string name = BuildImageSearchQuery(productName);
            // An empty name gives an empty query, whatever the spec and unit are.
            if (name.Length == 0) return name;
            string spec = (specification ?? string.Empty).Trim();
            string u = (unit ?? string.Empty).Trim();
            if (u.Length > 0)
            {
                // 'L' and 'LT' are treated as the same liter unit and written out as 'L'.
                bool liter = u.Equals("LT", StringComparison.OrdinalIgnoreCase) || u.Equals("L", StringComparison.OrdinalIgnoreCase);
                string uPattern = liter ? "LT?" : Regex.Escape(u);
                // Removes a unit that ends the spec right after a digit so it is not repeated when
                // the unit is appended, e.g. name 'Cola', spec '1.5 LT', unit 'lt' gives spec
                // '1.5', unit 'L' and the query 'Cola 1.5L'.
                spec = Regex.Replace(spec, @"(?<=\d)\s*" + uPattern + @"\z", string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (liter) u = "L";
            }
            string specUnit = spec + u;
            return specUnit.Length == 0 ? name : name + " " + specUnit;
        }

        public static string BuildGoogleImagesSearchUrl(string query)
        {
            // The whole query is escaped as one q value, e.g. 'Cola 1.5L' becomes 'Cola%201.5L'.
            string escaped = Uri.EscapeDataString(query ?? string.Empty);
            return GoogleImagesSearchEndpoint + escaped;
        }

        public static string BuildGoogleImagesSearchUrlForProductName(string productName)
        {
            return BuildGoogleImagesSearchUrl(BuildImageSearchQuery(productName));
        }

        public static bool TryOpenUrlWithDefaultBrowser(string url, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(url))
            {
                error = "搜索地址为空。";
                return false;
            }
            try
            {
                // With UseShellExecute, the shell opens the URL with the registered browser.
                var psi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Log("名称匹配：打开默认浏览器失败 - " + ex.Message + " | url=" + url);
                return false;
            }
        }

        public static void Log(string message)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.log");
                // Any logging error is swallowed so it cannot affect the caller.
                File.AppendAllText(path, string.Format("[{0}] [AddImage-NameMatch] {1}\r\n", DateTime.Now, message));
            }
            catch { }
        }
    }
}
