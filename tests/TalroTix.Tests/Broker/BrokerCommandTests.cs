/*
 * Sends CLI commands through CommandAsync on the shared in-process broker and asserts on fragments
 * of the JSON reply text. Because the "broker" collection shares one broker across classes, state
 * that a test creates stays visible to later tests. For that reason, tests that create users,
 * models, variables or tokens give them Unique names and remove them afterwards.
 */
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Broker;

/// <summary>
/// The command path behind the gate: $SYS/Calrorel/Command -> CommandController -> CLICommands -> LotCommandDispatcher
/// -> BrokerCommandInvoker, one command group a test, with the reply on the caller's Output topic.
/// </summary>
[Collection("broker")]
public class BrokerCommandTests
{
    /// <summary>
    /// The collection fixture's instance; users, models and settings created here persist beyond
    /// this test.
    /// </summary>
    private readonly InProcessBroker _broker;

    public BrokerCommandTests(InProcessBroker broker)
    {
        _broker = broker;
        // Run from the constructor, so it happens before every test, since xUnit builds a new
        // instance of the class for each test.
        BehindTheGate.Enter();
    }

    /// <summary>
    /// Example: Unique("p2grp") gives "p2grp" followed by the first six hex digits of a fresh GUID,
    /// such as "p2grp3f9a1c".
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..6];

    [Fact]
    public async Task ListRoutesRepliesOnTheCallersOutputTopic()
    {
        var reply = await _broker.CommandAsync("-listRoutes");
        Assert.Contains("\"command\":\"ListRoutes\"", reply);
        Assert.Contains("\"success\":true", reply);
    }

    [Fact]
    public async Task MissingArgumentAndUnknownCommandGetTheCodesOwnErrors()
    {
        // A known verb that needs a value but gets none answers with its usage text, while an
        // unknown verb is echoed back in the error.
        Assert.Contains("Usage: -removeUser", await _broker.CommandAsync("-removeUser"));
        Assert.Contains("Unknown command: -p2NoSuchCommand", await _broker.CommandAsync("-p2NoSuchCommand"));
    }

    [Fact]
    public async Task UserIsAddedToAGroupAndRemoved()
    {
        var user = Unique("p2grp");
        await _broker.CommandAsync($"-addUser {user} Pa55word");
        Assert.Contains("\"success\":true", await _broker.CommandAsync($"-addUserToGroup {user} operators"));
        // The exact fragment ["operators"] shows that the user belongs to that one group only.
        Assert.Contains("\"groups\":[\"operators\"]", await _broker.CommandAsync($"-listUserGroups {user}"));
        Assert.Contains("\"success\":true", await _broker.CommandAsync($"-removeUser {user}"));
    }

    [Fact]
    public async Task RefusedPasswordChangeKeepsTheOldPassword()
    {
        var user = Unique("p2pwd");
        await _broker.CommandAsync($"-addUser {user} Pa55word");
        try
        {
            // With no new password given, the change is refused; the login below with the original
            // password proves that the stored password was left unchanged.
            Assert.Contains("\"success\":false", await _broker.CommandAsync($"-changeUserPassword {user}"));
            var (client, result) = await MqttTestClient.TryConnectAsync(_broker.MqttPort, user, "Pa55word");
            // await using disposes the client that TryConnectAsync returned after the assertion
            // runs.
            await using (client) Assert.Equal(MQTTnet.MqttClientConnectResultCode.Success, result);
        }
        finally
        {
            // Removal sits in finally so that a failed assertion does not leave the user on the
            // shared broker.
            await _broker.CommandAsync($"-removeUser {user}");
        }
    }

    [Fact]
    public async Task ModelIsAddedAndRemoved()
    {
        var model = Unique("P2Model");
        // The model definition spans lines: a DOUBLE field and a STRING field with a default of
        // "ok", bound to topic "p2/<model>".
        var added = await _broker.CommandAsync($"-addModel DEFINE MODEL {model} WITH TOPIC \"p2/{model}\"\n    ADD DOUBLE \"temperature\"\n    ADD STRING \"status\" WITH \"ok\"");
        Assert.Contains("\"success\":true", added);
        Assert.Contains(model, added);
        Assert.Contains("\"success\":true", await _broker.CommandAsync($"-removeModel {model}"));
        // The second removal fails because the first one already deleted the model, so removal is
        // not silently idempotent.
        Assert.Contains("\"success\":false", await _broker.CommandAsync($"-removeModel {model}"));
    }

    [Fact]
    public async Task EnvVariableAndSecretAreSetListedAndRemoved()
    {
        // Example: "P2_ENV_" plus six GUID hex digits, uppercased as a whole, such as
        // "P2_ENV_3F9A1C".
        var name = Unique("P2_ENV_").ToUpperInvariant();
        // The space-separated form is refused; only NAME=value is accepted, as the next call uses.
        Assert.Contains("Invalid format", await _broker.CommandAsync($"-setEnv {name} value"));
        await _broker.CommandAsync($"-setEnv {name}=hello");
        Assert.Contains($"\"{name}\":\"hello\"", await _broker.CommandAsync("-listEnv"));
        await _broker.CommandAsync($"-setSecret {name}=s3cret-value");
        var secrets = await _broker.CommandAsync("-listSecrets");
        Assert.Contains(name, secrets);
        // The secret listing names the secret but does not show its value.
        Assert.DoesNotContain("s3cret-value", secrets);
        Assert.Contains("\"success\":true", await _broker.CommandAsync($"-removeEnv {name}"));
        Assert.Contains("\"success\":true", await _broker.CommandAsync($"-removeSecret {name}"));
    }

    [Fact]
    public async Task AuditStatusIsReported()
    {
        var reply = await _broker.CommandAsync("-auditStatus");
        Assert.Contains("\"success\":true", reply);
        Assert.Contains("AvailableDates", reply);
    }

    [Fact]
    public async Task McpTokenIsCreatedListedAndRevoked()
    {
        var name = Unique("p2tok");
        var created = await _broker.CommandAsync($"-createMcpToken root {name}");
        Assert.Contains("\"success\":true", created);
        Assert.Contains("cfx_mcp_", created);
        Assert.Contains($"\"name\":\"{name}\"", await _broker.CommandAsync("-listMcpTokens"));
        // The token is revoked by its name, and the reply reports its new status.
        Assert.Contains("\"status\":\"revoked\"", await _broker.CommandAsync($"-revokeMcpToken {name}"));
    }
}
