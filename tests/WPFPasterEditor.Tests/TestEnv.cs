/*
 * Gives tests AES key, IV and LiteDB password through process-wide environment variables, plus a
 * fresh scratch directory for each caller.
 */
using System.Security.Cryptography;

namespace WPFPasterEditor.Tests;

/// <summary>Sets the RuntimeSecrets environment variables for a test, and a scratch folder.</summary>
internal static class TestEnv
{
    public static void SetSecrets(byte[] key = null, byte[] iv = null, string liteDbPassword = "test-password")
    {
        // A null key or IV becomes fresh random bytes, 32 and 16, the AES-256 key and block sizes,
        // and both are stored as Base64 text.
        Environment.SetEnvironmentVariable("WPFPASTER_AES_KEY", Convert.ToBase64String(key ?? RandomNumberGenerator.GetBytes(32)));
        Environment.SetEnvironmentVariable("WPFPASTER_AES_IV", Convert.ToBase64String(iv ?? RandomNumberGenerator.GetBytes(16)));
        Environment.SetEnvironmentVariable("WPFPASTER_LITEDB_PASSWORD", liteDbPassword);
    }

    public static string TempDir()
    {
        // The "N" format gives 32 hex digits without dashes, so each call gets its own folder
        // under one shared parent.
        string dir = Path.Combine(Path.GetTempPath(), "wpfpaster-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
