/*
 * Decides template categories and data-source compatibility from file names and placeholders, and
 * removes retired built-in templates from an installation. TemplateCategoryResolver maps filename
 * prefixes and promotion-type strings to TemplateCategory values and labels. IsCompatible combines
 * category rules with per-field availability from TemplateFieldCatalog.
 * RetiredCajaBuiltinTemplatePolicy recognizes a retired built-in by exact file name plus a
 * matching SHA-256 of its content, and cleanup backs each match up, verifies the copy, deletes the
 * original and logs a manifest row. Anything under UserTemplates, changed in content, or owned by
 * user metadata is left alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WPFPasterEditor
{
    /// <summary>
    /// Category decisions rest only on the file stem and placeholder keys, never on stored
    /// metadata.
    /// </summary>
    public static class TemplateCategoryResolver
    {
        /// <summary>
        /// A key must start with a letter. Spaces are allowed inside the braces, so "{{ price1 }}"
        /// captures "price1".
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{\{\s*(?<key>[A-Za-z][A-Za-z0-9_]*)\s*\}\}", RegexOptions.IgnoreCase);

        /// <summary>
        /// The English prefixes are tested first, either as the exact stem or followed by "_". For
        /// example, "QUANTITY_TIER_A.html" resolves to QuantityTier. Otherwise the first
        /// underscore-separated token, uppercased, is looked up in the table: "COMBO_1.html" gives
        /// "COMBO" and FixedBundle.
        /// </summary>
        public static TemplateCategory Resolve(string templateFileName)
        {
            var stem = Path.GetFileNameWithoutExtension(templateFileName ?? string.Empty);
            if (HasPrefix(stem, "QUANTITY_TIER")) return TemplateCategory.QuantityTier;
            if (HasPrefix(stem, "FIXED_BUNDLE")) return TemplateCategory.FixedBundle;
            if (HasPrefix(stem, "MIX_MATCH")) return TemplateCategory.MixMatch;
            if (HasPrefix(stem, "NTH_FREE")) return TemplateCategory.NthFree;
            if (HasPrefix(stem, "NTH_UNIT_PRICE")) return TemplateCategory.NthUnitPrice;
            if (HasPrefix(stem, "THRESHOLD_DISCOUNT")) return TemplateCategory.ThresholdDiscount;

            switch (stem.Split('_')[0].ToUpperInvariant())
            {
                case "普通":
                case "PRECIONORMAL":
                case "DOBLEPRECIO":
                case "PRECIOANTERIOR":
                    return TemplateCategory.Normal;
                case "数量":
                    return TemplateCategory.ManualQuantity;
                case "量定":
                case "QUANTITY_TIER":
                case "CANTIDAD":
                    return TemplateCategory.QuantityTier;
                case "FIXED_BUNDLE":
                case "固定套餐":
                case "COMBO":
                    return TemplateCategory.FixedBundle;
                case "MIXMATCH":
                case "任选组合":
                case "MIX_MATCH":
                    return TemplateCategory.MixMatch;
                case "NTH_FREE":
                case "第N件免费":
                case "NTHFREE":
                    return TemplateCategory.NthFree;
                case "NTH_UNIT_PRICE":
                case "第N件优惠":
                case "NTHUNIT":
                    return TemplateCategory.NthUnitPrice;
                case "满额立减":
                case "THRESHOLD":
                case "THRESHOLD_DISCOUNT":
                    return TemplateCategory.ThresholdDiscount;
                case "标签": return TemplateCategory.Label;
                case "传单": return TemplateCategory.Flyer;
                case "电子": return TemplateCategory.Electronic;
                default: return TemplateCategory.Other;
            }
        }

        private static bool HasPrefix(string stem, string prefix)
        {
            // "NTH_FREE" matches "NTH_FREE" and "nth_free_x" but not "NTH_FREEX", because the
            // prefix must end the stem or be followed by "_".
            return string.Equals(stem, prefix, StringComparison.OrdinalIgnoreCase) ||
                   stem.StartsWith(prefix + "_", StringComparison.OrdinalIgnoreCase);
        }

        public static TemplateCategory FromPromotionType(string promotionType)
        {
            // The value must equal the name exactly, ignoring case. Everything else, including
            // null, maps to Other.
            switch ((promotionType ?? string.Empty).ToUpperInvariant())
            {
                case "QUANTITY_TIER": return TemplateCategory.QuantityTier;
                case "FIXED_BUNDLE": return TemplateCategory.FixedBundle;
                case "MIX_MATCH": return TemplateCategory.MixMatch;
                case "NTH_FREE": return TemplateCategory.NthFree;
                case "NTH_UNIT_PRICE": return TemplateCategory.NthUnitPrice;
                case "THRESHOLD_DISCOUNT": return TemplateCategory.ThresholdDiscount;
                default: return TemplateCategory.Other;
            }
        }

        public static string DisplayName(TemplateCategory category)
        {
            switch (category)
            {
                case TemplateCategory.Normal: return "普通";
                case TemplateCategory.ManualQuantity: return "数量";
                case TemplateCategory.QuantityTier: return "量定";
                case TemplateCategory.FixedBundle: return "固定套餐";
                case TemplateCategory.MixMatch: return "任选组合";
                case TemplateCategory.NthFree: return "第N件免费";
                case TemplateCategory.NthUnitPrice: return "第N件优惠";
                case TemplateCategory.ThresholdDiscount: return "满额立减";
                case TemplateCategory.Label: return "标签";
                case TemplateCategory.Flyer: return "传单";
                case TemplateCategory.Electronic: return "电子";
                // Other and any unlisted value share this label.
                default: return "其它";
            }
        }

        // Preserves the old Caja route: unidentified/non-Caja prefixes remain visible under
        // their filename prefix rather than being dumped into the 其它 filter.
        public static string ResolveCajaCategory(string templateFileName)
        {
            // For example, "Foo_Bar.html" resolves to Other, so its label is "Foo" from
            // GetLegacyCategory rather than the Other label.
            var category = Resolve(templateFileName);
            return category == TemplateCategory.Other
                ? GetLegacyCategory(templateFileName)
                : DisplayName(category);
        }

        /// <summary>
        /// Returns the file name text before the first underscore. With no underscore, or one at
        /// index 0, it returns the whole name, extension included, so "Foo.html" gives "Foo.html".
        /// Blank input gives "".
        /// </summary>
        public static string GetLegacyCategory(string templateFileName)
        {
            if (string.IsNullOrWhiteSpace(templateFileName))
            {
                return "";
            }

            string fileName = Path.GetFileName(templateFileName);
            int underscoreIndex = fileName.IndexOf('_');
            return underscoreIndex > 0 ? fileName.Substring(0, underscoreIndex) : fileName;
        }

        public static bool IsCompatible(string fileName, string templateHtml, ProductSourceType source)
        {
            var category = Resolve(fileName);
            bool promotional = category == TemplateCategory.FixedBundle || category == TemplateCategory.MixMatch ||
                               category == TemplateCategory.NthFree || category == TemplateCategory.NthUnitPrice ||
                               category == TemplateCategory.ThresholdDiscount;
            // Promotional templates are offered only for CajaExpress data, and QuantityTier
            // templates are never offered for PrinoroOffline.
            if (promotional && source != ProductSourceType.CajaExpress) return false;
            // QuantityTier templates are rejected for PrinoroOffline before the HTML is examined.
            if (category == TemplateCategory.QuantityTier && source == ProductSourceType.PrinoroOffline) return false;
            // A template with no placeholders at all is never compatible.
            if (string.IsNullOrWhiteSpace(templateHtml) || !Placeholder.IsMatch(templateHtml)) return false;

            // The context depends only on the source. The second argument is null here.
            var context = TemplateFieldContext.From(source, null);
            foreach (Match match in Placeholder.Matches(templateHtml))
            {
                // Keys with no base field in the catalog are ignored. A template is rejected only
                // when a known field is Unavailable for this source.
                string baseKey = TemplateFieldCatalog.GetBaseFieldKey(match.Groups["key"].Value);
                if (baseKey == null) continue;
                var info = TemplateFieldCatalog.GetFieldAvailability(baseKey, context);
                if (info.Field != null && info.Availability == TemplateFieldAvailability.Unavailable) return false;
            }

            return true;
        }

        /// <summary>
        /// An empty file name resolves to Other, so only field availability decides the result.
        /// </summary>
        public static bool IsCajaCompatible(string templateHtml)
        {
            return IsCompatible(string.Empty, templateHtml, ProductSourceType.CajaExpress);
        }
    }

    // Removed builtins are purged only when their exact hash matches. A changed same-name
    // file remains user-owned: it stays in the ordinary library, never as a ghost Caja photo.
    public static class RetiredCajaBuiltinTemplatePolicy
    {
        /// <summary>
        /// Keyed by bare file name, ignoring case, with each file's SHA-256 as a hex string.
        /// Content comparison against these values also ignores case.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> BuiltInSha256 =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["CajaBuiltin_Cantidad.html"] = "6B0857CAA3DBD54FCD7299A9A4F3CE714B75B872A09DBEF6FF96B58724592503",
                ["CajaBuiltin_Combo.html"] = "8B372D66696D7CD7813F5772DFB4116D0FC669A874D7B56693F66F666E1855A0",
                ["CajaBuiltin_DoblePrecio.html"] = "5F098D4B46A85A3EC798DF3493F7E0338D740A65182DD11A3F30D27B477F02E0",
                ["CajaBuiltin_MixMatch.html"] = "EB8B4D5812826A2024F30AB8F6F78632D5B29F3433C1E00664B2C069493C65E0",
                ["CajaBuiltin_NthFree.html"] = "A3FB73F8E58BAC390919E83E6791C5C243765FEA3C86E77CE77A5BF9D7651444",
                ["CajaBuiltin_NthUnit.html"] = "431E86AA0438376A175B18C87C3C4273014A51A9D6DEC9A919A76FF71C9AF9B8",
                ["CajaBuiltin_PrecioAnterior.html"] = "95F69D40793FAF320E3A62BC6BB3CC86A9DC4F4BBDF892E8AB8C6EB93AC15991",
                ["CajaBuiltin_PrecioNormal.html"] = "A2884BBDA0EF6B5B911B9E1405A99E3E991422561EC65AF0ADAEC01C00C6005B",
                ["CajaBuiltin_PromoGeneral.html"] = "3651B88F35F78A9B46A5ABDD75E162B26B02AD557C79418CBFEBF558AEC40C92",
                ["CajaBuiltin_Threshold.html"] = "950700E4360C478C6920F65369CBCBDC3E2DA1DBFCEE85EDD2E787191FD297E9"
            };

        /// <summary>
        /// Builds a new read-only copy on every access.
        /// </summary>
        public static IReadOnlyCollection<string> FileNames { get { return BuiltInSha256.Keys.ToList().AsReadOnly(); } }

        /// <summary>
        /// Only the name counts here, never the folder or the content.
        /// </summary>
        public static bool IsRetiredTemplateName(string fileName)
        {
            return BuiltInSha256.ContainsKey(Path.GetFileName(fileName ?? ""));
        }

        /// <summary>
        /// False for a missing file, an unlisted name, or any error while opening or hashing.
        /// </summary>
        public static bool IsKnownBuiltInFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
            string expected;
            if (!BuiltInSha256.TryGetValue(Path.GetFileName(filePath), out expected)) return false;
            try
            {
                using (var stream = File.OpenRead(filePath))
                {
                    return IsKnownBuiltInContent(Path.GetFileName(filePath), stream);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the stream to its end to hash it. The caller keeps ownership and disposes it.
        /// </summary>
        public static bool IsKnownBuiltInContent(string fileName, Stream content)
        {
            if (content == null) return false;
            string expected;
            if (!BuiltInSha256.TryGetValue(Path.GetFileName(fileName ?? ""), out expected)) return false;
            return string.Equals(ComputeSha256(content), expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hides a file only when it lies outside UserTemplates, matches its built-in hash exactly
        /// and has no user-owned sidecar.
        /// </summary>
        public static bool ShouldExcludeFromTemplateLibrary(string templatePath)
        {
            if (string.IsNullOrWhiteSpace(templatePath) || IsUnderUserTemplates(templatePath)) return false;
            return IsKnownBuiltInFile(templatePath) && !HasUserOwnedMetadata(templatePath);
        }

        /// <summary>
        /// Used for archive entries. A read error returns false, so the entry is kept rather than
        /// skipped.
        /// </summary>
        public static bool ShouldSkipArchiveEntry(ZipArchiveEntry entry, string relativePath)
        {
            if (entry == null || string.IsNullOrWhiteSpace(relativePath) || IsUnderUserTemplates(relativePath)) return false;
            try
            {
                using (var stream = entry.Open())
                {
                    return IsKnownBuiltInContent(Path.GetFileName(relativePath), stream);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an empty result when the base directory is blank or has no Templates folder. The
        /// first pass handles each retired-name HTML outside UserTemplates, removing its sidecar
        /// and empty layout only after the HTML itself is removed. The second pass removes orphaned
        /// empty layouts whose template is gone.
        /// </summary>
        public static TemplateAssetCleanupResult CleanupInstalledAssets(string appBaseDirectory, string backupRoot = null)
        {
            var result = new TemplateAssetCleanupResult();
            if (string.IsNullOrWhiteSpace(appBaseDirectory)) return result;

            string templatesDirectory = Path.Combine(appBaseDirectory, "Templates");
            if (!Directory.Exists(templatesDirectory)) return result;

            if (string.IsNullOrWhiteSpace(backupRoot))
            {
                // The default backup folder sits under the user's LocalApplicationData.
                backupRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "WPFPasterEditor", "CajaBuiltinCleanupBackup", "migration");
            }

            // The listing is materialized first, so deleting files does not disturb the
            // enumeration.
            foreach (var templatePath in Directory.EnumerateFiles(templatesDirectory, "*.html", SearchOption.AllDirectories).ToList())
            {
                if (IsUnderUserTemplates(templatePath) || !IsRetiredTemplateName(templatePath)) continue;
                // A retired name with different content is counted as protected and left in place.
                if (!IsKnownBuiltInFile(templatePath))
                {
                    result.ProtectedSameNameFiles++;
                    continue;
                }

                if (HasUserOwnedMetadata(templatePath))
                {
                    result.ProtectedSameNameFiles++;
                    continue;
                }

                // If the backup cannot be verified or deletion fails, this template's sidecar and
                // layout are left untouched too.
                if (!BackupAndDelete(templatePath, appBaseDirectory, backupRoot, "html")) continue;
                result.FilesRemoved++;

                string metadataPath = TemplateAssetLifecycle.MetadataPath(templatePath);
                // A sidecar is removed only if it marks this exact built-in. A user-edited sidecar
                // stays.
                if (File.Exists(metadataPath) && IsBuiltInMetadata(metadataPath, templatePath) &&
                    BackupAndDelete(metadataPath, appBaseDirectory, backupRoot, "metadata"))
                {
                    result.MetadataRemoved++;
                }

                string fileName = Path.GetFileName(templatePath);
                // The layout key is computed from the bare file name, which matches memory saved
                // under that name.
                string layoutKey = TemplateAssetLifecycle.GetLayoutMemoryPath(appBaseDirectory, fileName);
                // The layout goes only if it is an empty built-in record and no other file of that
                // name remains outside UserTemplates.
                if (File.Exists(layoutKey) && IsRetiredEmptyBuiltInLayout(layoutKey, fileName) &&
                    !HasSameNameTemplate(templatesDirectory, fileName) &&
                    BackupAndDelete(layoutKey, appBaseDirectory, backupRoot, "layout"))
                {
                    result.LayoutCachesRemoved++;
                }
            }

            string layoutDirectory = Path.Combine(appBaseDirectory, "TemplateLayoutMemory");
            if (Directory.Exists(layoutDirectory))
            {
                foreach (var layoutPath in Directory.EnumerateFiles(layoutDirectory, "*.layout.json", SearchOption.TopDirectoryOnly).ToList())
                {
                    // The second pass identifies the template from the TemplateFile recorded
                    // inside each layout, because the hashed layout file name cannot be reversed.
                    string fileName = GetLayoutTemplateFileName(layoutPath);
                    if (string.IsNullOrWhiteSpace(fileName) || !IsRetiredTemplateName(fileName) ||
                        HasSameNameTemplate(templatesDirectory, fileName) ||
                        !IsRetiredEmptyBuiltInLayout(layoutPath, fileName)) continue;

                    if (BackupAndDelete(layoutPath, appBaseDirectory, backupRoot, "layout")) result.LayoutCachesRemoved++;
                }
            }

            return result;
        }

        private static bool HasUserOwnedMetadata(string templatePath)
        {
            // A missing sidecar is not user-owned. An unreadable or non-matching one counts as
            // user-owned, because IsBuiltInMetadata returns false on any error.
            string metadataPath = TemplateAssetLifecycle.MetadataPath(templatePath);
            if (!File.Exists(metadataPath)) return false;
            return !IsBuiltInMetadata(metadataPath, templatePath);
        }

        /// <summary>
        /// Requires IsBuiltIn to be JSON true and TemplateId to equal "caja:" plus the template
        /// stem, ignoring case. For example, "CajaBuiltin_Combo.html" needs
        /// "caja:CajaBuiltin_Combo".
        /// </summary>
        private static bool IsBuiltInMetadata(string metadataPath, string templatePath)
        {
            try
            {
                using (var document = JsonDocument.Parse(File.ReadAllText(metadataPath, Encoding.UTF8)))
                {
                    JsonElement value;
                    if (!TryGetProperty(document.RootElement, "IsBuiltIn", out value) || value.ValueKind != JsonValueKind.True) return false;
                    if (!TryGetProperty(document.RootElement, "TemplateId", out value) || value.ValueKind != JsonValueKind.String) return false;
                    string templateId = "caja:" + Path.GetFileNameWithoutExtension(templatePath);
                    return string.Equals(value.GetString(), templateId, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Requires the matching "caja:" id and a TemplateFile equal to the bare file name, with
        /// Elements, Media and TextFields each missing, null or empty. Any parse error means false,
        /// which keeps the file.
        /// </summary>
        private static bool IsRetiredEmptyBuiltInLayout(string layoutPath, string templateFileName)
        {
            try
            {
                using (var document = JsonDocument.Parse(File.ReadAllText(layoutPath, Encoding.UTF8)))
                {
                    JsonElement value;
                    if (!TryGetProperty(document.RootElement, "TemplateId", out value) || value.ValueKind != JsonValueKind.String) return false;
                    string expectedId = "caja:" + Path.GetFileNameWithoutExtension(templateFileName);
                    if (!string.Equals(value.GetString(), expectedId, StringComparison.OrdinalIgnoreCase)) return false;
                    if (!TryGetProperty(document.RootElement, "TemplateFile", out value) ||
                        value.ValueKind != JsonValueKind.String ||
                        !string.Equals(value.GetString(), Path.GetFileName(templateFileName), StringComparison.OrdinalIgnoreCase)) return false;
                    return IsEmptyArrayOrMissing(document.RootElement, "Elements") &&
                           IsEmptyArrayOrMissing(document.RootElement, "Media") &&
                           IsEmptyArrayOrMissing(document.RootElement, "TextFields");
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns only the file name part of TemplateFile, or null when it is absent, not a
        /// string, or the file does not parse.
        /// </summary>
        private static string GetLayoutTemplateFileName(string layoutPath)
        {
            try
            {
                using (var document = JsonDocument.Parse(File.ReadAllText(layoutPath, Encoding.UTF8)))
                {
                    JsonElement value;
                    return TryGetProperty(document.RootElement, "TemplateFile", out value) && value.ValueKind == JsonValueKind.String
                        ? Path.GetFileName(value.GetString())
                        : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing or null property counts as empty. Any non-array value counts as not empty.
        /// </summary>
        private static bool IsEmptyArrayOrMissing(JsonElement element, string name)
        {
            JsonElement value;
            if (!TryGetProperty(element, name, out value) || value.ValueKind == JsonValueKind.Null) return true;
            return value.ValueKind == JsonValueKind.Array && value.GetArrayLength() == 0;
        }

        /// <summary>
        /// Matches any file of that name anywhere below Templates except under UserTemplates. An
        /// enumeration error returns true, which blocks layout deletion.
        /// </summary>
        private static bool HasSameNameTemplate(string templatesDirectory, string fileName)
        {
            try
            {
                return Directory.EnumerateFiles(templatesDirectory, "*", SearchOption.AllDirectories)
                    .Any(path => !IsUnderUserTemplates(path) &&
                                 string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase));
            }
            catch { return true; }
        }

        /// <summary>
        /// Matching ignores case and the first property found wins. EnumerateObject throws on a
        /// non-object root, which every caller catches.
        /// </summary>
        private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                value = property.Value;
                return true;
            }
            value = default(JsonElement);
            return false;
        }

        /// <summary>
        /// True when any path segment equals "UserTemplates", ignoring case, wherever it appears in
        /// the path.
        /// </summary>
        private static bool IsUnderUserTemplates(string path)
        {
            return (path ?? "").Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                .Split(Path.DirectorySeparatorChar)
                .Any(part => string.Equals(part, "UserTemplates", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Copies the file to backupRoot/kind/&lt;relative path&gt;.&lt;first 12 hash
        /// chars&gt;.bak, re-hashes the backup and deletes the source only if the hashes match. An
        /// existing backup of that name is reused but still verified. Any exception returns false.
        /// </summary>
        private static bool BackupAndDelete(string path, string appBaseDirectory, string backupRoot, string kind)
        {
            try
            {
                string hash;
                using (var stream = File.OpenRead(path)) hash = ComputeSha256(stream);

                string relativePath = MakeRelativePath(appBaseDirectory, path);
                string backupPath = Path.Combine(backupRoot, kind, relativePath + "." + hash.Substring(0, 12) + ".bak");
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                if (!File.Exists(backupPath)) File.Copy(path, backupPath, false);

                using (var stream = File.OpenRead(backupPath))
                {
                    if (!string.Equals(ComputeSha256(stream), hash, StringComparison.OrdinalIgnoreCase)) return false;
                }

                File.Delete(path);
                string manifest = Path.Combine(backupRoot, "cleanup-manifest.csv");
                Directory.CreateDirectory(backupRoot);
                // The header row is written only when the manifest is first created. Later calls
                // append one row each.
                if (!File.Exists(manifest))
                    File.WriteAllText(manifest, "Utc,Kind,Sha256,SourcePath,BackupPath" + Environment.NewLine, Encoding.UTF8);
                File.AppendAllText(manifest,
                    string.Join(",", Csv(DateTime.UtcNow.ToString("O")), Csv(kind), Csv(hash), Csv(path), Csv(backupPath)) + Environment.NewLine,
                    Encoding.UTF8);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Wraps the value in quotes and doubles any inner quotes, so commas and quotes in paths
        /// stay inside one CSV field.
        /// </summary>
        private static string Csv(string value) { return "\"" + (value ?? "").Replace("\"", "\"\"") + "\""; }

        private static string MakeRelativePath(string root, string path)
        {
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            var rootUri = new Uri(fullRoot + Path.DirectorySeparatorChar);
            var pathUri = new Uri(Path.GetFullPath(path));
            // The relative URI is unescaped and its '/' turned back into the platform separator,
            // so spaces appear literally in backup names.
            return Uri.UnescapeDataString(rootUri.MakeRelativeUri(pathUri).ToString())
                .Replace('/', Path.DirectorySeparatorChar);
        }

        private static string ComputeSha256(Stream stream)
        {
            // Gives 64 uppercase hex characters without dashes.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }

    /// <summary>
    /// Counters filled by CleanupInstalledAssets. Protected files are counted, never deleted.
    /// </summary>
    public sealed class TemplateAssetCleanupResult
    {
        public int FilesRemoved { get; set; }
        public int MetadataRemoved { get; set; }
        public int LayoutCachesRemoved { get; set; }
        public int ProtectedSameNameFiles { get; set; }
    }

    /// <summary>
    /// The defaults describe a user template, with grid count 1 and Any compatibility. These values
    /// apply when a sidecar leaves fields out.
    /// </summary>
    public sealed class TemplateAssetMetadata
    {
        public string TemplateId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string TemplateFamily { get; set; } = "UserTemplate";
        public string Category { get; set; } = "我的模板";
        public string SourceCompatibility { get; set; } = "Any";
        public string PromotionType { get; set; } = "";
        public int GridCount { get; set; } = 1;
        public bool IsBuiltIn { get; set; }
        public bool IsCajaCompatible { get; set; }
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    }

    public sealed class TemplateAssetPackage
    {
        /// <summary>
        /// Import and ReadTemplateContent accept a package only when this marker matches exactly.
        /// </summary>
        public string FileType { get; set; } = "WPFPasterEditorTemplate";
        public int Version { get; set; } = 1;
        public string TemplateId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string TemplateHtml { get; set; } = "";
        public string LayoutMemoryJson { get; set; } = "{}";
        public TemplateAssetMetadata Metadata { get; set; } = new TemplateAssetMetadata();
    }

    /// <summary>
    /// Returned by ImportTemplate. ImportedTemplatePath is relative to the template directory.
    /// </summary>
    public sealed class TemplateAssetImportResult
    {
        public string ImportedTemplatePath { get; set; }
        public TemplateAssetMetadata Metadata { get; set; }
        public bool UsedLegacyHtmlOnlyFormat { get; set; }
        public bool HadLayoutMemory { get; set; }
    }
}
