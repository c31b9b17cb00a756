/*
 * Runs the Python broker commands directly through the command executor as root, not over MQTT,
 * and writes each result to the test output. The first test registers a script and an action that
 * calls it, then checks the round trip through the shared broker: publishing 21 must yield 42. The
 * second test lists packages and tries an install against an unreachable index. Both clean up in
 * finally, removing the added action and script or clearing the pip environment variables.
 */
using TalroTix.Capabilities;
using TalroTix.Commands;
using TalroTix.Python;
using TalroTix.Tests.Support;
using Xunit;
using Xunit.Abstractions;

namespace TalroTix.Tests.Things;

/// <summary>
/// Python behind the gate: pythonnet starts the machine's libpython only when PYTHONNET_PYDLL names it
/// (the executor's own search never finds it on Linux); set by .ci/run. Without it these tests return early.
/// </summary>
[Collection("broker")]
public class PythonJobsTests
{
    private readonly InProcessBroker _broker;
    private readonly ITestOutputHelper _out;
    public PythonJobsTests(InProcessBroker broker, ITestOutputHelper output) { _broker = broker; _out = output; }

    private CommandResult Run(string command, string argument = "")
    {
        // Each call builds a new executor with useMcpCallerContext off and the caller set to root.
        // The result is logged so a failing test shows its message and errors.
        var r = new DispatcherBrokerCommandExecutor(useMcpCallerContext: false).Execute(command, argument, "root");
        _out.WriteLine($"{command}: {r.Success} {r.Message} {string.Join(" | ", r.Errors)}");
        return r;
    }

    private bool PythonMissing()
    {
        if (PythonExecutor.IsPythonAvailable()) return false;
        _out.WriteLine("skipped: Python did not start (PYTHONNET_PYDLL=" +
                       (Environment.GetEnvironmentVariable("PYTHONNET_PYDLL") ?? "unset") + " must name the machine's libpython3.11.so)");
        return true;
    }

    [Fact]
    public async Task AddPython_FunctionRunsFromCallPythonInAnAction()
    {
        if (PythonMissing()) return;
        // The script is registered under the name in its # Script Name header, which the action
        // calls as p8calc.double and the cleanup removes as p8calc.
        Assert.True(Run("-addPython", "# Script Name: p8calc\ndef double(x):\n    return x * 2\n").Success);
        var action = Run("-addAction",
            "DEFINE ACTION P8PyDouble\n" +
            "ON TOPIC \"p8/py/in\" DO\n" +
            "    SET \"v\" WITH PAYLOAD AS DOUBLE\n" +
            "    CALL PYTHON \"p8calc.double\"\n" +
            "        WITH ({v})\n" +
            "        RETURN AS {result}\n" +
            "    PUBLISH TOPIC \"p8/py/out\" WITH {result}\n");
        try
        {
            Assert.True(action.Success, action.Message);
            await using var client = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await client.SubscribeAsync("p8/py/out");
            await client.PublishAsync("p8/py/in", "21");
            // The reply is parsed as a number, so both 42 and 42.0 pass; the payload is set AS
            // DOUBLE before the call.
            Assert.Equal(42, double.Parse(await client.WaitForAsync("p8/py/out", seconds: 15)));
        }
        finally
        {
            Run("-removeAction", "P8PyDouble");
            Run("-removePython", "p8calc");
        }
    }

    [Fact]
    public void PythonPackages_ListAnswers_InstallReportsUnreachableIndex()
    {
        if (PythonMissing()) return;
        Assert.True(Run("-listPythonPackages").Success);
        // The package index is pointed at a closed local port, so pip fails without leaving the machine.
        Environment.SetEnvironmentVariable("PIP_INDEX_URL", "http://127.0.0.1:9/simple");
        // Zero retries makes pip report the failure at once instead of retrying the closed port.
        Environment.SetEnvironmentVariable("PIP_RETRIES", "0");
        try
        {
            var install = Run("-installPythonPackage", "p8-no-such-package");
            Assert.False(install.Success);
            Assert.NotEmpty(install.Errors);
        }
        finally
        {
            // Setting the variables to null removes them from the process environment, which the
            // other tests share.
            Environment.SetEnvironmentVariable("PIP_INDEX_URL", null);
            Environment.SetEnvironmentVariable("PIP_RETRIES", null);
        }
    }
}
