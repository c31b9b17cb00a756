using TalroTix.Runner;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Agents;

/// <summary>
/// The outside runner client (CALROREL_RUNNER_*). No runner runs here: the client is pointed at a
/// closed 127.0.0.1 port and must report the runner unreachable through the program's own paths.
/// </summary>
public class RunnerClientTests
{
    [Fact]
    public async Task BrokerWithRunnerEnabledProbesItAndReportsItUnreachable()
    {
        var port = BrokerProcess.FreePort();
        await using var broker = await BrokerProcess.StartAsync(environment: new Dictionary<string, string>
        {
            ["CALROREL_RUNNER_ENABLED"] = "1",
            ["CALROREL_RUNNER_TCP"] = "127.0.0.1:" + port
        });
        // PythonExecutor.Initialize switches to runner mode and probes the runner over the TCP address it read.
        await broker.WaitForLogAsync("calrorel-runner not reachable at startup", TimeSpan.FromSeconds(20));
        Assert.Contains("tcp=127.0.0.1:" + port, broker.Output);
    }

    [Fact]
    public async Task CallFunctionToAClosedPortFailsAsARunnerError()
    {
        var options = new RunnerOptions { Enabled = true, TcpAddress = "127.0.0.1:" + BrokerProcess.FreePort(), CallTimeout = TimeSpan.FromSeconds(10) };
        using var client = new CalrorelRunnerClient(options);
        var ex = await Assert.ThrowsAsync<RunnerExecutionException>(() =>
            client.CallFunctionAsync("def f(x):\n    return x\n", "f", new object[] { 1 }));
        Assert.Contains("Runner gRPC error (Unavailable)", ex.Message);
    }
}
