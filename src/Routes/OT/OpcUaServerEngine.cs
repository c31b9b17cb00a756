/*
 * Hosts an OPC UA server for one route. StartAsync resolves the PKI store location and builds an
 * ApplicationConfiguration from the route's OpcUaConfig, including its security and user-token
 * policies. It then installs or checks the application certificate and starts a
 * CalrorelOpcUaServer built from the route's tags and external-write callback. StopAsync stops
 * that server and clears both instance fields, so NodeManager, SessionCount and the thumbprint
 * list report the not-running state. ReloadOwnCertificateAsync chains the two calls. The static
 * URL builders need only the config, so they work without a running server.
 */
using System;
using Opc.Ua;
using Opc.Ua.Configuration;
using StatusCodes = Opc.Ua.StatusCodes;
using TalroTix.Station;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace TalroTix.Routes.OT;

/// <summary>
/// Engine for running an OPC UA server within the Calrorel broker.
/// </summary>
public class OpcUaServerEngine
{
    /// <summary>
    /// Milliseconds StartAsync waits for the certificate check to finish before it treats the
    /// certificate as not ready; 30000 is 30 seconds.
    /// </summary>
    private const int CheckCertificatesTimeout = 30000;

    private readonly OpcUaConfig _config;
    private readonly string _routeName;
    private readonly IEnumerable<OTTag> _tags;
    /// <summary>
    /// Passed unchanged to each new CalrorelOpcUaServer that StartAsync creates.
    /// </summary>
    private readonly Action<OTTag, object> _onExternalWrite;

    /// <summary>
    /// Set during StartAsync and cleared by StopAsync, together with _server.
    /// </summary>
    private ApplicationInstance? _application;
    private CalrorelOpcUaServer? _server;

    /// <summary>
    /// The node manager that owns the server's address space (null before
    /// <see cref="StartAsync"/>).
    /// </summary>
    public OpcUaNodeManager? NodeManager => _server?.NodeManager;

    /// <summary>
    /// Number of sessions currently attached to this server; 0 when the server is not running.
    /// </summary>
    public int SessionCount => _server?.SessionCount ?? 0;

    /// <summary>
    /// Certificate thumbprints currently in use by this node hosting the OPC UA server.
    /// Includes the node's own application certificate and the application certificate of every
    /// session established by connecting clients. Empty when the server is not running.
    /// </summary>
    public IReadOnlyList<string> GetActiveCertificateThumbprints()
    {
        var thumbprints = new List<string>();

        // Reads the field once, so the null check and the later call use the same instance even if
        // StopAsync clears the field in between.
        var server = _server;
        if (server is null)
            return thumbprints;

        // Any link in this chain may be null; a null thumbprint is then skipped by AddThumbprint.
        var own = _application?.ApplicationConfiguration?.SecurityConfiguration?.ApplicationCertificate?.Certificate;
        AddThumbprint(thumbprints, own?.Thumbprint);

        // Client thumbprints come after the node's own, and any that equal one already listed are
        // dropped.
        foreach (var thumbprint in server.GetConnectedClientCertificateThumbprints())
            AddThumbprint(thumbprints, thumbprint);

        return thumbprints;
    }

    /// <summary>
    /// Skips null or empty values and case-insensitive duplicates, keeping the first spelling; for
    /// example, "AB12" followed by "ab12" leaves only "AB12".
    /// </summary>
    private static void AddThumbprint(List<string> thumbprints, string? thumbprint)
    {
        if (!string.IsNullOrEmpty(thumbprint) &&
            !thumbprints.Contains(thumbprint, StringComparer.OrdinalIgnoreCase))
        {
            thumbprints.Add(thumbprint);
        }
    }

    /// <summary>
    /// Recomputed on every read from the current DNS host name; nothing is cached.
    /// </summary>
    public string EndpointUrl => BuildEndpointUrl(_config, Dns.GetHostName());

    internal static string BuildEndpointUrl(OpcUaConfig config, string machineHostName)
    {
        string host = string.IsNullOrWhiteSpace(config.AdvertisedHost)
            ? machineHostName
            : config.AdvertisedHost.Trim();

        return $"opc.tcp://{host}:{config.ServerPort}{config.EndpointPath}";
    }

