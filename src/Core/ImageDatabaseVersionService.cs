/*
 * Tracks the version state of the product image database for display. Callers push the server
 * version and file name with SetRemoteInfo, push the updating flag with SetUpdating, or signal a
 * local change with NotifyLocalVersionChanged; each of these rebuilds a snapshot through Refresh
 * and raises Changed. BuildSnapshot looks for the database file, reads the database field of
 * local_version.json only when the file exists, picks one ImageDatabaseVersionState and fills in
 * the version, suffix and tooltip texts. All static state sits behind one lock, and Current
 * returns the last snapshot, building it lazily on first read.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using WPFPasterEditor.Core;

namespace WPFPasterEditor.Core
{
    /// <summary>
    /// 图片数据库版本状态枚举，用于 UI 层判断应显示什么样式的文案。
    /// </summary>
    public enum ImageDatabaseVersionState
    {
        /// <summary>尚未安装（本地没有数据库文件）。</summary>
        NotInstalled,
        /// <summary>已安装但本地版本记录中没有版本号。</summary>
        UnknownLocal,
        /// <summary>本地版本与服务器一致（已是最新）。</summary>
        UpToDate,
        /// <summary>有新版本可用（服务器版本高于本地）。</summary>
        UpdateAvailable,
        /// <summary>正在更新中。</summary>
        Updating,
        /// <summary>本地版本 > 服务器版本（罕见）。</summary>
        LocalAhead,
        /// <summary>无法获取服务器版本。</summary>
        RemoteUnavailable
    }

    /// <summary>
    /// 版本显示快照，从 <see cref="ImageDatabaseVersionService"/> 取得后由 UI 渲染。
    /// </summary>
    public sealed class ImageDatabaseVersionSnapshot
    {
        /// <summary>本地记录的 database 键值（可能为 null）。</summary>
        public string LocalVersion { get; set; }

        /// <summary>服务器版本（可能为 null）。</summary>
        public string RemoteVersion { get; set; }

        /// <summary>当前指向的数据库文件名（如 SolteTiaData.db）。</summary>
        public string DatabaseFileName { get; set; }

        /// <summary>数据库文件的完整本地路径，若不存在则为 null。</summary>
        public string DatabasePath { get; set; }

        /// <summary>数据库文件是否存在。</summary>
        public bool DatabaseFileExists { get; set; }

        /// <summary>是否正在更新。</summary>
        public bool IsUpdating { get; set; }

        /// <summary>状态机枚举值。</summary>
        public ImageDatabaseVersionState State { get; set; }

        /// <summary>UI 直接使用的版本文案（版本号含 v 前缀，或未安装 / 版本未知 / 更新中…）。</summary>
        public string VersionText { get; set; }

        /// <summary>UI 直接使用的后缀文案（· 最新vX / ✓ / · 更新中… / 空串）。</summary>
        public string SuffixText { get; set; }

        /// <summary>组合完整显示文案（&quot;v1.0012 · 最新v1.0021&quot;）。</summary>
        public string DisplayText { get { return VersionText + SuffixText; } }

        /// <summary>用于 ToolTip 的完整说明。</summary>
        public string ToolTipText { get; set; }
    }

    /// <summary>
    /// 图片数据库（SolteTiaData.db）版本管理单例服务。
    ///
    /// 职责：
    ///   - 读取本地 <c>local_version.json</c> 中的 <c>database</c> 字段
    ///   - 持有服务器最新版本
    ///   - 管理更新进度状态
    ///   - 通过 <see cref="Changed"/> 事件通知 UI 刷新
    /// </summary>
    public static class ImageDatabaseVersionService
    {
        private const string DefaultDatabaseFileName = "SolteTiaData.db";
        private const string LocalVersionFileName = "local_version.json";

        /// <summary>
        /// Guards _remoteVersion, _isUpdating, _databaseFileName and _current. BuildSnapshot always
        /// runs while this lock is held, so its file checks and JSON read also happen inside the
        /// lock.
        /// </summary>
        private static readonly object Sync = new object();

        private static string _remoteVersion;
        private static bool _isUpdating;
        /// <summary>
        /// Starts at the default name and is only ever replaced by a non-blank value from
        /// SetRemoteInfo. It is never reset back to the default.
        /// </summary>
        private static string _databaseFileName = DefaultDatabaseFileName;

        /// <summary>
        /// Null until the first Current read or Refresh. Each rebuild stores a new instance instead
        /// of changing the old one, so a snapshot a caller already holds keeps its values.
        /// </summary>
        private static ImageDatabaseVersionSnapshot _current;

        /// <summary>
        /// 版本状态改变时触发。调用方需确保页面已切换到 UI 线程后再访问 UI 控件。
        /// </summary>
        public static event EventHandler Changed;

        // ------------------------------------------------------------------
        // 公共写入方法
        // ------------------------------------------------------------------

        /// <summary>
        /// 更新服务器侧数据（版本号 + 数据库文件名）。
        /// </summary>
        public static void SetRemoteInfo(string remoteVersion, string databaseFileName)
        {
            lock (Sync)
            {
                // A blank or whitespace value clears the remote version to null. That later yields
                // RemoteUnavailable when the local version is known and no update is running.
                _remoteVersion = string.IsNullOrWhiteSpace(remoteVersion) ? null : remoteVersion.Trim();
                if (!string.IsNullOrWhiteSpace(databaseFileName))
                {
                    _databaseFileName = databaseFileName.Trim();
                }
            }

            // Refresh runs after the lock is released, so Changed handlers are called outside it.
            // Changed fires even when the stored values did not change.
            Refresh();
        }

        /// <summary>
        /// 更新更新中状态。
        /// </summary>
        public static void SetUpdating(bool updating)
        {
            lock (Sync)
            {
                _isUpdating = updating;
            }

            Refresh();
        }

        /// <summary>
        /// 本地版本记录写入后调用，确保 UI 立刻反映最新本地状态。
        /// </summary>
        public static void NotifyLocalVersionChanged()
        {
            Refresh();
        }

        /// <summary>当前显示快照（线程安全）。</summary>
        public static ImageDatabaseVersionSnapshot Current
        {
            get
            {
                lock (Sync)
                {
                    // Built lazily on the first read; unlike Refresh, this path raises no Changed
                    // event.
                    if (_current == null)
                    {
                        _current = BuildSnapshot();
                    }
                    return _current;
                }
            }
        }

        /// <summary>
        /// 强制刷新快照并触发事件。供外部在需要的时候手动调用。
        /// </summary>
        public static ImageDatabaseVersionSnapshot Refresh()
        {
            ImageDatabaseVersionSnapshot snapshot;
            lock (Sync)
            {
                snapshot = BuildSnapshot();
                _current = snapshot;
            }

            RaiseChanged();
            return snapshot;
        }

        // ------------------------------------------------------------------
        // 内部方法
        // ------------------------------------------------------------------

        private static void RaiseChanged()
        {
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot turn the invocation into a null call.
            var handler = Changed;
            if (handler == null)
            {
                return;
            }

            try
            {
                // The sender is null because the service is static. All subscribers run as one
                // multicast call, so an exception in one handler skips the remaining handlers and
                // is then swallowed.
                handler(null, EventArgs.Empty);
            }
            catch
            {
                // 通知异常不影响主流程
            }
        }

        private static ImageDatabaseVersionSnapshot BuildSnapshot()
        {
            string fileName = string.IsNullOrWhiteSpace(_databaseFileName) ? DefaultDatabaseFileName : _databaseFileName;
            string dbPath = ResolveDatabasePath(fileName);
            bool dbExists = dbPath != null;
            // The local record is read only when the database file was found; without the file,
            // local_version.json is ignored entirely.
            string localVer = dbExists ? ReadLocalVersionRecord() : null;
            string remoteVer = _remoteVersion;

            var snapshot = new ImageDatabaseVersionSnapshot
            {
                LocalVersion = localVer,
                RemoteVersion = remoteVer,
                DatabaseFileName = fileName,
                DatabasePath = dbPath,
                DatabaseFileExists = dbExists,
                IsUpdating = _isUpdating
            };

            // ---- 计算状态 ----
            if (!dbExists)
            {
                // Branch order sets priority: a missing file wins, then an unknown local version,
                // then a running update, then a missing remote version, and only then the
                // comparison.
                snapshot.State = _isUpdating
                    ? ImageDatabaseVersionState.Updating
                    : ImageDatabaseVersionState.NotInstalled;

                snapshot.VersionText = _isUpdating ? "更新中…" : "未安装";
                snapshot.SuffixText = "";
            }
            else if (string.IsNullOrWhiteSpace(localVer))
            {
                // State stays UnknownLocal even while an update runs; only the suffix shows the
                // update, so code testing State == Updating misses this case.
                snapshot.State = ImageDatabaseVersionState.UnknownLocal;

                snapshot.VersionText = "版本未知";
                snapshot.SuffixText = _isUpdating ? " · " + "更新中…" : "";
            }
            else if (_isUpdating)
            {
                snapshot.State = ImageDatabaseVersionState.Updating;

                snapshot.VersionText = "v" + localVer;
                snapshot.SuffixText = " · " + "更新中…";
            }
            else if (string.IsNullOrWhiteSpace(remoteVer))
            {
                snapshot.State = ImageDatabaseVersionState.RemoteUnavailable;

                snapshot.VersionText = "v" + localVer;
                snapshot.SuffixText = "";
            }
            else
            {
                // A negative result means the local version is behind. For example, local "12"
                // against remote "21" gives UpdateAvailable and the display text "v12 · 最新v21".
                int cmp = CompareVersion(localVer, remoteVer);
                if (cmp < 0)
                {
                    snapshot.State = ImageDatabaseVersionState.UpdateAvailable;

                    snapshot.VersionText = "v" + localVer;
                    snapshot.SuffixText = " · " + "最新v" + remoteVer;
                }
                else if (cmp == 0)
                {
                    snapshot.State = ImageDatabaseVersionState.UpToDate;

                    snapshot.VersionText = "v" + localVer;
                    snapshot.SuffixText = " ✓";
                }
                else
                {
                    // A positive result, such as local 30 against remote 21, gives LocalAhead with
                    // no suffix.
                    snapshot.State = ImageDatabaseVersionState.LocalAhead;

                    snapshot.VersionText = "v" + localVer;
                    snapshot.SuffixText = "";
                }
            }

            // Built last because the tooltip reads the State and versions already set on the
            // snapshot.
            snapshot.ToolTipText = BuildToolTip(snapshot);

            return snapshot;
        }

        private static string BuildToolTip(ImageDatabaseVersionSnapshot snapshot)
        {
            string localText;
            if (!snapshot.DatabaseFileExists)
            {
                localText = "未安装";
            }
            else if (string.IsNullOrWhiteSpace(snapshot.LocalVersion))
            {
                localText = "未知";
            }
            else
            {
                localText = snapshot.LocalVersion;
            }

            string remoteText = string.IsNullOrWhiteSpace(snapshot.RemoteVersion)
                ? "未知"
                : snapshot.RemoteVersion;

            string stateText;
            switch (snapshot.State)
            {
                case ImageDatabaseVersionState.NotInstalled:
                    stateText = "未安装";
                    break;
                case ImageDatabaseVersionState.UnknownLocal:
                    stateText = "版本未知";
                    break;
                case ImageDatabaseVersionState.UpToDate:
                    stateText = "已是最新";
                    break;
                case ImageDatabaseVersionState.UpdateAvailable:
                    stateText = "有新版本";
                    break;
                case ImageDatabaseVersionState.Updating:
                    stateText = "更新中";
                    break;
                case ImageDatabaseVersionState.LocalAhead:
                    stateText = "本地版本高于服务器版本";
                    break;
                // Covers RemoteUnavailable as well as any state not listed above.
                default:
                    stateText = "无法获取服务器版本";
                    break;
            }

            string tooltip = "商品图片数据库"
                             + "\n本地版本：" + localText
                             + "\n服务器版本：" + remoteText
                             + "\n数据库：" + snapshot.DatabaseFileName
                             + "\n状态：" + stateText;

            // The target-version line appears only while updating, and only when a server version
            // is known.
            if (snapshot.IsUpdating && !string.IsNullOrWhiteSpace(snapshot.RemoteVersion))
            {
                tooltip += "\n正在更新至：" + snapshot.RemoteVersion;
            }

            return tooltip;
        }

        /// <summary>
        /// 在应用程序目录与当前工作目录中查找数据库文件。
        /// </summary>
        private static string ResolveDatabasePath(string fileName)
        {
            // The application base directory is checked before the current working directory, and
            // the first existing file wins. Any exception ends the search with null, which
            // BuildSnapshot treats as not installed.
            try
            {
                string candidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }

                candidate = Path.Combine(Directory.GetCurrentDirectory(), fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
                // 路径解析异常不影响整体
            }

            return null;
        }

        private static string ReadLocalVersionRecord()
        {
            try
            {
                // local_version.json is always read from the base directory, even when the
                // database was found in the working directory.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LocalVersionFileName);
                return ReadDatabaseField(path);
            }
            catch
            {
                return null;
            }
        }

        private static string ReadDatabaseField(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return null;
                }

                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                // Only the Database field of the deserialized LocalVersion is used. Malformed JSON
                // throws, and the catch below turns that into null, which shows as UnknownLocal.
                LocalVersion info = JsonConvert.DeserializeObject<LocalVersion>(json);
                if (info == null || string.IsNullOrWhiteSpace(info.Database))
                {
                    return null;
                }

                return info.Database.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 按版本号语义比较。先尝试整数解析，
        /// 否则退化为字符串比较。
        /// </summary>
        private static int CompareVersion(string localVersion, string remoteVersion)
        {
            int local, remote;
            // A numeric compare needs both strings to parse as Int32: "12" against "21" gives -1.
            // Otherwise an ordinal, case-insensitive string compare decides; "1.0012" against
            // "1.0021" first differs at the fifth character ('1' < '2'), so the result is also
            // negative. Only the sign of the result is used.
            if (int.TryParse(localVersion, out local) && int.TryParse(remoteVersion, out remote))
            {
                return local.CompareTo(remote);
            }

            return string.Compare(localVersion, remoteVersion, StringComparison.OrdinalIgnoreCase);
        }
    }
}
