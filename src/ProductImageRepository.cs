/*
 * Stores product images as files in a LiteDB database's file storage, keyed by trimmed barcode,
 * with legacy backups kept under the barcode plus a fixed suffix. Each call opens its own
 * shared-mode connection, read-only for lookups, and disposes it before returning. Reads and
 * existence checks turn any error into null or false, while writes throw ImageProcessException.
 * Every successful write bumps a counter that callers can read and reset. The database path can be
 * overridden; otherwise the file sits in the application's base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LiteDB;

namespace WPFPasterEditor
{
    internal static class ProductImageRepository
    {
        public const string LegacyOriginalBackupSuffix = "__original";
        /// <summary>
        /// Number of successful local writes since start or the last reset; changed only through
        /// Interlocked so concurrent writers are all counted.
        /// </summary>
        private static int _localWriteCount;
        /// <summary>
        /// A non-blank value replaces the default database location.
        /// </summary>
        internal static string DatabasePathOverride;

        public static int LocalWriteCount { get { return Volatile.Read(ref _localWriteCount); } }
        public static void ResetWriteCounter() { Interlocked.Exchange(ref _localWriteCount, 0); }

        public static string DatabasePath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(DatabasePathOverride)) return DatabasePathOverride;
                // The local image library that DbHelper reads (GetImageFromLocalLiteDb, CheckLocalImageExists).
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolteTiaData.db");
            }
        }

        public static bool DatabaseExists { get { return File.Exists(DatabasePath); } }

        private static string BuildConnectionString(bool readOnly)
        {
            // Shared connection mode lets separate LiteDatabase instances open the same file; the
            // read-only flag is appended only for lookups.
            return "Filename=" + DatabasePath + ";Password=" + RuntimeSecrets.LiteDbPassword + ";Connection=shared" + (readOnly ? ";ReadOnly=true" : "");
        }

        public static bool Exists(string barcode)
        {
            // A missing database file returns false before any connection is opened.
            if (string.IsNullOrWhiteSpace(barcode) || !DatabaseExists) return false;
            try
            {
                // Matches the id exactly; unlike ReadFileBytes, there is no case-insensitive
                // fallback here.
                using (var db = new LiteDatabase(BuildConnectionString(readOnly: true)))
                    return db.FileStorage.Exists(barcode.Trim());
            }
            catch (Exception) { return false; }
        }

        public static byte[] ReadImageBytes(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return null;
            return ReadFileBytes(barcode.Trim());
        }

        public static void WriteImageBytes(string barcode, byte[] imageBytes, string fileName = null)
        {
            if (string.IsNullOrWhiteSpace(barcode)) throw new ArgumentException("商品条码不能为空", nameof(barcode));
            if (imageBytes == null || imageBytes.Length == 0) throw new ArgumentException("图片数据不能为空", nameof(imageBytes));
            string fileId = barcode.Trim();
            // With no file name given, the stored name is the id plus '.webp', e.g. barcode ' 123
            // ' is stored as id '123' with the name '123.webp'.
            WriteFileBytes(fileId, imageBytes, string.IsNullOrWhiteSpace(fileName) ? fileId + ".webp" : fileName);
        }

        public static byte[] ReadLegacyOriginalBackup(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return null;
            return ReadFileBytes(BuildLegacyBackupId(barcode));
        }

        public static bool LegacyOriginalBackupExists(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return false;
            string fileId = BuildLegacyBackupId(barcode);
            // Checks both the exact id and its lowercase form because Exists matches ids exactly,
            // e.g. 'AB1' checks 'AB1__original' and then 'ab1__original'.
            return Exists(fileId) || Exists(fileId.ToLowerInvariant());
        }

        public static bool RestoreLegacyOriginalBackup(string barcode, out int restoredBytes)
        {
            restoredBytes = 0;
            if (string.IsNullOrWhiteSpace(barcode)) return false;
            var bytes = ReadLegacyOriginalBackup(barcode);
            if (bytes == null || bytes.Length == 0) return false;
            // Overwrites the current image with the backup bytes; if the write fails,
            // ImageProcessException propagates and restoredBytes stays 0.
            WriteImageBytes(barcode, bytes, fileName: barcode.Trim() + ".webp");
            restoredBytes = bytes.Length;
            return true;
        }

        /// <summary>
        /// Throws on a null barcode; every caller here rejects blank input first.
        /// </summary>
        public static string BuildLegacyBackupId(string barcode) { return barcode.Trim() + LegacyOriginalBackupSuffix; }

        private static byte[] ReadFileBytes(string fileId)
        {
            if (string.IsNullOrWhiteSpace(fileId) || !DatabaseExists) return null;
            try
            {
                using (var db = new LiteDatabase(BuildConnectionString(readOnly: true)))
                {
                    var fileInfo = db.FileStorage.FindById(fileId);
                    if (fileInfo == null)
                    {
                        // When no exact id exists, scans every stored file and compares ids
                        // ignoring case, taking the first match; this costs one pass over the
                        // whole store.
                        var matched = db.FileStorage.FindAll()
                            .Where(f => string.Equals(f.Id?.ToString(), fileId, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        if (matched.Count > 0) fileInfo = matched[0];
                    }
                    if (fileInfo == null) return null;
                    using (var memoryStream = new MemoryStream()) { fileInfo.CopyTo(memoryStream); return memoryStream.ToArray(); }
                }
            }
            catch (Exception) { return null; }
        }

        private static void WriteFileBytes(string fileId, byte[] bytes, string fileName)
        {
            try
            {
                using (var db = new LiteDatabase(BuildConnectionString(readOnly: false)))
                {
                    var storage = db.FileStorage;
                    // The old file is deleted first so the upload fully replaces it under the same
                    // id.
                    if (storage.Exists(fileId)) storage.Delete(fileId);
                    using (var ms = new MemoryStream(bytes)) storage.Upload(fileId, fileName, ms);
                }
                // Counted only after the connection is disposed without an error.
                Interlocked.Increment(ref _localWriteCount);
            }
            catch (Exception outerEx) { throw new ImageProcessException("本地图片存储失败：" + outerEx.Message, outerEx); }
        }
    }
}
