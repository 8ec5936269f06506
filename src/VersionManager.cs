/*
 * Reads and writes a version string in version.txt, resolved against the current working
 * directory.
 */
using System.IO;

public class VersionManager
{
    private string versionFile = "version.txt";

    // 读取本地存档的版本号
    public string GetLocalVersion()
    {
        if (!File.Exists(versionFile)) return null;
        return File.ReadAllText(versionFile);
    }

    // 保存新的版本号
    public void SaveVersion(string version)
    {
        File.WriteAllText(versionFile, version);
    }
}
