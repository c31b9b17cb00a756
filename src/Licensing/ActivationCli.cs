/*
 * Runs the activation command and returns an exit code: 0 when already activated, activated,
 * approved, cancelled or returning early without waiting, and 1 for any other exception. RunAsync
 * first checks the current state, then tries the poller lock. If another process holds the lock,
 * WatchRunningBrokerAsync only reads the claim and the activation record from disk. Otherwise
 * RunOwnClaimAsync drives its own claim engine while the lock stays held. Both loops print a claim
 * only when its user code differs from the last one printed, so each renewal is shown once.
 */
namespace TalroTix.Licensing;

/// <summary>
/// The <c>-activate</c> maintenance command: either starts its own activation claim
/// when no broker holds the poller lock, or watches the running broker and prints a
/// fresh activation code every time the current one is renewed.
/// </summary>
internal static class ActivationCli
{
    /// <summary>Gap between status reads while watching a running broker.</summary>
    internal static TimeSpan WatchInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long a running broker gets to produce its first link before the code-only
    /// fallback is shown.
    /// </summary>
    internal static TimeSpan RunningBrokerClaimWait { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>True when both input and output are terminals.</summary>
    internal static bool IsInteractive()
        => !Console.IsInputRedirected && !Console.IsOutputRedirected;

    internal static async Task<int> RunAsync(TextWriter output, bool wait, CancellationToken cancellationToken)
    {
        try
        {
            var current = LicenseManager.CurrentActivationState;
            // Only Free or Licensed counts as activated; any other state goes on to claim, and the
            // poller lock is never taken here.
            if (current is ActivationState.Free or ActivationState.Licensed)
            {
                output.WriteLine($"This broker is already activated ({Describe(current)}).");
                return 0;
            }

            var (baseUrl, disabledReason) = ActivationClaimRuntime.Resolve(
                MQTT.Config.MQTTConfig, Environment.GetEnvironmentVariable);
            // Held by the using declaration until RunAsync returns, so it covers the whole
            // own-claim loop; null means another process already holds it.
            using var pollerLock = ActivationClaimStore.TryAcquirePollerLock();
            if (pollerLock is null)
            {
                return await WatchRunningBrokerAsync(output, wait, cancellationToken).ConfigureAwait(false);
            }

            // Checked after the lock, so a running broker is watched even when links are off here.
            if (baseUrl is null)
            {
                // Automatic activation links are off, so only the code-only path is offered.
                output.WriteLine($"Automatic activation links are off ({disabledReason}).");
                PrintFallback(output);
                return 0;
            }

            return await RunOwnClaimAsync(output, baseUrl, wait, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from StepAsync or either Task.Delay ends here as a normal exit with
            // code 0.
            output.WriteLine("Stopped waiting. The activation link stays valid; the broker finishes activation once it is approved.");
            return 0;
        }
        catch (Exception ex)
        {
            // Only the message is printed; the caller gets exit code 1.
            output.WriteLine($"ERROR: activation failed: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// No running broker is polling, so this process runs its own claim loop.
    /// </summary>
    private static async Task<int> RunOwnClaimAsync(TextWriter output, string baseUrl, bool wait, CancellationToken cancellationToken)
    {
        var engine = ActivationClaimRuntime.CreateEngine(baseUrl);
        // printedCode is the last user code shown; printedOffline stops the offline notice from
        // repeating until a new pending code resets it.
        string? printedCode = null;
        bool printedOffline = false;

        while (true)
        {
            // StepAsync returns the pause before the next step; the loop sleeps only when that
            // pause is positive.
            var delay = await engine.StepAsync(cancellationToken).ConfigureAwait(false);
            var snapshot = engine.Snapshot;

            // Success is recognised by the exact staged-token message together with the approved
            // status, so any change to that engine text stops this branch from matching.
            if (snapshot.Status == "approved"
                && engine.LastActivationMessage == "Approved. The enrollment token is staged; the broker joins Calrorel Free when it starts.")
            {
                output.WriteLine("Approved. The enrollment token is staged; the broker joins Calrorel Free when it starts.");
                return 0;
            }
            // Needs both the engine's own activation and the license manager no longer asking for
            // one.
            if (engine.ActivatedByClaim && LicenseManager.NeedsActivation() == false)
            {
                output.WriteLine($"Activated as {Describe(LicenseManager.CurrentActivationState)}.");
                if (!string.IsNullOrWhiteSpace(engine.LastActivationMessage))
                {
                    output.WriteLine(engine.LastActivationMessage!);
                }
                return 0;
            }

            // For example, code A prints as new; a later code B prints as renewed; A seen again
            // prints nothing.
            if (snapshot.Status == "pending" && snapshot.UserCode != printedCode)
            {
                PrintClaim(output, snapshot, renewed: printedCode is not null);
                printedCode = snapshot.UserCode;
                printedOffline = false;
                // Without wait, the command returns after the first link it shows.
                if (!wait)
                {
                    output.WriteLine("Start (or keep running) the broker: it finishes activation as soon as the link is approved.");
                    return 0;
                }
                output.WriteLine("Waiting for approval… (Ctrl+C to stop; the link stays valid)");
            }
            else if (snapshot.Status == "offline" && !printedOffline)
            {
                output.WriteLine("Could not reach the Calrorel platform to create an activation link.");
                PrintFallback(output);
                printedOffline = true;
                if (!wait)
                {
                    return 0;
                }
                output.WriteLine("Retrying in the background… (Ctrl+C to stop)");
            }

            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A broker is polling: the command only reads the stored claim, printing a
    /// new code whenever the broker renews it.
    /// </summary>
    private static async Task<int> WatchRunningBrokerAsync(TextWriter output, bool wait, CancellationToken cancellationToken)
    {
        output.WriteLine("A broker is running on this install; it keeps the activation link current.");
        string? printedCode = null;
        bool printedFallback = false;
        // Start time for the fallback timeout below.
        var started = BrokerActivation.UtcNow();

        while (true)
        {
            var applied = BrokerActivation.ReadFromDisk();
            // Either flag counts as activated; Free is reported when both are set.
            if (applied is not null && (applied.EverEnrolled || applied.EverLicensed))
            {
                output.WriteLine($"Activated as {(applied.EverEnrolled ? "Free" : "Licensed")}.");
                return 0;
            }

            var now = BrokerActivation.UtcNow();
            // Uses the same now as the timeout check so both agree on the time.
            var snapshot = ActivationClaimRuntime.FromDisk(now);
            if (snapshot.Status == "pending" && snapshot.UserCode != printedCode)
            {
                PrintClaim(output, snapshot, printedCode is not null);
                printedCode = snapshot.UserCode;
                if (!wait)
                {
                    return 0;
                }
                output.WriteLine("Waiting for approval… (Ctrl+C to stop; the broker keeps polling)");
            }
            else if (printedCode is null && !printedFallback && now - started >= RunningBrokerClaimWait)
            {
                // Shown once, only if no code has appeared within RunningBrokerClaimWait; with the
                // defaults that is after roughly fifteen 2-second waits.
                output.WriteLine("The running broker has no activation link yet (it may not reach the Calrorel platform).");
                PrintFallback(output);
                if (!wait)
                {
                    return 0;
                }
                // Only reached when waiting, since otherwise the method has returned.
                printedFallback = true;
            }

            // A fixed interval here, unlike the engine-chosen delay in the own-claim loop.
            await Task.Delay(WatchInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private static void PrintClaim(TextWriter output, ClaimSnapshot snapshot, bool renewed)
    {
        // Assumes a pending snapshot carries the complete verification URI; the link is tagged
        // with the cli source.
        var link = BrokerActivation.WithSource(snapshot.VerificationUriComplete!, "cli");
        output.WriteLine(renewed ? "The activation link was renewed:" : "Activate this broker (Calrorel Free):");
        output.WriteLine($"  Open:  {link}");
        output.WriteLine($"  Or go to {BrokerActivation.PortalBaseUrl}/activate and enter the code {snapshot.UserCode}");
        if (snapshot.ExpiresAtUtc is { } expires)
        {
            output.WriteLine($"  The link is valid until {expires:yyyy-MM-dd HH:mm} UTC.");
        }
    }

    /// <summary>The code-only path, for installs where the activation link is off or unreachable.</summary>
    private static void PrintFallback(TextWriter output)
    {
        // Built by the license manager for the cli source, independent of any claim snapshot.
        var fallback = LicenseManager.GetActivationView("cli");
        output.WriteLine($"Get an activation code at {fallback.ActivationUrl}");
        output.WriteLine("then activate with CALROREL_ACTIVATION_CODE=<code>, or send -activateLicense <code> from Calrorel Hub.");
    }

    /// <summary>
    /// Any state other than Free prints as Licensed.
    /// </summary>
    private static string Describe(ActivationState state)
        => state == ActivationState.Free ? "Free" : "Licensed";
}
