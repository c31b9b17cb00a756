/*
 * Manages a user through broker commands sent with the fixture's CommandAsync. Each step is
 * checked twice: by the reply holding "success":true, and by trying to log in with the old and new
 * passwords.
 */
using MQTTnet;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Startup;

[Collection("broker")]
public class UserCommandTests
{
    private readonly InProcessBroker _broker;

    public UserCommandTests(InProcessBroker broker) => _broker = broker;

    /// <summary>
    /// Connects once and disposes the client at once, keeping only the result code, so no
    /// connection stays open between checks.
    /// </summary>
    private async Task<MqttClientConnectResultCode> ConnectAsAsync(string user, string password)
    {
        var (client, result) = await MqttTestClient.TryConnectAsync(_broker.MqttPort, user, password);
        await client.DisposeAsync();
        return result;
    }

    [Fact]
    public async Task AddedUserLogsInAndPasswordChangeAndRemovalTakeEffect()
    {
        // A random name keeps this user apart from others on the shared broker.
        var user = "u" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-addUser {user} first-pass"));
            Assert.Equal(MqttClientConnectResultCode.Success, await ConnectAsAsync(user, "first-pass"));

            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-changeUserPassword {user} second-pass"));
            // After the change the old password is refused and only the new one works.
            Assert.NotEqual(MqttClientConnectResultCode.Success, await ConnectAsAsync(user, "first-pass"));
            Assert.Equal(MqttClientConnectResultCode.Success, await ConnectAsAsync(user, "second-pass"));

            // A setting that fails validation, here an empty password, leaves the user as it was.
            Assert.DoesNotContain("\"success\":true", await _broker.CommandAsync($"-changeUserSettings {user} \"Password \""));
            Assert.Equal(MqttClientConnectResultCode.Success, await ConnectAsAsync(user, "second-pass"));

            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-removeUser {user}"));
            // With anonymous login on (the test config), an unknown name would still get in: ask the user store.
            Assert.Null(TalroTix.Users.MQTTUsers.GetUserByUsername(user));
        }
        finally
        {
            // Runs even after a failed assert, so the user never stays in the shared broker; its
            // reply is ignored because the user may already be gone.
            await _broker.CommandAsync($"-removeUser {user}");
        }
    }
}
