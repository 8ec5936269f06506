/*
 * Manages templates on disk: it reads plain or encrypted template content, keeps a JSON metadata
 * sidecar beside each template, and stores per-template layout memory under a hashed file name in
 * a separate folder. Copy, import, export and delete resolve paths relative to a template
 * directory and read content through ReadTemplateContent. Copy and import validate the HTML, give
 * it a fresh "user:" id, then write the template, its sidecar and any rebound layout memory into
 * the UserTemplates subfolder. Metadata from sidecars or packages passes through
 * NormalizeMetadata, so compatibility and grid count are recomputed from the HTML. Export packs
 * HTML, metadata and layout memory into one encrypted JSON package, and import reads that package
 * or treats the text as bare HTML.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WPFPasterEditor
{
    /// <summary>
    /// Stateless helpers. Every method works only from its arguments and the file system, so calls
    /// may come in any order.
    /// </summary>
    public static class TemplateAssetLifecycle
    {
        /// <summary>
        /// A null template directory gives the relative path "UserTemplates", which resolves
        /// against the process's current directory.
        /// </summary>
        public static string UserTemplateDirectory(string templateDirectory) =>
            Path.Combine(templateDirectory ?? "", "UserTemplates");

        /// <summary>
        /// The sidecar name is appended to the full template name, so "A.html" gets
        /// "A.html.metadata.json" in the same folder.
        /// </summary>
        public static string MetadataPath(string templatePath) =>
            templatePath + ".metadata.json";

        /// <summary>
        /// Builds the layout memory file name from the sanitized stem plus the first 6 bytes of
        /// SHA-256 over the trimmed, lowercased name. For example, "Sub/X.html" gives "X.&lt;12
        /// hex&gt;.layout.json" under TemplateLayoutMemory. The hash covers the whole string passed
        /// in, so the same stem in different subfolders gets different files, names differing only
        /// in case share one file, and callers must pass the same relative string each time. A
        /// blank name returns "".
        /// </summary>
        public static string GetLayoutMemoryPath(string baseDirectory, string templateFileName)
        {
            templateFileName = (templateFileName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(templateFileName)) return "";
            var stem = Path.GetFileNameWithoutExtension(templateFileName);
            foreach (var invalid in Path.GetInvalidFileNameChars()) stem = stem.Replace(invalid, '_');
            string hash;
            using (var sha = SHA256.Create())
            {
                // BitConverter gives "AB-CD-..." for 6 bytes. Removing the dashes leaves 12 hex
                // characters.
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(templateFileName.ToLowerInvariant())), 0, 6).Replace("-", "").ToLowerInvariant();
            }
            return Path.Combine(baseDirectory ?? "", "TemplateLayoutMemory", stem + "." + hash + ".layout.json");
        }

        /// <summary>
        /// Falls back to inferring metadata whenever the sidecar is missing, unreadable, invalid
        /// JSON or deserializes to null. The inferred result is returned but not saved.
        /// </summary>
        public static TemplateAssetMetadata LoadMetadata(string templatePath)
        {
            var metadataPath = MetadataPath(templatePath);
            try
            {
                if (File.Exists(metadataPath))
                {
                    var metadata = JsonSerializer.Deserialize<TemplateAssetMetadata>(File.ReadAllText(metadataPath, Encoding.UTF8));
                    if (metadata != null)
                    {
                        var content = ReadTemplateContent(templatePath);
                        // Normalization runs before EnsureTemplateId. A sidecar marked as built-in
                        // therefore leaves here with the inferred "user-file:" id, not its stored
                        // one.
                        metadata = NormalizeMetadata(metadata, templatePath, content);
                        metadata.TemplateId = EnsureTemplateId(metadata.TemplateId);
                        metadata.GridCount = Math.Max(1, metadata.GridCount);
                        return metadata;
                    }
                }
            }
            catch
            {
            }

            var html = ReadTemplateContent(templatePath);
            return InferMetadata(templatePath, html);
        }

        /// <summary>
        /// Derives metadata from the path and the HTML alone. The id is a hash of the path, so
        /// inferring twice for the same file gives the same id. GridCount is the highest indexed
        /// field number reported by the catalog, raised to at least 1. IsCajaCompatible is true
        /// only for the CajaExpressSpecific or Mixed analysis kinds.
        /// </summary>
        public static TemplateAssetMetadata InferMetadata(string fileName, string html)
        {
            var name = Path.GetFileName(fileName ?? "");
            var analysis = TemplateFieldCatalog.AnalyzeCompatibility(html);
            return new TemplateAssetMetadata
            {
                TemplateId = "user-file:" + StableIdentity(fileName),
                DisplayName = Path.GetFileNameWithoutExtension(name),
                TemplateFamily = "UserTemplate",
                Category = "我的模板",
                IsBuiltIn = false,
                SourceCompatibility = analysis.SourceCompatibility,
                PromotionType = "",
                GridCount = Math.Max(1, TemplateFieldCatalog.GetMaxIndexedFieldIndex(html)),
                IsCajaCompatible = analysis.Kind == TemplateCompatibilityKind.CajaExpressSpecific || analysis.Kind == TemplateCompatibilityKind.Mixed,
                UpdatedAtUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Passes straight through to TemplateFieldCatalog, so callers of this class need not
        /// reference the catalog.
        /// </summary>
        public static TemplateCompatibilityAnalysis AnalyzeCompatibility(string html) =>
            TemplateFieldCatalog.AnalyzeCompatibility(html);

        /// <summary>
        /// Metadata sidecars are editable, so we normalize them at load time instead of trusting stale family/category values.
        /// </summary>
        private static TemplateAssetMetadata NormalizeMetadata(TemplateAssetMetadata metadata, string fileName, string html)
        {
            // Inference runs first so that a null input can return the inferred object as it is.
            var inferred = InferMetadata(fileName, html);
            if (metadata == null) return inferred;

            // Compatibility and grid count are always taken from the HTML and never from the
            // stored values.
            metadata.SourceCompatibility = inferred.SourceCompatibility;
            metadata.IsCajaCompatible = inferred.IsCajaCompatible;
            metadata.GridCount = Math.Max(1, inferred.GridCount);

            // An entry that presents itself as built-in has its id, family and category replaced
            // by the inferred user values. It can be flagged by IsBuiltIn, by a "caja:" id or by
            // the CajaExpress family.
            var protectCaja = metadata.IsBuiltIn
                              || (metadata.TemplateId ?? "").StartsWith("caja:", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(metadata.TemplateFamily, "CajaExpress", StringComparison.OrdinalIgnoreCase);
            if (protectCaja)
            {
                metadata.TemplateId = inferred.TemplateId;
                metadata.TemplateFamily = inferred.TemplateFamily;
                metadata.Category = inferred.Category;
            }

            // Blank fields that survived the steps above are filled from inference. Non-blank
            // display names and categories on non-built-in entries are kept.
            if (string.IsNullOrWhiteSpace(metadata.TemplateFamily)) metadata.TemplateFamily = inferred.TemplateFamily;
            if (string.IsNullOrWhiteSpace(metadata.Category)) metadata.Category = inferred.Category;
            if (string.IsNullOrWhiteSpace(metadata.DisplayName)) metadata.DisplayName = inferred.DisplayName;
            // Every returned metadata object has IsBuiltIn false, including the inferred one
            // returned for null input.
            metadata.IsBuiltIn = false;
            return metadata;
        }

        /// <summary>
        /// Does nothing for a blank path or null metadata. It changes the passed object in place,
        /// filling a missing id, clearing IsBuiltIn and stamping UpdatedAtUtc, so callers see those
        /// values after saving.
        /// </summary>
        public static void SaveMetadata(string templatePath, TemplateAssetMetadata metadata)
        {
            if (string.IsNullOrWhiteSpace(templatePath) || metadata == null) return;
            metadata.TemplateId = EnsureTemplateId(metadata.TemplateId);
            metadata.IsBuiltIn = false;
            metadata.UpdatedAtUtc = DateTime.UtcNow;
            var path = MetadataPath(templatePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        }

        /// <summary>
        /// Returns "" for a blank or missing path and for any read failure. Files without the .tpl
        /// extension are read as UTF-8 text. A .tpl file is decrypted: a package with the expected
        /// FileType yields its TemplateHtml, any other decrypted text is returned as it is, and
        /// text that fails to decrypt is returned raw.
        /// </summary>
        public static string ReadTemplateContent(string templatePath)
        {
            if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath)) return "";
            try
            {
                if (!templatePath.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase))
                {
                    return File.ReadAllText(templatePath, Encoding.UTF8);
                }

                var raw = File.ReadAllText(templatePath, Encoding.UTF8);
                try
                {
                    var text = CryptoHelper.DecryptText(raw);
                    try
                    {
                        // The empty catch below lets decrypted content that is bare HTML rather
                        // than package JSON fall through to the decrypted text.
                        var p = JsonSerializer.Deserialize<TemplateAssetPackage>(text);
                        if (p != null && string.Equals(p.FileType, "WPFPasterEditorTemplate", StringComparison.Ordinal))
                            return p.TemplateHtml ?? "";
                    }
                    catch { }
                    return text;
                }
                catch
                {
                    // Not encrypted: use the file text as it is.
                    return raw;
                }
            }
            catch
            {
                return "";
            }
        }

        public static string CopyToUserTemplate(string templateDirectory, string relativeTemplatePath, string baseDirectory = null)
        {
            // The relative path must resolve inside the template directory and the file must
            // exist. Otherwise FileNotFoundException is thrown before anything is created.
            if (!TryResolveTemplatePath(templateDirectory, relativeTemplatePath, out var source) || !File.Exists(source))
                throw new FileNotFoundException("模板不存在", relativeTemplatePath);

            // Read the source once and use the SAME decrypted HTML for both compatibility checks
            // and the copied file.  If this step fails, no copied user template/sidecar/memory is left behind.
            var html = ReadTemplateContent(source);
            if (string.IsNullOrWhiteSpace(html))
                throw new InvalidDataException("模板内容为空或无法读取");
            // Validation throws InvalidDataException here, before the UserTemplates folder is
            // created.
            ValidateTemplateHtml(html);

            var userDir = UserTemplateDirectory(templateDirectory);
            Directory.CreateDirectory(userDir);

            var templateStem = Path.GetFileNameWithoutExtension(source);
            // The destination is "My_<stem>.html", with a numeric suffix on collision. For
            // example, if "My_A.html" exists, the copy becomes "My_A_2.html".
            var dest = GetCollisionSafePath(userDir, "My_" + templateStem + ".html");
            var relativePath = MakeRelative(templateDirectory, dest);
            // Inference uses only the source file name. The id is then replaced by a fresh GUID,
            // so the copy never shares identity with its source.
            var meta = InferMetadata(Path.GetFileName(source), html);
            meta.TemplateId = "user:" + Guid.NewGuid().ToString("N");
            meta.DisplayName = Path.GetFileNameWithoutExtension(dest);
            meta.TemplateFamily = "UserTemplate";
            meta.Category = "我的模板";
            meta.IsBuiltIn = false;

            string newMemoryPath = "";
            string newMemoryJson = null;
            // Layout memory is carried over only when a base directory is supplied. The old file
            // is found by hashing relativeTemplatePath exactly as passed, so it must match the
            // string used when that memory was saved.
            if (!string.IsNullOrWhiteSpace(baseDirectory))
            {
                var oldMemoryPath = GetLayoutMemoryPath(baseDirectory, relativeTemplatePath);
                newMemoryPath = GetLayoutMemoryPath(baseDirectory, relativePath);
                if (File.Exists(oldMemoryPath))
                {
                    // Rebinding runs before any write. Layout memory that is not valid JSON, or is
                    // not a JSON object, throws here and leaves no copied files behind.
                    newMemoryJson = RebindLayoutMemory(File.ReadAllText(oldMemoryPath, Encoding.UTF8), meta, relativePath);
                }
            }

            // Write order is template, then sidecar, then layout memory. A failure part way leaves
            // the earlier files in place.
            File.WriteAllText(dest, html, Encoding.UTF8);
            SaveMetadata(dest, meta);

            // With no old memory file, no new one is written for the copy.
            if (newMemoryJson != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newMemoryPath));
                File.WriteAllText(newMemoryPath, newMemoryJson, Encoding.UTF8);
            }

            return relativePath;
        }

        public static void DeleteUserTemplate(string templateDirectory, string relativeTemplatePath, string baseDirectory)
        {
            // Deletion is refused with InvalidOperationException unless the resolved file exists
            // and lies inside UserTemplates.
            if (!TryResolveTemplatePath(templateDirectory, relativeTemplatePath, out var path) || !IsInside(UserTemplateDirectory(templateDirectory), path) || !File.Exists(path))
                throw new InvalidOperationException("只能删除我的模板中的用户文件");

            File.Delete(path);
            var metaPath = MetadataPath(path);
            if (File.Exists(metaPath)) File.Delete(metaPath);
            // The memory file is located from the caller's relative path string, with the same
            // hashing used when it was written.
            var memoryPath = GetLayoutMemoryPath(baseDirectory, relativeTemplatePath);
            if (File.Exists(memoryPath)) File.Delete(memoryPath);
        }

        public static void ExportTemplate(string templatePath, string outputTplPath, string layoutMemoryJson, TemplateAssetMetadata metadata)
        {
            if (string.IsNullOrWhiteSpace(templatePath) || string.IsNullOrWhiteSpace(outputTplPath))
                throw new ArgumentException("模板路径不能为空");

            // The HTML is read first, so an encrypted .tpl can itself be re-exported.
            var html = ReadTemplateContent(templatePath);
            if (string.IsNullOrWhiteSpace(html))
                throw new InvalidDataException("模板 HTML 为空");

            ValidateTemplateHtml(html);

            // Caller-supplied metadata is normalized in place. The caller's instance comes back
            // with recomputed compatibility and grid count and with IsBuiltIn cleared.
            metadata = NormalizeMetadata(metadata ?? LoadMetadata(templatePath), templatePath, html);
            // A fresh metadata object is built for the package, with a guaranteed id, grid count
            // of at least 1 and the export time as UpdatedAtUtc.
            var packageMetadata = new TemplateAssetMetadata
            {
                TemplateId = EnsureTemplateId(metadata.TemplateId),
                DisplayName = metadata.DisplayName,
                TemplateFamily = metadata.IsBuiltIn ? "CajaExpress" : "UserTemplate",
                Category = metadata.Category,
                IsBuiltIn = false,
                SourceCompatibility = metadata.SourceCompatibility,
                PromotionType = metadata.PromotionType,
                GridCount = Math.Max(1, metadata.GridCount),
                IsCajaCompatible = metadata.IsCajaCompatible,
                UpdatedAtUtc = DateTime.UtcNow
            };
            var package = new TemplateAssetPackage
            {
                TemplateId = packageMetadata.TemplateId,
                DisplayName = packageMetadata.DisplayName,
                TemplateHtml = html,
                LayoutMemoryJson = ValidateLayoutMemory(layoutMemoryJson),
                Metadata = packageMetadata
            };
            var plain = JsonSerializer.Serialize(package, new JsonSerializerOptions { WriteIndented = true });
            var encrypted = CryptoHelper.EncryptText(plain);
            // GetFullPath lets a relative output path still yield a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputTplPath)));
            File.WriteAllText(outputTplPath, encrypted, Encoding.UTF8);
        }

        public static TemplateAssetImportResult ImportTemplate(string inputPath, string templateDirectory, string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
                throw new FileNotFoundException("导入文件不存在", inputPath);

            // Decryption is only attempted. On failure plain stays the raw text, so unencrypted
            // HTML files can be imported.
            var raw = File.ReadAllText(inputPath, Encoding.UTF8);
            var plain = raw;
            try { plain = CryptoHelper.DecryptText(raw); } catch { }

            TemplateAssetPackage package = null;
            bool legacy = false;
            try
            {
                package = JsonSerializer.Deserialize<TemplateAssetPackage>(plain);
                // The text counts as a package only if it deserializes and has exactly the
                // expected FileType. Anything else goes to the legacy HTML route.
                if (package == null || !string.Equals(package.FileType, "WPFPasterEditorTemplate", StringComparison.Ordinal))
                    package = null;
            }
            catch { package = null; }

            string html;
            TemplateAssetMetadata metadata;
            var memoryJson = "{}";
            if (package != null)
            {
                html = package.TemplateHtml ?? "";
                // For a package, DisplayName stands in for the file name during inference and
                // normalization, and missing metadata is inferred from it.
                metadata = NormalizeMetadata(package.Metadata ?? InferMetadata(package.DisplayName, html), package.DisplayName, html);
                // A blank LayoutMemoryJson in the package is treated as an empty object.
                memoryJson = string.IsNullOrWhiteSpace(package.LayoutMemoryJson) ? "{}" : package.LayoutMemoryJson;
            }
            else
            {
                // Legacy route: the whole decrypted or raw text is taken as the template HTML and
                // named after the input file.
                html = plain;
                legacy = true;
                metadata = InferMetadata(Path.GetFileName(inputPath), html);
            }

            // An empty template is rejected before any folder or file is created.
            if (string.IsNullOrWhiteSpace(html)) throw new InvalidDataException("TPL 中没有可用 HTML");
            ValidateTemplateHtml(html);
            memoryJson = ValidateLayoutMemory(memoryJson);
            var userDir = UserTemplateDirectory(templateDirectory);
            Directory.CreateDirectory(userDir);
            // The metadata's display name is the base, with any extension stripped. For example,
            // "Promo.html" gives "Imported_Promo.html", or "Imported_Promo_2.html" if that name is
            // taken.
            var baseName = Path.GetFileNameWithoutExtension(metadata.DisplayName);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "ImportedTemplate";
            var dest = GetCollisionSafePath(userDir, "Imported_" + SanitizeFileName(baseName) + ".html");

            // A fresh id and the user family and category are always assigned. Nothing in the
            // imported package's identity survives.
            metadata.TemplateId = "user:" + Guid.NewGuid().ToString("N");
            metadata.DisplayName = Path.GetFileNameWithoutExtension(dest);
            metadata.TemplateFamily = "UserTemplate";
            metadata.Category = "我的模板";
            metadata.IsBuiltIn = false;

            var relativePath = MakeRelative(templateDirectory, dest);
            // Layout memory is keyed by the new relative path, so the editor finds it under the
            // imported file's name.
            var normalizedMemoryPath = GetLayoutMemoryPath(baseDirectory, relativePath);
            var normalizedMemoryJson = RebindLayoutMemory(memoryJson, metadata, relativePath);

            // Unlike CopyToUserTemplate, import always writes a layout memory file, even when it
            // holds only "{}".
            File.WriteAllText(dest, html, Encoding.UTF8);
            SaveMetadata(dest, metadata);
            Directory.CreateDirectory(Path.GetDirectoryName(normalizedMemoryPath));
            File.WriteAllText(normalizedMemoryPath, normalizedMemoryJson, Encoding.UTF8);

            return new TemplateAssetImportResult
            {
                ImportedTemplatePath = relativePath,
                Metadata = metadata,
                UsedLegacyHtmlOnlyFormat = legacy,
                HadLayoutMemory = !string.IsNullOrWhiteSpace(memoryJson) && memoryJson.Trim() != "{}"
            };
        }

        /// <summary>
        /// Returns "{}" when no memory file exists for the given relative path.
        /// </summary>
        public static string ReadLayoutMemoryJson(string baseDirectory, string relativeTemplatePath)
        {
            var path = GetLayoutMemoryPath(baseDirectory, relativeTemplatePath);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "{}";
        }

        /// <summary>
        /// Trims a present id. A blank one is replaced by "user:" plus a 32-character GUID without
        /// dashes.
        /// </summary>
        private static string EnsureTemplateId(string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            return "user:" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Hashes the path after normalizing it to backslashes, cutting off everything up to the
        /// last "\Templates\" and lowercasing. For example, "C:\App\Templates\Sub\A.html" hashes
        /// "sub\a.html", so the same template under different install roots gets the same id. The
        /// first 12 hash bytes become 24 hex characters.
        /// </summary>
        private static string StableIdentity(string fileName)
        {
            var normalized = (fileName ?? "").Replace('/', '\\');
            var markerIndex = normalized.LastIndexOf("\\Templates\\", StringComparison.OrdinalIgnoreCase);
            if (markerIndex >= 0) normalized = normalized.Substring(markerIndex + "\\Templates\\".Length);
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized.ToLowerInvariant()));
                return BitConverter.ToString(bytes, 0, 12).Replace("-", "").ToLowerInvariant();
            }
        }

        private static void ValidateTemplateHtml(string html)
        {
            // Rejects text whose first non-space character is "{" unless it begins with "{{". This
            // keeps undecrypted or unrecognized JSON packages from being stored as HTML while
            // still allowing a template that opens with a placeholder.
            if (html.TrimStart().StartsWith("{", StringComparison.Ordinal) && !html.TrimStart().StartsWith("{{", StringComparison.Ordinal))
                throw new InvalidDataException("模板包结构无效，不能当作 HTML 模板使用");
            // Matches these placeholders case-insensitively, with optional digits and inner
            // spaces. For example, "{{ ReferencePrice2 }}" is rejected.
            if (Regex.IsMatch(html ?? "", @"\{\{\s*(?:referencePrice|nonCashPrice)\d*\s*\}\}", RegexOptions.IgnoreCase))
                throw new InvalidDataException("referencePrice 和 nonCashPrice 不属于模板字段，无法导入或导出");
        }

        /// <summary>
        /// Returns the input string unchanged when it parses to a JSON object, and "{}" when it is
        /// blank. A parse failure is wrapped in InvalidDataException. The non-object exception is
        /// not a JsonException, so it passes through the catch directly.
        /// </summary>
        private static string ValidateLayoutMemory(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return "{}";
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                        throw new InvalidDataException("布局记忆必须是 JSON 对象");
                }
                return json;
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("布局记忆 JSON 无效", ex);
            }
        }

        private static string RebindLayoutMemory(string json, TemplateAssetMetadata metadata, string relativePath)
        {
            json = ValidateLayoutMemory(json);
            // Exactly "{}", after trimming, is returned as it is, without deserializing.
            if (json.Trim() == "{}") return json;
            var memory = JsonSerializer.Deserialize<TemplateLayoutMemory>(json) ?? new TemplateLayoutMemory();
            // The identity fields are overwritten to point at the new template. The fingerprint is
            // cleared rather than carried over from the source.
            memory.TemplateId = metadata.TemplateId;
            memory.TemplateFile = relativePath;
            memory.TemplateFamily = metadata.TemplateFamily;
            memory.SourceCompatibility = metadata.SourceCompatibility;
            memory.TemplateFingerprint = "";
            return JsonSerializer.Serialize(memory, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Rejects rooted paths and any path containing "..", even inside a name such as
        /// "a..b.html". It then requires the combined full path to stay inside the template
        /// directory. fullPath is "" whenever this returns false early.
        /// </summary>
        private static bool TryResolveTemplatePath(string templateDirectory, string relativePath, out string fullPath)
        {
            fullPath = "";
            if (string.IsNullOrWhiteSpace(templateDirectory) || string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) return false;
            if (relativePath.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            fullPath = Path.GetFullPath(Path.Combine(templateDirectory, relativePath));
            return IsInside(Path.GetFullPath(templateDirectory), fullPath);
        }

        private static bool IsInside(string root, string path)
        {
            // A trailing separator is appended before the prefix test, so "C:\T" does not count as
            // containing "C:\Templates2\x". The comparison ignores case.
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sanitizes the name, then tries suffixes _2, _3 and so on before the extension until no
        /// file exists. For example, "A.html" becomes "A_2.html", then "A_3.html".
        /// </summary>
        private static string GetCollisionSafePath(string directory, string fileName)
        {
            fileName = SanitizeFileName(fileName);
            var candidate = Path.Combine(directory, fileName);
            int i = 2;
            while (File.Exists(candidate))
            {
                candidate = Path.Combine(directory, Path.GetFileNameWithoutExtension(fileName) + "_" + i + Path.GetExtension(fileName));
                i++;
            }
            return candidate;
        }

        /// <summary>
        /// Keeps only the file name part, trims it and replaces characters invalid in file names
        /// with '_'. A blank result becomes "Template.html".
        /// </summary>
        internal static string SanitizeFileName(string value)
        {
            value = Path.GetFileName(value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(value)) return "Template.html";
            foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_');
            return value;
        }

        /// <summary>
        /// A path inside the root comes back relative to it. A path outside the root gives only its
        /// file name.
        /// </summary>
        private static string MakeRelative(string root, string path)
        {
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)
                ? fullPath.Substring(fullRoot.Length)
                : Path.GetFileName(fullPath);
        }
    }
}
