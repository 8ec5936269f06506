/*
 * Checks the offline licence rules of OfflineLicenseManager: a saved session loads back and
 * validates without a network, deleting it leaves nothing to load, and validation refuses a
 * session with no lease end, with an expired lease, or with a last run time too far in the future.
 */
using Xunit;

namespace WPFPasterEditor.Tests;

public class LicenseTests
{
    /// <summary>Points LocalApplicationData (XDG_DATA_HOME on Linux) at a scratch folder for the test.</summary>
    private static void WithScratchProfile(Action test)
    {
        // The old value is restored in finally, so later tests see their own profile folder even
        // when an assertion throws.
        string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestEnv.TempDir());
        try { test(); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
    }

    [Fact]
    public void OfflineStart_UsesTheSavedSession_AndLogoutLeavesNothing() => WithScratchProfile(() =>
    {
        OfflineLicenseManager.SaveSession(new SessionInfo
        {
            UserId = "u1", Email = "a@shop.example", DeviceSessionId = 7, RememberMe = true,
            ExpireAt = DateTime.UtcNow.AddDays(3),
        });

        var cached = OfflineLicenseManager.LoadSession();
        Assert.Equal("a@shop.example", cached.Email);
        Assert.Equal(7, cached.DeviceSessionId);
        Assert.True(OfflineLicenseManager.ValidateOffline(cached).IsValid);

        OfflineLicenseManager.DeleteSession();
        Assert.Null(OfflineLicenseManager.LoadSession());
        // A null session is refused, not thrown on.
        Assert.False(OfflineLicenseManager.ValidateOffline(null).IsValid);
    });

    [Fact]
    public void ValidateOffline_RefusesNoLease_ExpiredLease_AndClockSetBack()
    {
        // Each refused case must also carry an error message.
        var refused = new[]
        {
            new SessionInfo { ExpireAt = null },
            new SessionInfo { ExpireAt = DateTime.UtcNow.AddMinutes(-1) },
            new SessionInfo { ExpireAt = DateTime.UtcNow.AddDays(3), LastRunTime = DateTime.UtcNow.AddMinutes(10) },
        };
        foreach (var session in refused)
        {
            var result = OfflineLicenseManager.ValidateOffline(session);
            Assert.False(result.IsValid);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        }
        // A LastRunTime ten minutes ahead of now is refused as a clock set back, while four
        // minutes ahead still passes, so the allowed drift lies between those two.
        Assert.True(OfflineLicenseManager.ValidateOffline(new SessionInfo { ExpireAt = DateTime.UtcNow.AddDays(3), LastRunTime = DateTime.UtcNow.AddMinutes(4) }).IsValid);
    }
}
