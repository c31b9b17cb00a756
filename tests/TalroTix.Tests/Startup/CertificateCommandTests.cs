/*
 * Checks the brokerCertificates command against the shared broker. A self-signed ECDSA certificate
 * is built, and the client validator must refuse it at first. The certificate is then imported by
 * command, after which the validator must accept it and the summary topic must report a non-empty
 * store; after it is revoked, the validator must refuse it again. The store's default folder is
 * pointed at the broker's data folder for the test, then cleared and reloaded in finally so later
 * tests see the default store.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalroTix.Certificates;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Startup;

[Collection("broker")]
public class CertificateCommandTests
{
    private readonly InProcessBroker _broker;

    public CertificateCommandTests(InProcessBroker broker) => _broker = broker;

    // The JSON request travels base64-encoded behind "cert64:", as the hub sends it (the command text loses its quotes).
    private Task<string> CertificateCommandAsync(string json) =>
        _broker.CommandAsync("-brokerCertificates cert64:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)));

    [Fact]
    public async Task ImportedClientCertificateIsTrustedUntilRevoked()
    {
        using var key = ECDsa.Create();
        // A random CN suffix and file name keep this run apart from certificates left by other
        // runs.
        using var certificate = new CertificateRequest("CN=p1-device-" + Guid.NewGuid().ToString("N")[..6], key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var fileName = $"p1-{Guid.NewGuid():N}.crt";
        // The same options serve all three checks, so only the store's contents change between
        // them.
        var clientCheck = new CertificateValidationOptions().WithClientCheck(true);
        // The store's default folder lies under the data root the process was given; the code's own seam points it
        // at the in-process broker's data folder.
        BrokerCertificateStore.DefaultStoragePathOverride = Directory.CreateDirectory(Path.Combine(_broker.DataPath, "certs")).FullName;
        try
        {
            Assert.False(await CertificateValidator.ValidateClientCertificateAsync(certificate, clientCheck));

            await using var watcher = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await watcher.SubscribeAsync(BrokerCertificatePublisher.SummaryTopic);
            // The PEM text is base64-encoded as dataB64, and CertificateCommandAsync then
            // base64-encodes the whole JSON again.
            var pem = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(certificate.ExportCertificatePem()));
            var imported = await CertificateCommandAsync($"{{\"op\":\"import\",\"fileName\":\"{fileName}\",\"dataB64\":\"{pem}\"}}");
            Assert.True(imported.Contains("\"success\":true"), imported);
            Assert.True(await CertificateValidator.ValidateClientCertificateAsync(certificate, clientCheck));
            // The change is announced on the certificate summary topic.
            await watcher.WaitForAsync(BrokerCertificatePublisher.SummaryTopic, p => p.Contains("\"storageOk\":true") && !p.Contains("\"certificateCount\":0"), seconds: 10);

            var revoked = await CertificateCommandAsync($"{{\"op\":\"revoke\",\"fileName\":\"{fileName}\"}}");
            Assert.Contains("\"success\":true", revoked);
            Assert.False(await CertificateValidator.ValidateClientCertificateAsync(certificate, clientCheck));
        }
        finally
        {
            BrokerCertificateStore.DefaultStoragePathOverride = null;
            // The trust store is reloaded after the override is cleared, so the imported file no
            // longer shapes later validations.
            BrokerCertificateStore.ReloadTrustStore();
        }
    }
}
