using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using QuadeNo.License;

namespace QuadeNo.Tests;

public class LicenseManagerTests
{
    private const string Key = "TEST-LICENSE-KEY";

    private static string StoreKey()
    {
        var dir = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(dir, "license.json"), $$"""{"key":"{{Key}}","email":"a@example.com"}""");
        return dir;
    }

    private static void CacheActivation(string dir, double daysAgo) => new DeviceActivationCache(dir).Save(new()
    {
        LicenseKey = Key, DeviceId = DeviceFingerprint.Get(), Plan = "BIZ", LastVerifiedAt = DateTime.UtcNow.AddDays(-daysAgo),
    });

    private static string UnreachableUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task ActivationAgainstTheStandInIsRefusedAndCachesNothing()
    {
        var service = new DeviceActivationService(TestEnvironment.NewFolder(), TestEnvironment.StandInUrl);

        var activation = await service.ActivateAsync(Key);
        Assert.False(activation.IsSuccess);
        Assert.Equal(ActivationResultCode.LicenseNotFound, activation.Code);
        Assert.Null(service.CachedActivation);

        var signOut = await service.SignOutAsync(Key);
        Assert.False(signOut.IsSuccess);
    }

    [Fact]
    public async Task AStoredKeyIsRefusedAtStartupAndDeactivateLeavesNothing()
    {
        var dir = StoreKey();
        CacheActivation(dir, 1);
        var manager = new InsightLicenseManager("IOSH", dir, TestEnvironment.StandInUrl);
        Assert.True(manager.IsOnlineActivationEnabled);
        Assert.Equal(Key, manager.CurrentLicense.Key);

        var result = await manager.VerifyOnStartupAsync();
        Assert.Equal(ActivationResultCode.LicenseNotFound, result.Code);
        Assert.Equal((Key, PlanCode.Free, false), (manager.CurrentLicense.Key, manager.CurrentLicense.Plan, manager.CurrentLicense.IsValid));

        manager.Deactivate();
        Assert.Null(manager.CurrentLicense.Key);
        Assert.Equal(PlanCode.Free, manager.CurrentLicense.Plan);
        Assert.Empty(Directory.GetFiles(dir));
        Assert.Null(new InsightLicenseManager("IOSH", dir, TestEnvironment.StandInUrl).CurrentLicense.Key);
    }

    [Fact]
    public async Task WithoutAServerNothingIsVerifiedOrUnlocked()
    {
        var dir = StoreKey();
        CacheActivation(dir, 1);
        var manager = new InsightLicenseManager("IOSH", dir);

        Assert.False(manager.IsOnlineActivationEnabled);
        Assert.Equal((PlanCode.Free, false), (manager.CurrentLicense.Plan, manager.CurrentLicense.IsValid));
        Assert.Equal(ActivationResultCode.NotConfigured, (await manager.VerifyOnStartupAsync()).Code);
        Assert.Equal(ActivationResultCode.NotConfigured, (await new InsightLicenseManager("IOSH", TestEnvironment.NewFolder(), TestEnvironment.StandInUrl).VerifyOnStartupAsync()).Code);
    }

    [Theory]
    [InlineData(null, ActivationResultCode.NetworkError)]
    [InlineData(13.0, ActivationResultCode.OK)]
    [InlineData(15.0, ActivationResultCode.NetworkError)]
    public async Task AnUnreachableServerKeepsTheLicenceAndUsesTheGracePeriod(double? cachedDaysAgo, ActivationResultCode expected)
    {
        var dir = StoreKey();
        if (cachedDaysAgo is { } days) CacheActivation(dir, days);
        var manager = new InsightLicenseManager("IOSH", dir, UnreachableUrl());

        var result = await manager.VerifyOnStartupAsync();

        Assert.Equal(expected, result.Code);
        Assert.Equal(Key, manager.CurrentLicense.Key);
        Assert.True(File.Exists(Path.Combine(dir, "license.json")));
        Assert.Equal(expected == ActivationResultCode.OK, manager.CurrentLicense.IsValid);
    }

    [Fact]
    public void GraceIsFourteenDaysSinceTheLastVerification()
    {
        Assert.True(DeviceActivationCache.IsWithinGrace(new() { LastVerifiedAt = DateTime.UtcNow.AddDays(-13.9) }));
        Assert.False(DeviceActivationCache.IsWithinGrace(new() { LastVerifiedAt = DateTime.UtcNow.AddDays(-14) }));
    }

    private static readonly Lazy<string> s_scripted = new(() =>
    {
        // Answers /reply/{status}/{body}/api/license/{action} with that status and a body chosen by name.
        var bodies = new Dictionary<string, string>
        {
            ["empty"] = "",
            ["ok"] = """{"ok":true,"plan":"ENT","expiresAt":"2027-03-31T00:00:00Z","currentDevice":{"deviceName":"PC-1"}}""",
            ["already"] = """{"ok":true,"code":"already_active"}""",
            ["other"] = """{"ok":false,"code":"other_device"}""",
            ["text"] = "Service Unavailable",
        };
        var app = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        app.MapPost("/reply/{status:int}/{body}/api/license/{action}", (int status, string body) =>
            Results.Text(bodies[body], "application/json", statusCode: status));
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    });

    [Theory]
    [InlineData(404, "empty", ActivationResultCode.LicenseNotFound)]
    [InlineData(403, "empty", ActivationResultCode.Revoked)]
    [InlineData(409, "empty", ActivationResultCode.OtherDevice)]
    [InlineData(410, "empty", ActivationResultCode.ActivationMissing)]
    [InlineData(429, "empty", ActivationResultCode.QuotaExceeded)]
    [InlineData(503, "text", ActivationResultCode.Unknown)]
    [InlineData(200, "empty", ActivationResultCode.Unknown)]
    [InlineData(200, "already", ActivationResultCode.AlreadyActive)]
    [InlineData(200, "other", ActivationResultCode.OtherDevice)]
    [InlineData(200, "ok", ActivationResultCode.Activated)]
    public async Task TheClientMapsStatusesAndCodes(int status, string body, ActivationResultCode expected)
    {
        var client = new ActivationApiClient($"{s_scripted.Value}/reply/{status}/{body}/");
        var result = await client.HeartbeatAsync(Key);
        Assert.Equal(expected, result.Code);
        if (body == "ok")
            Assert.Equal(("ENT", "PC-1", new DateTime(2027, 3, 31)), (result.Plan, result.CurrentDevice!.DeviceName, result.ExpiresAt!.Value.ToUniversalTime().Date));
    }
}
