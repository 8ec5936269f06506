/*
 * Exports poster HTML as a user-chosen PDF file and works out the category text that fills
 * category placeholders in poster HTML. The export asks for a destination first, renders to a
 * temporary file through RenderHtmlToPdfFileAsync, copies that file over, and deletes the
 * temporary file in the finally block. The category helpers find the text, and the two Replace
 * methods put it into plain or numbered {{category}}-style tokens.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Microsoft.Win32;
using Path = System.IO.Path;
using Wv2 = Microsoft.Web.WebView2.Core;
using SkiaSharp;
using System.Threading.Tasks;

namespace WPFPasterEditor
{
    public partial class MainWindow : Window
    {
        private async Task ExportBatchPdfAsync(string html, string sizeName = "A4", bool isLandscape = false)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "PDF文件|*.pdf",
                DefaultExt = ".pdf",
                FileName = $"海报_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
            };
            // Cancelling the dialog returns before any rendering is attempted.
            if (dlg.ShowDialog() != true) return;

            string tempPdfPath = null;
            try
            {
                tempPdfPath = await RenderHtmlToPdfFileAsync(html, sizeName, isLandscape);
                // A null or empty path, or a path with no file behind it, counts as a failed
                // render.
                if (string.IsNullOrEmpty(tempPdfPath) || !File.Exists(tempPdfPath))
                {
                    MessageBox.Show("PDF 生成失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Overwrite is true because the save dialog has already let the user pick an
                // existing file.
                File.Copy(tempPdfPath, dlg.FileName, true);
                MessageBox.Show("PDF 已成功导出", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出PDF失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleanup also runs after the early failure return; delete errors are swallowed so
                // they cannot replace the message already shown.
                if (!string.IsNullOrEmpty(tempPdfPath) && File.Exists(tempPdfPath))
                {
                    try { File.Delete(tempPdfPath); } catch { }
                }
            }
        }

        private static string GetProductCategoryName(Product product)
        {
            // TypeName takes precedence over ClassCode; a null product or two blank fields give
            // the "未分类" fallback.
            if (!string.IsNullOrWhiteSpace(product?.TypeName))
            {
                return product.TypeName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(product?.ClassCode))
            {
                return product.ClassCode.Trim();
            }

            return "未分类";
        }

        private static string GetCategoryTextFromData(object data)
        {
            if (data == null) return "";

            var propertyNames = new[] { "category", "categoryName", "productCategory", "TypeName", "ClassCode" };

            // Names are tried in array order and matched case-insensitively, so a property
            // "Category" is found; the first non-blank value wins.
            foreach (var name in propertyNames)
            {
                var prop = data.GetType().GetProperties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                var value = prop?.GetValue(data)?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return "";
        }

        private static string ReplaceCategoryPlaceholders(string html, string categoryText)
        {
            return Regex.Replace(
                html,
                @"\{\{\s*(category|categoryName|productCategory)\s*\}\}",
                categoryText ?? "",
                RegexOptions.IgnoreCase);
        }

        private static string ReplaceIndexedCategoryPlaceholders(string html, int index, string categoryText)
        {
            // The doubled braces yield literal braces, so index 2 matches "{{category2}}" but not
            // "{{category}}" or "{{category21}}".
            return Regex.Replace(
                html,
                $@"\{{\{{\s*(category|categoryName|productCategory){index}\s*\}}\}}",
                categoryText ?? "",
                RegexOptions.IgnoreCase);
        }
    }
}