    /// <summary>
    /// Same format as BuildEndpointUrl, but it falls back to "localhost" rather than the machine
    /// name; this value becomes the server's base address.
    /// </summary>
    internal static string BuildBaseAddress(OpcUaConfig config)
    {
        string host = string.IsNullOrWhiteSpace(config.AdvertisedHost) ? "localhost" : config.AdvertisedHost.Trim();
        return $"opc.tcp://{host}:{config.ServerPort}{config.EndpointPath}";
    }

    public OpcUaServerEngine(
        OpcUaConfig config,
        string routeName,
        IEnumerable<OTTag> tags,
        Action<OTTag, object> onExternalWrite)
    {
        _config = config;
        _routeName = routeName;
        _tags = tags;
        _onExternalWrite = onExternalWrite;
    }

    /// <summary>
    /// The route name in the log source tells apart entries from several engines running at once.
    /// </summary>
    private string GetLogName() => $"{nameof(OpcUaServerEngine)} ({_routeName})";

    public async System.Threading.Tasks.Task StartAsync()
    {
        string applicationName = string.IsNullOrEmpty(_config.ApplicationName) ? "CalrorelBroker_OpcUaServer" : _config.ApplicationName;
        // Without a configured URI, a host named "srv" and route "line1" give
        // "urn:srv:Calrorel:line1".
        string applicationUri = string.IsNullOrEmpty(_config.ApplicationUri)
            ? $"urn:{Dns.GetHostName()}:Calrorel:{_routeName}"
            : _config.ApplicationUri;

        // Configured PKI_DIR wins; otherwise the OS default store, or a fallback under the broker
        // data directory when that is not writable.
        var pkiResolution = OpcUaPkiPath.Resolve(_config.PkiDir);
        string pkiDir = pkiResolution.StorePath;
        if (pkiResolution.ShouldLog)
        {
            await Logger.LogEventAsync(
                pkiResolution.UsedDataDirFallback ? Logger.Level.Warning : Logger.Level.Information,
                Logger.Outcome.Success,
                GetLogName(),
                nameof(StartAsync) + ".Pki",
                OpcUaPkiPath.DescribeForLog(pkiResolution));

            // Logged only inside the ShouldLog branch, so this warning appears only when the
            // resolution is being logged at all.
            if (pkiResolution.LegacyDataDirPkiNeedsMigration)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Success,
                    GetLogName(),
                    nameof(StartAsync) + ".Pki.LegacyPki",
                    OpcUaPkiPath.DescribeLegacyMigrationWarning(pkiResolution));
            }
        }

        // The four certificate stores are subfolders of pkiDir joined with "/". Session,
        // subscription and publishing limits are fixed here in milliseconds, and
        // BuildUserTokenPolicies throws from inside this initializer when no identity method is
        // enabled.
        var appConfig = new ApplicationConfiguration
        {
            ApplicationName = applicationName,
            ApplicationUri = applicationUri,
            ApplicationType = ApplicationType.Server,
            SecurityConfiguration = new SecurityConfiguration
            {
                ApplicationCertificate = new CertificateIdentifier { StoreType = "Directory", StorePath = pkiDir + "/own", SubjectName = "CN=" + applicationName + ", O=Calrorel" },
                TrustedIssuerCertificates = new CertificateTrustList { StoreType = "Directory", StorePath = pkiDir + "/issuer" },
                TrustedPeerCertificates = new CertificateTrustList { StoreType = "Directory", StorePath = pkiDir + "/trusted" },
                RejectedCertificateStore = new CertificateTrustList { StoreType = "Directory", StorePath = pkiDir + "/rejected" },
                AutoAcceptUntrustedCertificates = _config.AutoAcceptUntrustedCertificates
            },
            TransportConfigurations = [],
            TransportQuotas = new TransportQuotas { OperationTimeout = _config.Timeout },
            ServerConfiguration = new ServerConfiguration
            {
                BaseAddresses = { BuildBaseAddress(_config) },
                SecurityPolicies = BuildSecurityPolicies(),
                UserTokenPolicies = BuildUserTokenPolicies(),
                DiagnosticsEnabled = false,
                MaxSessionCount = 100,
                MinSessionTimeout = 10000,
                MaxSessionTimeout = 3600000,
                MaxRequestAge = 600000,
                MinPublishingInterval = 100,
                MaxPublishingInterval = 3600000,
                PublishingResolution = 50,
                MaxSubscriptionLifetime = 3600000,
                MaxMessageQueueSize = 100,
                MaxNotificationQueueSize = 100,
                MaxNotificationsPerPublish = 1000,
                MaxPublishRequestCount = 20,
                MaxSubscriptionCount = 100,
                MinSubscriptionLifetime = 10000
            },
            TraceConfiguration = new TraceConfiguration()
        };

        // A certificate supplied in the configuration is used as the application certificate;
        // its application URI is the one in effect.
        OpcUaAdapter.SuppliedCertificateInfo? supplied =
            await OpcUaAdapter.ApplyApplicationInstanceCertificateAsync(appConfig, _config);

        // A supplied certificate is checked against the current UTC time; any problem it reports
        // stops the start before anything is validated or started.
        if (supplied != null)
        {
            string? problem = supplied.Problem(DateTime.UtcNow);
            if (problem != null)
            {
                throw new InvalidOperationException(
                    $"The application certificate supplied for OPC UA server route '{_routeName}' " +
                    $"(thumbprint {supplied.Thumbprint}) cannot be used: {problem}.");
            }

            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                GetLogName(),
                nameof(StartAsync),
                $"Using the supplied application certificate (thumbprint {supplied.Thumbprint}) with " +
                $"application URI '{appConfig.ApplicationUri}'.");

            // Warns only when a URI was configured and it differs; the comparison is ordinal, so a
            // difference in case alone also triggers the warning.
            if (!string.IsNullOrEmpty(_config.ApplicationUri) &&
                !string.Equals(_config.ApplicationUri, appConfig.ApplicationUri, StringComparison.Ordinal))
            {
                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    GetLogName(),
                    nameof(StartAsync),
                    $"APPLICATION_URI '{_config.ApplicationUri}' differs from the application URI in the supplied " +
                    $"certificate ('{appConfig.ApplicationUri}'); the certificate's is used. Make them the same on every node.");
            }
        }

        // Runs after the supplied certificate is applied, so validation sees the final application
        // URI and certificate.
        await appConfig.ValidateAsync(ApplicationType.Server);

        _application = new ApplicationInstance
        {
            ApplicationConfiguration = appConfig
        };

        bool certificateReady;
        if (supplied != null)
        {
            // Installed from the configured bytes; nothing to generate.
            certificateReady = true;
        }
        else
        {
            var certTask = _application.CheckApplicationInstanceCertificatesAsync(false, 0).AsTask();
            var completed = await Task.WhenAny(certTask, Task.Delay(CheckCertificatesTimeout));
            // True only when the check finishes within the timeout and returns true; the && means
            // certTask is awaited only after it has completed.
            certificateReady = completed == certTask && await certTask;
        }

        if (!certificateReady)
        {
            // The message reports the resolved absolute store path, not the configured PKI_DIR
            // text.
            throw new InvalidOperationException(
                "Application instance certificate could not be created or validated at '" + pkiResolution.AbsolutePath + "'. " +
                "Check PKI_DIR permissions; an OPC UA server cannot start without one.");
        }

        if (_config.AutoAcceptUntrustedCertificates)
        {
            // Only the BadCertificateUntrusted error is accepted; a validation event with any
            // other status is left unchanged.
            appConfig.CertificateValidator.CertificateValidation += (s, e) =>
            {
                if (e.Error?.StatusCode == StatusCodes.BadCertificateUntrusted)
                {
                    e.Accept = true;
                }
            };
        }

        // A fresh server object is built on every start, so the tags and callback are read again
        // each time.
        _server = new CalrorelOpcUaServer(_config, _routeName, _tags, _onExternalWrite);

        try
        {
            await _application.Start(_server);
        }
        catch (ServiceResultException sre)
        {
            // Logs the full service result and exception before wrapping it; the thrown exception
            // keeps sre as its inner exception.
            await Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                GetLogName(),
                nameof(StartAsync) + ".Detail",
                $"ServiceResult={sre.Result?.ToLongString()} | FullException={sre}");

            throw new InvalidOperationException(
                "OPC UA server start failed: " + (sre.Result?.ToLongString() ?? sre.Message),
                sre);
        }

        // Maps Default to Basic256Sha256 the same way BuildSecurityPolicies does, so the log names
        // the policy actually chosen.
        string policyDesc = _config.UseSecurity
            ? $"{((_config.SecurityPolicy != OpcUaSecurityPolicy.Default) ? _config.SecurityPolicy.ToString() : "Basic256Sha256")}/{_config.MessageSecurity}"
            : "None/None";

        await Logger.LogEventAsync(
            Logger.Level.Information,
            Logger.Outcome.Success,
            GetLogName(),
            nameof(StartAsync),
            $"OPC UA server started at {EndpointUrl} " +
            $"(policy: {policyDesc}, anonymous: {_config.AllowAnonymous})");
    }

    /// <summary>
    /// Completes synchronously. If Stop throws, the finally block still clears both fields before
    /// the exception propagates, and a second call with no server running does nothing.
    /// </summary>
    public Task StopAsync()
    {
        try
        {
            _server?.Stop();
        }
        finally
        {
            _server = null;
            _application = null;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Re-reads the node's OPC UA application certificate after a replacement is installed at
    /// runtime: the running server is stopped and started again so the certificate at the
    /// configured store path is picked up.
    /// </summary>
    public async Task ReloadOwnCertificateAsync()
    {
        // Stop first, so the certificate is read again from the store by the fresh configuration
        // and certificate check that StartAsync builds.
        await StopAsync();
        await StartAsync();
    }

    /// <summary>
    /// Always returns exactly one policy. With security off it is None/None; otherwise it uses the
    /// chosen policy URI and mode. For example, Default with Sign gives Basic256Sha256 with Sign.
    /// </summary>
    private ServerSecurityPolicyCollection BuildSecurityPolicies()
    {
        var policies = new ServerSecurityPolicyCollection();

        if (!_config.UseSecurity)
        {
            policies.Add(new ServerSecurityPolicy
            {
                SecurityMode = MessageSecurityMode.None,
                SecurityPolicyUri = SecurityPolicies.None
            });
            return policies;
        }

        var selectedPolicy = (_config.SecurityPolicy != OpcUaSecurityPolicy.Default)
            ? _config.SecurityPolicy
            : OpcUaSecurityPolicy.Basic256Sha256;

        // Default never reaches this switch, and Basic256Sha256 itself falls to the discard arm.
        string policyUri = selectedPolicy switch
        {
            OpcUaSecurityPolicy.Basic128Rsa15 => SecurityPolicies.Basic128Rsa15,
            OpcUaSecurityPolicy.Basic256 => SecurityPolicies.Basic256,
            OpcUaSecurityPolicy.Aes128_Sha256_RsaOaep => SecurityPolicies.Aes128_Sha256_RsaOaep,
            OpcUaSecurityPolicy.Aes256_Sha256_RsaPss => SecurityPolicies.Aes256_Sha256_RsaPss,
            _ => SecurityPolicies.Basic256Sha256,
        };

        // Any MessageSecurity value other than Sign results in SignAndEncrypt.
        var mode = _config.MessageSecurity == OpcUaMessageSecurity.Sign
            ? MessageSecurityMode.Sign
            : MessageSecurityMode.SignAndEncrypt;

        policies.Add(new ServerSecurityPolicy
        {
            SecurityMode = mode,
            SecurityPolicyUri = policyUri
        });

        return policies;
    }

    /// <summary>
    /// Adds up to three token types, one for each enabled method, in the order anonymous, user
    /// name, then certificate.
    /// </summary>
    private UserTokenPolicyCollection BuildUserTokenPolicies()
    {
        var policies = new UserTokenPolicyCollection();

        if (_config.AllowAnonymous)
        {
            policies.Add(new UserTokenPolicy(UserTokenType.Anonymous));
        }

        // The UserName policy depends only on a non-empty User; no password is checked here.
        if (!string.IsNullOrEmpty(_config.User))
        {
            policies.Add(new UserTokenPolicy(UserTokenType.UserName));
        }

        if (_config.AllowCertificateAuth)
        {
            policies.Add(new UserTokenPolicy(UserTokenType.Certificate));
        }

        // An empty list would leave clients with no way to authenticate, so the start fails here,
        // before any certificate work.
        if (policies.Count == 0)
        {
            throw new InvalidOperationException(
                $"OPC UA server route '{_routeName}' has anonymous access disabled and no user or certificate " +
                "authentication configured; at least one user identity method is required.");
        }

        return policies;
    }
}
