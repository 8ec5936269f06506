/*
 * Reads and writes product and category records held in two SQLite files: an official file found
 * near the application, and a per-user file under local application data, which is the only one
 * new records go into. Every read first calls EnsureOptimized, which tries to index the official
 * file, creates the user schema, and copies official rows marked USER into the user file when
 * their barcode is missing there. Product reads merge both files by trimmed barcode, and a user
 * row replaces an official row with the same key. Reads open read-only connections and build their
 * SELECT from the columns a file actually has, so files without update_date or spec_text still
 * load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Data.Common;

namespace WPFPasterEditor
{
    /// <summary>
    /// Holds only the two file paths and no open connection; every operation opens its own
    /// connection and disposes it before returning.
    /// </summary>
    public class PrinoroProductService
    {
        /// <summary>
        /// NormalizeServerDisplay returns this text for any recognised server name; with its emoji
        /// prefix stripped, it is one of the two names IsPrinoroServer accepts.
        /// </summary>
        public const string ServerDisplayName = "🗄️ 逸辰数据库";
        /// <summary>
        /// FindOfficialDatabasePath searches for this file name in up to five directories from each
        /// of its two start points.
        /// </summary>
        public const string DatabaseFileName = "poster_products.sqlite";
        public const string UserDatabaseFileName = "user_products.sqlite";

        /// <summary>
        /// This path may name a file that does not exist, because FindOfficialDatabasePath falls
        /// back to a path that was never found; each reader checks File.Exists before opening it.
        /// </summary>
        private readonly string _officialDbPath;
        /// <summary>
        /// The folder and the file behind this path are created on demand by EnsureUserDatabase.
        /// </summary>
        private readonly string _userDbPath;

        /// <summary>
        /// Both paths are resolved here, at construction; no file is opened or created until a
        /// method needs one.
        /// </summary>
        public PrinoroProductService()
            : this(FindOfficialDatabasePath(), FindUserDatabasePath())
        {
        }

        public PrinoroProductService(string dbPath)
            : this(dbPath, FindUserDatabasePath())
        {
        }

        /// <summary>
        /// No check is made here. A blank official path makes OfficialDbExists false. The user path
        /// must name a file inside a directory, because EnsureUserDatabase creates that directory
        /// and opens the file for writing.
        /// </summary>
        public PrinoroProductService(string officialDbPath, string userDbPath)
        {
            _officialDbPath = officialDbPath;
            _userDbPath = userDbPath;
        }

        public string DatabasePath
        {
            get { return _officialDbPath; }
        }

        public string OfficialDatabasePath
        {
            get { return _officialDbPath; }
        }

        public string UserDatabasePath
        {
            get { return _userDbPath; }
        }

        /// <summary>
        /// Looks only at the official file; HasAnyDatabase covers either file.
        /// </summary>
        public bool DbExists
        {
            get { return OfficialDbExists; }
        }

        public bool OfficialDbExists
        {
            // The file system is queried on every read of the property, so the answer follows
            // files that appear or disappear later.
            get { return !string.IsNullOrWhiteSpace(_officialDbPath) && File.Exists(_officialDbPath); }
        }

        public bool UserDbExists
        {
            get { return !string.IsNullOrWhiteSpace(_userDbPath) && File.Exists(_userDbPath); }
        }

        public bool HasAnyDatabase
        {
            get { return OfficialDbExists || UserDbExists; }
        }

        /// <summary>
        /// Strips the known emoji prefixes and compares the rest, case-sensitively, with two fixed
        /// names, so "⚫ 离线模式" matches but the same text with an unknown prefix does not.
        /// </summary>
        public static bool IsPrinoroServer(string serverDisplay)
        {
            if (string.IsNullOrWhiteSpace(serverDisplay))
                return false;

            string clean = CleanServerName(serverDisplay);
            return clean == "逸辰数据库" || clean == "离线模式";
        }

        /// <summary>
        /// Text that does not match, including null or blank text, is returned unchanged.
        /// </summary>
        public static string NormalizeServerDisplay(string serverDisplay)
        {
            return IsPrinoroServer(serverDisplay) ? ServerDisplayName : serverDisplay;
        }

        /// <summary>
        /// EnsureOptimized runs first, so the user schema exists and any USER rows from the
        /// official file have already been copied before anything is read.
        /// </summary>
        public List<Product> GetAllProducts()
        {
            EnsureOptimized();
            if (!HasAnyDatabase)
                return new List<Product>();

            // Official rows go in first and user rows second, so a user row overwrites an official
            // one with the same key. The key is the trimmed barcode compared case-insensitively,
            // so "ABC " and "abc" collapse into one entry, the user's. Rows with blank barcodes
            // are dropped.
            Dictionary<string, Product> merged = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
            foreach (Product product in ReadProductsFromDatabase(_officialDbPath))
            {
                if (!string.IsNullOrWhiteSpace(product.Barcode))
                    merged[product.Barcode.Trim()] = product;
            }

            foreach (Product product in ReadProductsFromDatabase(_userDbPath))
            {
                if (!string.IsNullOrWhiteSpace(product.Barcode))
                    merged[product.Barcode.Trim()] = product;
            }

            // This sort replaces the per-file SQL order. Newest GUpdateTime comes first, and a
            // time that failed to parse is DateTime.MinValue, so it sorts last. Ties are ordered
            // by category and then by name, ignoring case.
            return merged.Values
                .OrderByDescending(p => p.GUpdateTime)
                .ThenBy(p => p.TypeName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Null becomes empty and the text is trimmed. Empty input returns false without opening
        /// either file; otherwise the official file is queried first and the user file only if
        /// needed.
        /// </summary>
        public bool BarcodeExists(string barcode)
        {
            barcode = (barcode ?? "").Trim();
            if (barcode.Length == 0)
                return false;

            return BarcodeExistsInDatabase(_officialDbPath, barcode) || BarcodeExistsInDatabase(_userDbPath, barcode);
        }

        public bool OfficialBarcodeExists(string barcode)
        {
            barcode = (barcode ?? "").Trim();
            return barcode.Length > 0 && BarcodeExistsInDatabase(_officialDbPath, barcode);
        }

        public bool UserBarcodeExists(string barcode)
        {
            barcode = (barcode ?? "").Trim();
            return barcode.Length > 0 && BarcodeExistsInDatabase(_userDbPath, barcode);
        }

        /// <summary>
        /// Official values are added before user values. SortedSet keeps the first spelling it sees
        /// and ignores later case-only variants, so "Drinks" from the official file hides "drinks"
        /// from the user file.
        /// </summary>
        public List<string> GetCategories()
        {
            EnsureOptimized();
            if (!HasAnyDatabase)
                return new List<string>();

            SortedSet<string> categories = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            AddCategoriesFromDatabase(categories, _officialDbPath);
            AddCategoriesFromDatabase(categories, _userDbPath);
            return categories.ToList();
        }

        /// <summary>
        /// The name is the table's primary key, and INSERT OR IGNORE makes repeating an existing
        /// name a no-op rather than an error.
        /// </summary>
        public void AddCategory(string category)
        {
            category = (category ?? "").Trim();
            if (category.Length == 0)
                throw new ArgumentException("分类名称不能为空");

            // EnsureUserDatabase creates the folder and tables; the second EnsureCategoryTable
            // call is harmless because its CREATE uses IF NOT EXISTS.
            EnsureUserDatabase();
            using (SQLiteConnection conn = OpenConnection(_userDbPath))
            {
                EnsureCategoryTable(conn);
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        INSERT OR IGNORE INTO prinoro_categories (name, created_at)
                        VALUES (@name, @createdAt)";
                    cmd.Parameters.AddWithValue("@name", category);
                    // UtcNow has a UTC Kind, so the K specifier writes a trailing Z.
                    cmd.Parameters.AddWithValue("@createdAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Only the user file is checked, so a barcode that exists in the official file can still
        /// be added; the user copy then replaces the official one in GetAllProducts.
        /// </summary>
        public void AddProduct(Product product)
        {
            if (product == null || string.IsNullOrWhiteSpace(product.Barcode))
                throw new ArgumentException("商品条码不能为空");

            string barcode = product.Barcode.Trim();
            // The check runs before the insert, so a duplicate barcode surfaces as
            // InvalidOperationException rather than as a primary-key error from SQLite.
            if (UserBarcodeExists(barcode))
                throw new InvalidOperationException("用户商品库中已存在该商品条码");

            EnsureUserDatabase();
            AddProductToDatabase(_userDbPath, product);
        }

        /// <summary>
        /// The product row and the optional full-text row share one transaction. If the products
        /// insert throws, the transaction is disposed without Commit and nothing is written. The
        /// source is always stored as USER, and both timestamps are the current UTC time, including
        /// for rows copied by MigrateUserProductsFromOfficial.
        /// </summary>
        private void AddProductToDatabase(string dbPath, Product product)
        {
            string barcode = product.Barcode.Trim();
            using (SQLiteConnection conn = OpenConnection(dbPath))
            using (SQLiteTransaction tx = conn.BeginTransaction())
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
                        INSERT INTO products
                            (barcode, normalized_name, spec_value, spec_unit,
                             price, category, source, updated_at, update_date, spec_text)
                        VALUES
                            (@barcode, @name, @spec, @unit,
                             @price, @category, @source, @updatedAt, @updateDate, @specText)";

                    // This format has a space and milliseconds, which SQLite's datetime() can
                    // parse; ReadProductsFromDatabase sorts by it, and it is preferred over
                    // updated_at.
                    string nowUpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    cmd.Parameters.AddWithValue("@barcode", barcode);
                    cmd.Parameters.AddWithValue("@name", (product.Name ?? "").Trim());
                    // A number is stored when the spec parses; otherwise the raw text or NULL is
                    // stored. The column has REAL affinity, so non-numeric text stays text.
                    cmd.Parameters.AddWithValue("@spec", NormalizeSpecValue(product.Spec));
                    cmd.Parameters.AddWithValue("@unit", (product.Unit ?? "").Trim());
                    cmd.Parameters.AddWithValue("@price", product.SalePrice);
                    // The category falls back from TypeName to ClassCode and then to
                    // sin_clasificar, the same default the table declares.
                    cmd.Parameters.AddWithValue("@category", NormalizeCategory(product.TypeName, product.ClassCode));
                    cmd.Parameters.AddWithValue("@source", "USER");
                    cmd.Parameters.AddWithValue("@updatedAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue("@updateDate", nowUpdateDate);
                    // The display text is kept as given. MapProduct prefers it over spec_value and
                    // unit whenever it is not blank.
                    cmd.Parameters.AddWithValue("@specText", product.SpecificationDisplay ?? "");
                    cmd.ExecuteNonQuery();
                }

                TryInsertFtsRow(conn, tx, product);
                tx.Commit();
            }
        }

        /// <summary>
        /// This runs on every GetAllProducts and GetCategories call. The official file is opened
        /// read-write only to add indexes, and any SQLiteException is swallowed. That covers a
        /// read-only file, a file without a products table, or duplicate barcodes that break the
        /// unique index.
        /// </summary>
        public void EnsureOptimized()
        {
            if (OfficialDbExists)
            {
                try
                {
                    using (SQLiteConnection conn = OpenConnection(_officialDbPath))
                        EnsureIndexes(conn);
                }
                catch (SQLiteException)
                {
                    // A read-only official file is read as it is, without indexes.
                }
            }

            EnsureUserDatabase();
            // Runs after the user schema exists, because the migration inserts into the user
            // products table.
            MigrateUserProductsFromOfficial();
        }

        private static void EnsureCategoryTable(SQLiteConnection conn)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS prinoro_categories (
                        name TEXT PRIMARY KEY,
                        created_at TEXT NOT NULL
                    )";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Used for writing only. The caller owns and must dispose the returned connection.
        /// DefaultTimeout limits each command to 5 seconds, and busy_timeout makes SQLite wait up
        /// to 5000 ms on a locked file instead of failing at once.
        /// </summary>
        private SQLiteConnection OpenConnection(string dbPath)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder
            {
                DataSource = dbPath,
                Version = 3,
                ForeignKeys = true,
                JournalMode = SQLiteJournalModeEnum.Wal,
                SyncMode = SynchronizationModes.Normal,
                DefaultTimeout = 5
            };

            SQLiteConnection conn = new SQLiteConnection(builder.ToString());
            conn.Open();
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout=5000";
                cmd.ExecuteNonQuery();
            }
            return conn;
        }

        /// <summary>
        /// The folder is created first because SQLite will not create missing directories. The
        /// product table is created before EnsureIndexes, because the index statements reference
        /// its columns.
        /// </summary>
        private void EnsureUserDatabase()
        {
            string folder = Path.GetDirectoryName(_userDbPath);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            using (SQLiteConnection conn = OpenConnection(_userDbPath))
            {
                EnsureProductTable(conn);
                EnsureCategoryTable(conn);
                EnsureIndexes(conn);
            }
        }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS leaves an older table untouched, so EnsureColumn then adds
        /// update_date and spec_text to files created before those columns existed.
        /// </summary>
        private static void EnsureProductTable(SQLiteConnection conn)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS products (
                        barcode TEXT PRIMARY KEY,
                        normalized_name TEXT NOT NULL,
                        spec_value REAL,
                        spec_unit TEXT,
                        price REAL NOT NULL DEFAULT 0,
                        category TEXT NOT NULL DEFAULT 'sin_clasificar',
                        source TEXT NOT NULL,
                        updated_at TEXT NOT NULL,
                        update_date TEXT,
                        spec_text TEXT
                    )";
                cmd.ExecuteNonQuery();
            }

            EnsureColumn(conn, "products", "update_date", "TEXT");
            EnsureColumn(conn, "products", "spec_text", "TEXT");
        }

        /// <summary>
        /// All statements in the first text run in one ExecuteNonQuery. The journal_mode setting
        /// persists in the file itself, not just on this connection.
        /// </summary>
        private static void EnsureIndexes(SQLiteConnection conn)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // On the official file this sets it to WAL and builds indexes when that file is
                // writable. The unique barcode index fails if the file already holds duplicate
                // barcodes.
                cmd.CommandText = @"
                    PRAGMA journal_mode=WAL;
                    PRAGMA synchronous=NORMAL;
                    PRAGMA busy_timeout=5000;
                    CREATE UNIQUE INDEX IF NOT EXISTS ux_products_barcode_prinoro ON products(barcode);
                    CREATE INDEX IF NOT EXISTS idx_products_name ON products(normalized_name);
                    CREATE INDEX IF NOT EXISTS idx_products_category ON products(category);";
                cmd.ExecuteNonQuery();
                // The official file may lack update_date, and an index on a missing column would
                // throw, so this index is created only when the column exists.
                if (GetTableColumns(conn, "products").Contains("update_date"))
                {
                    cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_products_update_date ON products(update_date);";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Column names compare case-insensitively, matching SQLite, so an existing "Update_Date"
        /// counts as present. The table, column and definition are joined straight into the SQL,
        /// and every call shown here passes constants.
        /// </summary>
        private static void EnsureColumn(SQLiteConnection conn, string tableName, string columnName, string definition)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(" + tableName + ")";
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string existing = Convert.ToString(reader["name"], CultureInfo.InvariantCulture);
                        if (string.Equals(existing, columnName, StringComparison.OrdinalIgnoreCase))
                            return;
                    }
                }
            }

            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "ALTER TABLE " + tableName + " ADD COLUMN " + columnName + " " + definition;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A missing path, file or products table yields an empty list rather than an exception.
        /// The SELECT is assembled from the columns the file has, so every row maps the same way
        /// whatever the file's age.
        /// </summary>
        private static List<Product> ReadProductsFromDatabase(string dbPath)
        {
            if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                return new List<Product>();

            List<Product> products = new List<Product>();
            using (SQLiteConnection conn = OpenReadConnection(dbPath))
            {
                if (!TableExists(conn, "products"))
                    return products;

                HashSet<string> columns = GetTableColumns(conn, "products");
                // COALESCE prefers update_date and falls back to updated_at when it is NULL; a
                // file without update_date uses updated_at alone.
                string updateExpr = columns.Contains("update_date") ? "COALESCE(update_date, updated_at)" : "updated_at";
                // NULL AS spec_text keeps the column name present, so MapProduct finds it and
                // takes the spec_value path.
                string specText = columns.Contains("spec_text") ? "spec_text" : "NULL";

                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        SELECT barcode, normalized_name, spec_value, spec_unit,
                               price, category, source, updated_at,
                               " + updateExpr + @" AS product_update_time,
                               " + specText + @" AS spec_text
                        FROM products
                        ORDER BY datetime(" + updateExpr + @") DESC, category, normalized_name";
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            products.Add(MapProduct(reader));
                    }
                }
            }

            return products;
        }

        /// <summary>
        /// Returns false, without opening anything, when the file or its products table is missing,
        /// so it can be called before the user file exists.
        /// </summary>
        private static bool BarcodeExistsInDatabase(string dbPath, string barcode)
        {
            if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                return false;

            using (SQLiteConnection conn = OpenReadConnection(dbPath))
            {
                if (!TableExists(conn, "products"))
                    return false;

                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT 1 FROM products WHERE barcode = @barcode LIMIT 1";
                    cmd.Parameters.AddWithValue("@barcode", barcode);
                    // ExecuteScalar returns null when no row matches, so any returned value means
                    // the barcode was found.
                    return cmd.ExecuteScalar() != null;
                }
            }
        }

        private static void AddCategoriesFromDatabase(SortedSet<string> categories, string dbPath)
        {
            // A null set, blank path or missing file returns without adding anything.
            if (categories == null || string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                return;

            using (SQLiteConnection conn = OpenReadConnection(dbPath))
            {
                // Categories come both from product rows and from the category table, because
                // AddCategory can store a name no product uses yet.
                if (TableExists(conn, "products"))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                            SELECT DISTINCT category
                            FROM products
                            WHERE category IS NOT NULL AND TRIM(category) <> ''";
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string category = Convert.ToString(reader[0], CultureInfo.InvariantCulture)?.Trim();
                                if (!string.IsNullOrWhiteSpace(category))
                                    categories.Add(category);
                            }
                        }
                    }
                }

                if (TableExists(conn, "prinoro_categories"))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                            SELECT name
                            FROM prinoro_categories
                            WHERE name IS NOT NULL AND TRIM(name) <> ''";
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string category = Convert.ToString(reader[0], CultureInfo.InvariantCulture)?.Trim();
                                if (!string.IsNullOrWhiteSpace(category))
                                    categories.Add(category);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies rows whose source is USER in any case, with NULL treated as empty, from the
        /// official file into the user file. The read connection is closed before writing starts.
        /// Each copy gets its own transaction and the current time, not the official row's time.
        /// </summary>
        private void MigrateUserProductsFromOfficial()
        {
            if (!OfficialDbExists)
                return;

            List<Product> userProducts;
            using (SQLiteConnection conn = OpenReadConnection(_officialDbPath))
            {
                if (!TableExists(conn, "products"))
                    return;

                userProducts = new List<Product>();
                HashSet<string> columns = GetTableColumns(conn, "products");
                string updateExpr = columns.Contains("update_date") ? "COALESCE(update_date, updated_at)" : "updated_at";
                string specText = columns.Contains("spec_text") ? "spec_text" : "NULL";
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        SELECT barcode, normalized_name, spec_value, spec_unit,
                               price, category, source, updated_at,
                               " + updateExpr + @" AS product_update_time,
                               " + specText + @" AS spec_text
                        FROM products
                        WHERE UPPER(IFNULL(source, '')) = 'USER'";
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            userProducts.Add(MapProduct(reader));
                    }
                }
            }

            // With nothing to copy, the user file is not touched again.
            if (userProducts.Count == 0)
                return;

            EnsureUserDatabase();
            foreach (Product product in userProducts)
            {
                if (string.IsNullOrWhiteSpace(product.Barcode))
                    continue;

                // Barcodes already in the user file are skipped, so repeated calls copy nothing
                // new and never hit the primary key.
                if (!BarcodeExistsInDatabase(_userDbPath, product.Barcode.Trim()))
                    AddProductToDatabase(_userDbPath, product);
            }
        }

        /// <summary>
        /// Views also count, so a products view satisfies the readers just as a table does.
        /// </summary>
        private static bool TableExists(SQLiteConnection conn, string tableName)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                    SELECT 1
                    FROM sqlite_master
                    WHERE type IN ('table', 'view') AND name = @name
                    LIMIT 1";
                cmd.Parameters.AddWithValue("@name", tableName);
                return cmd.ExecuteScalar() != null;
            }
        }

        private static HashSet<string> GetTableColumns(SQLiteConnection conn, string tableName)
        {
            HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(" + tableName + ")";
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string name = Convert.ToString(reader["name"], CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(name))
                            columns.Add(name);
                    }
                }
            }
            return columns;
        }

        /// <summary>
        /// Used for every read. ReadOnly stops SQLite from creating the file, which is why callers
        /// check File.Exists first. The caller disposes the connection.
        /// </summary>
        private static SQLiteConnection OpenReadConnection(string dbPath)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder
            {
                DataSource = dbPath,
                Version = 3,
                ReadOnly = true,
                DefaultTimeout = 5
            };

            SQLiteConnection conn = new SQLiteConnection(builder.ToString());
            conn.Open();
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout=5000";
                cmd.ExecuteNonQuery();
            }
            return conn;
        }

        /// <summary>
        /// Convert.ToString turns DBNull into an empty string, so NULL columns map to "". Price
        /// fills both SalePrice and LastPrice, category fills both ClassCode and TypeName, and
        /// every image flag starts false.
        /// </summary>
        private static Product MapProduct(IDataRecord reader)
        {
            string spec = Convert.ToString(reader["spec_value"], CultureInfo.InvariantCulture);
            string unit = Convert.ToString(reader["spec_unit"], CultureInfo.InvariantCulture);
            string specText = TryGetString(reader, "spec_text");
            decimal price = TryGetDecimal(reader["price"]);
            string category = Convert.ToString(reader["category"], CultureInfo.InvariantCulture);

            return new Product
            {
                Barcode = Convert.ToString(reader["barcode"], CultureInfo.InvariantCulture),
                Name = Convert.ToString(reader["normalized_name"], CultureInfo.InvariantCulture),
                Spec = string.IsNullOrWhiteSpace(specText) ? spec : specText,
                Unit = string.IsNullOrWhiteSpace(specText) ? unit : "",
                SalePrice = price,
                LastPrice = price,
                ClassCode = category,
                TypeName = category,
                GUpdateTime = TryGetDateTime(TryGetValue(reader, "product_update_time") ?? TryGetValue(reader, "updated_at")),
                HasLanImage = false,
                HasLocalImage = false,
                HasImage = false
            };
        }

        /// <summary>
        /// Field names are scanned case-insensitively. It returns null when the field is absent and
        /// DBNull when the field is present but NULL.
        /// </summary>
        private static object TryGetValue(IDataRecord reader, string fieldName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), fieldName, StringComparison.OrdinalIgnoreCase))
                    return reader.GetValue(i);
            }
            return null;
        }

        private static string TryGetString(IDataRecord reader, string fieldName)
        {
            object value = TryGetValue(reader, fieldName);
            if (value == null || value == DBNull.Value)
                return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns object so the parameter binds as a decimal, as text, or as DBNull for blank
        /// input.
        /// </summary>
        private static object NormalizeSpecValue(string spec)
        {
            spec = (spec ?? "").Trim();
            if (spec.Length == 0)
                return DBNull.Value;

            decimal decimalValue;
            // The current culture is tried first, so "1,5" in a comma-decimal culture gives 1.5.
            // It takes no thousands separators, so "1.5" there falls to the invariant parse.
            // In an invariant parse "1,5" reads as 15, because the comma is taken as a thousands
            // separator. Text that parses in neither culture is stored as raw text.
            if (decimal.TryParse(spec, NumberStyles.Float, CultureInfo.CurrentCulture, out decimalValue))
                return decimalValue;

            if (decimal.TryParse(spec, NumberStyles.Number, CultureInfo.InvariantCulture, out decimalValue))
                return decimalValue;

            return spec;
        }

        /// <summary>
        /// A whitespace-only TypeName falls through to ClassCode before trimming, so "  " with
        /// ClassCode "A1" gives "A1".
        /// </summary>
        private static string NormalizeCategory(string typeName, string classCode)
        {
            string category = !string.IsNullOrWhiteSpace(typeName) ? typeName : classCode;
            category = (category ?? "").Trim();
            return category.Length == 0 ? "sin_clasificar" : category;
        }

        /// <summary>
        /// NULL, or text that does not parse as an invariant number, becomes 0, so a price of 2.5
        /// reads as 2.5m and "abc" as 0.
        /// </summary>
        private static decimal TryGetDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0m;

            decimal result;
            if (decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out result))
                return result;

            return 0m;
        }

        /// <summary>
        /// AssumeUniversal reads times without a zone as UTC, and TryParse returns them converted
        /// to local time. A value that does not parse becomes DateTime.MinValue, which
        /// GetAllProducts sorts last.
        /// </summary>
        private static DateTime TryGetDateTime(object value)
        {
            if (value == null || value == DBNull.Value)
                return DateTime.MinValue;

            DateTime result;
            if (DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out result))
                return result;

            return DateTime.MinValue;
        }

        /// <summary>
        /// The insert runs inside the caller's transaction. Any exception, such as a missing
        /// products_fts table, is swallowed, so the product row still commits.
        /// </summary>
        private static void TryInsertFtsRow(SQLiteConnection conn, SQLiteTransaction tx, Product product)
        {
            try
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
                        INSERT INTO products_fts (barcode, normalized_name, category)
                        VALUES (@barcode, @name, @category)";
                    cmd.Parameters.AddWithValue("@barcode", product.Barcode.Trim());
                    cmd.Parameters.AddWithValue("@name", (product.Name ?? "").Trim());
                    cmd.Parameters.AddWithValue("@category", NormalizeCategory(product.TypeName, product.ClassCode));
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // FTS 不可用时忽略，普通查询仍然可用
            }
        }

        /// <summary>
        /// Candidates are the base directory and up to four of its parents, then the working
        /// directory and its parents, in that order. For a base of C:\app\bin\Debug\, the list is
        /// Debug, bin, app and C:\. The first existing file wins; if none exists, a base-directory
        /// path is returned that does not exist.
        /// </summary>
        private static string FindOfficialDatabasePath()
        {
            List<string> candidates = new List<string>();
            AddCandidatePaths(candidates, AppDomain.CurrentDomain.BaseDirectory);
            AddCandidatePaths(candidates, Directory.GetCurrentDirectory());

            return candidates.FirstOrDefault(File.Exists)
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DatabaseFileName);
        }

        /// <summary>
        /// Only builds the path. EnsureUserDatabase creates the folder and the file.
        /// </summary>
        private static string FindUserDatabasePath()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WPFPasterEditor");
            return Path.Combine(folder, UserDatabaseFileName);
        }

        private static void AddCandidatePaths(List<string> candidates, string startDir)
        {
            if (string.IsNullOrWhiteSpace(startDir))
                return;

            DirectoryInfo dir = new DirectoryInfo(startDir);
            for (int i = 0; i < 5 && dir != null; i++, dir = dir.Parent)
                candidates.Add(Path.Combine(dir.FullName, DatabaseFileName));
        }

        /// <summary>
        /// Replace removes each listed prefix, space included, wherever it appears and however
        /// often, and then the ends are trimmed; a prefix written without its trailing space is
        /// left in place.
        /// </summary>
        private static string CleanServerName(string serverDisplay)
        {
            return (serverDisplay ?? "")
                .Replace("🖥️ ", "")
                .Replace("🖨️ ", "")
                .Replace("⚫ ", "")
                .Replace("🗄️ ", "")
                .Trim();
        }
    }
}
