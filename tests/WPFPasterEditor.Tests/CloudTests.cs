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
        server.Serve("/rest/v1/rpc/claim_device_session", "{\"ok\":false,\"error\":\"device_limit_reached\",\"active_count\":2,\"max_devices\":2}");
        var client = new SupabaseClient();

        var login = await client.LoginAsync("shop@example.com", "wrong");
        Assert.False(login.Success);
        Assert.Equal("Invalid login credentials", login.Error);

        var claim = await client.ClaimDeviceSessionAsync(
            new SessionInfo { UserSessionId = 7, UserId = "u1", HardwareId = "AAAA-BBBB-CCCC", LoginToken = "t" }, "PC-1", "access");
        Assert.False(claim.Success);
        Assert.Contains("最多允许 2 台设备", claim.Error);
        Assert.Equal(0, claim.DeviceSessionId);
    }
}
