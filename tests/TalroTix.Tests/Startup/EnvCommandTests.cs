/*
 * Checks the environment and secret commands through the shared broker. A random suffix keeps the
 * names apart from other runs. An audit watcher subscribes before the first command so the audit
 * records of the changes are caught. Plain env values must show in -listEnv, while secrets are
 * listed by name only, are readable through EnvManager, and must not appear in plain text in data
 * files or in audit messages. Both entries are removed in finally.
 */
using MQTTnet;
using TalroTix.Station;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Startup;

[Collection("broker")]
public class EnvCommandTests
{
    private readonly InProcessBroker _broker;

    public EnvCommandTests(InProcessBroker broker) => _broker = broker;

    [Fact]
    public async Task SecretsAreStoredEncryptedAndListedByNameWhileEnvValuesAreListed()
    {
        var suffix = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        string env = "P1_ENV_" + suffix, secret = "P1_SECRET_" + suffix, secretValue = "s3cr3t-" + suffix;
        await using var auditWatcher = await MqttTestClient.ConnectAsync(_broker.MqttPort);
        await auditWatcher.SubscribeAsync("$SYS/Calrorel/Audit");
        try
        {
            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-setEnv {env}=plain-{suffix}"));
            // The change is audited, and the audit record streams on its $SYS topic.
            await auditWatcher.WaitForAsync("$SYS/Calrorel/Audit", p => p.Contains("\"OperationName\":\"SetEnv\"") && p.Contains(env), seconds: 10);
            Assert.Contains($"plain-{suffix}", await _broker.CommandAsync("-listEnv"));

            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-setSecret {secret}={secretValue}"));
            var listed = await _broker.CommandAsync("-listSecrets");
            Assert.Contains(secret, listed);
            Assert.DoesNotContain(secretValue, listed);
            Assert.Equal(secretValue, EnvManager.GetSecret(secret));
            // Every file under the data folder is scanned for the plain secret, except paths
            // containing "log".
            foreach (var file in Directory.EnumerateFiles(_broker.DataPath, "*", SearchOption.AllDirectories).Where(f => !f.Contains("log")))
                Assert.DoesNotContain(secretValue, File.ReadAllText(file));

            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-removeSecret {secret}"));
            // After removal the secret reads back as null.
            Assert.Null(EnvManager.GetSecret(secret));
            await auditWatcher.WaitForAsync("$SYS/Calrorel/Audit", p => p.Contains("\"OperationName\":\"RemoveSecret\""), seconds: 10);
            // Received holds every audit message the watcher got, and none may carry the secret's
            // value.
            Assert.DoesNotContain(auditWatcher.Received, m => m.ConvertPayloadToString().Contains(secretValue));
        }
        finally
        {
            await _broker.CommandAsync($"-removeEnv {env}");
            await _broker.CommandAsync($"-removeSecret {secret}");
        }
    }
}
