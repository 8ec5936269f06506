/*
 * Downloads a remote update manifest and brings the application, a LiteDB database, content
 * packages, the PrinoroDatabase SQLite package and per-member private packages up to the versions
 * the manifest lists, reporting each step as a DownloadProgress. CheckAndUpdateAsync drives the
 * whole run. It checks the session, then fetches and parses the manifest, then loads the installed
 * versions from local_version.json, then walks each module in a fixed order. An app update starts
 * the installer and exits the process before any other module is touched. Each module goes through
 * DownloadFileAsync and then either replaces or merges a database or extracts a ZIP, after which
 * SaveLocalVersion writes the new version and mirrors it to a copy under local application data.
 * LoadLocalVersion uses that copy to undo resets to factory defaults, and most failures are logged
 * to update.log and turned into UpdateResult fields instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WPFPasterEditor.Core;
using WPFPasterEditor.ImagePipeline;

namespace WPFPasterEditor
{
    /// <summary>
    /// 更新进度信息
    /// </summary>
    public class DownloadProgress
    {
        /// <summary>
        /// 当前组件名 (主程序/数据库/模板/模板图片)
        /// </summary>
        public string Component { get; set; }

        /// <summary>
        /// 当前组件进度百分比 0-100
        /// </summary>
        public int Percentage { get; set; }

        /// <summary>
        /// 状态描述
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// 组件内已下载字节数
        /// </summary>
        public long BytesDownloaded { get; set; }

        /// <summary>
        /// 组件内总字节数
        /// </summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// 数据库合并已处理记录数
        /// </summary>
        public int ItemsProcessed { get; set; }

        /// <summary>
        /// 数据库合并记录总数
        /// </summary>
        public int TotalItems { get; set; }

        /// <summary>
        /// 剩余时间/阶段说明
        /// </summary>
        public string RemainingText { get; set; }
    }

    /// <summary>
    /// 核心自动更新管理类
    /// </summary>
    public class UpdateManager
    {
        /// <summary>
        /// Manifest address used by CheckAndUpdateAsync. The constructor fills it from its
        /// argument, or from UpdateJsonUrl when the argument is null.
        /// </summary>
        private readonly string _updateJsonUrl;
        /// <summary>
        /// One HttpClient serves every download of this instance. DownloadFileAsync sends each
        /// request through it with ResponseHeadersRead, so bodies are streamed to disk instead of
        /// buffered.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Template values for every LocalVersion field. LoadLocalVersion copies them field by
        /// field into new objects and never returns this instance, so callers that change the
        /// returned versions never alter the defaults. ShouldRestoreFromBackup compares against
        /// these values to spot a file that was reset.
        /// </summary>
        private readonly static LocalVersion FactoryDefaults = new LocalVersion
        {
            App = "1.0.4",
            Database = "7",
            Templates = "18",
            Images = "4",
            Content = "0",
            PrinoroDatabase = "0"
        };

        /// <summary>
        /// Application directory. The downloaded packages, temporary files, extraction folders,
        /// update.log and the version files of this class are placed under it.
        /// </summary>
        private readonly string _baseDir;
        private readonly string _localVersionPath;
        /// <summary>
        /// Copy of the version file kept outside the application directory. SaveLocalVersion writes
        /// it next to the primary file, and RestoreFromBackupIfNewer reads it.
        /// </summary>
        private readonly string _localVersionBackupPath;
        /// <summary>
        /// JSON map from private package key to installed version, kept apart from
        /// local_version.json.
        /// </summary>
        private readonly string _privateContentVersionPath;
        /// <summary>
        /// Marker written after each content package installs. IsContentPackageUsable reads its
        /// "version" key to decide whether the content tree counts as installed.
        /// </summary>
        private readonly string _contentInstallStatePath;

        /// <summary>
        /// Default manifest address, used when the constructor receives null.
        /// </summary>
        private const string UpdateJsonUrl = "https://updates.example/update.json";

        public UpdateManager(string updateJsonUrl = null)
        {
            _updateJsonUrl = updateJsonUrl ?? UpdateJsonUrl;
            _baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _localVersionPath = Path.Combine(_baseDir, "local_version.json");
            _privateContentVersionPath = Path.Combine(_baseDir, "local_private_content_versions.json");
            _contentInstallStatePath = Path.Combine(_baseDir, "content_install_state.json");

            // The backup directory is created eagerly and any failure is ignored.
            // SaveLocalVersionBackup creates the directory again if it is still missing, so a
            // failure here does not stop construction.
            var localAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WPFPasterEditor");
            try { Directory.CreateDirectory(localAppData); } catch { }
            _localVersionBackupPath = Path.Combine(localAppData, "local_version.json");

            // ServicePointManager.SecurityProtocol is a process-wide setting, so this assignment
            // applies to HTTP connections the whole process opens afterwards, not only to this
            // class.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls
                | System.Net.SecurityProtocolType.Tls11
                | System.Net.SecurityProtocolType.Tls12;

            // The 30-minute limit replaces HttpClient's 100-second default for the large database
            // and content packages sent through this one client.
            _client = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
        }

        // ==================== 本地版本管理 ====================

        /// <summary>
        /// 加载本地版本文件
        /// </summary>
        private LocalVersion LoadLocalVersion()
        {
            // Three fallbacks yield fresh factory-default copies: a missing file (which is also
            // written to disk), JSON that deserializes to null, and any exception such as
            // malformed JSON. Only a parsed, non-null file reaches RestoreFromBackupIfNewer, so
            // the backup is never consulted when the file is missing.
            try
            {
                if (!File.Exists(_localVersionPath))
                {
                    Log("local_version.json 不存在，使用出厂默认版本并创建文件");
                    var defaultVersion = new LocalVersion
                    {
                        App = FactoryDefaults.App,
                        Database = FactoryDefaults.Database,
                        Templates = FactoryDefaults.Templates,
                        Images = FactoryDefaults.Images,
                        Content = FactoryDefaults.Content,
                        PrinoroDatabase = FactoryDefaults.PrinoroDatabase
                    };
                    // Writing the defaults creates local_version.json. CheckAndUpdateAsync
                    // therefore must test File.Exists for a first install before it calls this
                    // method, which it does.
                    SaveLocalVersionInternal(defaultVersion);
                    return defaultVersion;
                }

                var json = File.ReadAllText(_localVersionPath);
                var version = JsonConvert.DeserializeObject<LocalVersion>(json);
                if (version == null)
                {
                    Log("local_version.json 解析为空，使用出厂默认版本");
                    return new LocalVersion
                    {
                        App = FactoryDefaults.App,
                        Database = FactoryDefaults.Database,
                        Templates = FactoryDefaults.Templates,
                        Images = FactoryDefaults.Images,
                        Content = FactoryDefaults.Content,
                        PrinoroDatabase = FactoryDefaults.PrinoroDatabase
                    };
                }
                // Fields that are absent or empty in the JSON are filled one by one, so a file
                // that lacks some fields keeps the values it has. For example, a file holding only
                // App and Database yields those two values plus defaults for the other four.
                if (string.IsNullOrEmpty(version.App)) version.App = FactoryDefaults.App;
                if (string.IsNullOrEmpty(version.Database)) version.Database = FactoryDefaults.Database;
                if (string.IsNullOrEmpty(version.Templates)) version.Templates = FactoryDefaults.Templates;
                if (string.IsNullOrEmpty(version.Images)) version.Images = FactoryDefaults.Images;
                if (string.IsNullOrEmpty(version.Content)) version.Content = FactoryDefaults.Content;
                if (string.IsNullOrEmpty(version.PrinoroDatabase)) version.PrinoroDatabase = FactoryDefaults.PrinoroDatabase;
                Log($"已加载本地版本: App:{version.App} DB:{version.Database} Content:{version.Content} PrinoroDB:{version.PrinoroDatabase} Tpl:{version.Templates} Img:{version.Images}");

                // Runs after the defaulting above, so a field that was just filled from
                // FactoryDefaults can still be replaced by a higher backup value.
                RestoreFromBackupIfNewer(version);

                return version;
            }
            catch (Exception ex)
            {
                Log($"加载本地版本失败: {ex.Message}，使用出厂默认版本");
                return new LocalVersion
                {
                    App = FactoryDefaults.App,
                    Database = FactoryDefaults.Database,
                    Templates = FactoryDefaults.Templates,
                    Images = FactoryDefaults.Images,
                    Content = FactoryDefaults.Content,
                    PrinoroDatabase = FactoryDefaults.PrinoroDatabase
                };
            }
        }

        /// <summary>
        /// Check if backup has higher versions than current and restore if needed
        /// </summary>
        private void RestoreFromBackupIfNewer(LocalVersion currentVersion)
        {
            try
            {
                // A blank backup path or a missing backup file means there is nothing to compare.
                // That is the normal state before SaveLocalVersion has run once.
                if (string.IsNullOrEmpty(_localVersionBackupPath) || !File.Exists(_localVersionBackupPath))
                    return;

                var backupJson = File.ReadAllText(_localVersionBackupPath);
                var backupVersion = JsonConvert.DeserializeObject<LocalVersion>(backupJson);
                if (backupVersion == null)
                    return;

                // Each field is judged on its own. For example, the backup may restore Database
                // while App stays as it was read.
                bool restored = false;

                // Restore if current version looks like factory default but backup has real updated version
                if (ShouldRestoreFromBackup(currentVersion.App, backupVersion.App, FactoryDefaults.App))
                {
                    Log($"[恢复] 检测到 App 版本被重置 ({currentVersion.App} -> {backupVersion.App})，从备份恢复");
                    currentVersion.App = backupVersion.App;
                    restored = true;
                }
                if (ShouldRestoreFromBackup(currentVersion.Database, backupVersion.Database, FactoryDefaults.Database))
                {
                    currentVersion.Database = backupVersion.Database;
                    restored = true;
                }
                if (ShouldRestoreFromBackup(currentVersion.Templates, backupVersion.Templates, FactoryDefaults.Templates))
                {
                    currentVersion.Templates = backupVersion.Templates;
                    restored = true;
                }
                if (ShouldRestoreFromBackup(currentVersion.Images, backupVersion.Images, FactoryDefaults.Images))
                {
                    currentVersion.Images = backupVersion.Images;
                    restored = true;
                }
                if (ShouldRestoreFromBackup(currentVersion.Content, backupVersion.Content, FactoryDefaults.Content))
                {
                    currentVersion.Content = backupVersion.Content;
                    restored = true;
                }
                if (ShouldRestoreFromBackup(currentVersion.PrinoroDatabase, backupVersion.PrinoroDatabase, FactoryDefaults.PrinoroDatabase))
                {
                    currentVersion.PrinoroDatabase = backupVersion.PrinoroDatabase;
                    restored = true;
                }

                // The repaired values are written only to the primary file, because the backup
                // already holds the values that were copied from it.
                if (restored)
                {
                    SaveLocalVersionInternal(currentVersion);
                    Log("[恢复] 已修复被覆盖的 local_version.json");
                    ImageDatabaseVersionService.NotifyLocalVersionChanged();
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure leaves currentVersion as it was loaded. If the save
                // itself throws, the restored fields stay changed in memory but are not on disk.
                Log($"[恢复] 从备份恢复失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true in two cases: the backup has a value and the current value is blank, or the
        /// current value equals the factory default (trimmed, case-insensitive) and IsNewerVersion
        /// finds the backup higher. Example: current Database equal to FactoryDefaults.Database and
        /// a higher integer in the backup gives true. A current value already above the default
        /// gives false, even when the backup is higher still.
        /// </summary>
        private static bool ShouldRestoreFromBackup(string currentValue, string backupValue, string factoryDefault)
        {
            if (string.IsNullOrWhiteSpace(backupValue)) return false;
            if (string.IsNullOrWhiteSpace(currentValue)) return true;
            return string.Equals(currentValue.Trim(), (factoryDefault ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && IsNewerVersion(currentValue, backupValue);
        }

        /// <summary>
        /// 保存本地版本文件（同时写入备份并记录日志）
        /// </summary>
        private void SaveLocalVersion(LocalVersion version, string triggeredBy)
        {
            // The primary file is written first. If that write throws, the backup and the change
            // notification are skipped and the error is only logged. Callers then carry on with
            // their in-memory LocalVersion as if the save had worked.
            try
            {
                SaveLocalVersionInternal(version);
                // Also save a backup copy so it persists even if the app directory gets replaced
                SaveLocalVersionBackup(version);
                Log($"[版本同步] 已保存 local_version.json (触发: {triggeredBy}) App:{version.App} DB:{version.Database} Content:{version.Content} PrinoroDB:{version.PrinoroDatabase} Tpl:{version.Templates} Img:{version.Images}");
                // The change notification is sent only after both writes.
                ImageDatabaseVersionService.NotifyLocalVersionChanged();
            }
            catch (Exception ex)
            {
                Log($"[严重] 保存 local_version.json 失败 (触发: {triggeredBy}): {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 保存本地版本文件（内部方法，不写日志）
        /// </summary>
        private void SaveLocalVersionInternal(LocalVersion version)
        {
            // Overwrites the whole file. This method throws on I/O failure and leaves the handling
            // to its callers.
            var json = JsonConvert.SerializeObject(version, Formatting.Indented);
            File.WriteAllText(_localVersionPath, json);
        }

        private void SaveLocalVersionBackup(LocalVersion version)
        {
            // Failures are logged and swallowed, so a backup that cannot be written never undoes
            // or blocks the primary save.
            try
            {
                if (string.IsNullOrEmpty(_localVersionBackupPath)) return;
                var json = JsonConvert.SerializeObject(version, Formatting.Indented);
                var dir = Path.GetDirectoryName(_localVersionBackupPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_localVersionBackupPath, json);
                Log("[备份] 已同步版本到安全路径: " + _localVersionBackupPath);
            }
            catch (Exception ex)
            {
                Log("[备份] 保存到安全路径失败: " + ex.Message);
            }
        }

        // ==================== 核心更新逻辑 ====================

        /// <summary>
        /// 检查并下载更新 (内容资源 / 数据库 / 模板 / 模板图片)
        /// </summary>
        public async Task<UpdateResult> CheckAndUpdateAsync(IProgress<DownloadProgress> progress = null, SessionInfo session = null)
        {
            // Every path returns an UpdateResult. Early exits set Message or Error, and the outer
            // catch turns any escaping exception into Error. The sections run in a fixed order:
            // manifest, app, database, content (or legacy templates and images), PrinoroDatabase,
            // then private packages. Each section changes localVersion in place, so every later
            // SaveLocalVersion also persists what earlier sections recorded.
            var result = new UpdateResult();
            try
            {
                // The session is checked before any network call. Without a complete, unexpired
                // session nothing is downloaded.
                if (!IsAuthorizedSession(session))
                {
                    result.Message = "未检测到有效会员会话，已跳过资源更新";
                    Log(result.Message);
                    return result;
                }

                Log("========================================");
                Log("开始检查更新...");

                // 步骤1：下载远程 update.json
                Report(progress, "", 0, "正在连接更新服务器...");

                // The manifest is saved under the application directory, parsed, and deleted right
                // after its diagnostics are logged.
                var updateJsonPath = Path.Combine(_baseDir, "update_remote.json");
                // Passing null progress keeps this download out of the progress stream. The only
                // report the user sees for this step is the one just above.
                var jsonOk = await DownloadFileAsync(_updateJsonUrl, updateJsonPath, null, "");

                if (!jsonOk || !File.Exists(updateJsonPath))
                {
                    result.Error = "无法下载远程配置文件";
                    Log(result.Error);
                    return result;
                }

                var jsonText = File.ReadAllText(updateJsonPath);
                UpdateConfig config = null;
                // A null result from UpdateConfigLoader is treated below as a parse failure and
                // ends the run.
                config = UpdateConfigLoader.LoadFromJson(jsonText);

                if (config == null)
                {
                    result.Error = "远程配置文件解析失败";
                    Log(result.Error);
                    return result;
                }

                Log($"远程配置加载成功，版本号: {config.Version}");
                Log($"[配置诊断] DB: url={config.Database?.Url} target={config.Database?.Target} ver={config.Database?.Version}");
                Log($"[配置诊断] Content: url={config.Content?.Url} file={config.Content?.File} dir={config.Content?.TargetDir} ver={config.Content?.Version}");
                Log($"[配置诊断] PrinoroDB: url={config.PrinoroDatabase?.Url} file={config.PrinoroDatabase?.File} dir={config.PrinoroDatabase?.TargetDir} ver={config.PrinoroDatabase?.Version}");
                Log($"[配置诊断] Tpl: url={config.Templates?.Url} dir={config.Templates?.TargetDir} ver={config.Templates?.Version}");
                Log($"[配置诊断] Img: url={config.TemplateImages?.Url} dir={config.TemplateImages?.TargetDir} ver={config.TemplateImages?.Version}");
                Log($"[配置诊断] App: url={config.App?.Url} entry={config.App?.Entry} ver={config.App?.Version}");

                // 清理临时文件
                try { File.Delete(updateJsonPath); } catch { }

                // 更新版本信息
                ImageDatabaseVersionService.SetRemoteInfo(config.Database?.Version, config.Database?.Target);

                // Must be evaluated before LoadLocalVersion, which creates local_version.json when
                // it is missing. On a first install the App version is set to the remote one. As a
                // result, the app section below finds nothing newer, and the run goes on to the
                // other modules instead of downloading the installer.
                bool isFirstInstall = !File.Exists(_localVersionPath);
                var localVersion = LoadLocalVersion();
                if (isFirstInstall && config.App != null && !string.IsNullOrWhiteSpace(config.App.Version))
                {
                    localVersion.App = config.App.Version;
                    SaveLocalVersion(localVersion, "首次安装主程序版本初始化");
                    Log($"首次安装：主程序版本初始化为远程版本 {config.App.Version}，继续检查数据库和内容资源");
                }
                Log($"本地版本 - App:{localVersion.App} DB:{localVersion.Database} Content:{localVersion.Content} PrinoroDB:{localVersion.PrinoroDatabase} Tpl:{localVersion.Templates} Img:{localVersion.Images}");

                // ==================== 主程序更新 ====================
                if (config.App != null
                    && !string.IsNullOrEmpty(config.App.Version)
                    && !string.IsNullOrEmpty(config.App.Url))
                {
                    // Both Version and Url are required for the app section. AppVersion is
                    // reported even when no update follows.
                    result.AppVersion = config.App.Version;

                    if (IsNewerVersion(localVersion.App, config.App.Version))
                    {
                        result.HasAppUpdate = true;
                        Log($"检测到主程序新版本: {localVersion.App} -> {config.App.Version}");

                        var appUrl = BuildAppUrl(config.App);
                        // The installer is saved under the application directory with the
                        // manifest's Entry name, or setup.exe when Entry is missing. BuildAppUrl
                        // uses the same name when the Url is a folder.
                        var installerPath = Path.Combine(_baseDir, config.App.Entry ?? "setup.exe");

                        Log($"开始下载主程序安装包: {appUrl}");
                        Report(progress, "主程序", 0, $"正在下载 {config.App.Description ?? "安装包"}...");

                        bool installerDownloaded = await DownloadFileAsync(appUrl, installerPath, progress, "主程序");

                        if (installerDownloaded && File.Exists(installerPath))
                        {
                            Log($"安装包下载完成: {installerPath}");

                            Report(progress, "主程序", 100, "安装包下载完成，正在启动...");
                            // After the installer is started, the new App version is saved and the
                            // process exits, so the started installer counts as the completed
                            // update. An exception from Process.Start skips both steps and goes to
                            // the outer catch.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = installerPath,
                                UseShellExecute = true
                            });
                            localVersion.App = config.App.Version;
                            SaveLocalVersion(localVersion, "主程序更新");
                            Environment.Exit(0);
                        }
                        else
                        {
                            result.Error = "主程序安装包下载失败";
                            Log(result.Error);
                        }
                        // A failed installer download also returns here, so no database or content
                        // update runs in the same call.
                        return result;
                    }
                    else
                    {
                        Log("主程序已是最新版本");
                    }
                }

                // ==================== 数据库更新 ====================
                if (config.Database != null
                    && !string.IsNullOrEmpty(config.Database.Url)
                    && !string.IsNullOrEmpty(config.Database.Version))
                {
                    // A missing database file forces an update even when local_version.json
                    // already records the remote version.
                    var localDbPath = Path.Combine(_baseDir, config.Database.Target ?? "SolteTiaData.db");
                    var localDbMissing = !File.Exists(localDbPath);

                    if (localDbMissing || IsNewerVersion(localVersion.Database, config.Database.Version))
                    {
                        result.HasDatabaseUpdate = true;
                        ImageDatabaseVersionService.SetUpdating(true);

                        if (localDbMissing)
                            Log($"本地数据库不存在，准备首次下载: {localDbPath}");
                        else
                            Log($"检测到数据库新版本: {localVersion.Database} -> {config.Database.Version}");

                        // A full package is installed when the file is missing or the local
                        // version is below fullVersion (the configured FullVersion, or else the
                        // literal given here). Patches then apply in ascending order. Example:
                        // local 8, FullVersion 10, patches 9, 11 and 12, remote 12. The full
                        // package is installed at 10, patch 9 is skipped, and 11 and 12 are
                        // merged, ending at 12.
                        var dbPackageOk = true;
                        var fullVersion = FirstNonEmpty(config.Database.FullVersion, "27");
                        if (localDbMissing || IsNewerVersion(localVersion.Database, fullVersion))
                        {
                            var fullDbFile = FirstNonEmpty(config.Database.FullFile, config.Database.Target, "SolteTiaData.db");
                            dbPackageOk = await ApplyDatabasePackageAsync(
                                config.Database.Url,
                                fullDbFile,
                                fullVersion,
                                localDbPath,
                                localVersion,
                                result,
                                progress,
                                installAsFullDatabase: true,
                                packageName: "完整数据库");
                            localDbMissing = !File.Exists(localDbPath);
                        }

                        if (dbPackageOk)
                        {
                            // localVersion.Database is read again on each iteration because
                            // ApplyDatabasePackageAsync updates it after each success. The first
                            // failure stops the chain, so no patch is merged on top of one that
                            // did not apply.
                            var patches = GetDatabasePatches(config.Database);
                            foreach (var patch in patches)
                            {
                                if (patch == null || string.IsNullOrWhiteSpace(patch.Version) || string.IsNullOrWhiteSpace(patch.File))
                                    continue;
                                if (!IsNewerVersion(localVersion.Database, patch.Version))
                                    continue;

                                dbPackageOk = await ApplyDatabasePackageAsync(
                                    config.Database.Url,
                                    patch.File,
                                    patch.Version,
                                    localDbPath,
                                    localVersion,
                                    result,
                                    progress,
                                    installAsFullDatabase: false,
                                    packageName: $"数据库增量 v{patch.Version}");

                                if (!dbPackageOk)
                                    break;
                            }
                        }

                        // Success is logged only when the chain reached the remote version.
                        // Otherwise the logs from ApplyDatabasePackageAsync stand, and the next
                        // run retries from the version that was saved.
                        if (dbPackageOk && !IsNewerVersion(localVersion.Database, config.Database.Version))
                        {
                            Log($"✅ 数据库更新成功 (v{localVersion.Database})");
                            Report(progress, "数据库", 100, $"数据库更新完成");
                        }
                        // The updating flag is cleared here for every outcome of the chain. The
                        // outer catch also clears it when an exception escapes the database
                        // section.
                        ImageDatabaseVersionService.SetUpdating(false);
                    }
                    else
                    {
                        Log("数据库已是最新版本");
                    }
                }

                // ==================== 内容资源更新（模板 + 图片 + 私人模板统一资源包） ====================
                if (config.Content != null
                    && !string.IsNullOrEmpty(config.Content.Url)
                    && !string.IsNullOrEmpty(config.Content.Version))
                {
                    // The install marker wins over local_version.json. When the marker is usable
                    // and names a different version, the local Content version is overwritten with
                    // the marker's value before any comparison.
                    var installedContentOk = IsContentPackageUsable(out var installedContentVersion);
                    if (installedContentOk
                        && !string.IsNullOrWhiteSpace(installedContentVersion)
                        && !string.Equals(localVersion.Content, installedContentVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        Log($"[内容资源] local_version 与安装标记不一致 ({localVersion.Content} -> {installedContentVersion})，按安装标记同步");
                        localVersion.Content = installedContentVersion;
                        SaveLocalVersion(localVersion, "内容资源安装标记同步");
                    }

                    // installedContentVersion is null when the marker is missing or unreadable. In
                    // that case this comparison is false and the update branch below runs.
                    var installedContentVersionMatches = string.Equals(
                        installedContentVersion,
                        config.Content.Version,
                        StringComparison.OrdinalIgnoreCase);
                    // forceFull makes ApplyZipModuleUpdatesAsync install the full package whatever
                    // version is recorded.
                    var forceFull = !installedContentOk;
                    if (forceFull)
                        Log($"内容资源安装标记缺失或目录异常，准备补装 content v{config.Content.Version}");

                    if (forceFull || !installedContentVersionMatches || IsNewerVersion(localVersion.Content, config.Content.Version))
                    {
                        result.HasContentUpdate = true;
                        Log(forceFull
                            ? $"检测到内容资源需要补装: local={localVersion.Content}, remote={config.Content.Version}"
                            : $"检测到内容资源新版本: {localVersion.Content} -> {config.Content.Version}");
                        // Content extracts into the application directory itself. Before each
                        // extraction, mis-encoded names are cleaned from Templates under it.
                        // SaveContentInstallState runs after every package, full or patch, so the
                        // marker tracks each step. With the prefix "content", the full package is
                        // named content_full_{version}.zip, and the legacy name is
                        // content_{version}.zip.
                        await ApplyZipModuleUpdatesAsync(
                            config.Content,
                            localVersion,
                            () => localVersion.Content,
                            value => localVersion.Content = value,
                            progress,
                            "内容资源",
                            ".",
                            "content",
                            version => $"content_{version}.zip",
                            stripRootFolder: false,
                            cleanupTemplatesBeforeExtract: true,
                            cleanupSubDir: "Templates",
                            forceFullInstall: forceFull,
                            markUpdated: () =>
                            {
                                result.ContentUpdated = true;
                                result.TemplatesUpdated = true;
                            },
                            afterPackageInstalled: SaveContentInstallState);
                    }
                    else
                    {
                        Log("内容资源已是最新版本");
                    }
                }
                // ==================== 模板更新（兼容旧版 update.json） ====================
                else if (config.Templates != null
                    && !string.IsNullOrEmpty(config.Templates.Url)
                    && !string.IsNullOrEmpty(config.Templates.Version))
                {
                    if (IsNewerVersion(localVersion.Templates, config.Templates.Version))
                    {
                        result.HasTemplatesUpdate = true;
                        Log($"检测到模板新版本: {localVersion.Templates} -> {config.Templates.Version}");

                        // Legacy templates archive. stripRootFolder drops the archive's top folder
                        // so entries land directly in Templates. The file factory ignores the
                        // version and always yields Templates.zip.
                        await ApplyZipModuleUpdatesAsync(
                            config.Templates,
                            localVersion,
                            () => localVersion.Templates,
                            value => localVersion.Templates = value,
                            progress,
                            "模板",
                            "Templates",
                            "Templates",
                            version => "Templates.zip",
                            stripRootFolder: true,
                            cleanupTemplatesBeforeExtract: true,
                            cleanupSubDir: null,
                            forceFullInstall: false,
                            markUpdated: () => result.TemplatesUpdated = true);
                    }
                    else
                    {
                        Log("模板已是最新版本");
                    }
                }

                // Skipped whenever any Content section exists, even an incomplete one.
                if (config.Content == null
                    && config.TemplateImages != null
                    && !string.IsNullOrEmpty(config.TemplateImages.Url)
                    && !string.IsNullOrEmpty(config.TemplateImages.Version))
                {
                    if (IsNewerVersion(localVersion.Images, config.TemplateImages.Version))
                    {
                        result.HasImagesUpdate = true;
                        Log($"检测到模板图片新版本: {localVersion.Images} -> {config.TemplateImages.Version}");

                        // Images are extracted without cleaning existing files first. The file
                        // factory always yields photos.zip.
                        await ApplyZipModuleUpdatesAsync(
                            config.TemplateImages,
                            localVersion,
                            () => localVersion.Images,
                            value => localVersion.Images = value,
                            progress,
                            "模板图片",
                            "TemplateImages",
                            "photos",
                            version => "photos.zip",
                            stripRootFolder: true,
                            cleanupTemplatesBeforeExtract: false,
                            cleanupSubDir: null,
                            forceFullInstall: false,
                            markUpdated: () => result.ImagesUpdated = true);
                    }
                    else
                    {
                        Log("模板图片已是最新版本");
                    }
                }

                // ==================== 逸辰离线数据库更新（poster_products.sqlite） ====================
                if (config.PrinoroDatabase != null
                    && !string.IsNullOrEmpty(config.PrinoroDatabase.Url)
                    && !string.IsNullOrEmpty(config.PrinoroDatabase.Version))
                {
                    // TargetDir is relative to the application directory. Whether
                    // poster_products.sqlite exists there decides if the install counts as
                    // missing.
                    var prinoroTargetDir = Path.Combine(_baseDir, config.PrinoroDatabase.TargetDir ?? ".");
                    var prinoroDbPath = Path.Combine(prinoroTargetDir, "poster_products.sqlite");
                    var prinoroMissing = !File.Exists(prinoroDbPath);

                    if (prinoroMissing)
                        Log($"逸辰离线数据库不存在，准备下载: {prinoroDbPath}");

                    if (prinoroMissing || IsNewerVersion(localVersion.PrinoroDatabase, config.PrinoroDatabase.Version))
                    {
                        result.HasPrinoroDatabaseUpdate = true;
                        if (prinoroMissing)
                            Log($"检测到逸辰数据库需要补装: local={localVersion.PrinoroDatabase}, remote={config.PrinoroDatabase.Version}");
                        else
                            Log($"检测到逸辰数据库新版本: {localVersion.PrinoroDatabase} -> {config.PrinoroDatabase.Version}");

                        // Without a File entry, the archive name is built from the version;
                        // version 5 gives poster_products_5.sqlite.zip. This section always joins
                        // through CombineDownloadUrl, so its Url must be a folder, unlike modules
                        // that go through BuildPackageUrl.
                        var prinoroFileName = !string.IsNullOrWhiteSpace(config.PrinoroDatabase.File)
                            ? config.PrinoroDatabase.File
                            : $"poster_products_{config.PrinoroDatabase.Version}.sqlite.zip";
                        var zipPath = Path.Combine(_baseDir, prinoroFileName);
                        var prinoroUrl = CombineDownloadUrl(config.PrinoroDatabase.Url, prinoroFileName);

                        Report(progress, "逸辰数据库", 0, "正在下载逸辰数据库...");
                        Log($"逸辰数据库下载URL拼接: base={config.PrinoroDatabase.Url} file={prinoroFileName} -> {prinoroUrl}");

                        if (await DownloadFileAsync(prinoroUrl, zipPath, progress, "逸辰数据库") && File.Exists(zipPath))
                        {
                            Report(progress, "逸辰数据库", -1, "正在安装逸辰数据库...");
                            // No root folder is stripped, so the archive must place
                            // poster_products.sqlite where the check below expects it. An
                            // exception from extraction is not caught here and ends the whole run
                            // through the outer catch, which skips the private packages.
                            await Task.Run(() =>
                            {
                                ZipHelper.ExtractZip(zipPath, prinoroTargetDir, config.PrinoroDatabase.Overwrite, false,
                                    skipEntry: (entry, relativePath) => RetiredCajaBuiltinTemplatePolicy.ShouldSkipArchiveEntry(entry, Path.Combine(prinoroTargetDir, relativePath)));
                            });
                            try { File.Delete(zipPath); } catch { }

                            // The version is saved only when the expected file exists after
                            // extraction. A missing file leaves the version unchanged, so the next
                            // run tries again.
                            if (!File.Exists(prinoroDbPath))
                            {
                                Log($"逸辰数据库安装后仍未找到目标文件: {prinoroDbPath}");
                                Report(progress, "逸辰数据库", 0, "逸辰数据库安装失败");
                            }
                            else
                            {
                                localVersion.PrinoroDatabase = config.PrinoroDatabase.Version;
                                SaveLocalVersion(localVersion, "逸辰数据库更新");
                                result.PrinoroDatabaseUpdated = true;
                                Log("逸辰数据库更新完成");
                                Report(progress, "逸辰数据库", 100, "逸辰数据库更新完成");
                            }
                        }
                        else
                        {
                            Log("逸辰数据库下载失败，版本号保持不变，下次启动将重试");
                            Report(progress, "逸辰数据库", 0, "逸辰数据库下载失败");
                        }
                    }
                    else
                    {
                        Log("逸辰数据库已是最新版本");
                    }
                }

                // Private packages run last and catch their own errors, so a failure there never
                // sets result.Error.
                await UpdatePrivateContentAsync(session, result, progress);

                // When ContentUpdated is set, the separate templates entry is not listed, because
                // the content path sets TemplatesUpdated as well. There are three outcomes. If
                // anything was installed, the message lists it with a restart note. If nothing was
                // detected, everything is current. If updates were detected but none installed,
                // the message says they will be retried.
                var updateParts = new List<string>();
                if (result.DatabaseUpdated) updateParts.Add("数据库");
                if (result.PrinoroDatabaseUpdated) updateParts.Add("逸辰数据库");
                if (result.ContentUpdated)
                    updateParts.Add("内容资源");
                else if (result.TemplatesUpdated) updateParts.Add("模板");
                if (result.ImagesUpdated) updateParts.Add("模板图片");
                if (result.PrivateContentUpdated) updateParts.Add("私人定制模板");
                if (updateParts.Count > 0)
                {
                    result.Message = string.Join("、", updateParts) + " 已更新，请重启程序以生效。";
                }
                else if (!HasAnyDetectedUpdate(result))
                {
                    result.Message = "所有组件已是最新版本";
                }
                else
                {
                    result.Message = "部分资源未更新完成，下次启动将自动重试。";
                }

                Log($"更新检查完成: {result.Message ?? "无更新"}");
                Report(progress, "", 100, result.Message ?? "完成");
            }
            catch (Exception ex)
            {
                // Error holds only the exception message; the type and stack go to the log.
                // SetUpdating(false) is repeated here so an exception in the database section does
                // not leave the flag set.
                result.Error = ex.Message;
                Log($"更新流程异常: {ex.GetType().Name} - {ex.Message}\n{ex.StackTrace}");
                Report(progress, "", 0, "更新失败: " + ex.Message);
                ImageDatabaseVersionService.SetUpdating(false);
            }

            return result;
        }

        /// <summary>
        /// Downloads one database package and either swaps it in as the whole database or merges it
        /// into the existing one. Returns true only after it sets localVersion.Database and calls
        /// SaveLocalVersion. Every handled failure returns false with the version unchanged, which
        /// lets the caller stop its patch chain. Exceptions thrown by the merge or by the index
        /// step after the merge are not caught here.
        /// </summary>
        private async Task<bool> ApplyDatabasePackageAsync(
            string baseUrl,
            string remoteDatabaseFile,
            string packageVersion,
            string localDbPath,
            LocalVersion localVersion,
            UpdateResult result,
            IProgress<DownloadProgress> progress,
            bool installAsFullDatabase,
            string packageName)
        {
            if (string.IsNullOrWhiteSpace(remoteDatabaseFile))
            {
                Log($"❌ {packageName} 文件名为空，放弃本次数据库更新");
                Report(progress, "数据库", 0, "数据库配置错误");
                return false;
            }

            // The download keeps the remote file's extension (.db when there is none) under a name
            // that includes the version. Example: file data.zip at version 12 downloads to
            // CloudDB_12.zip and is prepared as CloudDB_12.db. A blank version becomes "unknown",
            // and that text is also what gets recorded as the database version on success.
            var ext = Path.GetExtension(remoteDatabaseFile);
            if (string.IsNullOrEmpty(ext)) ext = ".db";
            var safeVersion = string.IsNullOrWhiteSpace(packageVersion) ? "unknown" : packageVersion.Trim();
            var downloadedPath = Path.Combine(_baseDir, $"CloudDB_{safeVersion}{ext}");
            var cloudDbPath = Path.Combine(_baseDir, $"CloudDB_{safeVersion}.db");
            var dbUrl = BuildPackageUrl(baseUrl, remoteDatabaseFile);

            Log($"{packageName} 下载URL拼接: base={baseUrl} file={remoteDatabaseFile} -> {dbUrl}");
            Report(progress, "数据库", 0, $"正在下载{packageName}...");

            if (!await DownloadFileAsync(dbUrl, downloadedPath, progress, "数据库") || !File.Exists(downloadedPath))
            {
                Log($"❌ {packageName} 下载失败或文件不存在，放弃本次更新");
                Report(progress, "数据库", 0, $"{packageName}下载失败");
                return false;
            }

            try
            {
                // For a .zip, the prepared path is the extracted .db file. For any other extension
                // the downloaded file itself is used, so a .db download already sits at
                // cloudDbPath.
                cloudDbPath = PrepareDatabasePackage(downloadedPath, cloudDbPath);
            }
            catch (Exception ex)
            {
                Log($"❌ {packageName} 准备失败: {ex.Message}");
                Report(progress, "数据库", 0, $"{packageName}准备失败: {ex.Message}");
                return false;
            }

            if (installAsFullDatabase)
            {
                try
                {
                    // Validation runs before the local file is touched, so a package that fails
                    // validation leaves the current database and its version in place.
                    if (!ValidateDatabaseFile(cloudDbPath, out var validationDetail))
                    {
                        Log($"❌ {packageName} 校验失败: {validationDetail}，保留本地数据库与版本 v{localVersion.Database}");
                        Report(progress, "数据库", 0, $"{packageName}校验失败，已保留本地数据库");
                        return false;
                    }

                    // The .bak copy is the rollback source if the swap fails. Failing to create it
                    // is logged but does not stop the swap.
                    var backupPath = localDbPath + ".bak";
                    if (File.Exists(localDbPath))
                    {
                        try
                        {
                            if (File.Exists(backupPath)) File.Delete(backupPath);
                        }
                        catch { }

                        try
                        {
                            File.Copy(localDbPath, backupPath, overwrite: true);
                        }
                        catch (Exception ex)
                        {
                            Log($"⚠️ {packageName} 备份本地数据库失败（继续尝试替换）: {ex.Message}");
                        }
                    }

                    try
                    {
                        if (File.Exists(localDbPath))
                        {
                            // File.Replace needs an existing destination, so a missing database
                            // takes the File.Move path instead. Both calls move the prepared file,
                            // so cloudDbPath no longer exists afterwards.
                            File.Replace(cloudDbPath, localDbPath, destinationBackupFileName: null);
                        }
                        else
                        {
                            File.Move(cloudDbPath, localDbPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The rollback runs only when the swap left no database behind and a
                        // backup exists. In every case the exception is rethrown as IOException,
                        // and the outer catch reports it as an install failure.
                        var dstMissing = !File.Exists(localDbPath);
                        var hasBackup = File.Exists(backupPath);
                        if (dstMissing && hasBackup)
                        {
                            try
                            {
                                File.Move(backupPath, localDbPath);
                                Log($"↩️ {packageName} 替换失败，已回滚本地数据库");
                            }
                            catch (Exception rollbackEx)
                            {
                                Log($"❌ {packageName} 回滚失败: {rollbackEx.Message}");
                            }
                        }

                        throw new IOException($"数据库替换失败: {ex.Message}", ex);
                    }

                    // Indexes and the transparent-image cache are refreshed before the version is
                    // recorded. An exception from EnsureProductIndexes therefore keeps the old
                    // version and returns false through the catch below.
                    LiteDbMerger.EnsureProductIndexes(localDbPath);
                    InvalidateTransparentImageCache("整库安装");
                    localVersion.Database = safeVersion;
                    SaveLocalVersion(localVersion, packageName);
                    result.DatabaseUpdated = true;

                    // The backup is deleted only after the new version has been recorded.
                    try { if (File.Exists(backupPath)) File.Delete(backupPath); } catch { }

                    Log($"✅ {packageName} 安装完成 (v{safeVersion})");
                    return true;
                }
                catch (Exception ex)
                {
                    Log($"❌ {packageName} 安装失败（版本号保持 v{localVersion.Database}）: {ex.Message}");
                    Report(progress, "数据库", 0, $"{packageName}安装失败: {ex.Message}");
                    return false;
                }
            }

            Report(progress, "数据库", 0, $"正在分析{packageName}...");

            MergeResult mergeResult = null;
            var merger = new LiteDbMerger();
            // Up to three merge attempts, with a one-second pause between attempts and none after
            // the last. Example: attempt 1 fails, the code waits, attempt 2 succeeds, and the loop
            // breaks with mergeResult holding that success.
            const int maxRetries = 3;

            for (int retry = 0; retry < maxRetries; retry++)
            {
                if (retry > 0)
                {
                    Report(progress, "数据库", 0, $"{packageName}合并失败，正在重试第 {retry + 1} 次...");
                }

                // Merge progress is relayed under the database component with both byte counts set
                // to zero and the item counts filled in from the merger.
                mergeResult = merger.MergeAndCleanup(
                    localDbPath,
                    cloudDbPath,
                    mergeProgress =>
                    {
                        if (mergeProgress == null) return;
                        var status = BuildMergeStatus(packageName, mergeProgress);
                        var remaining = mergeProgress.RemainingText;
                        Report(progress, "数据库",
                            mergeProgress.Percentage,
                            status,
                            bytesDownloaded: 0,
                            totalBytes: 0,
                            itemsProcessed: mergeProgress.ProcessedItems,
                            totalItems: mergeProgress.TotalItems,
                            remainingText: remaining);
                    });

                if (mergeResult.Success)
                    break;

                Log($"[重试] {packageName} 合并失败 (第{retry + 1}次): {mergeResult.Error}");

                if (retry < maxRetries - 1)
                    await Task.Delay(1000);
            }

            if (mergeResult != null && mergeResult.Success)
            {
                Log($"{packageName} 合并结果: 文件+{mergeResult.FilesAdded}/~{mergeResult.FilesUpdated}, " +
                    $"文档+{mergeResult.DocumentsAdded}/~{mergeResult.DocumentsUpdated}");
                // Indexes are refreshed before the version is recorded. The 99% report marks that
                // step.
                LiteDbMerger.EnsureProductIndexes(localDbPath);
                Report(progress, "数据库", 99, "正在维护数据库索引...");
                localVersion.Database = safeVersion;
                SaveLocalVersion(localVersion, packageName);
                result.DatabaseUpdated = true;
                Report(progress, "数据库", 100, $"{packageName}完成：文件 +{mergeResult.FilesAdded}/~{mergeResult.FilesUpdated}，文档 +{mergeResult.DocumentsAdded}/~{mergeResult.DocumentsUpdated}");

                Log($"✅ {packageName} 更新成功 (v{safeVersion})");
                return true;
            }
            else
            {
                var error = mergeResult?.Error ?? "未知错误";
                Log($"❌ {packageName} 合并失败（已重试{maxRetries}次）: {error}。版本号保持 v{localVersion.Database}，下次启动将重试。");
                Report(progress, "数据库", 0, $"{packageName}合并失败: {error}");
                // Only the failure path clears DbHelper's image caches.
                DbHelper.ClearImageCaches();
                return false;
            }
        }

        /// <summary>
        /// Accepts a file that exists, is at least 4096 bytes, opens read-only in LiteDB with the
        /// RuntimeSecrets password, and holds at least one collection. A products collection is
        /// only counted for the log; without one, validation still passes. Any exception while
        /// opening or reading, such as a wrong password or a damaged file, becomes the error text
        /// and the method returns false.
        /// </summary>
        private bool ValidateDatabaseFile(string dbPath, out string error)
        {
            error = null;
            try
            {
                if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                {
                    error = "数据库文件不存在";
                    return false;
                }

                var fi = new FileInfo(dbPath);
                if (fi.Length < 4096)
                {
                    error = $"数据库文件过小（{fi.Length} 字节）";
                    return false;
                }

                using (var db = new LiteDB.LiteDatabase($"Filename={dbPath};Password={RuntimeSecrets.LiteDbPassword};ReadOnly=true;Connection=direct"))
                {
                    var collectionNames = db.GetCollectionNames().ToList();
                    if (collectionNames.Count == 0)
                    {
                        error = "数据库内没有任何集合";
                        return false;
                    }

                    if (collectionNames.Any(n => string.Equals(n, "products", StringComparison.OrdinalIgnoreCase)))
                    {
                        var products = db.GetCollection("products");
                        var itemCount = products.Count();
                        Log($"[校验] 候选数据库集合: {string.Join(", ", collectionNames)}，products 条目: {itemCount}");
                    }
                    else
                    {
                        Log($"[校验] 候选数据库集合: {string.Join(", ", collectionNames)}（未发现 products 集合）");
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                error = $"{ex.GetType().Name}: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Failures are only logged, so trouble with the cache never blocks an installed database
        /// from being recorded.
        /// </summary>
        private void InvalidateTransparentImageCache(string reason)
        {
            try
            {
                ProductImageServices.Cache.ClearAll();
                Log($"[透明缓存] 已清空图片透明缓存（{reason}）");
            }
            catch (Exception ex)
            {
                Log($"[透明缓存] 清空失败（{reason}）: {ex.Message}");
            }
        }

        /// <summary>
        /// Shared driver for the ZIP modules. getLocalVersion and setLocalVersion point at one
        /// field of localVersion, so each step reads what the previous step wrote. A full package
        /// goes first when forced, when nothing is recorded, or when the recorded version is below
        /// fullVersion (FullVersion, else Version). Patches newer than the current value then
        /// follow in ascending order. Example: recorded 3, FullVersion 5, patches 4, 6 and 7,
        /// Version 7. The full package installs at 5, patch 4 is skipped, and 6 and 7 apply.
        /// Returns true only when the module reaches Version.
        /// </summary>
        private async Task<bool> ApplyZipModuleUpdatesAsync(
            ZipModuleConfig module,
            LocalVersion localVersion,
            Func<string> getLocalVersion,
            Action<string> setLocalVersion,
            IProgress<DownloadProgress> progress,
            string component,
            string defaultTargetDir,
            string packagePrefix,
            Func<string, string> legacyDefaultFileFactory,
            bool stripRootFolder,
            bool cleanupTemplatesBeforeExtract,
            string cleanupSubDir,
            bool forceFullInstall,
            Action markUpdated,
            Action<string> afterPackageInstalled = null)
        {
            if (module == null || string.IsNullOrWhiteSpace(module.Url) || string.IsNullOrWhiteSpace(module.Version))
            {
                Log($"{component}配置不完整，跳过更新");
                return false;
            }

            var packageOk = true;
            var fullVersion = FirstNonEmpty(module.FullVersion, module.Version);
            var installedVersion = getLocalVersion?.Invoke();

            if (forceFullInstall || string.IsNullOrWhiteSpace(installedVersion) || IsNewerVersion(installedVersion, fullVersion))
            {
                var fullFile = ResolveZipFullFile(module, fullVersion, packagePrefix, legacyDefaultFileFactory);
                packageOk = await ApplyZipModulePackageAsync(
                    module,
                    fullFile,
                    fullVersion,
                    progress,
                    component,
                    $"{component}全量 v{fullVersion}",
                    defaultTargetDir,
                    stripRootFolder,
                    cleanupTemplatesBeforeExtract,
                    cleanupSubDir,
                    null);

                // After each successful package the order is: set the field, run
                // afterPackageInstalled, flag the result, then save local_version.json. For
                // content, the marker is therefore written before the version file.
                if (packageOk)
                {
                    setLocalVersion(fullVersion);
                    afterPackageInstalled?.Invoke(fullVersion);
                    markUpdated?.Invoke();
                    SaveLocalVersion(localVersion, $"{component}全量包");
                }
            }

            if (packageOk)
            {
                var patches = GetZipModulePatches(module);
                foreach (var patch in patches)
                {
                    if (patch == null || string.IsNullOrWhiteSpace(patch.Version) || string.IsNullOrWhiteSpace(patch.File))
                        continue;
                    // A patch at or below the current version is skipped. This includes every
                    // patch that the full package already covered.
                    if (!IsNewerVersion(getLocalVersion?.Invoke(), patch.Version))
                        continue;

                    packageOk = await ApplyZipModulePackageAsync(
                        module,
                        patch.File,
                        patch.Version,
                        progress,
                        component,
                        $"{component}增量 v{patch.Version}",
                        defaultTargetDir,
                        stripRootFolder,
                        cleanupTemplatesBeforeExtract,
                        cleanupSubDir,
                        patch);
                    // The first failing patch stops the chain and leaves the version at the last
                    // package that applied, so a later run resumes from there.
                    if (!packageOk)
                        break;

                    setLocalVersion(patch.Version);
                    afterPackageInstalled?.Invoke(patch.Version);
                    markUpdated?.Invoke();
                    SaveLocalVersion(localVersion, $"{component}增量包 v{patch.Version}");
                }
            }

            // Success requires actually reaching module.Version; it is not enough that every
            // attempted package worked.
            if (packageOk && !IsNewerVersion(getLocalVersion?.Invoke(), module.Version))
            {
                Log($"✅ {component}更新成功 (v{getLocalVersion?.Invoke()})");
                Report(progress, component, 100, $"{component}更新完成");
                return true;
            }

            // Reached when every attempted package installed but the version is still below
            // Version, which the log reports as an incomplete patch list.
            if (packageOk)
            {
                Log($"⚠️ {component}未达到远程版本: local={getLocalVersion?.Invoke()}, remote={module.Version}。请检查 update.json 是否包含完整的增量包列表。");
                Report(progress, component, 0, $"{component}更新配置不完整");
            }
            return false;
        }

        /// <summary>
        /// Downloads one ZIP into the application directory and extracts it into TargetDir,
        /// relative to the application directory, or into the given default. Once the download has
        /// succeeded, the archive is deleted in the finally whether or not extraction works.
        /// </summary>
        private async Task<bool> ApplyZipModulePackageAsync(
            ZipModuleConfig module,
            string packageFileName,
            string packageVersion,
            IProgress<DownloadProgress> progress,
            string component,
            string packageName,
            string defaultTargetDir,
            bool stripRootFolder,
            bool cleanupTemplatesBeforeExtract,
            string cleanupSubDir,
            ZipPatchConfig patch)
        {
            if (string.IsNullOrWhiteSpace(packageFileName))
            {
                Log($"❌ {packageName} 文件名为空，放弃本次更新");
                Report(progress, component, 0, $"{component}配置错误");
                return false;
            }

            // The local archive name is the last segment of the file entry; packs/content_6.zip is
            // saved as content_6.zip. An entry ending in a slash yields an empty name and falls
            // back to component_version.zip.
            var packageUrl = BuildPackageUrl(module.Url, packageFileName);
            var zipFileName = Path.GetFileName(packageFileName.Replace('/', Path.DirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(zipFileName))
                zipFileName = $"{component}_{packageVersion}.zip";
            var zipPath = Path.Combine(_baseDir, zipFileName);

            Log($"{packageName} 下载URL拼接: base={module.Url} file={packageFileName} -> {packageUrl}");
            Report(progress, component, 0, $"正在下载{packageName}...");

            if (!await DownloadFileAsync(packageUrl, zipPath, progress, component) || !File.Exists(zipPath))
            {
                Log($"❌ {packageName}下载失败，版本号保持不变，下次启动将重试");
                Report(progress, component, 0, $"{packageName}下载失败");
                return false;
            }

            try
            {
                Report(progress, component, -1, $"正在安装{packageName}...");
                var targetDir = Path.Combine(_baseDir, string.IsNullOrWhiteSpace(module.TargetDir) ? defaultTargetDir : module.TargetDir);
                // When a patch is given and sets Overwrite, that value takes precedence over the
                // module's setting.
                var overwrite = patch?.Overwrite ?? module.Overwrite;
                await Task.Run(() =>
                {
                    // Cleaning runs on the worker thread before extraction. It targets
                    // cleanupSubDir under the target directory when one is given, and the target
                    // directory itself otherwise.
                    if (cleanupTemplatesBeforeExtract)
                    {
                        var cleanupRoot = string.IsNullOrWhiteSpace(cleanupSubDir)
                            ? targetDir
                            : Path.Combine(targetDir, cleanupSubDir);
                        CleanMojibakeTemplateFiles(cleanupRoot);
                    }

                    // RetiredCajaBuiltinTemplatePolicy checks each archive entry against its
                    // absolute destination path. Every extraction in this class passes the same
                    // filter.
                    ZipHelper.ExtractZip(
                        zipPath,
                        targetDir,
                        overwrite,
                        stripRootFolder,
                        skipEntry: (entry, relativePath) => RetiredCajaBuiltinTemplatePolicy.ShouldSkipArchiveEntry(entry, Path.Combine(targetDir, relativePath)));
                });

                Log($"✅ {packageName}安装完成 (v{packageVersion})");
                return true;
            }
            catch (Exception ex)
            {
                Log($"❌ {packageName}安装失败: {ex.GetType().Name} - {ex.Message}");
                Report(progress, component, 0, $"{packageName}安装失败: {ex.Message}");
                return false;
            }
            finally
            {
                try { File.Delete(zipPath); } catch { }
            }
        }

        /// <summary>
        /// Collects the usable patches and appends the root-level Version/File pair as one more
        /// patch, unless a listed patch already has that version. Sorting puts integer versions
        /// first in numeric order. Every other version maps to int.MaxValue and is ordered by
        /// ordinal text after them. Example: versions 12, 9 and 1.2 come out as 9, 12, 1.2.
        /// </summary>
        private List<ZipPatchConfig> GetZipModulePatches(ZipModuleConfig module)
        {
            var results = new List<ZipPatchConfig>();
            if (module?.Patches != null)
            {
                results.AddRange(module.Patches.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Version) && !string.IsNullOrWhiteSpace(p.File)));
            }

            // 兼容旧结构：根级的单文件 version+file 若未出现在 patches 中，
            // 则将其作为增量包加入列表。
            if (!string.IsNullOrWhiteSpace(module?.File)
                && !string.IsNullOrWhiteSpace(module.Version)
                && !results.Any(p => string.Equals(p.Version, module.Version, StringComparison.OrdinalIgnoreCase)))
            {
                results.Add(new ZipPatchConfig
                {
                    Version = module.Version,
                    File = module.File,
                    Description = module.Description
                });
            }

            return results
                .OrderBy(p => TryParseVersionNumber(p.Version))
                .ThenBy(p => p.Version, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Chooses the full-package file in this order: FullFile; then the root File when neither
        /// FullVersion nor Patches is given; then prefix_full_version.zip when either is given;
        /// otherwise the module's legacy name. Example: prefix content with FullVersion 5 gives
        /// content_full_5.zip.
        /// </summary>
        private string ResolveZipFullFile(
            ZipModuleConfig module,
            string fullVersion,
            string packagePrefix,
            Func<string, string> legacyDefaultFileFactory)
        {
            if (!string.IsNullOrWhiteSpace(module?.FullFile))
                return module.FullFile;

            var hasExplicitFullOrPatches = !string.IsNullOrWhiteSpace(module?.FullVersion)
                || (module?.Patches != null && module.Patches.Length > 0);
            if (!hasExplicitFullOrPatches && !string.IsNullOrWhiteSpace(module?.File))
                return module.File;

            if (hasExplicitFullOrPatches && !string.IsNullOrWhiteSpace(packagePrefix) && !string.IsNullOrWhiteSpace(fullVersion))
                return $"{packagePrefix}_full_{fullVersion}.zip";

            return legacyDefaultFileFactory?.Invoke(fullVersion);
        }

        /// <summary>
        /// Applies the same collection and ordering rules as GetZipModulePatches to the database
        /// section.
        /// </summary>
        private List<DatabasePatchConfig> GetDatabasePatches(DatabaseConfig database)
        {
            var results = new List<DatabasePatchConfig>();
            if (database?.Patches != null)
            {
                results.AddRange(database.Patches.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Version) && !string.IsNullOrWhiteSpace(p.File)));
            }

            if (!string.IsNullOrWhiteSpace(database?.File)
                && !string.IsNullOrWhiteSpace(database.Version)
                && !results.Any(p => string.Equals(p.Version, database.Version, StringComparison.OrdinalIgnoreCase)))
            {
                results.Add(new DatabasePatchConfig
                {
                    Version = database.Version,
                    File = database.File,
                    Description = database.Description
                });
            }

            return results
                .OrderBy(p => TryParseVersionNumber(p.Version))
                .ThenBy(p => p.Version, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds a single status line. Item counts appear only when TotalItems is positive, and
        /// failure counts only when either error count is nonzero. Example: TotalItems 200,
        /// ProcessedItems 50 and Percentage 25 add (50/200，25%) after the package name, and a blank
        /// Phase falls back to the default phase word.
        /// </summary>
        private static string BuildMergeStatus(string packageName, MergeProgress progress)
        {
            var phase = string.IsNullOrWhiteSpace(progress.Phase) ? "合并" : progress.Phase;
            var current = string.IsNullOrWhiteSpace(progress.CurrentCollection) ? "" : $"，当前：{progress.CurrentCollection}";
            var totals = progress.TotalItems > 0
                ? $"（{progress.ProcessedItems}/{progress.TotalItems}，{progress.Percentage}%）"
                : "";
            var failed = progress.FileErrors > 0 || progress.DocumentErrors > 0
                ? $"，失败 图片 {progress.FileErrors} / 文档 {progress.DocumentErrors}"
                : "";
            var result = $"文件 +{progress.FilesAdded}/~{progress.FilesUpdated}，文档 +{progress.DocumentsAdded}/~{progress.DocumentsUpdated}{failed}";

            return $"正在{phase}{packageName}{totals}{current}。{result}";
        }

        /// <summary>
        /// Non-integer versions map to int.MaxValue so they sort after every numeric version.
        /// </summary>
        private static int TryParseVersionNumber(string version)
        {
            return int.TryParse(version, out var value) ? value : int.MaxValue;
        }

        /// <summary>
        /// Requires a user, hardware id, token and expiry to be present, and the session not to be
        /// expired.
        /// </summary>
        private static bool IsAuthorizedSession(SessionInfo session)
        {
            return session != null
                && !string.IsNullOrWhiteSpace(session.UserId)
                && !string.IsNullOrWhiteSpace(session.HardwareId)
                && !string.IsNullOrWhiteSpace(session.LoginToken)
                && session.ExpireAt.HasValue
                && !session.IsExpired;
        }

        /// <summary>
        /// Looks at detections, not installs. This separates "nothing to do" from "found but not
        /// installed" in the summary message.
        /// </summary>
        private static bool HasAnyDetectedUpdate(UpdateResult result)
        {
            return result != null && (
                result.HasAppUpdate ||
                result.HasDatabaseUpdate ||
                result.HasTemplatesUpdate ||
                result.HasImagesUpdate ||
                result.HasContentUpdate ||
                result.HasPrinoroDatabaseUpdate ||
                result.HasPrivateContentUpdate);
        }

        /// <summary>
        /// Asks the remote service for this member's and device's packages, then installs each one
        /// whose version is newer than the one recorded under its key. A failed download skips that
        /// package and the loop continues. The version map is written once, at the end, if any
        /// package changed. An exception anywhere, including during extraction, reaches the catch
        /// before the map is saved, so packages installed earlier in that run count as newer again
        /// next time.
        /// </summary>
        private async Task UpdatePrivateContentAsync(SessionInfo session, UpdateResult result, IProgress<DownloadProgress> progress)
        {
            try
            {
                // Unlike IsAuthorizedSession, this check ignores expiry. The caller has already
                // rejected expired sessions.
                if (session == null
                    || string.IsNullOrWhiteSpace(session.UserId)
                    || string.IsNullOrWhiteSpace(session.HardwareId)
                    || string.IsNullOrWhiteSpace(session.LoginToken))
                {
                    Log("私人内容包检查跳过：当前没有完整会员会话");
                    return;
                }

                Report(progress, "私人定制模板", 0, "正在检查私人定制模板...");
                var client = new SupabaseClient();
                var packages = await client.GetPrivateContentPackagesAsync(session.UserId, session.HardwareId, session.LoginToken);
                if (packages == null || packages.Count == 0)
                {
                    Log("私人内容包：当前会员没有待更新包");
                    return;
                }

                var localVersions = LoadPrivateContentVersions();
                var versionChanged = false;
                foreach (var package in packages)
                {
                    if (package == null || string.IsNullOrWhiteSpace(package.PackageKey) || string.IsNullOrWhiteSpace(package.Version) || string.IsNullOrWhiteSpace(package.Url))
                        continue;

                    // A key with no recorded version yields null, which IsNewerVersion treats as
                    // older than anything.
                    localVersions.TryGetValue(package.PackageKey, out var localVersion);
                    if (!IsNewerVersion(localVersion, package.Version))
                    {
                        Log($"私人内容包已是最新: {package.PackageKey} v{package.Version}");
                        continue;
                    }

                    result.HasPrivateContentUpdate = true;
                    Log($"检测到私人内容包: {package.PackageKey} {localVersion ?? "0"} -> {package.Version}");
                    // Without a File entry the name is built from key and version; key vip at
                    // version 3 gives vip_3.zip.
                    var fileName = !string.IsNullOrWhiteSpace(package.File)
                        ? package.File
                        : $"{package.PackageKey}_{package.Version}.zip";
                    var zipPath = Path.Combine(_baseDir, fileName);
                    Report(progress, "私人定制模板", 0, $"正在下载 {package.Description ?? package.PackageKey}...");

                    // Uses BuildPackageUrl, so a package Url that names a file directly is
                    // downloaded as it is, and fileName only sets the local name.
                    var url = BuildPackageUrl(package.Url, fileName);
                    var downloaded = await DownloadFileAsync(url, zipPath, progress, "私人定制模板");
                    if (!downloaded || !File.Exists(zipPath))
                    {
                        Log($"私人内容包下载失败: {package.PackageKey}");
                        continue;
                    }

                    Report(progress, "私人定制模板", -1, $"正在安装 {package.Description ?? package.PackageKey}...");
                    var targetDir = Path.Combine(_baseDir, string.IsNullOrWhiteSpace(package.TargetDir) ? "." : package.TargetDir);
                    // Extraction runs on a worker thread without stripping a root folder, and
                    // passes the package's Overwrite setting to ExtractZip.
                    await Task.Run(() =>
                    {
                        ZipHelper.ExtractZip(
                            zipPath,
                            targetDir,
                            package.Overwrite,
                            false,
                            skipEntry: (entry, relativePath) => RetiredCajaBuiltinTemplatePolicy.ShouldSkipArchiveEntry(entry, Path.Combine(targetDir, relativePath)));
                    });
                    try { File.Delete(zipPath); } catch { }

                    // The map changes in memory only after extraction has finished. It reaches
                    // disk in a single write after the loop.
                    localVersions[package.PackageKey] = package.Version;
                    versionChanged = true;
                    result.PrivateContentUpdated = true;
                    result.TemplatesUpdated = true;
                    Log($"私人内容包更新完成: {package.PackageKey} v{package.Version}");
                    Report(progress, "私人定制模板", 100, $"{package.Description ?? package.PackageKey} 更新完成");
                }

                if (versionChanged)
                    SavePrivateContentVersions(localVersions);
            }
            catch (Exception ex)
            {
                Log($"私人内容包更新异常: {ex.GetType().Name} - {ex.Message}");
            }
        }

        /// <summary>
        /// Always returns a case-insensitive dictionary. A missing file, null JSON or a read error
        /// gives an empty one. Parsed data is copied, because the dictionary Json.NET creates uses
        /// the default case-sensitive comparer.
        /// </summary>
        private Dictionary<string, string> LoadPrivateContentVersions()
        {
            try
            {
                if (!File.Exists(_privateContentVersionPath))
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                var json = File.ReadAllText(_privateContentVersionPath);
                var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                return data != null
                    ? new Dictionary<string, string>(data, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Log("读取私人内容版本失败: " + ex.Message);
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Writes the whole map. On failure the error is logged and this run's versions are not
        /// kept for the next run.
        /// </summary>
        private void SavePrivateContentVersions(Dictionary<string, string> versions)
        {
            try
            {
                var json = JsonConvert.SerializeObject(versions, Formatting.Indented);
                File.WriteAllText(_privateContentVersionPath, json);
            }
            catch (Exception ex)
            {
                Log("保存私人内容版本失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Usable means four things: the marker parses, it has a non-blank version, a Templates
        /// folder exists, and no template file name looks mis-encoded. installedVersion is set from
        /// the marker even when a later check fails, so the caller can still compare it while this
        /// method returns false.
        /// </summary>
        private bool IsContentPackageUsable(out string installedVersion)
        {
            installedVersion = null;
            try
            {
                if (!File.Exists(_contentInstallStatePath))
                    return false;

                var json = File.ReadAllText(_contentInstallStatePath);
                var state = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (state == null || !state.TryGetValue("version", out installedVersion) || string.IsNullOrWhiteSpace(installedVersion))
                    return false;

                var templatesDir = Path.Combine(_baseDir, "Templates");
                if (!Directory.Exists(templatesDir))
                    return false;

                if (HasMojibakeTemplateNames(templatesDir))
                {
                    Log("检测到模板文件名乱码，准备重新安装内容资源包");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log("读取内容资源安装标记失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Called after each content package, full or patch, so the marker records the latest
        /// applied version together with a local timestamp.
        /// </summary>
        private void SaveContentInstallState(string version)
        {
            try
            {
                var state = new Dictionary<string, string>
                {
                    ["version"] = version ?? "",
                    ["installed_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                File.WriteAllText(_contentInstallStatePath, JsonConvert.SerializeObject(state, Formatting.Indented));
                Log($"内容资源安装标记已保存: v{version}");
            }
            catch (Exception ex)
            {
                Log("保存内容资源安装标记失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans every subfolder for .html, .tpl, .png, .jpg and .jpeg files and asks
        /// ZipHelper.LooksLikeMojibake about each file name. An error during the scan counts as
        /// nothing found.
        /// </summary>
        private bool HasMojibakeTemplateNames(string templatesDir)
        {
            try
            {
                return Directory.EnumerateFiles(templatesDir, "*.*", SearchOption.AllDirectories)
                    .Where(path => path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .Any(path => ZipHelper.LooksLikeMojibake(Path.GetFileName(path)));
            }
            catch (Exception ex)
            {
                Log("检查模板文件名乱码失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same filter as HasMojibakeTemplateNames but deletes the matches. The list is
        /// built before any deletion, so the enumeration is not disturbed, and one failed delete
        /// does not stop the rest.
        /// </summary>
        private void CleanMojibakeTemplateFiles(string templatesDir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(templatesDir) || !Directory.Exists(templatesDir))
                    return;

                var victims = Directory.EnumerateFiles(templatesDir, "*.*", SearchOption.AllDirectories)
                    .Where(path => path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .Where(path => ZipHelper.LooksLikeMojibake(Path.GetFileName(path)))
                    .ToList();

                foreach (var path in victims)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        Log("删除乱码模板文件失败: " + path + " - " + ex.Message);
                    }
                }

                if (victims.Count > 0)
                    Log($"已清理乱码模板文件: {victims.Count} 个");
            }
            catch (Exception ex)
            {
                Log("清理乱码模板文件失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed. Example: (null, " 5 ",
        /// "7") gives "5", and all-blank input gives null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return null;
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            return null;
        }

        /// <summary>
        /// A download that is not a .zip is returned unchanged and kept. A .zip is extracted, with
        /// its root folder stripped, into a fresh CloudDB_extract folder, and the first .db found
        /// anywhere inside is moved to preparedDbPath. The finally removes both the extract folder
        /// and the zip, even when no .db was found.
        /// </summary>
        private string PrepareDatabasePackage(string downloadedPath, string preparedDbPath)
        {
            if (string.IsNullOrWhiteSpace(downloadedPath) || !File.Exists(downloadedPath))
                throw new FileNotFoundException("数据库下载文件不存在", downloadedPath);

            if (!downloadedPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return downloadedPath;

            var extractDir = Path.Combine(_baseDir, "CloudDB_extract");
            try
            {
                if (Directory.Exists(extractDir))
                    Directory.Delete(extractDir, true);
                Directory.CreateDirectory(extractDir);

                ZipHelper.ExtractZip(
                    downloadedPath,
                    extractDir,
                    overwrite: true,
                    stripRoot: true,
                    skipEntry: (entry, relativePath) => RetiredCajaBuiltinTemplatePolicy.ShouldSkipArchiveEntry(entry, Path.Combine(extractDir, relativePath)));

                var extractedDbPath = Directory.GetFiles(extractDir, "*.db", SearchOption.AllDirectories).FirstOrDefault();
                if (string.IsNullOrEmpty(extractedDbPath))
                    throw new Exception("ZIP 内没有找到 .db 数据库文件");

                try
                {
                    // Any earlier file at preparedDbPath is removed first, because File.Move fails
                    // when the destination already exists.
                    File.Delete(preparedDbPath);
                }
                catch
                {
                }

                File.Move(extractedDbPath, preparedDbPath);
                Log($"数据库 ZIP 已解压: {downloadedPath} -> {preparedDbPath}");
                return preparedDbPath;
            }
            finally
            {
                try { Directory.Delete(extractDir, true); } catch { }
                try { File.Delete(downloadedPath); } catch { }
            }
        }

        /// <summary>
        /// 直下包模式：update.json 里 url 直接是 CDN 上的文件（如 .../uploads/package.zip），
        /// 此时直接使用 url 作为下载地址，跳过 CombineDownloadUrl。
        /// 如果 url 仍是目录形式（旧版包格式），退回到 url + / + fileName 拼接。
        /// </summary>
        private static string BuildPackageUrl(string baseUrlOrFullUrl, string fileName)
        {
            if (string.IsNullOrWhiteSpace(baseUrlOrFullUrl))
                throw new ArgumentException("下载地址不能为空", nameof(baseUrlOrFullUrl));
            // Example: .../pkg.zip?sig=1 is used unchanged and fileName is ignored, while
            // .../packages/ is joined with fileName.
            if (LooksLikeDirectFileUrl(baseUrlOrFullUrl))
                return baseUrlOrFullUrl;
            return CombineDownloadUrl(baseUrlOrFullUrl, fileName);
        }

        /// <summary>
        /// Only .zip, .db, .sqlite and .exe count as file URLs. Any other extension, such as .json,
        /// makes the URL a folder that gets joined with a file name.
        /// </summary>
        private static bool LooksLikeDirectFileUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            // 剔除查询参数再查扩展名
            var cleaned = url.Split('?')[0].TrimEnd('/');
            var ext = Path.GetExtension(cleaned);
            if (string.IsNullOrEmpty(ext)) return false; // 目录形式无扩展名
            return ext.Equals(".zip", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".db", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".sqlite", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Streams the body into savePath.tmp and moves it to savePath only after a non-empty write
        /// has finished, so a transfer that throws never leaves a file under the final name.
        /// Returns false on a non-success status (after logging the body), on an empty result, or
        /// on any exception. In the exception case both the temp file and savePath are deleted.
        /// </summary>
        private async Task<bool> DownloadFileAsync(
            string url,
            string savePath,
            IProgress<DownloadProgress> progress,
            string component)
        {
            string tempPath = savePath + ".tmp";
            try
            {
                Log($"下载开始: {url}");

                try { File.Delete(tempPath); } catch { }

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.CacheControl = new CacheControlHeaderValue
                    {
                        NoCache = true,
                        NoStore = true,
                    };
                    request.Headers.Pragma.Add(new System.Net.Http.Headers.NameValueHeaderValue("no-cache"));

                    using (var response = await _client.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            var errorBody = await response.Content.ReadAsStringAsync();
                            Log($"下载失败 HTTP {(int)response.StatusCode}: {errorBody}");
                            return false;
                        }

                        // ContentLength is -1 when the server sends none, and percentages are then
                        // reported as -1.
                        var totalBytes = response.Content.Headers.ContentLength ?? -1;
                        Log("文件大小: " + (totalBytes > 0 ? $"{totalBytes / 1024} KB" : "未知"));

                        if (response.Headers.ETag != null)
                            Log("ETag: " + response.Headers.ETag.Tag);
                        if (response.Content.Headers.LastModified.HasValue)
                            Log($"Last-Modified: {response.Content.Headers.LastModified.Value:O}");

                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            var buffer = new byte[8192];
                            long totalRead = 0;
                            int lastReportedPct = -1;
                            // Starting from DateTime.MinValue makes the first chunk always trigger
                            // a report.
                            DateTime lastProgressReport = DateTime.MinValue;

                            int bytesRead;
                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead);
                                totalRead += bytesRead;

                                if (progress != null)
                                {
                                    var now = DateTime.UtcNow;
                                    bool shouldReport = false;

                                    var pct = -1;
                                    if (totalBytes > 0)
                                    {
                                        // A report goes out on each change of whole percent, or at
                                        // least every 500 ms. Example: 3,500,000 of 10,000,000
                                        // bytes gives 35 by integer division.
                                        pct = (int)(totalRead * 100 / totalBytes);
                                        if (pct != lastReportedPct)
                                        {
                                            lastReportedPct = pct;
                                            shouldReport = true;
                                        }
                                    }
                                    if ((now - lastProgressReport).TotalMilliseconds >= 500)
                                    {
                                        shouldReport = true;
                                    }

                                    if (shouldReport)
                                    {
                                        lastProgressReport = now;
                                        Report(progress, component, pct, "正在下载...", totalRead, totalBytes);
                                    }
                                }
                            }

                            await fileStream.FlushAsync();
                            // A length mismatch is only logged; the file is still moved into
                            // place.
                            if (totalBytes > 0 && totalRead != totalBytes)
                            {
                                Log($"⚠️ 下载字节不匹配: 期望 {totalBytes}, 实际写入 {totalRead}");
                            }
                        }

                        // Checked after the streams are disposed, so Length includes everything
                        // that was flushed.
                        var tempInfo = new FileInfo(tempPath);
                        if (!tempInfo.Exists || tempInfo.Length == 0)
                        {
                            Log("❌ 临时文件为空或不存在: " + tempPath);
                            return false;
                        }
                        Log($"临时文件写入完成: {tempInfo.Length / 1024} KB → {tempPath}");
                    }
                }

                // Any old target is deleted first, because File.Move does not overwrite.
                try { File.Delete(savePath); } catch { }
                File.Move(tempPath, savePath);
                Log($"✅ 文件已写入目标路径: {savePath} ({new FileInfo(savePath).Length / 1024} KB)");
                return true;
            }
            catch (Exception ex)
            {
                Log("下载异常: " + ex.GetType().Name + " - " + ex.Message);
                try { File.Delete(tempPath); } catch { }
                try { File.Delete(savePath); } catch { }
                return false;
            }
        }

        /// <summary>
        /// True when the remote version is above the local one. An empty local version counts as
        /// older, and an empty remote version is never newer. Integers compare numerically (9 &lt;
        /// 10), then System.Version forms (1.0.9 &lt; 1.0.10), and otherwise ordinal
        /// case-insensitive text, where v9 ranks above v10 because '9' sorts after '1'.
        /// </summary>
        private static bool IsNewerVersion(string localVersion, string remoteVersion)
        {
            if (string.IsNullOrEmpty(localVersion)) return true;
            if (string.IsNullOrEmpty(remoteVersion)) return false;

            if (int.TryParse(localVersion, out var localNum) &&
                int.TryParse(remoteVersion, out var remoteNum))
            {
                return remoteNum > localNum;
            }

            if (Version.TryParse(localVersion, out var localVer) &&
                Version.TryParse(remoteVersion, out var remoteVer))
            {
                return remoteVer > localVer;
            }

            return string.Compare(remoteVersion, localVersion, StringComparison.OrdinalIgnoreCase) > 0;
        }

        /// <summary>
        /// 拼接下载URL：URL 模式，突出明确的分隔符
        /// </summary>
        private static string CombineDownloadUrl(string baseUrl, string fileName)
        {
            // Trailing slashes of the base and leading slashes of the name are dropped. The name
            // is then escaped with Uri.EscapeDataString, which also turns any inner / into %2F.
            // Example: base .../files/ and name /a b.zip give .../files/a%20b.zip.
            if (string.IsNullOrEmpty(baseUrl))
                throw new ArgumentException("baseUrl 不能为空", nameof(baseUrl));
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("fileName 不能为空", nameof(fileName));

            var cleanBase = baseUrl.TrimEnd('/');
            var cleanEntry = Uri.EscapeDataString(fileName.TrimStart('/'));
            return $"{cleanBase}/{cleanEntry}";
        }

        /// <summary>
        /// Unlike LooksLikeDirectFileUrl, this tests the raw Url, so an .exe link carrying a query
        /// string is treated as a folder and joined with Entry.
        /// </summary>
        private string BuildAppUrl(AppModuleConfig app)
        {
            if (!string.IsNullOrEmpty(app.Url) && app.Url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return app.Url;
            }
            return CombineDownloadUrl(app.Url, app.Entry ?? "setup.exe");
        }

        /// <summary>
        /// Does nothing without a progress sink, and swallows exceptions from the handler so a
        /// progress consumer cannot abort an update. Callers pass -1 as the percentage for install
        /// steps with no measurable progress.
        /// </summary>
        private void Report(IProgress<DownloadProgress> progress, string component, int percentage, string status,
            long bytesDownloaded = 0, long totalBytes = 0,
            int itemsProcessed = 0, int totalItems = 0,
            string remainingText = null)
        {
            if (progress == null) return;
            try
            {
                progress.Report(new DownloadProgress
                {
                    Component = component,
                    Percentage = percentage,
                    Status = status,
                    BytesDownloaded = bytesDownloaded,
                    TotalBytes = totalBytes,
                    ItemsProcessed = itemsProcessed,
                    TotalItems = totalItems,
                    RemainingText = remainingText
                });
            }
            catch { }
        }

        /// <summary>
        /// Appends one timestamped line to update.log under the application directory. Failures are
        /// ignored, so logging never interrupts an update.
        /// </summary>
        private void Log(string msg)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(_baseDir, "update.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n");
            }
            catch { }
        }
    }
}
