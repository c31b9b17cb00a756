using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Broker;

/// <summary>The program as started on a fresh install: commands are held by the activation gate, the licence commands run.</summary>
public class ActivationGateTests
{
    [Fact]
    public async Task FreshInstallRefusesCommandsButRunsTheLicenceCommands()
    {
        await using var broker = await BrokerProcess.StartAsync();
        var fakeJws = Path.Combine(broker.DataPath, "forged.jws");
        File.WriteAllText(fakeJws, "eyJhbGciOiJFUzI1NiIsImtpZCI6InRlc3QifQ.eyJwbGFuIjoiR3Jvd3RoIn0.c2lnbmF0dXJl");
        await using var client = await MqttTestClient.ConnectAsync(broker.MqttPort, clientId: "gate");
        await client.SubscribeAsync("$SYS/Calrorel/Command/Output/gate");
        await client.SubscribeAsync("$SYS/Calrorel/License");

        async Task<string> Command(string text, string name)
        {
            await client.PublishAsync("$SYS/Calrorel/Command", text);
            return await client.WaitForAsync("$SYS/Calrorel/Command/Output/gate", p => p.Contains($"\"command\":\"{name}\""));
        }

        var held = await Command("-listRoutes", "ListRoutes");
        Assert.Contains("\"success\":false", held);
        Assert.Contains("Broker not registered", held);

        var load = await Command("-loadLicense " + fakeJws, "LoadLicense");
        Assert.Contains("Signed license failed verification", load);

        var activate = await Command("-activateLicense P2-TEST-CODE", "ActivateLicense");
        Assert.Contains("refused", activate);
        Assert.DoesNotContain("Broker not registered", activate);

        var refresh = await Command("-refreshLicense", "RefreshLicense");
        Assert.Contains("Still enforcing Community", refresh);

        var license = await client.WaitForAsync("$SYS/Calrorel/License");
        Assert.Contains("\"licenseType\":\"Community\"", license);
        Assert.Contains("\"activationState\":\"blocked\"", license);
    }
}
