/*
 * Polls the TLS server certificate files on a fixed interval and swaps in a freshly loaded
 * certificate when their source hash changes. Each tick runs CheckOnceAsync, which hashes, waits
 * the debounce delay, hashes again, loads, and offers the result to the shared holder. _lastHash
 * carries the last recorded state between ticks. Hashing and load failures are logged and leave
 * the current certificate in place; a failed load leaves _lastHash unchanged so the next tick
 * tries again.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace TalroTix.Certificates;

/// <summary>
/// Re-runs <see cref="ServerCertificateLoader.Load"/> on the configured interval and publishes the
/// new certificate through <see cref="ServerCertificateHolder"/>. Unchanged files are no-ops.
/// A changed source is reloaded after waiting <see cref="Debounce"/>. A failed reload keeps the
/// previous certificate.
/// </summary>
public sealed class ServerCertificateReloadService : BackgroundService
{
    private readonly ServerCertificateHolder _holder;
    private readonly string _certificatePath;
    private readonly string _keyPath;
    private readonly string _password;
    private readonly TimeSpan _interval;
    /// <summary>
    /// Source hash as last seen at startup or recorded after a load the holder accepted or
    /// declined; an empty array means startup hashing failed.
    /// </summary>
    private byte[] _lastHash;

    // PeriodicTimer rejects intervals above uint.MaxValue - 1 ms.
    internal static readonly TimeSpan MaxInterval = TimeSpan.FromMilliseconds(uint.MaxValue - 1L);

    /// <summary>Delay before a changed source is reloaded.</summary>
    internal TimeSpan Debounce { get; init; } = TimeSpan.FromSeconds(1);

    public ServerCertificateReloadService(
        ServerCertificateHolder holder,
        string certificatePath,
        string keyPath,
        string password,
        TimeSpan interval)
    {
        ArgumentNullException.ThrowIfNull(holder);
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatePath);

        _holder = holder;
        _certificatePath = certificatePath;
        _keyPath = keyPath;
        _password = password;

        // Longer intervals are clamped rather than rejected; for example, a 60-day setting becomes
        // about 49.7 days (uint.MaxValue - 1 ms).
        if (interval > MaxInterval)
        {
            Log.Warning("TLS server certificate reload interval {Interval} exceeds the maximum {MaxInterval}; clamping",
                interval, MaxInterval);
            interval = MaxInterval;
        }

        _interval = interval;

        try
        {
            _lastHash = ServerCertificateLoader.ComputeSourceHash(certificatePath, keyPath);
        }
        catch (Exception ex)
        {
            Log.Warning(ex,
                "Could not hash TLS server certificate files at {CertificatePath} at startup; the first poll will retry",
                certificatePath);
            // This empty baseline differs in length from any non-empty hash, so the first poll
            // that can hash the files treats them as changed and reloads.
            _lastHash = [];
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A zero or negative interval disables polling: the service completes at once and the
        // startup certificate stays.
        if (_interval <= TimeSpan.Zero)
            return;

        using var timer = new PeriodicTimer(_interval);

        // The first check runs one full interval after start, not immediately.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            try
            {
                await CheckOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Cancellation during shutdown, including from the debounce delay, ends the loop
                // quietly; any other exception is logged and polling continues.
                return;
            }
            catch (Exception ex)
            {
                Log.Error(ex,
                    "TLS server certificate reload poll failed; keeping previous certificate {Thumbprint}",
                    _holder.Thumbprint);
            }
        }
    }

    internal async Task CheckOnceAsync(CancellationToken cancellationToken = default)
    {
        if (!TryComputeSourceHash(out var firstHash))
            return;

        // Unchanged: nothing to do this cycle.
        if (CryptographicOperations.FixedTimeEquals(firstHash, _lastHash))
            return;

        // Give a writer time to finish before the files are loaded.
        if (Debounce > TimeSpan.Zero)
            await Task.Delay(Debounce, cancellationToken).ConfigureAwait(false);

        // Re-hashing after the delay makes the stored hash describe the files as they stood just
        // before loading, not at the first read.
        if (!TryComputeSourceHash(out var secondHash))
            return; // Became unreadable again; wait for the next poll.

        LoadedServerCertificate loaded;

        try
        {
            loaded = ServerCertificateLoader.Load(_certificatePath, _keyPath, _password);
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to reload TLS server certificate from {CertificatePath}; keeping previous certificate {Thumbprint}",
                _certificatePath, _holder.Thumbprint);
            // _lastHash stays unchanged, so the next tick sees the same difference and retries the
            // load.
            return;
        }

        // The holder declined the certificate: nothing observed it, so it can be disposed.
        if (!_holder.TryReplace(loaded))
        {
            // Recording the hash even when the certificate is declined stops the same files from
            // being loaded and declined on every tick.
            loaded.Certificate.Dispose();
            _lastHash = secondHash;
            return;
        }

        _lastHash = secondHash;

        var cert = loaded.Certificate;
        Log.Information(
            "TLS server certificate reloaded. Subject: {Subject}, Issuer: {Issuer}, Effective: {EffectiveDate}, Expiry: {Expiry}, Thumbprint: {Thumbprint}",
            cert.Subject, cert.Issuer, cert.NotBefore, cert.NotAfter, cert.Thumbprint);
    }

    private bool TryComputeSourceHash(out byte[] hash)
    {
        try
        {
            // On failure the error is logged on every tick; callers return on false, so the empty
            // hash is never compared.
            hash = ServerCertificateLoader.ComputeSourceHash(_certificatePath, _keyPath);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to hash TLS server certificate files at {CertificatePath}; keeping previous certificate {Thumbprint}",
                _certificatePath, _holder.Thumbprint);
            hash = [];
            return false;
        }
    }
}
