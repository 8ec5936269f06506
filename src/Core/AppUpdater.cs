/*
 * Installs an app update from a downloaded package. StartUpdate extracts the zip into extractDir,
 * strips a single root folder and overwrites existing files, while
 * RetiredCajaBuiltinTemplatePolicy.ShouldSkipArchiveEntry decides for each entry, given its full
 * destination path, whether to skip it. It then deletes the zip, searches extractDir recursively
 * for exeName, starts the first match through the shell and exits the process.
 */
using System;
using System.IO;


namespace WPFPasterEditor.Core
{
    public class AppUpdater
    {
        public void StartUpdate(
            string zipPath,
            string extractDir,
            string exeName)
        {

            if (!File.Exists(zipPath))
                throw new Exception("更新包不存在");

            // 调用 ZipHelper 解压
            ZipHelper.ExtractZip(
                zipPath,
                extractDir,
                true,
                true,
                (entry, relativePath) =>
                    RetiredCajaBuiltinTemplatePolicy.ShouldSkipArchiveEntry(entry, Path.Combine(extractDir, relativePath)));

            // 尝试删除 zip
            try
            {
                // A failed delete is ignored so that a locked package does not stop the install.
                File.Delete(zipPath);
            }
            catch { }

            // 递归查找安装程序
            string[] files =
                Directory.GetFiles(extractDir, exeName, SearchOption.AllDirectories);

            if (files.Length == 0)
                throw new Exception("未找到安装程序: " + exeName);

            // If several files match exeName, the one taken is whichever GetFiles lists first.
            string installerPath = files[0];

            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true
                });

            // The process ends here with code 0, so StartUpdate never returns normally to its
            // caller.
            Environment.Exit(0);
        }


    }
}
