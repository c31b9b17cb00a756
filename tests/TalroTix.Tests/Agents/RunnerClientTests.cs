/*
 * Tests the outside runner client in three ways. The first starts a broker with runner mode on and
 * a TCP address that nothing listens on, and waits for the unreachable-at-startup log. The second
 * calls CalrorelRunnerClient directly at a closed port and expects a RunnerExecutionException that
 * carries the gRPC status. The third starts the Runner stub and a broker host pointed at it,
 * installs a Python script and an action through the MQTT command topic, then publishes an input
 * and checks both the doubled result and the caught Python error.
 */
using TalroTix.Runner;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Agents;

/// <summary>
/// The outside runner client (CALROREL_RUNNER_*), through the program's own paths: pointed at a closed
/// 127.0.0.1 port it must report the runner unreachable; pointed at the runner's stand-in (stubs/Runner) it runs CALL PYTHON.
/// </summary>
public class RunnerClientTests
{
    [Fact]
    public async Task BrokerWithRunnerEnabledProbesItAndReportsItUnreachable()
    {
        // FreePort only picks a port number; this test starts nothing on it, so the broker's probe
        // has nothing to reach.
        var port = BrokerProcess.FreePort();
        await using var broker = await BrokerProcess.StartAsync(environment: new Dictionary<string, string>
        {
            ["CALROREL_RUNNER_ENABLED"] = "1",
            ["CALROREL_RUNNER_TCP"] = "127.0.0.1:" + port
        });
        // PythonExecutor.Initialize switches to runner mode and probes the runner over the TCP address it read.
        await broker.WaitForLogAsync("calrorel-runner not reachable at startup", TimeSpan.FromSeconds(20));
        // The log line must name the address the broker tried, which shows that
        // CALROREL_RUNNER_TCP was read.
        Assert.Contains("tcp=127.0.0.1:" + port, broker.Output);
    }

    [Fact]
    public async Task CallFunctionToAClosedPortFailsAsARunnerError()
    {
        // CallTimeout caps how long the call may run before the test gets its exception.
        var options = new RunnerOptions { Enabled = true, TcpAddress = "127.0.0.1:" + BrokerProcess.FreePort(), CallTimeout = TimeSpan.FromSeconds(10) };
        using var client = new CalrorelRunnerClient(options);
        var ex = await Assert.ThrowsAsync<RunnerExecutionException>(() =>
            client.CallFunctionAsync("def f(x):\n    return x\n", "f", new object[] { 1 }));
        // The client wraps the transport failure, and its message keeps the gRPC status name
        // Unavailable.
        Assert.Contains("Runner gRPC error (Unavailable)", ex.Message);
    }

    [Fact]
    public async Task CallPythonInRunnerModeRunsOnTheRunnerStandIn()
    {
        var runner = new StubProgram("Runner", "Runner stub");
        await runner.InitializeAsync();
        // The try/finally disposes the runner stub even when starting the broker or any assertion
        // fails.
        try
        {
            // RunnerIntegration reads CALROREL_RUNNER_* once per process: the broker runs in a child of its own.
            await using var broker = await BrokerProcess.StartHostAsync(new Dictionary<string, string>
            {
                ["CALROREL_RUNNER_ENABLED"] = "1",
                ["CALROREL_RUNNER_TCP"] = "127.0.0.1:" + runner.Port
            });
            // Commands are sent only after the broker logs that the runner is ready; CALL PYTHON
            // depends on that connection.
            await broker.WaitForLogAsync("calrorel-runner ready", TimeSpan.FromSeconds(20));
            await using var client = await MqttTestClient.ConnectAsync(broker.MqttPort, clientId: "runner-py");
            // Command replies arrive on the Output topic named after the caller's client id, so
            // this subscription matches the "runner-py" id used to connect.
            await client.SubscribeAsync("$SYS/Calrorel/Command/Output/runner-py");
            await client.SubscribeAsync("runner/py/#");
            foreach (var command in new[]
            {
                "-addPython # Script Name: rpy\ndef double(x):\n    return x * 2\n\ndef fail(x):\n    raise ValueError('no ' + str(x))\n",
                "-addAction DEFINE ACTION RunnerPy\nON TOPIC \"runner/py/in\" DO\n    SET \"v\" WITH PAYLOAD AS DOUBLE\n" +
                "    CALL PYTHON \"rpy.double\"\n        WITH ({v})\n        RETURN AS {result}\n    PUBLISH TOPIC \"runner/py/out\" WITH {result}\n" +
                "    TRY\n        CALL PYTHON \"rpy.fail\"\n            WITH ({v})\n            RETURN AS {none}\n" +
                "    CATCH\n        PUBLISH TOPIC \"runner/py/error\" WITH ERROR.MESSAGE\n"
            })
            {
                // Clearing the received messages keeps the previous command's reply from
                // satisfying this command's wait.
                client.Received.Clear();
                await client.PublishAsync("$SYS/Calrorel/Command", command);
                Assert.Contains("\"success\":true", await client.WaitForAsync("$SYS/Calrorel/Command/Output/runner-py"));
            }
            // Worked through: payload 21 is read as a double, rpy.double returns 42 to
            // runner/py/out, and rpy.fail raises ValueError('no 21'), which the CATCH block
            // publishes to runner/py/error.
            await client.PublishAsync("runner/py/in", "21");
            Assert.Equal(42, double.Parse(await client.WaitForAsync("runner/py/out")));
            Assert.Contains("fail() raised ValueError: no 21", await client.WaitForAsync("runner/py/error"));
        }
        finally
        {
            // The broker's await using ends with the try block, so the broker is already disposed
            // before the stub it was connected to.
            await runner.DisposeAsync();
        }
    }
}
