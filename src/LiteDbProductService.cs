/*
 * Applies a downloaded cloud LiteDB file onto the local database, and serves product reads and LAN
 * imports from that local file. MergeAndCleanup checks the cloud file, opens both databases, then
 * copies FileStorage entries and each collection other than _files and _chunks inside one local
 * transaction. It commits only when no item failed. MergeProgressReporter turns per-item steps
 * into throttled progress snapshots with a time estimate. LiteDbProductService opens a fresh
 * shared connection per call; its read helpers return empty results when the file is missing or a
 * call throws, while the LAN import and fast-load methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LiteDB;
using System.Windows;

namespace WPFPasterEditor
{
    // ── 注册模型 ──

    public class AuthResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// Describes one downloadable package; Overwrite starts as true when a caller leaves it unset.
    /// </summary>
    public class PrivateContentPackage
    {
        public string PackageKey { get; set; }
        public bool Overwrite { get; set; } = true;
        public string Version { get; set; }
        public string File { get; set; }
        public string Url { get; set; }
        public string TargetDir { get; set; }
        public string Description { get; set; }
    }

    // ═══════════════════════════════════════════════════════════
    // LiteDbMerger — FileStorage + 集合级合并
    // ═══════════════════════════════════════════════════════════

    public class MergeResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public int FilesAdded { get; set; }
        public int FilesUpdated { get; set; }
        public int DocumentsAdded { get; set; }
        public int DocumentsUpdated { get; set; }
        public int FileErrors { get; set; }
        public int DocumentErrors { get; set; }


        /// <summary>
        /// True when any file or document was added or updated; the error counters are not
        /// considered here.
        /// </summary>
        public bool HasChanges => FilesAdded > 0 || FilesUpdated > 0 ||
                                  DocumentsAdded > 0 || DocumentsUpdated > 0;
        /// <summary>
        /// Any nonzero error counter makes MergeAndCleanup throw inside its transaction and roll
        /// the whole merge back, so a partial merge is not committed.
        /// </summary>
        public bool HasErrors => FileErrors > 0 || DocumentErrors > 0;
    }

    /// <summary>
    /// Snapshot handed to the progress callback; counters are copied from the MergeResult at report
    /// time, so later increments do not change a snapshot already delivered.
    /// </summary>
    public class MergeProgress
    {
        public string Phase { get; set; }
        public string CurrentCollection { get; set; }
        public int ProcessedItems { get; set; }
        public int TotalItems { get; set; }
        public int Percentage { get; set; }
        public string RemainingText { get; set; }
        public int FilesAdded { get; set; }
        public int FilesUpdated { get; set; }
        public int DocumentsAdded { get; set; }
        public int DocumentsUpdated { get; set; }
        public int FileErrors { get; set; }
        public int DocumentErrors { get; set; }
    }

    /// <summary>
    /// Counts processed items against a total estimated up front and forwards throttled
    /// MergeProgress snapshots; one instance serves a single merge, and its construction time
    /// anchors the remaining-time estimate.
    /// </summary>
    internal sealed class MergeProgressReporter
    {
        private readonly Action<MergeProgress> _progress;
        private readonly DateTime _startedAt = DateTime.UtcNow;
        /// <summary>
        /// MinValue lets the first unforced report pass the throttle.
        /// </summary>
        private DateTime _lastReport = DateTime.MinValue;

        public MergeProgressReporter(Action<MergeProgress> progress, int totalItems)
        {
            _progress = progress;
            // A negative total is clamped to zero, which disables both the percentage and the time
            // estimate.
            TotalItems = Math.Max(0, totalItems);
        }

        public int TotalItems { get; }
        public int ProcessedItems { get; private set; }

        public void Report(string phase,
                           string currentCollection,
                           MergeResult result,
                           bool force = false)
        {
            // With no callback nothing is built, but Step still counts items.
            if (_progress == null) return;

            DateTime now = DateTime.UtcNow;
            // Unforced reports closer than 250 ms to the previous one are dropped, while forced
            // phase changes always go out; nothing is lost because each snapshot is rebuilt from
            // the current counters.
            if (!force && (now - _lastReport).TotalMilliseconds < 250)
                return;

            _lastReport = now;
            // Rounded and clamped to 0–100, so an undercounted total cannot push the percentage
            // past 100; for example, 37 of 150 items gives 24.67, shown as 25.
            int percent = TotalItems <= 0
                ? 0
                : Math.Max(0, Math.Min(100, (int)Math.Round(ProcessedItems * 100.0 / TotalItems)));

            _progress(new MergeProgress
            {
                Phase = phase,
                CurrentCollection = currentCollection,
                ProcessedItems = ProcessedItems,
                TotalItems = TotalItems,
                Percentage = percent,
                RemainingText = EstimateRemaining(now),
                FilesAdded = result?.FilesAdded ?? 0,
                FilesUpdated = result?.FilesUpdated ?? 0,
                DocumentsAdded = result?.DocumentsAdded ?? 0,
                DocumentsUpdated = result?.DocumentsUpdated ?? 0,
                FileErrors = result?.FileErrors ?? 0,
                DocumentErrors = result?.DocumentErrors ?? 0
            });
        }

        public void Step(string phase,
                         string currentCollection,
                         MergeResult result)
        {
            // The count rises even when the following report is throttled away, so the next
            // delivered snapshot still shows the full count.
            ProcessedItems++;
            Report(phase, currentCollection, result);
        }

        /// <summary>
        /// Extrapolates from the average rate since construction: 40 of 200 items after 20 s gives
        /// 2 items/s and 160 left, so 80 s, which is at least 60 and reads as ceil(80/60) = 2
        /// minutes. Returns empty before the first item or without a total.
        /// </summary>
        private string EstimateRemaining(DateTime now)
        {
            if (TotalItems <= 0 || ProcessedItems <= 0) return "";

            int remainingCount = Math.Max(0, TotalItems - ProcessedItems);
            if (remainingCount == 0) return "剩余: 即将完成";

            // Elapsed time is floored at 0.1 s so a very fast first item cannot yield a zero
            // divisor.
            double elapsed = Math.Max(0.1, (now - _startedAt).TotalSeconds);
            double rate = ProcessedItems / elapsed; // items/sec
            if (rate <= 0) return "";

            double remainingSeconds = remainingCount / rate;
            if (remainingSeconds < 60)
                return $"剩余: 约 {Math.Ceiling(remainingSeconds)} 秒";

            return $"剩余: 约 {Math.Ceiling(remainingSeconds / 60.0)} 分钟";
        }
    }

    public class LiteDbMerger
    {
        /// <summary>
        /// 平台更新用：将云端数据合并到本地数据库
        /// </summary>
        public MergeResult MergeAndCleanup(string localDbPath,
                                            string cloudDbPath,
                                            Action<MergeProgress> progress = null)
        {
            // Failures found before either database is opened return at once with Success false
            // and an Error message; the local database is not touched.
            var mergeResult = new MergeResult();

            // 校验云端文件有效性
            if (!System.IO.File.Exists(cloudDbPath))
            {
                mergeResult.Success = false;
                mergeResult.Error = "云端数据库文件不存在";
                Log("[Merge] ❌ " + mergeResult.Error + ": " + cloudDbPath);
                return mergeResult;
            }

            try
            {
                var fi = new System.IO.FileInfo(cloudDbPath);
                // Files under 4096 bytes are treated as incomplete downloads and deleted so a
                // later run does not reuse them; an exception while reading the size returns
                // without deleting.
                if (fi.Length < 4096)
                {
                    mergeResult.Success = false;
                    mergeResult.Error = "云端数据库文件过小（" + fi.Length + " 字节），可能下载不完整或为空库";
                    Log("[Merge] ❌ " + mergeResult.Error);
                    TryDelete(cloudDbPath);
                    return mergeResult;
                }
                Log($"[Merge] 云端文件大小: {fi.Length / 1024} KB");
            }
            catch (Exception ex)
            {
                mergeResult.Success = false;
                mergeResult.Error = "无法读取云端文件信息: " + ex.Message;
                Log("[Merge] ❌ " + mergeResult.Error);
                return mergeResult;
            }

            // The local file uses a shared connection, while the cloud file is opened read-only
            // with a direct connection, so the merge never writes to it.
            string localConn = "Filename=" + localDbPath + ";Password=" +
                               RuntimeSecrets.LiteDbPassword + ";Connection=shared";
            string cloudConn = "Filename=" + cloudDbPath + ";Password=" +
                               RuntimeSecrets.LiteDbPassword + ";ReadOnly=true;Connection=direct";

            try
            {
                Log("[Merge] 开始合并: 本地=" + localDbPath + ", 云端=" + cloudDbPath);

                using (var localDb = new LiteDatabase(localConn))
                using (var cloudDb = new LiteDatabase(cloudConn))
                {
                    // The item total is counted before merging so percentages can be computed;
                    // counting failures make it low, which the reporter's clamp absorbs.
                    int estimatedItems = CountMergeItems(cloudDb);
                    var reporter = new MergeProgressReporter(progress, estimatedItems);
                    // A forced first report shows the analysis phase at 0% before any item is
                    // merged.
                    reporter.Report("分析", "", mergeResult, true);

                    // Records whether a rollback is owed; it is cleared after Commit so a later
                    // exception does not roll back a committed transaction.
                    bool localTransactionStarted = false;
                    try
                    {
                        // 平台更新必须全有或全无。产品图、文档记录和图片文件要么一起切到新状态，
                        // 要么本地事务回滚，避免再次出现“文档引用了不存在图片”的半成品状态。
                        localDb.BeginTrans();
                        localTransactionStarted = true;

                        // 1. FileStorage 图片（包含本次产品图）
                        MergeFileStorage(localDb, cloudDb, mergeResult, reporter);

                        // 2. 集合数据：products / documents 等
                        MergeCollections(localDb, cloudDb, mergeResult, reporter);

                        // The helpers count item failures instead of throwing, so this check is
                        // what turns any of them into a rollback.
                        if (mergeResult.HasErrors)
                        {
                            // 不提交本地库，云端临时文件保留，下次启动会继续使用同一份临时包重试。
                            throw new InvalidOperationException(
                                $"部分条目合并失败（图片 {mergeResult.FileErrors}，文档 {mergeResult.DocumentErrors}）");
                        }

                        localDb.Commit();
                        localTransactionStarted = false;
                    }
                    catch
                    {
                        if (localTransactionStarted)
                        {
                            // Rollback failures are swallowed so the original exception is the one
                            // rethrown to the outer handler.
                            try { localDb.Rollback(); } catch { }
                        }
                        throw;
                    }

                    reporter.Report("合并", "完成", mergeResult, true);
                }

                // Reached only after a successful commit; the cloud file is deleted only on this
                // path, so after a failed merge it stays in place.
                mergeResult.Success = true;
                Log("[Merge] ✅ 合并完成 " +
                    $"- 文件: +{mergeResult.FilesAdded} ~{mergeResult.FilesUpdated} " +
                    $"- 文档: +{mergeResult.DocumentsAdded} ~{mergeResult.DocumentsUpdated} " +
                    $"- 失败: 图片 {mergeResult.FileErrors} 文档 {mergeResult.DocumentErrors}");

                // 清理云端增量文件
                TryDelete(cloudDbPath);
                Log("[Merge] 已清理云端增量文件");

                // 合并成功后清空透明图片缓存：云端原图可能被覆盖，旧缓存应失效
                if (mergeResult.FilesAdded > 0 || mergeResult.FilesUpdated > 0)
                {
                    // A failure to clear the cache is only logged and leaves Success true, since
                    // the data has already been committed.
                    try
                    {
                        WPFPasterEditor.ImagePipeline.ProductImageServices.Cache.ClearAll();
                        Log("[Merge] 已清空透明图片缓存（原图可能变化）");
                    }
                    catch (Exception ex)
                    {
                        Log("[Merge] 清空透明图片缓存失败: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from opening, merging, the error check or rollback all end here,
                // reported as type name plus message.
                mergeResult.Success = false;
                mergeResult.Error = ex.GetType().Name + ": " + ex.Message;
                Log("[Merge] ❌ 合并失败: " + mergeResult.Error + "\n" + ex.StackTrace);
            }

            return mergeResult;
        }

        /// <summary>
        /// FileStorage 合并：删除本地同名文件后重新上传云端文件
        /// </summary>
        private static void MergeFileStorage(LiteDatabase localDb, LiteDatabase cloudDb,
                                              MergeResult result,
                                              MergeProgressReporter reporter)
        {
            var localStorage = localDb.FileStorage;
            var cloudStorage = cloudDb.FileStorage;

            // 获取本地所有文件 ID
            var localIds = LoadExistingIds(localDb.GetCollection("_files"));

            // 统计云端文件数
            int cloudTotal = cloudDb.GetCollection("_files").Count();
            // cloudTotal is only logged; progress uses the total counted earlier.
            Log($"[Merge] 云端 FileStorage 条目: {cloudTotal}");

            reporter?.Report("合并图片", "FileStorage", result, true);

            foreach (var cloudFile in cloudStorage.FindAll())
            {
                try
                {
                    string fileId = cloudFile.Id;
                    // Existence is checked against the case-insensitive id set taken before the
                    // loop, which decides whether the entry counts as added or updated.
                    bool fileExists = localIds.Contains(fileId);

                    // 读取云端文件到内存（覆盖本地）
                    using (var cloudStream = cloudStorage.OpenRead(fileId))
                    using (var mem = new System.IO.MemoryStream())
                    {
                        // The whole cloud file is buffered before the local copy is deleted, so a
                        // read failure leaves the local entry untouched; memory use grows with the
                        // largest single file.
                        cloudStream.CopyTo(mem);
                        mem.Position = 0;

                        // 先删本地（如果存在）
                        localStorage.Delete(fileId);
                        
                        // 传入文件名
                        localStorage.Upload(fileId,
                            cloudFile.Filename,
                            mem);
                    }

                    if (fileExists)
                    {
                        result.FilesUpdated++;
                    }
                    else
                    {
                        result.FilesAdded++;
                        // New ids join the set, so the same id seen again later in the run counts
                        // as an update.
                        localIds.Add(fileId);
                        Log($"[Merge] FileStorage 新增: {fileId} ({cloudFile.Filename})");
                    }
                }
                catch (Exception ex)
                {
                    // A failing entry is counted and the loop moves on; that count later makes the
                    // whole transaction roll back.
                    Log("[Merge] ⚠️ FileStorage 条目 " + cloudFile.Id + " 合并失败: " + ex.Message);
                    result.FileErrors++;
                }
                finally
                {
                    // Step runs in finally so progress advances for failed entries too, labelled
                    // by file name or, if that is absent, by id.
                    reporter?.Step("合并图片", cloudFile.Filename ?? cloudFile.Id, result);
                }
            }
        }

        /// <summary>
        /// 集合合并：遍历云端所有非系统集合，Upsert 每个文档
        /// </summary>
        private static void MergeCollections(LiteDatabase localDb, LiteDatabase cloudDb,
                                              MergeResult result,
                                              MergeProgressReporter reporter)
        {
            // _files and _chunks are skipped because they back FileStorage, which is merged
            // separately.
            var cloudCollNames = cloudDb.GetCollectionNames()
                .Where(name => !IsLiteDbInternalCollection(name))
                .ToList();
            Log("[Merge] 云端集合: " + (cloudCollNames.Any() ? string.Join(", ", cloudCollNames) : "(无命名集合)"));

            foreach (string collName in cloudCollNames)
            {
                try
                {
                    var cloudColl = cloudDb.GetCollection(collName);
                    var localColl = localDb.GetCollection(collName);
                    // This per-collection id set, built before any upsert, decides the
                    // added-versus-updated counts.
                    var localIds = LoadExistingIds(localColl);

                    int cloudCount = cloudColl.Count();
                    Log($"[Merge]   集合 [{collName}]: {cloudCount} 条文档");
                    reporter?.Report("合并文档", collName, result, true);

                    foreach (var doc in cloudColl.FindAll())
                    {
                        try
                        {
                            // Documents without a usable _id are counted as errors and skipped;
                            // the finally block still advances progress.
                            if (!TryGetDocumentId(doc, out BsonValue id))
                            {
                                Log("[Merge] ⚠️ 集合 [" + collName + "] 文档缺少 _id，已跳过");
                                result.DocumentErrors++;
                                continue;
                            }

                            bool exists = localIds.Contains(GetIdKey(id));
                            // Upsert replaces a document with the same _id or inserts it, so the
                            // cloud version wins over the local one.
                            localColl.Upsert(doc);

                            if (exists)
                                result.DocumentsUpdated++;
                            else
                            {
                                result.DocumentsAdded++;
                                localIds.Add(GetIdKey(id));
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("[Merge] ⚠️ 集合 [" + collName + "] 文档合并失败: " + ex.Message);
                            result.DocumentErrors++;
                        }
                        finally
                        {
                            reporter?.Step("合并文档", collName, result);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure opening or reading a collection counts as one error however many
                    // documents it held, and the next collection is still tried.
                    Log("[Merge] ⚠️ 集合 [" + collName + "] 处理失败: " + ex.Message);
                    result.DocumentErrors++;
                }
            }
        }

        /// <summary>
        /// Keys are the id's string form in a case-insensitive set, so two ids differing only in
        /// letter case count as one; a null collection yields an empty set.
        /// </summary>
        private static HashSet<string> LoadExistingIds(ILiteCollection<BsonDocument> collection)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (collection == null) return ids;

            foreach (var doc in collection.FindAll())
            {
                if (TryGetDocumentId(doc, out BsonValue id))
                    ids.Add(GetIdKey(id));
            }
            return ids;
        }

        private static bool TryGetDocumentId(BsonDocument doc, out BsonValue id)
        {
            id = null;
            // False for a null document, a missing _id, or an _id holding BSON null; id is reset
            // first so a false result always leaves it null or BSON null.
            return doc != null && doc.TryGetValue("_id", out id) && id != null && !id.IsNull;
        }

        private static string GetIdKey(BsonValue id)
        {
            // A null id maps to the empty string.
            return id?.ToString() ?? "";
        }

        private static bool IsLiteDbInternalCollection(string name)
        {
            return string.Equals(name, "_files", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "_chunks", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sums the FileStorage entries and the document counts of each non-internal collection; a
        /// part that throws is logged and adds zero.
        /// </summary>
        private static int CountMergeItems(LiteDatabase cloudDb)
        {
            int total = 0;
            try
            {
                total += cloudDb.FileStorage.FindAll().Count();
            }
            catch (Exception ex)
            {
                Log("[Merge] ⚠️ FileStorage 计数失败: " + ex.Message);
            }

            foreach (string collName in cloudDb.GetCollectionNames().Where(n => !IsLiteDbInternalCollection(n)))
            {
                try
                {
                    total += cloudDb.GetCollection(collName).Count();
                }
                catch (Exception ex)
                {
                    Log("[Merge] ⚠️ 集合 [" + collName + "] 计数失败: " + ex.Message);
                }
            }
            return total;
        }

        /// <summary>
        /// Opens the local database once to create a unique index on products.Barcode; any failure
        /// is logged and swallowed, so callers get no signal.
        /// </summary>
        public static void EnsureProductIndexes(string localDbPath)
        {
            try
            {
                using (var db = new LiteDatabase("Filename=" + localDbPath + ";Password=" +
                    RuntimeSecrets.LiteDbPassword + ";Connection=shared"))
                {
                    db.GetCollection<Product>("products").EnsureIndex(p => p.Barcode, true);
                }
                Log("[Merge] 已确保 products.Barcode 唯一索引");
            }
            catch (Exception ex)
            {
                Log("[Merge] ⚠️ 索引维护失败: " + ex.Message);
            }
        }

        // ── 工具方法 ──

        private static void TryDelete(string path)
        {
            // Missing files are ignored and delete failures are only logged, so cleanup cannot
            // turn a finished merge into an exception.
            try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
            catch (Exception ex) { Log("[Merge] ⚠️ 清理临时文件失败: " + path + " - " + ex.Message); }
        }

        /// <summary>
        /// Appends a timestamped line to update.log in the application directory; write failures
        /// are swallowed so logging cannot raise exceptions into the merge.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                string logPath = System.IO.Path.Combine(
                    System.AppDomain.CurrentDomain.BaseDirectory, "update.log");
                System.IO.File.AppendAllText(logPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n");
            }
            catch { }
        }
    }

    // ============================================================
    // == LiteDbProductService — 本地 LiteDB 商品查询服务
    // == 数据库不存在则所有操作返回安全空值，不抛异常
    // ============================================================

    public class LiteDbProductService
    {
        private const string COLLECTION = "products";
        /// <summary>
        /// Path of the database file; each method opens and disposes its own connection to it.
        /// </summary>
        private readonly string _dbPath;

        public LiteDbProductService()
        {
            _dbPath = System.IO.Path.Combine(
                System.AppDomain.CurrentDomain.BaseDirectory, "SolteTiaData.db");
        }

        public LiteDbProductService(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>本地数据库是否存在</summary>
        public bool DbExists { get { return System.IO.File.Exists(_dbPath); } }

        /// <summary>获取连接字符串</summary>
        private string ConnectionString =>
            "Filename=" + _dbPath + ";Password=" + RuntimeSecrets.LiteDbPassword +
            ";Connection=shared";
        /// <summary>获取全部商品</summary>
        public List<Product> GetAllProducts()
        {
            // A missing file or any read exception yields an empty list instead of an error.
            if (!DbExists) return new List<Product>();
            try
            {
                using (var db = new LiteDatabase(ConnectionString))
                {
                    var col = db.GetCollection<Product>(COLLECTION);
                    return col.FindAll().ToList();
                }
            }
            catch (Exception) { return new List<Product>(); }
        }

        /// <summary>按条码精确查询</summary>
        public Product GetProductByBarcode(string barcode)
        {
            if (!DbExists || string.IsNullOrWhiteSpace(barcode)) return null;
            try
            {
                using (var db = new LiteDatabase(ConnectionString))
                {
                    var col = db.GetCollection<Product>(COLLECTION);
                    // Only the argument is trimmed; the stored Barcode is compared as stored.
                    return col.FindOne(p => p.Barcode == barcode.Trim());
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>获取本地商品数量（快速启动探针）</summary>
        public int GetProductCount()
        {
            // Returns 0 for a missing file or any error, so callers cannot tell an empty store
            // from an unreadable one.
            if (!DbExists) return 0;
            try
            {
                using (var db = new LiteDatabase(ConnectionString))
                {
                    var col = db.GetCollection<Product>(COLLECTION);
                    return col.Count();
                }
            }
            catch { return 0; }
        }

        /// <summary>本地库是否有商品（快速启动用）</summary>
        public bool HasProducts()
        {
            return GetProductCount() > 0;
        }
        /// <summary>Upsert 单个商品（Barcode 唯一索引）</summary>
        public void UpsertProduct(Product product)
        {
            // Products without a barcode are ignored; the unique index is ensured on every call
            // before the upsert, and errors are swallowed.
            if (product == null || string.IsNullOrWhiteSpace(product.Barcode)) return;
            try
            {
                using (var db = new LiteDatabase(ConnectionString))
                {
                    var col = db.GetCollection<Product>(COLLECTION);
                    col.EnsureIndex(p => p.Barcode, true);   // 防重复索引
                    col.Upsert(product);
                }
            }
            catch (Exception) { }
        }

        /// <summary>从局域网批量导入商品（只覆盖信息，图片保留本地）</summary>
        public void ImportFromLan(List<Product> products)
        {
            // Unlike the read helpers, this has no existence check or exception handling, so open
            // and write errors reach the caller.
            if (products == null || products.Count == 0) return;
            using (var db = new LiteDatabase(ConnectionString))
            {
                var col = db.GetCollection<Product>(COLLECTION);
                col.EnsureIndex(p => p.Barcode, true);
                int imported = 0;
                foreach (var p in products)
                {
                    if (string.IsNullOrWhiteSpace(p.Barcode)) continue;
                    // When a row with the same barcode exists, its image bytes, MIME type and
                    // local-image flag are carried over, so LAN data replaces product info but
                    // keeps local images.
                    var existing = col.FindOne(x => x.Barcode == p.Barcode);
                    if (existing != null)
                    {
                        p.ImageData = existing.ImageData;
                        p.ImageMimeType = existing.ImageMimeType;
                        p.HasLocalImage = existing.HasLocalImage;
                        p.HasLanImage = true;
                    }
                    else
                    {
                        p.HasLanImage = true;
                    }
                    // Each imported product is marked as having a LAN image, so HasImage ends up
                    // true for all of them.
                    p.HasImage = p.HasLanImage || p.HasLocalImage;
                    col.Upsert(p);
                    imported++;
                }
            }
        }

        /// <summary>
        /// Makes the local product set mirror the LAN list: local barcodes absent from it are
        /// deleted, listed ones are rewritten with their local image fields kept, and new ones are
        /// inserted. Example: local A, B, C with LAN B, D deletes A and C, rewrites B with its
        /// image, and adds D.
        /// </summary>
        public void ReplaceFromLan(List<Product> products)
        {
            if (products == null || products.Count == 0) return;
            using (var db = new LiteDatabase(ConnectionString))
            {
                var col = db.GetCollection<Product>(COLLECTION);
                col.EnsureIndex(p => p.Barcode, true);

                // Barcodes are trimmed and compared case-insensitively; if several local rows
                // share a key, the first one found supplies the image fields.
                var existingByBarcode = col.FindAll()
                    .Where(p => !string.IsNullOrWhiteSpace(p.Barcode))
                    .GroupBy(p => p.Barcode.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // Blank barcodes in the LAN list never enter the keep set.
                var lanBarcodes = new HashSet<string>(
                    products.Where(p => !string.IsNullOrWhiteSpace(p.Barcode))
                            .Select(p => p.Barcode.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                // Deletes and upserts share one transaction; disposing without Commit rolls it back.
                db.BeginTrans();
                foreach (var existingBarcode in existingByBarcode.Keys)
                {
                    if (!lanBarcodes.Contains(existingBarcode))
                        col.DeleteMany(p => p.Barcode == existingBarcode);
                }

                int imported = 0;
                foreach (var p in products)
                {
                    if (string.IsNullOrWhiteSpace(p.Barcode)) continue;
                    // Lookups use the trimmed barcode, but the product is stored with its barcode
                    // as received.
                    var barcode = p.Barcode.Trim();
                    if (existingByBarcode.TryGetValue(barcode, out var existing))
                    {
                        // Product has no id, so Upsert always inserts: the old row goes first.
                        col.DeleteMany(x => x.Barcode == existing.Barcode);
                        p.ImageData = existing.ImageData;
                        p.ImageMimeType = existing.ImageMimeType;
                        p.HasLocalImage = existing.HasLocalImage;
                    }
                    p.HasLanImage = true;
                    p.HasImage = p.HasLanImage || p.HasLocalImage;
                    col.Upsert(p);
                    imported++;
                }
                // An exception anywhere above skips this Commit, so the deletes and inserts take
                // effect together or not at all.
                db.Commit();
            }
        }

        /// <summary>删除单个商品</summary>
        public void DeleteProduct(string barcode)
        {
            // Deletes each row whose stored barcode equals the trimmed argument; a missing file, a
            // blank barcode or an error is silently ignored.
            if (!DbExists || string.IsNullOrWhiteSpace(barcode)) return;
            try
            {
                using (var db = new LiteDatabase(ConnectionString))
                {
                    var col = db.GetCollection<Product>(COLLECTION);
                    col.DeleteMany(p => p.Barcode == barcode.Trim());
                }
            }
            catch (Exception) { }
        }

        /// <summary>按条码获取商品图片字节</summary>
        public byte[] GetImage(string barcode)
        {
            return DbHelper.GetImageFromLocalLiteDb(barcode);
        }

        /// <summary>按条码获取商品图片并转为 Base64 字符串</summary>
        public string GetImageBase64(string barcode)
        {
            var data = GetImage(barcode);
            if (data == null || data.Length == 0) return null;
            // Returns null for absent or empty image data, otherwise a data URI with a fixed webp
            // prefix.
            return "data:image/webp;base64," + Convert.ToBase64String(data);
        }

        /// <summary>一次查询获取本地数据库中所有图片文件名（Id），返回 HashSet（大小写不敏感）</summary>
        private static HashSet<string> GetAllImageIds(LiteDatabase db)
        {
            try
            {
                // Reads all FileStorage ids in one pass into a case-insensitive set, skipping null
                // or empty ids; a failure gives an empty set with default comparison.
                return new HashSet<string>(
                    db.FileStorage.FindAll().Select(f => f.Id?.ToString() ?? "").Where(id => !string.IsNullOrEmpty(id)),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch { return new HashSet<string>(); }
        }

        /// <summary>
        /// 在内存中批量判断图片是否存在（O(1) 查询）
        /// 单一 imageIds 集合同时匹配原始条码和 Trim 后的形式，避免双 Set 开销
        /// </summary>
        private static void ApplyImageStatusInMemory(HashSet<string> imageIds, List<Product> products)
        {
            if (products == null || imageIds == null) return;
            foreach (var p in products)
            {
                if (string.IsNullOrWhiteSpace(p.Barcode)) continue;
                string trimmed = p.Barcode.Trim();
                // Because the set ignores case, "abc " matches an id "ABC" through its trimmed
                // form; products with blank barcodes keep their previous HasLocalImage.
                p.HasLocalImage = imageIds.Contains(p.Barcode) || imageIds.Contains(trimmed);
            }
        }

        /// <summary>
        /// 极速加载本地产品数据（不逐条探测图片，仅一次全量查询）
        /// 适合启动时先展示列表，随后异步探测图片
        /// </summary>
        public List<Product> GetProductsFast()
        {
            // Unlike GetAllProducts, open and read errors propagate here; only a missing file
            // returns an empty list.
            if (!DbExists) return new List<Product>();
            using (var db = new LiteDatabase(ConnectionString))
            {
                return db.GetCollection<Product>(COLLECTION).FindAll().ToList();
            }
        }

        /// <summary>
        /// 后台线程中检测图片是否存在（一次全量查询 + 内存 O(1) 判断）
        /// onBatchComplete 每有新结果时回调 (processed, total)
        /// </summary>
        public void DetectImagesBackground(List<Product> products, string lanConnectionString, Action<int, int> onBatchComplete)
        {
            if (products == null || products.Count == 0) return;

            // 第一步：用单次查询加载本地 FileStorage 图片 ID 集合（大小写不敏感）
            try
            {
                // The local pass runs only when the file exists, and its errors are swallowed so
                // the LAN pass still runs; it sets image flags, then reports (0, total) once.
                if (DbExists)
                {
                    HashSet<string> imageIds;
                    using (var db = new LiteDatabase(ConnectionString))
                    {
                        imageIds = GetAllImageIds(db);
                    }
                    ApplyImageStatusInMemory(imageIds, products);
                    foreach (var p in products) p.HasImage = p.HasLanImage || p.HasLocalImage;
                    if (onBatchComplete != null) onBatchComplete(0, products.Count);
                }
            }
            catch (Exception) { }

            // 第二步：逐条检测局域网图片（如果有连接）
            if (string.IsNullOrEmpty(lanConnectionString)) return;

            // Each product with a barcode gets one LAN check, and a failed check counts as no LAN
            // image.
            int total = products.Count;
            for (int i = 0; i < total; i++)
            {
                var p = products[i];
                if (string.IsNullOrWhiteSpace(p.Barcode)) continue;

                try
                {
                    p.HasLanImage = DbHelper.CheckLanImageExists(p.Barcode, lanConnectionString);
                }
                catch { p.HasLanImage = false; }
                p.HasImage = p.HasLanImage || p.HasLocalImage;

                // 每 20 条或最后一条回调一次进度
                if ((i + 1) % 20 == 0 || i == total - 1)
                {
                    // Progress is reported every 20 items and at the last index: 45 products with
                    // barcodes report at 20, 40 and 45. A product skipped for a blank barcode also
                    // skips its callback.
                    if (onBatchComplete != null) onBatchComplete(i + 1, total);
                }
            }
            // 再批量检测一次促销
            try { DbHelper.BatchDetectPromotions(products, lanConnectionString); } catch { }
        }
    }
}
