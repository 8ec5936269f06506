/*
 * Reads product, image and promotion data keyed by barcode from a SQL Server catalog over ODBC and
 * from a password-protected local LiteDB file store, all through static methods. Each database
 * call builds its own OdbcConnection through CreateConnection, opens it, runs a query with a
 * positional parameter and disposes it. Most failures are caught, written to Debug output and
 * turned into null, false, zero, an empty list or DateTime.MinValue. A single lookup in
 * GetProductWithImageByBarcode goes from the catalog row to the LAN image, then the local LiteDB
 * image, then promotion tiers. The batch methods set image flags on a product list and then fill
 * promotion tiers over one shared connection, and DetectImageStatusForRows also keeps four
 * lock-guarded barcode caches that ClearImageCaches empties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LiteDB;

namespace WPFPasterEditor
{
    /// <summary>
    /// Every field and method of this class is static, so callers never need an instance, and the
    /// only shared mutable state is the four image caches.
    /// </summary>
    public class DbHelper
    {
        /// <summary>
        /// Instances come only from the Connected and Failed factories, because the property
        /// setters are private. TimedOut is true only when TestConnectionAsync's timer finishes
        /// before the connection attempt.
        /// </summary>
        public sealed class ConnectionTestResult
        {
            public bool Success { get; private set; }
            public bool TimedOut { get; private set; }
            /// <summary>
            /// Error is null on success. On failure it holds either the message of the exception
            /// raised while opening the connection or a fixed text for an empty string or a
            /// timeout.
            /// </summary>
            public string Error { get; private set; }

            internal static ConnectionTestResult Connected()
            {
                return new ConnectionTestResult { Success = true };
            }

            /// <summary>
            /// timedOut defaults to false, so failures reported by the driver are told apart from
            /// the watchdog case in TestConnectionAsync.
            /// </summary>
            internal static ConnectionTestResult Failed(string error, bool timedOut = false)
            {
                return new ConnectionTestResult
                {
                    Success = false,
                    TimedOut = timedOut,
                    Error = error
                };
            }
        }

        /// <summary>
        /// The value is in seconds. It is used both as OdbcConnection.ConnectionTimeout and as the
        /// watchdog delay in TestConnectionAsync, so changing it affects both.
        /// </summary>
        public const int DefaultConnectionTimeoutSeconds = 10;

        // 批量检测时的缓存，避免在检测阶段反复打开数据库连接。
        private static readonly HashSet<string> LanImageCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The caches are keyed by trimmed barcode and compare case-insensitively, so "abc" and
        /// "ABC" share one entry. The Lan and Lite pairs each split barcodes into found and
        /// not-found sets. Only DetectImageStatusForRows fills them, and an entry lasts until
        /// ClearImageCaches runs, so a not-found result keeps being reported even after an image is
        /// added.
        /// </summary>
        private static readonly HashSet<string> LanImageNotFoundCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> LiteImageCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> LiteImageNotFoundCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This single lock guards all four sets, both while they are read and filled and while
        /// they are cleared.
        /// </summary>
        private static readonly object CacheLock = new object();

        /// <summary>
        /// 清除内存图片缓存，在同步数据包更新图片后调用。
        /// </summary>
        public static void ClearImageCaches()
        {
            // Clearing takes the same lock that DetectImageStatusForRows holds for its lookup and
            // insert of each barcode, so a clear cannot slip between one barcode's check and its
            // add.
            lock (CacheLock)
            {
                LanImageCache.Clear();
                LanImageNotFoundCache.Clear();
                LiteImageCache.Clear();
                LiteImageNotFoundCache.Clear();
            }
        }

        /// <summary>
        /// 根据服务器显示名称获取 ODBC 连接字符串
        /// </summary>
        public static string GetConnectionString(string serverDisplayName)
        {
            // 去掉前缀图标，提取实际服务器地址
            string server = serverDisplayName
                .Replace("🖥️ ", "")
                .Replace("🖨️ ", "")
                .Replace("⚫ ", "")
                .Replace("🗄️ ", "")
                .Trim();

            // After the icon prefixes are removed, the two named entries and an empty result mean
            // there is no LAN server, so the method returns null. Callers treat a null or empty
            // string as "skip the LAN". Replace removes a prefix only when its trailing space
            // follows it, and it removes the text anywhere in the string. A null display name
            // throws NullReferenceException at the first Replace.
            if (server == "离线模式" || server == "逸辰数据库" || string.IsNullOrEmpty(server))
                return null;

            // In the interpolated string, the doubled braces produce the literal driver name {SQL
            // Server}. The stripped server text is inserted unchanged. For example, "🖥️ SHOP-PC"
            // becomes Server=SHOP-PC;.
            return $"Driver={{SQL Server}};" +
                   $"Server={server};" +
                   $"Database=MS2011;" +
                   $"Uid=sa;Pwd=YOUR_DB_PASSWORD;" +
                   $"Charset=GB2312;";
        }

        /// <summary>
        /// 测试数据库连接
        /// </summary>
        public static bool TestConnection(string connectionString, out string error, int timeoutSeconds = DefaultConnectionTimeoutSeconds)
        {
            // An empty string is reported as a failure with a message instead of throwing, which
            // is the same rule TestConnectionAsync follows.
            if (string.IsNullOrEmpty(connectionString))
            {
                error = "连接字符串为空";
                return false;
            }
            try
            {
                // timeoutSeconds becomes ConnectionTimeout, which limits only how long Open waits.
                // No command runs here.
                using (var conn = CreateConnection(connectionString, timeoutSeconds))
                {
                    // Opening the connection is the whole test. The using block closes the
                    // connection straight away on success.
                    conn.Open();
                    error = null;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception counts as a failed test, and its message is handed back through
                // the out parameter.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 根据条码查询商品信息
        /// </summary>
        public static Product GetProductByBarcode(string barcode, string connectionString)
        {
            // With no connection string the method does not touch the database and returns null.
            if (string.IsNullOrEmpty(connectionString))
                return null;

            try
            {
                using (var conn = CreateConnection(connectionString))
                {
                    conn.Open();

                    // OdbcCommand binds '?' placeholders by position, so the name "@barcode" below
                    // is ignored and only the order in which parameters are added matters. The
                    // LEFT JOINs keep goods that have no unit or type row, and ISNULL turns the
                    // missing names into ''.
                    string sql = @"
                        SELECT GBarcode, GNameX, GRuler, GUnit, GClass,
                               GSalePrice, GLastPrice,
                               GHuiPrice, GHuiPriceCount,
                               GUpdateTime,
                               ISNULL(u.UName, '') AS UName,
                               ISNULL(t.RTypeName, '') AS RTypeName
                        FROM MS_GOODLIST g
                        LEFT JOIN MS_UNITLIST u ON g.GUnit = u.UNumCode
                        LEFT JOIN MS_GOODTYPELIST t ON g.GClass = t.RTypeCode
                        WHERE GBarcode = ?";

                    using (var cmd = new OdbcCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@barcode", barcode);
                        using (var reader = cmd.ExecuteReader())
                        {
                            // Only the first matching row is mapped. Further rows with the same
                            // barcode are ignored.
                            if (reader.Read())
                            {
                                return MapProductFromReader(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 查询失败时返回 null，由调用方处理
                Debug.WriteLine($"查询失败: {ex.Message}");
            }

            // Null stands for both "no such barcode" and "query failed". The two cases can be told
            // apart only in the Debug output.
            return null;
        }


        /// <summary>
        /// 获取本地图片数据库路径
        /// </summary>
        private static string GetLocalImageDbPath()
        {
            // 优先使用程序集目录，避免依赖当前工作目录。
            string assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolteTiaData.db");
            // The executable's base directory is checked first, then the current working
            // directory. For example, if the file exists only beside the working directory, that
            // path is returned, and if neither location has it, the result is null.
            if (File.Exists(assemblyPath))
            {
                return assemblyPath;
            }

            string currentDirPath = Path.Combine(Directory.GetCurrentDirectory(), "SolteTiaData.db");
            return File.Exists(currentDirPath) ? currentDirPath : null;
        }

        /// <summary>
        /// 从本地 LiteDB 读取图片
        /// </summary>
        public static byte[] GetImageFromLocalLiteDb(string barcode)
        {
            // Null or whitespace barcodes are rejected before any file access.
            if (string.IsNullOrWhiteSpace(barcode))
                return null;

            string dbPath = GetLocalImageDbPath();
            // Null from GetLocalImageDbPath means neither location held the file. The File.Exists
            // check runs again at this point.
            if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath))
                return null;

            try
            {
                // The store is opened read-only in shared mode with the password from
                // RuntimeSecrets. It is opened and disposed on every call, so looping over this
                // method reopens the file each time.
                using (var db = new LiteDatabase($"Filename={dbPath};Password={RuntimeSecrets.LiteDbPassword};ReadOnly=true;Connection=shared"))
                {
                    var storage = db.FileStorage;
                    // File ids are barcodes. The raw text is tried first, then the trimmed text,
                    // so " 690 " still finds a file stored as "690".
                    var fileInfo = storage.FindById(barcode) ?? storage.FindById(barcode.Trim());

                    // 如果直接ID查询失败，尝试查询所有文件
                    if (fileInfo == null)
                    {
                        // 尝试查找包含该ID的文件
                        var allFiles = storage.FindAll().Where(f =>
                            f.Id?.ToString().Trim() == barcode.Trim()).ToList();

                        // When both id lookups miss, the scan above lists every stored file and
                        // compares trimmed ids with the trimmed barcode. This finds ids stored
                        // with surrounding spaces. The comparison is case-sensitive, and the first
                        // match wins.
                        if (allFiles.Count > 0)
                        {
                            fileInfo = allFiles.First();
                        }
                    }

                    if (fileInfo != null)
                    {
                        using (var stream = new MemoryStream())
                        {
                            // The whole file content is copied into memory, and the full image
                            // bytes are returned.
                            fileInfo.CopyTo(stream);
                            return stream.ToArray();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[错误] 本地LiteDB异常: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// 根据条码从数据库获取商品图片（局域网数据库）
        /// </summary>
        public static byte[] GetProductImageByBarcode(string barcode, string connectionString)
        {
            // Only the connection string is checked here. A null barcode goes on to the query as
            // the parameter value.
            if (string.IsNullOrEmpty(connectionString))
                return null;

            try
            {
                using (var conn = CreateConnection(connectionString))
                {
                    conn.Open();

                    string sql = @"
                        SELECT ESPHOTO 
                        FROM MS_FU_GOODIMAGE 
                        WHERE ESID = ?";

                    using (var cmd = new OdbcCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@barcode", barcode);
                        using (var reader = cmd.ExecuteReader())
                        {
                            // DBNull is checked before the cast. If the column holds something
                            // other than binary data, the cast throws, and the catch below turns
                            // that into null.
                            if (reader.Read() && !reader.IsDBNull(0))
                            {
                                // 返回纯图片二进制数据（不压缩，保持原质量）
                                return (byte[])reader["ESPHOTO"];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"图片查询失败: {ex.Message}");
            }

            return null;
        }


        /// <summary>
        /// 根据条码查询商品信息（包含图片）
        /// </summary>
        public static Product GetProductWithImageByBarcode(string barcode, string connectionString)
        {
            // A null, empty or all-space barcode ends the lookup. Otherwise the untrimmed barcode
            // is what every query below receives.
            if (string.IsNullOrEmpty(barcode?.Trim()))
            {
                return null;
            }

            // 首先查询商品基本信息
            Product product = null;
            // Without a connection string the product stays null, so the method returns null
            // before reaching LiteDB. The local image store is never used on its own here.
            if (!string.IsNullOrEmpty(connectionString))
            {
                try
                {
                    using (var conn = CreateConnection(connectionString))
                    {
                        conn.Open();

                        string sql = @"
                    SELECT GBarcode, GNameX, GRuler, GUnit, GClass,
                        GSalePrice, GLastPrice,
                        GHuiPrice, GHuiPriceCount,
                        GUpdateTime,
                        ISNULL(u.UName, '') AS UName,
                        ISNULL(t.RTypeName, '') AS RTypeName
                    FROM MS_GOODLIST g
                    LEFT JOIN MS_UNITLIST u ON g.GUnit = u.UNumCode
                    LEFT JOIN MS_GOODTYPELIST t ON g.GClass = t.RTypeCode
                    WHERE GBarcode = ?";

                        using (var cmd = new OdbcCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@barcode", barcode);
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    product = MapProductFromReader(reader);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"查询商品信息失败: {ex.Message}");
                }
            }

            // A barcode missing from the catalog, or a failed catalog query, ends the method with
            // no image or promotion lookups.
            if (product == null)
            {
                return null;
            }

            // 查询局域网图片状态并立即获取图片数据
            bool hasLanImage = false;
            // A second connection is opened for the image. The connection from the catalog query
            // has already been disposed.
            byte[] imageDataFromLan = null;
            if (!string.IsNullOrEmpty(connectionString))
            {
                try
                {
                    using (var conn = CreateConnection(connectionString))
                    {
                        conn.Open();

                        string sql = "SELECT ESPHOTO FROM MS_FU_GOODIMAGE WHERE ESID = ?";
                        using (var cmd = new OdbcCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@barcode", barcode);
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.Read() && !reader.IsDBNull(0))
                                {
                                    imageDataFromLan = (byte[])reader["ESPHOTO"];
                                }
                            }
                        }
                    }

                    // An empty byte array counts as no LAN image, so the local store is tried
                    // next, just as it is for a missing row.
                    if (imageDataFromLan != null && imageDataFromLan.Length > 0)
                    {
                        hasLanImage = true;
                        // Images from the LAN are labelled image/jpeg without looking at the
                        // bytes.
                        product.ImageMimeType = "image/jpeg";
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"图片状态查询失败: {ex.Message}");
                }
            }

            product.HasLanImage = hasLanImage;

            // 如果局域网没图片，立即查询本地缓存
            byte[] imageDataFromLocal = null;
            if (!hasLanImage)
            {
                try
                {
                    // GetImageFromLocalLiteDb already catches its own errors and returns null.
                    // This try covers anything that escapes it.
                    imageDataFromLocal = GetImageFromLocalLiteDb(barcode);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"本地图片查询异常: {ex.Message}");
                }

                if (imageDataFromLocal != null && imageDataFromLocal.Length > 0)
                {
                    product.HasLocalImage = true;
                    // Local images are labelled image/webp, which replaces nothing because this
                    // branch runs only when there is no LAN image.
                    product.ImageMimeType = "image/webp";
                }
            }

            // 优先使用局域网图片，没有则使用本地缓存
            product.ImageData = hasLanImage ? imageDataFromLan : imageDataFromLocal;
            // The LAN image is used when present, otherwise the local one. HasLocalImage is only
            // ever set to true here, so when the local store misses it keeps the value the Product
            // already had.
            product.HasImage = product.HasLanImage || product.HasLocalImage;

            // 赠送优惠查询（单条查询场景，如额外搜索的商品）
            product.PromotionTiers = GetPromotionTiers(barcode, connectionString);

            // The PromotionTiers assigned above is never null. GetPromotionTiers returns an empty
            // list when there is no row, no positive tier or an error.
            return product;
        }

        /// <summary>
        /// 从 IDataReader 映射商品数据
        /// </summary>
        private static Product MapProductFromReader(IDataReader reader)
        {
            // String columns go through TryGetString, so columns that are absent become "", as
            // UName and RTypeName are in GetAllProducts' fallback query. The numeric columns are
            // read directly by name, so a query without them makes the reader throw. Unit takes
            // the joined UName text, not the GUnit code, and NULL prices and counts become 0.
            return new Product
            {
                Barcode = TryGetString(reader, "GBarcode"),
                Name = TryGetString(reader, "GNameX"),
                Spec = TryGetString(reader, "GRuler"),
                Unit = TryGetString(reader, "UName"),
                ClassCode = TryGetString(reader, "GClass"),
                TypeName = TryGetString(reader, "RTypeName"),
                SalePrice = reader["GSalePrice"] != DBNull.Value
                    ? Convert.ToDecimal(reader["GSalePrice"])
                    : 0m,
                LastPrice = reader["GLastPrice"] != DBNull.Value
                    ? Convert.ToDecimal(reader["GLastPrice"])
                    : 0m,
                HuiPrice = reader["GHuiPrice"] != DBNull.Value
                    ? Convert.ToDecimal(reader["GHuiPrice"])
                    : 0m,
                HuiCount = reader["GHuiPriceCount"] != DBNull.Value
                    ? Convert.ToInt32(reader["GHuiPriceCount"])
                    : 0,
                GUpdateTime = TryGetDateTime(reader, "GUpdateTime")
            };
        }

        /// <summary>
        /// 读取字符串列，列不存在或为空时返回空字符串
        /// </summary>
        private static string TryGetString(IDataReader reader, string columnName)
        {
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                // Values are trimmed, so a fixed-width value such as "6901234   " comes back as
                // "6901234". NULL becomes "".
                return reader.IsDBNull(ordinal) ? "" : reader.GetValue(ordinal).ToString().Trim();
            }
            catch (IndexOutOfRangeException)
            {
                // Only a missing column, for which GetOrdinal throws IndexOutOfRangeException, is
                // absorbed here. Any other reader error reaches the caller.
                return "";
            }
        }

        /// <summary>
        /// 读取时间列，列不存在或为空时返回 DateTime.MinValue
        /// </summary>
        private static DateTime TryGetDateTime(IDataReader reader, string columnName)
        {
            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                // NULL becomes DateTime.MinValue. A value that is not a date makes GetDateTime
                // throw InvalidCastException, which is not caught here.
                return reader.IsDBNull(ordinal) ? DateTime.MinValue : reader.GetDateTime(ordinal);
            }
            catch (IndexOutOfRangeException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// 获取所有商品（用于批量测试/生成）
        /// </summary>
        public static List<Product> GetAllProducts(string connectionString)
        {
            // The method returns an empty list, not null, when there is no connection string, and
            // it records no timing in that case.
            var products = new List<Product>();
            if (string.IsNullOrEmpty(connectionString))
                return products;

            var totalWatch = Stopwatch.StartNew();
            // These tick counters add up across both attempts, because the two local functions
            // capture them. A fallback run therefore reports the time of the failed first attempt
            // plus the retry.
            long connectionTicks = 0;
            long executeTicks = 0;
            long readTicks = 0;
            long mappingTicks = 0;

            // ReadRows appends to the captured products list and adds its elapsed ticks to the
            // captured counters. Each call opens and disposes its own connection.
            void ReadRows(string query)
            {
                using (var conn = CreateConnection(connectionString))
                {
                    // Timestamps bracket only Open, so connectionMs measures connection setup
                    // apart from query execution.
                    long stageStarted = Stopwatch.GetTimestamp();
                    conn.Open();
                    connectionTicks += Stopwatch.GetTimestamp() - stageStarted;

                    using (var cmd = new OdbcCommand(query, conn))
                    {
                        stageStarted = Stopwatch.GetTimestamp();
                        using (var reader = cmd.ExecuteReader())
                        {
                            executeTicks += Stopwatch.GetTimestamp() - stageStarted;
                            // Read and mapping are timed one row at a time, so rowReadMs and mapMs
                            // separate fetching from object construction.
                            while (true)
                            {
                                stageStarted = Stopwatch.GetTimestamp();
                                bool hasRow = reader.Read();
                                readTicks += Stopwatch.GetTimestamp() - stageStarted;
                                if (!hasRow)
                                {
                                    break;
                                }

                                stageStarted = Stopwatch.GetTimestamp();
                                Product product = MapProductFromReader(reader);
                                mappingTicks += Stopwatch.GetTimestamp() - stageStarted;
                                products.Add(product);
                            }
                        }
                    }
                }
            }

            void RecordCatalogRead(bool fallback)
            {
                totalWatch.Stop();
                // Raw ticks are converted to milliseconds. For example, with a Frequency of
                // 10,000,000, one tick is 0.0001 ms, so 25,000 ticks give 2.5 ms, written with the
                // invariant culture as "2.5".
                double millisecondsPerTick = 1000.0 / Stopwatch.Frequency;
                PerformanceDiagnostics.Record(
                    "database.catalog.legacy",
                    totalWatch.ElapsedMilliseconds,
                    null,
                    "count=" + products.Count
                    + " connectionMs=" + (connectionTicks * millisecondsPerTick).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
                    + " executeMs=" + (executeTicks * millisecondsPerTick).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
                    + " rowReadMs=" + (readTicks * millisecondsPerTick).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
                    + " mapMs=" + (mappingTicks * millisecondsPerTick).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
                    + " fallback=" + (fallback ? "true" : "false"));
            }

            // The first query orders rows newest first by GUpdateTime and includes the joined unit
            // and type names.
            string query = @"
                SELECT GBarcode, GNameX, GRuler, GUnit, GClass,
                       GSalePrice, GLastPrice, GHuiPrice, GHuiPriceCount,
                       GUpdateTime,
                       ISNULL(u.UName, '') AS UName,
                       ISNULL(t.RTypeName, '') AS RTypeName
                FROM MS_GOODLIST g
                LEFT JOIN MS_UNITLIST u ON g.GUnit = u.UNumCode
                LEFT JOIN MS_GOODTYPELIST t ON g.GClass = t.RTypeCode
                ORDER BY GUpdateTime DESC";

            try
            {
                ReadRows(query);
                RecordCatalogRead(false);
                return products;
            }
            catch (Exception)
            {
                // 如果带单位中文名的查询失败，尝试不带中文名的查询
                products.Clear();
                // products.Clear() above removes any rows the failed attempt had already added, so
                // the retry does not duplicate them. The fallback query drops the joins, which
                // leaves Unit and TypeName empty through TryGetString.
                query = @"
                    SELECT GBarcode, GNameX, GRuler, GUnit, GClass,
                           GSalePrice, GLastPrice, GHuiPrice, GHuiPriceCount,
                           GUpdateTime
                    FROM MS_GOODLIST
                    ORDER BY GUpdateTime DESC";

                try
                {
                    ReadRows(query);
                }
                catch (Exception ex)
                {
                    // Timing is recorded even when both queries fail. The second error is then
                    // wrapped with the original kept as InnerException, so callers of this method
                    // must handle exceptions, unlike the other readers here.
                    RecordCatalogRead(true);
                    throw new Exception("无法加载商品数据: " + ex.Message, ex);
                }
            }

            // Reaching this point means the fallback query succeeded, so fallback=true is
            // recorded.
            RecordCatalogRead(true);
            return products;
        }


        /// <summary>
        /// 获取最大更新时间
        /// </summary>
        public static DateTime GetMaxUpdateTime(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return DateTime.MinValue;

            try
            {
                using (var conn = CreateConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new OdbcCommand("SELECT MAX(GUpdateTime) FROM MS_GOODLIST", conn))
                    {
                        object result = cmd.ExecuteScalar();
                        // MAX over an empty table returns NULL, which arrives as DBNull and falls
                        // through to DateTime.MinValue.
                        if (result != null && result != DBNull.Value)
                            return Convert.ToDateTime(result);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"获取更新时间失败: {ex.Message}");
            }

            // DateTime.MinValue means no connection string, an empty table or an error.
            return DateTime.MinValue;
        }

        /// <summary>
        /// 获取商品数量
        /// </summary>
        public static int GetProductCount(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return 0;

            try
            {
                using (var conn = CreateConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new OdbcCommand("SELECT COUNT(*) FROM MS_GOODLIST", conn))
                    {
                        object result = cmd.ExecuteScalar();
                        // A NULL scalar becomes 0. Convert.ToInt32 handles the boxed integer type
                        // the driver returns.
                        return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"获取商品数量失败: {ex.Message}");
            }
            // A count of 0 is also what a failed connection or query gives, so it does not by
            // itself prove the table is empty.
            return 0;
        }

        public static async Task<ConnectionTestResult> TestConnectionAsync(
            string connectionString,
            int timeoutSeconds = DefaultConnectionTimeoutSeconds)
        {
            if (string.IsNullOrEmpty(connectionString))
                return ConnectionTestResult.Failed("连接字符串为空");
            // An empty string gives a failed result, but a zero or negative timeout throws. The
            // timeout is checked second, so an empty string with a bad timeout still returns
            // Failed.
            if (timeoutSeconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(timeoutSeconds));

            // The blocking test runs on a thread-pool thread. TestConnection catches every
            // exception, so this task always finishes with a result and never faults.
            var connectionTask = Task.Run(() =>
            {
                string error;
                return TestConnection(connectionString, out error, timeoutSeconds)
                    ? ConnectionTestResult.Connected()
                    : ConnectionTestResult.Failed(error);
            });
            // The watchdog uses the same number of seconds as the driver's ConnectionTimeout, so
            // whichever fires first decides whether TimedOut is reported.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));
            var completedTask = await Task.WhenAny(connectionTask, timeoutTask).ConfigureAwait(false);
            // When the timer wins, the connection task keeps running in the background. Its result
            // is discarded, and its connection is disposed when that task ends.
            if (completedTask != connectionTask)
            {
                return ConnectionTestResult.Failed(
                    string.Format("连接超过 {0} 秒未响应", timeoutSeconds),
                    true);
            }
            // The connection task has already finished at this point, so this await only unwraps
            // its result.
            return await connectionTask.ConfigureAwait(false);
        }

        private static OdbcConnection CreateConnection(
            string connectionString,
            int timeoutSeconds = DefaultConnectionTimeoutSeconds)
        {
            // The connection is returned unopened. Each caller opens it and disposes it with a
            // using block.
            return new OdbcConnection(connectionString) { ConnectionTimeout = timeoutSeconds };
        }

        /// <summary>
        /// 为商品列表批量检测图片是否存在（局域网+本地）
        /// </summary>
        public static void DetectImageStatusForRows(List<Product> products, string connectionString)
        {
            // A null or empty list is left as it is, and the promotion step is skipped too.
            if (products == null || products.Count == 0)
                return;

            bool hasLanConnection = !string.IsNullOrEmpty(connectionString);
            string dbPath = GetLocalImageDbPath();
            bool hasLiteDb = (!string.IsNullOrEmpty(dbPath) && File.Exists(dbPath));

            // With neither source available the method returns early, leaving every flag
            // unchanged, including ImageDetectionAttempted.
            if (!hasLanConnection && !hasLiteDb)
                return;

            // 批量打开一个 LiteDB 实例用于批量查询
            LiteDatabase dbInstance = null;
            // One LiteDB instance serves the whole batch. If it cannot be opened, the local checks
            // are turned off and the LAN checks still run.
            if (hasLiteDb)
            {
                try
                {
                    dbInstance = new LiteDatabase($"Filename={dbPath};Password={RuntimeSecrets.LiteDbPassword};ReadOnly=true;Connection=shared");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[错误] 本地LiteDB打开失败: {ex.Message}");
                    hasLiteDb = false;
                }
            }

            try
            {
                // storage is null when there is no local store. The null check further down relies
                // on this.
                var storage = dbInstance?.FileStorage;

                foreach (var product in products)
                {
                    // Cache keys use the trimmed barcode. Products with an empty barcode are
                    // skipped completely and do not get ImageDetectionAttempted set.
                    string barcode = product.Barcode?.Trim();
                    if (string.IsNullOrEmpty(barcode))
                        continue;

                    // 检测局域网图片（使用缓存）
                    if (hasLanConnection)
                    {
                        // The LAN query for a barcode not yet cached runs while the lock is held,
                        // so other code that uses the caches waits for that query to finish.
                        lock (CacheLock)
                        {
                            if (LanImageCache.Contains(barcode))
                            {
                                product.HasLanImage = true;
                            }
                            else if (LanImageNotFoundCache.Contains(barcode))
                            {
                                product.HasLanImage = false;
                            }
                            else
                            {
                                try
                                {
                                    // CheckLanImageExistsNoCache returns false on any error. A
                                    // failed connection therefore puts the barcode in the
                                    // not-found cache, and it stays there until ClearImageCaches
                                    // runs.
                                    bool exists = CheckLanImageExistsNoCache(barcode, connectionString);
                                    if (exists)
                                        LanImageCache.Add(barcode);
                                    else
                                        LanImageNotFoundCache.Add(barcode);
                                    product.HasLanImage = exists;
                                }
                                catch
                                {
                                    product.HasLanImage = false;
                                }
                            }
                        }
                    }

                    // 检测本地图片（使用缓存）
                    if (hasLiteDb && storage != null)
                    {
                        lock (CacheLock)
                        {
                            if (LiteImageCache.Contains(barcode))
                            {
                                product.HasLocalImage = true;
                            }
                            else if (LiteImageNotFoundCache.Contains(barcode))
                            {
                                product.HasLocalImage = false;
                            }
                            else
                            {
                                try
                                {
                                    // The check looks up the file id, just as
                                    // CheckLocalImageExists does. The trimmed-id scan that
                                    // GetImageFromLocalLiteDb falls back to is not performed here.
                                    bool exists = storage.Exists(barcode) || storage.Exists(barcode.Trim());
                                    if (exists)
                                        LiteImageCache.Add(barcode);
                                    else
                                        LiteImageNotFoundCache.Add(barcode);
                                    product.HasLocalImage = exists;
                                }
                                catch
                                {
                                    // An error in the local check reports no local image. The
                                    // barcode is not added to either Lite cache, so the next call
                                    // checks again.
                                    product.HasLocalImage = false;
                                }
                            }
                        }
                    }

                    // When only one source is available, the flag for the other source keeps the
                    // value it had before this call.
                    product.HasImage = product.HasLanImage || product.HasLocalImage;
                    product.ImageDetectionAttempted = true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"批量图片检测异常: {ex.Message}");
            }
            finally
            {
                // The LiteDB instance is disposed even if the loop throws. Disposing a null
                // instance is skipped through the null-conditional call.
                dbInstance?.Dispose();
            }

            // ====== 批量检测赠送优惠（仅局域网）=====
            if (hasLanConnection)
            {
                try
                {
                    // Promotions are loaded after the image loop finishes, whether or not that
                    // loop threw, and only when a LAN connection string is present.
                    BatchDetectPromotions(products, connectionString);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"批量赠送检测异常: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 不带缓存的局域网图片存在性检测（缓存由调用方管理）
        /// </summary>
        private static bool CheckLanImageExistsNoCache(string barcode, string connectionString)
        {
            try
            {
                using (var conn = CreateConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new OdbcCommand("SELECT ESPHOTO FROM MS_FU_GOODIMAGE WHERE ESID = ?", conn))
                    {
                        cmd.Parameters.AddWithValue("@barcode", barcode);
                        object result = cmd.ExecuteScalar();
                        // ExecuteScalar returns the first column of the first row. The as-cast
                        // rejects values that are not binary, and an empty array counts as no
                        // image.
                        return result != null
                            && result != DBNull.Value
                            && (result as byte[]) != null
                            && (result as byte[]).Length > 0;
                    }
                }
            }
            catch
            {
                // Any failure, whether at connect or at query, is reported as "no image". The
                // caller cannot tell the two apart.
                return false;
            }
        }

        /// <summary>
        /// 批量检测商品图片状态（局域网+本地）
        /// </summary>
        public static void BatchDetectImageStatus(List<Product> products, string connectionString)
        {
            if (products == null || products.Count == 0)
                return;

            bool hasLanConnection = !string.IsNullOrEmpty(connectionString);

            string dbPath = GetLocalImageDbPath();
            bool hasLiteDb = (!string.IsNullOrEmpty(dbPath) && File.Exists(dbPath));

            if (!hasLanConnection && !hasLiteDb)
                return;

            // 批量检测本地LiteDB图片
            Dictionary<string, bool> localImageMap = null;
            // This batch path does not read or fill the static caches, so every call queries both
            // sources again.
            if (hasLiteDb)
            {
                localImageMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (var db = new LiteDatabase($"Filename={dbPath};Password={RuntimeSecrets.LiteDbPassword};ReadOnly=true;Connection=shared"))
                    {
                        var storage = db.FileStorage;
                        // All file metadata is loaded once, and each product then scans that list,
                        // comparing trimmed ids case-insensitively. The cost grows with the number
                        // of products multiplied by the number of stored files.
                        var allFiles = storage.FindAll().ToList();

                        foreach (var product in products)
                        {
                            string barcode = product.Barcode?.Trim();
                            if (string.IsNullOrEmpty(barcode))
                                continue;

                            // 检查是否存在(Id可能为null所以需要处理)
                            bool exists = allFiles.Any(f =>
                                string.Equals(f.Id?.ToString().Trim(), barcode, StringComparison.OrdinalIgnoreCase));
                            localImageMap[barcode] = exists;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // When the store fails partway through, the map holds only the barcodes
                    // already checked. The other products keep their previous HasLocalImage.
                    Debug.WriteLine($"[错误] 本地LiteDB批量检测失败: {ex.Message}");
                }
            }

            // 批量检测数据库图片
            if (hasLanConnection)
            {
                // Each product opens and disposes its own connection for its LAN image query.
                foreach (var product in products)
                {
                    string barcode = product.Barcode?.Trim();
                    if (string.IsNullOrEmpty(barcode))
                        continue;

                    try
                    {
                        using (var conn = CreateConnection(connectionString))
                        {
                            conn.Open();

                            string sql = "SELECT ESPHOTO FROM MS_FU_GOODIMAGE WHERE ESID = ?";
                            using (var cmd = new OdbcCommand(sql, conn))
                            {
                                cmd.Parameters.AddWithValue("@barcode", barcode);
                                object result = cmd.ExecuteScalar();
                                product.HasLanImage = result != null
                                    && result != DBNull.Value
                                    && (result as byte[]) != null
                                    && (result as byte[]).Length > 0;
                            }
                        }
                    }
                    catch
                    {
                        // Any failure sets HasLanImage to false for that product, and the loop
                        // moves on to the next one.
                        product.HasLanImage = false;
                    }
                }
            }

            // 合并结果
            foreach (var product in products)
            {
                // This merge loop runs after both detections. BatchDetectPromotions is then called
                // even when the connection string is empty, and it returns at once in that case.
                string barcode = product.Barcode?.Trim();
                if (string.IsNullOrEmpty(barcode))
                    continue;

                // Products missing from the map keep their existing HasLocalImage, so an earlier
                // true is not cleared.
                if (localImageMap != null && localImageMap.TryGetValue(barcode, out bool hasLocal))
                    product.HasLocalImage = hasLocal;

                product.HasImage = product.HasLanImage || product.HasLocalImage;
            }

            // ====== 批量检测赠送优惠 ======
            BatchDetectPromotions(products, connectionString);
        }
        /// <summary>
        /// 检查商品是否有图片
        /// </summary>
        public static bool CheckLanImageExists(string barcode, string connectionString)
        {
            // Both arguments are required. The barcode is sent untrimmed, unlike in the batch
            // methods.
            if (string.IsNullOrEmpty(barcode) || string.IsNullOrEmpty(connectionString))
                return false;

            try
            {
                using (var conn = CreateConnection(connectionString))
                {
                    conn.Open();

                    string sql = "SELECT ESPHOTO FROM MS_FU_GOODIMAGE WHERE ESID = ?";
                    using (var cmd = new OdbcCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@barcode", barcode);
                        object result = cmd.ExecuteScalar();
                        // Only a non-empty byte array counts as an image. NULL, a missing row and
                        // other column types all return false.
                        return result != null && result != DBNull.Value && (result as byte[]) != null && (result as byte[]).Length > 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 检查本地图片数据库是否存在
        /// </summary>
        public static bool CheckLocalImageExists(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
                return false;

            string dbPath = GetLocalImageDbPath();
            if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath))
                return false;

            try
            {
                using (var db = new LiteDatabase($"Filename={dbPath};Password={RuntimeSecrets.LiteDbPassword};ReadOnly=true;Connection=shared"))
                {
                    var storage = db.FileStorage;
                    // The file id is looked up as given and then trimmed. The full-list scan used
                    // by GetImageFromLocalLiteDb is not done here, so an id stored with
                    // surrounding spaces can be found there but not here.
                    return storage.Exists(barcode) || storage.Exists(barcode.Trim());
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 从局域网数据库获取单个商品的赠送优惠梯度
        /// </summary>
        public static List<PromotionTier> GetPromotionTiers(string barcode, string connectionString)
        {
            // The list is never null. It stays empty for a blank barcode, a missing connection
            // string, no matching row or an error.
            var list = new List<PromotionTier>();
            if (string.IsNullOrWhiteSpace(barcode) || string.IsNullOrEmpty(connectionString))
                return list;

            try
            {
                using (var conn = CreateConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new OdbcCommand(
                        "SELECT MDSALECOUNT1, MDSALEMONEY1, MDSALECOUNT2, MDSALEMONEY2, MDSALECOUNT3, MDSALEMONEY3, MDSALECOUNT4, MDSALEMONEY4, MDSALECOUNT5, MDSALEMONEY5, MDSALECOUNT6, MDSALEMONEY6 FROM MS_SALE_CXTABLEDING WHERE CBARCODE = ?", conn))
                    {
                        cmd.Parameters.AddWithValue("@barcode", barcode);
                        using (var reader = cmd.ExecuteReader())
                        {
                            // Only the first promotion row for the barcode is read.
                            if (reader.Read())
                            {
                                // There are six fixed count/price column pairs, read in order. A
                                // pair becomes a tier only when both values are positive. For
                                // example, COUNT1=3 with MONEY1=10.00 and COUNT2=0 gives the
                                // single tier {Count=3, Price=10.00}.
                                for (int i = 1; i <= 6; i++)
                                {
                                    int count = reader[string.Format("MDSALECOUNT{0}", i)] != DBNull.Value
                                        ? Convert.ToInt32(reader[string.Format("MDSALECOUNT{0}", i)]) : 0;
                                    decimal price = reader[string.Format("MDSALEMONEY{0}", i)] != DBNull.Value
                                        ? Convert.ToDecimal(reader[string.Format("MDSALEMONEY{0}", i)]) : 0m;
                                    if (count > 0 && price > 0)
                                    {
                                        list.Add(new PromotionTier { Count = count, Price = price });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[DbHelper.GetPromotionTiers] 查询失败: {ex.Message}");
            }

            return list;
        }

        /// <summary>
        /// 为一批商品批量检测赠送优惠（仅查局域网 MS_SALE_CXTABLEDING）
        /// </summary>
        public static void BatchDetectPromotions(List<Product> products, string connectionString)
        {
            // Nothing is done without a LAN connection string. This also covers the call at the
            // end of BatchDetectImageStatus.
            if (products == null || products.Count == 0 || string.IsNullOrEmpty(connectionString))
                return;

            int successCount = 0;
            int failCount = 0;

            try
            {
                // One connection serves the whole batch. If it fails to open, the outer catch logs
                // the error and no product is updated.
                using (var conn = CreateConnection(connectionString))
                {
                    conn.Open();

                    foreach (var product in products)
                    {
                        string barcode = product.Barcode?.Trim();
                        if (string.IsNullOrEmpty(barcode)) continue;

                        // The try around each product means one product's failure is counted and
                        // the loop goes on with the next.
                        try
                        {
                            string sql = "SELECT MDSALECOUNT1, MDSALEMONEY1, MDSALECOUNT2, MDSALEMONEY2, MDSALECOUNT3, MDSALEMONEY3, MDSALECOUNT4, MDSALEMONEY4, MDSALECOUNT5, MDSALEMONEY5, MDSALECOUNT6, MDSALEMONEY6 FROM MS_SALE_CXTABLEDING WHERE CBARCODE = ?";
                            using (var promoCmd = new OdbcCommand(sql, conn))
                            {
                                promoCmd.Parameters.Clear();
                                promoCmd.Parameters.AddWithValue("@barcode", barcode);
                                using (var promoReader = promoCmd.ExecuteReader())
                                {
                                    bool hasData = promoReader.Read();
                                    // With no row, PromotionTiers keeps whatever it held before.
                                    // With a row, it is replaced by a new list, which can be empty
                                    // if no pair is positive.
                                    if (hasData)
                                    {
                                        product.PromotionTiers = new List<PromotionTier>();
                                        for (int i = 1; i <= 6; i++)
                                        {
                                            int count = promoReader[string.Format("MDSALECOUNT{0}", i)] != DBNull.Value
                                                ? Convert.ToInt32(promoReader[string.Format("MDSALECOUNT{0}", i)]) : 0;
                                            decimal price = promoReader[string.Format("MDSALEMONEY{0}", i)] != DBNull.Value
                                                ? Convert.ToDecimal(promoReader[string.Format("MDSALEMONEY{0}", i)]) : 0m;
                                            if (count > 0 && price > 0)
                                            {
                                                product.PromotionTiers.Add(new PromotionTier { Count = count, Price = price });
                                            }
                                        }
                                        // successCount counts products with at least one tier, and
                                        // failCount counts only exceptions. Products with no row,
                                        // or with a row but no positive tiers, are counted in
                                        // neither.
                                        if (product.PromotionTiers.Count > 0) successCount++;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            failCount++;
                            Debug.WriteLine($"[DbHelper.BatchPromo] {barcode}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[DbHelper.BatchDetectPromotions] 异常: {ex.Message}");
            }
            // The summary is logged even after an outer exception, in which case both counts may
            // be zero.
            Debug.WriteLine($"[DbHelper.BatchDetectPromotions] 有赠送:{successCount}, 无/失败:{failCount}");
        }

        /// <summary>
        /// 从局域网数据库直接获取图片
        /// </summary>
        public static byte[] GetImageFromLan(string barcode, string connectionString)
        {
            // A null or whitespace barcode, or a missing connection string, returns null without
            // touching the database.
            if (string.IsNullOrWhiteSpace(barcode) || string.IsNullOrEmpty(connectionString))
                return null;

            try
            {
                using (var conn = CreateConnection(connectionString))
                {
                    conn.Open();

                    string sql = "SELECT ESPHOTO FROM MS_FU_GOODIMAGE WHERE ESID = ?";
                    using (var cmd = new OdbcCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@barcode", barcode);
                        using (var reader = cmd.ExecuteReader())
                        {
                            // The DBNull check uses ordinal 0, and the value is then read by name.
                            // Both refer to the same single selected column.
                            if (reader.Read() && !reader.IsDBNull(0))
                            {
                                return (byte[])reader["ESPHOTO"];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"局域网图片查询失败: {ex.Message}");
            }

            // Null covers a missing row, a NULL image and a query failure alike.
            return null;
        }
    }
}
