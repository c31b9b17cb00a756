using System.Collections.Concurrent;
using System.Net;
using System.Text;
using TalroTix.Licensing;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Broker;

/// <summary>The program as started on a fresh install: commands are held by the activation gate, the licence commands run.</summary>
public class ActivationGateTests
{
    [Fact]
    public async Task FreshInstallRefusesCommandsButRunsTheLicenceCommands()
    {
        using var authority = new RefusingAuthority();
        await using var broker = await BrokerProcess.StartAsync(
            environment: new Dictionary<string, string> { [OnlineLicenseClient.AuthorityUrlEnvVar] = authority.Url });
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

        // The authority's HTTP 403 is what LicenseManager words as a revocation.
        var activate = await Command("-activateLicense P2-TEST-CODE", "ActivateLicense");
        Assert.Contains("\"success\":false", activate);
        Assert.Contains("revoked", activate);
        Assert.Contains("POST /v1/activate", authority.Requests);

        var refresh = await Command("-refreshLicense", "RefreshLicense");
        Assert.Contains("Still enforcing Community", refresh);

        Assert.Contains("\"success\":false", await Command("-listRoutes", "ListRoutes"));
        var license = await client.WaitForAsync("$SYS/Calrorel/License");
        Assert.Contains("\"licenseType\":\"Community\"", license);
        Assert.Contains("\"activationState\":\"blocked\"", license);
    }

    [Fact]
    public void LicenceClientReportsNoAnswerAsStatusZeroAndARefusalWithItsCode()
    {
        var before = Environment.GetEnvironmentVariable(OnlineLicenseClient.AuthorityUrlEnvVar);
        try
        {
            Environment.SetEnvironmentVariable(OnlineLicenseClient.AuthorityUrlEnvVar, $"http://127.0.0.1:{BrokerProcess.FreePort()}");
            Assert.Null(OnlineLicenseClient.Activate("P2-TEST-CODE"));
            Assert.Equal(0, OnlineLicenseClient.LastStatusCode);

            using var authority = new RefusingAuthority();
            Environment.SetEnvironmentVariable(OnlineLicenseClient.AuthorityUrlEnvVar, authority.Url);
            Assert.Null(OnlineLicenseClient.Activate("P2-TEST-CODE"));
            Assert.Equal(403, OnlineLicenseClient.LastStatusCode);
            Assert.Equal("refused", OnlineLicenseClient.LastErrorCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable(OnlineLicenseClient.AuthorityUrlEnvVar, before);
        }
    }

    /// <summary>Stand-in licensing authority on 127.0.0.1: answers every request HTTP 403 {"error":"refused"}.</summary>
    private sealed class RefusingAuthority : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly ConcurrentQueue<string> _requests = new();

        public RefusingAuthority()
        {
            Url = $"http://127.0.0.1:{BrokerProcess.FreePort()}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    _requests.Enqueue($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}");
                    var body = Encoding.UTF8.GetBytes("{\"error\":\"refused\"}");
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public IReadOnlyCollection<string> Requests => _requests.ToArray();

        public void Dispose() => _listener.Close();
    }
}
