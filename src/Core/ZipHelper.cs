/*
 * Extracts a ZIP archive into a directory. ExtractZip first scans the entry names with the default
 * decoding; if any name contains a LooksLikeMojibake marker character, it reopens the archive with
 * GB18030 for entry names. It can strip a root folder taken from the first entry, lets the caller
 * skip entries by relative path, refuses destinations outside the target, and either replaces or
 * keeps existing files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace WPFPasterEditor.Core
{
    public static class ZipHelper
    {
        // GB18030 来自代码页编码提供程序，.NET 默认不注册
        static ZipHelper() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public static void ExtractZip(
 string zipPath,
 string targetDir,
 bool overwrite = true,
 bool stripRoot = true,
 Func<ZipArchiveEntry, string, bool> skipEntry = null
)
        {
            if (!File.Exists(zipPath))
                throw new Exception("ZIP文件不存在: " + zipPath);

            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);

            // The trailing separator keeps the prefix check strict; without it, a target of C:\out
            // would also accept C:\output\x.
            string targetRoot = Path.GetFullPath(targetDir);
            if (!targetRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                targetRoot += Path.DirectorySeparatorChar;

            Encoding archiveEncoding =
                NeedsChineseEntryNameEncoding(zipPath) ? Encoding.GetEncoding("GB18030") : null;

            using (ZipArchive archive = archiveEncoding == null
                ? ZipFile.OpenRead(zipPath)
                : ZipFile.Open(zipPath, ZipArchiveMode.Read, archiveEncoding))
            {

                string rootPrefix = null;

                if (stripRoot)
                {
                    ZipArchiveEntry firstEntry =
                        archive.Entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.FullName));

                    // The prefix comes from the first non-empty entry only. If "pkg/a.txt" comes
                    // first, "pkg/" is removed from every entry that starts with it, and other
                    // entries keep their full path. If the first entry sits at the top level,
                    // nothing is stripped.
                    if (firstEntry != null && firstEntry.FullName.Contains("/"))
                    {
                        rootPrefix = firstEntry.FullName.Split('/')[0] + "/";
                    }
                }

                foreach (ZipArchiveEntry entry in archive.Entries)
                {

                    // Directory entries have an empty Name and are skipped; the needed folders are
                    // created from each file's path instead.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;

                    string relativePath = entry.FullName;

                    if (!string.IsNullOrEmpty(rootPrefix) && relativePath.StartsWith(rootPrefix))
                        relativePath = relativePath.Substring(rootPrefix.Length);

                    // The callback sees the entry and its path after root stripping, before the
                    // destination is resolved.
                    if (skipEntry != null && skipEntry(entry, relativePath))
                        continue;

                    string destinationPath = Path.Combine(targetDir, relativePath);
                    destinationPath = Path.GetFullPath(destinationPath);

                    // An entry whose resolved path leaves the target, for example through "..",
                    // stops the whole extraction with an exception. Files written before it stay
                    // on disk.
                    if (!destinationPath.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("ZIP包含非法路径: " + entry.FullName);

                    string directory = Path.GetDirectoryName(destinationPath);

                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    if (File.Exists(destinationPath))
                    {
                        if (!overwrite)
                            continue;

                        // Existing files are deleted first because ExtractToFile without an
                        // overwrite argument throws when the file already exists.
                        File.Delete(destinationPath);
                    }

                    entry.ExtractToFile(destinationPath);
                }
            }
        }

        private static bool NeedsChineseEntryNameEncoding(string zipPath)
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    // A single matching name anywhere in the archive switches decoding for the
                    // whole archive. If the archive cannot be opened here, the default decoding is
                    // kept.
                    return archive.Entries.Any(e => LooksLikeMojibake(e.FullName));
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool LooksLikeMojibake(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string[] markers = new string[] { "�", "µ", "Ä", "Å", "Ê", "Æ", "×", "Ö", "Ð", "Ã", "¼", "½", "¾", "¥", "¡", "¿", "‹" };
            return markers.Any(value.Contains);
        }
    }
}
