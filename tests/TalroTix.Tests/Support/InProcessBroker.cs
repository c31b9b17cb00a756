using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Coravel;
using MQTTnet.AspNetCore;
using Serilog;
using TalroTix.Helpers;
using TalroTix.Licensing;
using TalroTix.MQTT;
using TalroTix.Station;
using Xunit;

namespace TalroTix.Tests.Support;

/// <summary>
/// The broker hosted in the test process the way Program.Main wires it (config, services, Prepare, Kestrel with
/// UseMqtt, MQTTServiceStartup.Configure), with one difference: licensing starts from the code's own test seam
/// (LicenseManager.ResetForTests: Community tier, not blocked) instead of LicenseManager.Initialize, so the jobs
/// behind the activation gate can be tried. One per test process: the program keeps its state in statics.
/// </summary>
public sealed class InProcessBroker : IAsyncLifetime
{
    public const string Ready = "InProcessBroker ready: ";
    private WebApplication? _app;
    public string DataPath { get; } = BrokerProcess.NewDataPath();
    public int MqttPort { get; } = BrokerProcess.FreePort();
    public int WebSocketPort { get; } = BrokerProcess.FreePort();

    public async Task InitializeAsync()
    {
        BrokerProcess.WriteConfig(DataPath, MqttPort, WebSocketPort, BrokerProcess.FreePort(), c => c.OpsEnabled = false);
        Environment.SetEnvironmentVariable("CALROREL_TELEMETRY", "off");
        StationRuntime.CFBasePath = DataPath;
        StationRuntime.CFExecutablePath = AppContext.BaseDirectory;
        AesOperation.ResetKeyCacheForTests();

        var builder = WebApplication.CreateBuilder();
        LoggingSetup.Initialize();
        builder.Host.UseSerilog();
        builder.Services.AddScheduler();
        builder.Services.AddTransient<TalroTix.Schedulers.EverySecondChange>();
        MQTTServiceStartup.ConfigureServices(builder.Services, builder.Configuration, StationRuntime.CFBasePath);
        // ResetForTests alone lasts until the next PublishLicenseStatus re-evaluates the fresh install as Blocked; the
        // code's own hook RecordSeedForTests gives the record the first-start window (Unactivated), as an upgrade has.
        BrokerActivation.RecordSeedForTests = r => r.UpgradeGrace = true;
        LicenseManager.ResetForTests();
        StationRuntime.Prepare();
        StationRuntime.LoadStartupOrRestoreActiveProject();
        builder.WebHost.UseKestrel(o =>
        {
            o.Listen(IPAddress.Loopback, MqttPort, l => l.UseMqtt());
            o.Listen(IPAddress.Loopback, WebSocketPort);
        });
        builder.Services.AddConnections();
        _app = builder.Build();
        MQTTServiceStartup.Configure(_app);
        _app.Services.UseScheduler(s => s.Schedule<TalroTix.Schedulers.EverySecondChange>().EverySecond().PreventOverlapping("EverySecondChange"));
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    /// <summary>
    /// The test assembly's own entry point (the test host does not run it), for BrokerProcess.StartHostAsync: hosts one
    /// broker, prints the ready line with its MQTT port and data folder, and runs until stdin closes.
    /// </summary>
    public static async Task Main()
    {
        var broker = new InProcessBroker();
        await broker.InitializeAsync();
        Console.WriteLine($"{Ready}{broker.MqttPort} {broker.DataPath}");
        await Console.In.ReadToEndAsync();
        await broker.DisposeAsync();
    }

    /// <summary>Publishes a broker command as root on $SYS/Calrorel/Command and returns its reply.</summary>
    public async Task<string> CommandAsync(string command, int seconds = 30)
    {
        var clientId = "cmd-" + Guid.NewGuid().ToString("N")[..8];
        await using var client = await MqttTestClient.ConnectAsync(MqttPort, clientId: clientId);
        // The seed rule AllowSubscribeSessionCommandOutput lets a client subscribe only its own session output topic.
        var output = "$SYS/Calrorel/Command/Output/" + clientId;
        await client.SubscribeAsync(output);
        await client.PublishAsync("$SYS/Calrorel/Command", command);
        return await client.WaitForAsync(output, seconds: seconds);
    }
}

[CollectionDefinition("broker")]
public class BrokerCollection : ICollectionFixture<InProcessBroker>
{
}
