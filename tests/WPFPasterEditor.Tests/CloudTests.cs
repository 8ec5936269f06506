/*
 * Runs the cloud client and the print-usage tracker against a LoopbackServer named through
 * WPFPASTER_API_URL, so every refused request has a known body and status. The first test checks
 * that the server's reason reaches the caller as Error. The second checks that a print click is
 * kept in a pending file while its request gets a 404, and that the file is emptied once a later
 * flush succeeds.
 */
using Xunit;

namespace WPFPasterEditor.Tests;

public class CloudTests
{
    [Fact]
    public async Task RefusedSignInAndSeatClaim_ComeBackWithTheServersReason()
    {
        using var server = new LoopbackServer();
        Environment.SetEnvironmentVariable("WPFPASTER_API_URL", server.Url);
        server.Serve("/auth/v1/token", "{\"error\":\"invalid_grant\",\"error_description\":\"Invalid login credentials\"}", 400);
        // The seat claim answers 200 with ok false; the client must still report failure and build
        // its own message from max_devices, here 2.
        server.Serve("/rest/v1/rpc/claim_device_session", "{\"ok\":false,\"error\":\"device_limit_reached\",\"active_count\":2,\"max_devices\":2}");
        var client = new SupabaseClient();

        var login = await client.LoginAsync("shop@example.com", "wrong");
        Assert.False(login.Success);
        Assert.Equal("Invalid login credentials", login.Error);

        var claim = await client.ClaimDeviceSessionAsync(
            new SessionInfo { UserSessionId = 7, UserId = "u1", HardwareId = "AAAA-BBBB-CCCC", LoginToken = "t" }, "PC-1", "access");
        Assert.False(claim.Success);
        Assert.Contains("最多允许 2 台设备", claim.Error);
        // A refused claim leaves DeviceSessionId at 0.
        Assert.Equal(0, claim.DeviceSessionId);
    }

    [Fact]
    public async Task PrintClick_StaysPendingWhileRefused_AndIsSentOnTheNextFlush()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestEnv.TempDir());
        string pendingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WPFPasterEditor", "poster_usage_pending.json");
        using var server = new LoopbackServer();
        Environment.SetEnvironmentVariable("WPFPASTER_API_URL", server.Url);
        CurrentSessionManager.SetSession("u1", "shop@example.com", "AAAA-BBBB-CCCC", "t");
        const string rpc = "/rest/v1/rpc/record_poster_action_click";

        PosterUsageTracker.TrackPrintClick();
        // Polls every 50 ms, up to 100 times, until the tracker has hit the RPC path, which has no
        // route yet and so gets a 404.
        for (int i = 0; i < 100 && !server.Requests.Contains(rpc); i++) await Task.Delay(50);
        Assert.Contains("\"UserId\":\"u1\"", File.ReadAllText(pendingPath));

        // An empty 200 body now accepts the click; the flush is retried with short waits until the
        // pending file reads "[]".
        server.Serve(rpc, "");
        for (int i = 0; i < 100 && File.ReadAllText(pendingPath) != "[]"; i++)
        {
            PosterUsageTracker.FlushPendingInBackground();
            await Task.Delay(50);
        }
        Assert.Equal("[]", File.ReadAllText(pendingPath));
        CurrentSessionManager.Clear();
    }
}
