/*
 * Checks the TLS listener by starting the program as a separate process per test rather than using
 * the shared broker. It covers serving a PEM or PFX server certificate, picking up a replaced
 * certificate file, admitting only client certificates from the trusted store, and staying off
 * when the certificate file is missing. Certificates are generated as self-signed RSA 2048 and are
 * valid from one day back to thirty days ahead. Clients accept any server certificate, so the
 * tests compare which certificate is served instead of checking trust chains. Each test gets its
 * own data folder and free ports through BrokerProcess.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MQTTnet;
using MQTTnet.Protocol;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Startup;

public class TlsListenerTests
{
    /// <summary>
    /// Creates a server certificate for CN=localhost with localhost and the loopback IP as subject
    /// alternative names, so it matches the host the clients dial.
    /// </summary>
    private static X509Certificate2 NewServerCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    private static X509Certificate2 NewClientCertificate(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Adds a non-critical extended key usage holding only the TLS client-authentication
        // purpose.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Round-trips through PKCS#12, so the returned certificate is a loaded certificate that
        // still carries its private key; the self-signed original is disposed when the method
        // ends.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>
    /// Returns true only when the MQTT connect succeeds. Any exception, including a refused TLS
    /// handshake, counts as false, so callers can assert both admission and rejection. A null
    /// certificate connects with no client certificate at all.
    /// </summary>
    private static async Task<bool> TlsConnectsAsync(int port, X509Certificate2? clientCertificate)
    {
        using var client = new MqttClientFactory().CreateMqttClient();
        var tls = new MqttClientTlsOptionsBuilder().UseTls().WithCertificateValidationHandler(_ => true);
        if (clientCertificate != null) tls.WithClientCertificates(new[] { clientCertificate });
        try
        {
            var result = await client.ConnectAsync(new MqttClientOptionsBuilder()
                .WithTcpServer("127.0.0.1", port).WithTlsOptions(tls.Build())
                .WithCredentials("root", "calrorel").WithTimeout(TimeSpan.FromSeconds(10)).Build());
            return result.ResultCode == MqttClientConnectResultCode.Success;
        }
        catch (Exception)
        {
            return false;
        }
    }

    [Theory]
    [InlineData("pem")]
    [InlineData("pfx")]
    public async Task TlsListenerAcceptsATlsClientWithAPemOrPfxServerCertificate(string format)
    {
        var dataPath = BrokerProcess.NewDataPath();
        using var certificate = NewServerCertificate();
        // keyPath and password stay null for the format that does not use them, and they are
        // passed to the config as null.
        string certificatePath, keyPath = null!, password = null!;
        if (format == "pem")
        {
            certificatePath = Path.Combine(dataPath, "server.crt");
            keyPath = Path.Combine(dataPath, "server.key");
            File.WriteAllText(certificatePath, certificate.ExportCertificatePem());
            // The PEM form splits the certificate and a PKCS#8 private key into two files; the PFX
            // form packs both into one password-protected file.
            File.WriteAllText(keyPath, certificate.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem());
        }
        else
        {
            certificatePath = Path.Combine(dataPath, "server.pfx");
            password = "pfx-pass";
            File.WriteAllBytes(certificatePath, certificate.Export(X509ContentType.Pkcs12, password));
        }

        var tlsPort = BrokerProcess.FreePort();
        await using var broker = await BrokerProcess.StartAsync(c =>
        {
            c.ServerCertificatePath = certificatePath;
            c.ServerCertificateKeyPath = keyPath;
            c.ServerCertificatePassword = password;
            c.TlsPort = tlsPort;
        }, dataPath: dataPath);

        using var client = new MqttClientFactory().CreateMqttClient();
        // Captures the certificate the server presents during the handshake, so its thumbprint can
        // be compared with the one written to disk.
        X509Certificate2? seen = null;
        var result = await client.ConnectAsync(new MqttClientOptionsBuilder()
            .WithTcpServer("127.0.0.1", tlsPort)
            .WithTlsOptions(o => o.UseTls().WithCertificateValidationHandler(e => { seen = new X509Certificate2(e.Certificate); return true; }))
            .WithCredentials("root", "calrorel").WithTimeout(TimeSpan.FromSeconds(10)).Build());

        Assert.Equal(MqttClientConnectResultCode.Success, result.ResultCode);
        Assert.Equal(certificate.Thumbprint, seen!.Thumbprint);
    }

    [Fact]
    public async Task ReplacedCertificateFileIsServedToNewConnectionsAfterTheReloadInterval()
    {
        var dataPath = BrokerProcess.NewDataPath();
        using var first = NewServerCertificate();
        using var second = NewServerCertificate();
        var certificatePath = Path.Combine(dataPath, "server.pfx");
        // Exported without a password, which is why no ServerCertificatePassword is configured.
        File.WriteAllBytes(certificatePath, first.Export(X509ContentType.Pkcs12));

        var tlsPort = BrokerProcess.FreePort();
        await using var broker = await BrokerProcess.StartAsync(c =>
        {
            c.ServerCertificatePath = certificatePath;
            c.TlsPort = tlsPort;
            // A one-second reload interval keeps the wait short. The loop below allows 40 tries at
            // 250 ms each, which is about ten seconds.
            c.ServerCertificateReloadIntervalSeconds = 1;
        }, dataPath: dataPath);
        Assert.Equal(first.Thumbprint, await ServedThumbprintAsync(tlsPort));

        File.WriteAllBytes(certificatePath, second.Export(X509ContentType.Pkcs12));
        string? served = null;
        // Stops as soon as the second thumbprint is served or after 40 tries. Each try opens a new
        // TLS connection, because the test only expects new connections to see the replaced file.
        for (var i = 0; i < 40 && served != second.Thumbprint; i++)
        {
            await Task.Delay(250);
            served = await ServedThumbprintAsync(tlsPort);
        }
        Assert.Equal(second.Thumbprint, served);
    }

    /// <summary>
    /// Performs a bare TLS handshake with no MQTT on top, accepting any certificate. Returns the
    /// thumbprint of the presented certificate, or null if none was presented.
    /// </summary>
    private static async Task<string?> ServedThumbprintAsync(int port)
    {
        using var tcp = new System.Net.Sockets.TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        using var ssl = new System.Net.Security.SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync("localhost");
        return ssl.RemoteCertificate == null ? null : new X509Certificate2(ssl.RemoteCertificate).Thumbprint;
    }

    [Fact]
    public async Task ClientCertificateCheckAdmitsOnlyCertificatesOfTheTrustedStore()
    {
        var dataPath = BrokerProcess.NewDataPath();
        using var server = NewServerCertificate();
        var serverPath = Path.Combine(dataPath, "server.pfx");
        File.WriteAllBytes(serverPath, server.Export(X509ContentType.Pkcs12));
        using var trusted = NewClientCertificate("trusted-device");
        using var stranger = NewClientCertificate("stranger");
        // The trusted store's default folder is certs/ under the data folder given by -dataPath alone.
        var trustFolder = Path.Combine(dataPath, "certs");
        Directory.CreateDirectory(trustFolder);
        File.WriteAllText(Path.Combine(trustFolder, "device.crt"), trusted.ExportCertificatePem());

        var tlsPort = BrokerProcess.FreePort();
        // The empty CALROREL_DATA_PATH replaces the value StartAsync sets, so the data folder
        // comes from -dataPath alone, which the trusted-store comment above relies on.
        await using var broker = await BrokerProcess.StartAsync(c =>
        {
            c.ServerCertificatePath = serverPath;
            c.TlsPort = tlsPort;
            c.ClientCertificationValidation = true;
        }, environment: new Dictionary<string, string> { ["CALROREL_DATA_PATH"] = "" }, dataPath: dataPath);

        // The broker's output is the failure message, so a rejected trusted certificate shows the
        // program's log.
        Assert.True(await TlsConnectsAsync(tlsPort, trusted), broker.Output);
        Assert.False(await TlsConnectsAsync(tlsPort, stranger));
        // A client with no certificate must also be refused while client certificate validation is
        // on.
        Assert.False(await TlsConnectsAsync(tlsPort, null));
    }

    [Fact]
    public async Task MissingCertificateFileLeavesTlsOffAndPlainMqttOn()
    {
        var tlsPort = BrokerProcess.FreePort();
        await using var broker = await BrokerProcess.StartAsync(c =>
        {
            // A random file name under the temp folder, so the file does not exist.
            c.ServerCertificatePath = Path.Combine(Path.GetTempPath(), "no-such-" + Guid.NewGuid().ToString("N") + ".pem");
            c.TlsPort = tlsPort;
        });

        // The broker must log the missing file and still start: nothing listens on the TLS port,
        // while a plain MQTT client still connects, which the last line proves by not throwing.
        Assert.Contains("Certificate file not found", broker.Output);
        using var tcp = new System.Net.Sockets.TcpClient();
        await Assert.ThrowsAnyAsync<System.Net.Sockets.SocketException>(() => tcp.ConnectAsync(IPAddress.Loopback, tlsPort));
        await using var plain = await MqttTestClient.ConnectAsync(broker.MqttPort);
    }
}
