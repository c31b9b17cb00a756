/*
 * Connects to one BACnet device over BACnet/IP or MS/TP and finds its address, either by Who-Is or
 * by a direct ReadProperty check. It then serves reads, writes, alarm acknowledgements and
 * change-of-value (COV) notifications for its route. ConnectAsync builds a fresh BacnetClient and
 * publishes it with the device address under _connectionLock. It then hooks the notification
 * handlers and resubscribes the tags that ConfigureSubscriptions registered beforehand. Reads,
 * writes, acknowledgements and subscription requests take _commandLock and then check that the
 * client they captured is still the live one, so a reconnect or a failure teardown in between
 * makes them give up instead of using a disposed client. Values cross the route boundary as raw
 * big-endian bytes, which the helpers at the end convert to and from typed BacnetValue objects.
 */
using System.IO.BACnet;
using TalroTix.Station;

namespace TalroTix.Routes.OT;

/// <summary>
/// BACnet adapter implementing IOTAdapter for read/write operations with BACnet devices.
/// Uses BACnetClient for device discovery and property read/write communication.
/// </summary>
public class BACnetAdapter : IOTAdapter
{
    /// <summary>
    /// Connection, discovery, COV and write settings; the constructor rejects null, so every member
    /// may dereference it without a check.
    /// </summary>
    private readonly BACnetConfig _config;
    /// <summary>
    /// Goes into LogName and into the text hashed for COV subscriber IDs, so the same tag name on
    /// routes with different names hashes from different input.
    /// </summary>
    private readonly string _routeName;
    /// <summary>
    /// The live client, published only after the device address is resolved. It, _deviceAddress and
    /// _isConnected are set and cleared together under _connectionLock, and requests compare their
    /// captured instance against it by reference to detect a replacement.
    /// </summary>
    private BacnetClient? _bacnetClient;
    private BacnetAddress? _deviceAddress;
    private bool _isConnected = false;
    /// <summary>
    /// Whether the COV and event handlers are hooked on the current client; DropClientLocked clears
    /// it so that the next client instance is hooked once of its own.
    /// </summary>
    private bool _handlersRegistered = false;
    /// <summary>
    /// Guards _bacnetClient, _deviceAddress, _isConnected and the failure counter, so a snapshot of
    /// them is always consistent.
    /// </summary>
    private readonly object _connectionLock = new();

    // Single in-flight BACnet request at a time.
    private readonly SemaphoreSlim _commandLock = new(1, 1);

    /// <summary>
    /// Tracks consecutive request failures. When NoteFailure reports true the client is dropped,
    /// and every success and every DropClientLocked resets it.
    /// </summary>
    private readonly BACnetTransportReliability _transportReliability = new();

    // COV subscriptions (source of truth, persists across reconnects)
    private readonly List<CovSubscription> _covSubscriptions = new();
    /// <summary>
    /// Reverse lookup from the monitored object in an incoming notification to its tag;
    /// notifications are matched by object type and instance, not by subscriber process ID.
    /// </summary>
    private readonly Dictionary<(BacnetObjectTypes Type, uint Instance), OTTag> _covTagByObject = new();
    /// <summary>
    /// Receives the tag and its present-value bytes for each matched COV notification; read at
    /// notification time.
    /// </summary>
    private Action<OTTag, byte[]>? _onCovTagData;
    private Action<BacnetEventNotificationData, bool>? _onAlarmEvent;
    /// <summary>
    /// At most one periodic renewal timer per subscribed tag with a nonzero lifetime; rebuilt on
    /// each subscribe pass and disposed before cancelling.
    /// </summary>
    private readonly List<System.Threading.Timer> _covRenewalTimers = new();

    public string ProtocolName => "BACnet";

    /// <summary>
    /// True only while the BACnet client is connected. Reads/writes use the client under
    /// _connectionLock so driver ticks never observe a partially torn-down instance.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            lock (_connectionLock)
            {
                // All three must hold: a dropped client, or a client without a resolved address,
                // counts as disconnected.
                return _isConnected && _bacnetClient != null && _deviceAddress != null;
            }
        }
    }

    public BACnetAdapter(BACnetConfig config, string routeName = "")
    {
        // A null config fails here rather than later, when the first member reads it.
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _routeName = routeName;
    }

    /// <summary>
    /// E.g. route "Chiller" gives "BACnetAdapter (Chiller)", while an empty route name gives the
    /// bare "BACnetAdapter".
    /// </summary>
    private string LogName => string.IsNullOrEmpty(_routeName) ? "BACnetAdapter" : $"BACnetAdapter ({_routeName})";

    /// <summary>
    /// Configure COV subscriptions to be activated on ConnectAsync.
    /// Call after constructing the adapter with route tags that have EnableCov=true.
    /// </summary>
    public void ConfigureSubscriptions(IEnumerable<OTTag> covTags, Action<OTTag, byte[]> onCovTagData,
        Action<BacnetEventNotificationData, bool>? onAlarmEvent = null)
    {
        // Replaces any earlier configuration. The COV callback is read when each notification
        // arrives. The subscriptions themselves, and the event-handler hook when alarms are newly
        // enabled, only reach the device on the next ConnectAsync.
        _onCovTagData = onCovTagData;
        _onAlarmEvent = onAlarmEvent;
        _covSubscriptions.Clear();
        _covTagByObject.Clear();

        // Tags without EnableCov are skipped. A malformed address throws ArgumentException out of
        // this method, leaving only the tags before it in the lists.
        foreach (OTTag tag in covTags.Where(t => t.EnableCov))
        {
            BacnetObjectId objectId = ParseObjectId(tag.Address);
            uint subscribeId = ComputeSubscribeId(tag.Name);
            // Per-tag lifetime and confirmation settings override the route-wide config values
            // only when they are set.
            uint lifetime = tag.CovLifetime ?? _config.CovLifetime;
            bool confirmed = tag.CovConfirmed ?? _config.CovConfirmed;

            _covSubscriptions.Add(new CovSubscription
            {
                Tag = tag,
                SubscribeId = subscribeId,
                ObjectId = objectId,
                Lifetime = lifetime,
                Confirmed = confirmed
            });

            // If two tags address the same object, both subscriptions are kept, but notifications
            // for that object reach only the tag added later.
            _covTagByObject[(objectId.Type, objectId.Instance)] = tag;
        }
    }

    /// <summary>
    /// Derives the subscriber process ID from route and tag name; e.g. route "R1" and tag "T" hash
    /// the text "R1:T". Because it depends on nothing else, a reconnect or restart yields the same
    /// ID, so renewals and cancels refer to the subscription made earlier.
    /// </summary>
    private uint ComputeSubscribeId(string tagName)
    {
        // Stable 32-bit FNV-1a hash so IDs stay the same across sessions
        uint hash = 2166136261u;
        string source = _routeName + ":" + tagName;
        foreach (char c in source)
        {
            // FNV-1a order: each UTF-16 char is XORed in first and then multiplied by the prime,
            // with the uint product wrapping around.
            hash ^= c;
            hash *= 16777619u;
        }
        uint id = hash;
        return id == 0u ? 1u : id; // 0 is reserved
    }

    /// <summary>
    /// Connect to BACnet device and verify connectivity.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here, before the try, so a cancelled token throws instead
        // of turning into a false result.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Teardown any prior subscriptions before replacing the client
            await CancelCovSubscriptionsInternalAsync().ConfigureAwait(false);

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, LogName, "ConnectAsync",
                $"Connecting to BACnet device {_config.DeviceId} at {_config.IP}:{_config.Port} via {_config.Transport} " +
                $"(local UDP port {_config.LocalPort})").ConfigureAwait(false);

            // The old client is dropped only after its subscriptions were cancelled above, because
            // the cancel requests need it alive; from here on IsConnected reads false.
            lock (_connectionLock)
            {
                DropClientLocked();
            }

            // MS/TP uses the serial port, baud rate and node ID; every other transport value falls
            // back to BACnet/IP on the local UDP port.
            IBacnetTransport transport = _config.Transport == BACnetTransport.MSTP
                ? new BacnetMstpProtocolTransport(_config.ComPort, _config.BaudRate, (short)_config.MstpNodeId)
                : new BacnetIpUdpProtocolTransport(_config.LocalPort);

            // The initializer overrides the constructor's timeout and retry values. E.g. Timeout 5
            // gives 5000 ms and Timeout 0 is raised to 1000 ms; Retries -1 becomes 0.
            var client = new BacnetClient(transport, 1000, 3)
            {
                WritePriority = (uint)_config.WritePriority,
                // Configured Timeout is in seconds while Retries are retransmissions after the first attempt.
                Timeout = Math.Max(1000, _config.Timeout * 1000),
                Retries = Math.Max(0, _config.Retries)
            };

            BacnetAddress? foundAddress;
            // If Start or resolution throws, the still unpublished client is disposed, and the
            // rethrown exception reaches the outer catch, which logs it and returns false.
            try
            {
                client.Start();

                // Resolve device: targeted Who-Is or direct IP before any read.
                foundAddress = await ResolveDeviceAddressAsync(client).ConfigureAwait(false);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            // The resolvers log their own failure reason and return null, so only the client needs
            // cleaning up here.
            if (foundAddress == null)
            {
                client.Dispose();
                return false;
            }

            // Publishing all three fields in one lock makes the client visible to reads and writes
            // at once, and NoteSuccess starts this instance with a zero failure count.
            lock (_connectionLock)
            {
                _bacnetClient  = client;
                _deviceAddress = foundAddress;
                _isConnected   = true;
                _transportReliability.NoteSuccess();
            }

            // Register notification handlers ONCE on the fresh client instance.
            // _handlersRegistered is reset in DropClientLocked so a new instance always gets handlers.
            RegisterNotificationHandlers(client);

            // The I-Am is sent only when an alarm callback exists and a nonzero local device ID is
            // configured; it is unicast to the address just resolved.
            if (_onAlarmEvent != null && _config.LocalDeviceId > 0)
            {
                // Send I-Am so the device knows the local device instance to address alarms to.
                client.Iam(_config.LocalDeviceId, BacnetSegmentations.SEGMENTATION_BOTH, foundAddress);
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, LogName, "ConnectAsync",
                    $"Sent I-Am for local device id {_config.LocalDeviceId} to {foundAddress} (alarm recipient)").ConfigureAwait(false);
            }
            else if (_onAlarmEvent != null)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, LogName, "ConnectAsync",
                    "Alarm subscriptions enabled but LOCAL_DEVICE_ID is 0 — event notifications may not be delivered.").ConfigureAwait(false);
            }

            // (Re)subscribe COV tags on every connect, after the I-Am.
            await SubscribeCovTagsInternalAsync().ConfigureAwait(false);

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, LogName, "ConnectAsync",
                $"Connected to BACnet device {_config.DeviceId} at {foundAddress}").ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            // Errors from building the transport, resolution, subscribing or logging all end here
            // and become false; the caller sees only the boolean.
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, LogName, "ConnectAsync",
                "Failed to connect: " + ex.Message).ConfigureAwait(false);
            return false;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // COV notification registration (exactly once per client instance)
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Subscribe to BACnet notification events exactly ONCE per new BacnetClient instance.
    /// On COV ConfirmedNotify (confirmed=true): MUST call SimpleAckResponse or device retries forever.
    /// </summary>
    private void RegisterNotificationHandlers(BacnetClient client)
    {
        // DropClientLocked clears the flag, so each new client is hooked once and a repeated call
        // for the same client adds nothing.
        if (_handlersRegistered)
            return;

        // The COV handler is hooked even when no COV tags are configured; notifications for
        // unknown objects are dropped inside it.
        client.OnCOVNotification += HandleCovNotification;

        // The event handler is hooked only if an alarm callback was configured before this
        // connect.
        if (_onAlarmEvent != null)
            client.OnEventNotify += HandleEventNotification;

        _handlersRegistered = true;
    }

    /// <summary>
    /// Runs on the client's receive path for each COV notification. It finds the tag by monitored
    /// object, then serialises the first PRESENT_VALUE entry to the tag's byte size and hands it to
    /// the route callback. Other properties in the notification are ignored, and a notification
    /// without a present value triggers no callback.
    /// </summary>
    private void HandleCovNotification(
        BacnetClient sender,
        BacnetAddress adr,
        byte invokeId,
        uint subscriberProcessIdentifier,
        BacnetObjectId initiatingDeviceIdentifier,
        BacnetObjectId monitoredObjectIdentifier,
        uint timeRemaining,
        bool needConfirm,
        ICollection<BacnetPropertyValue> values,
        BacnetMaxSegments maxSegments)
    {
        // Find the Calrorel tag for this BACnet object
        if (!_covTagByObject.TryGetValue((monitoredObjectIdentifier.Type, monitoredObjectIdentifier.Instance), out OTTag? tag))
            return; // Not one of our tags

        // Serialisation or callback errors are logged and swallowed so that the acknowledgement
        // below is still sent.
        try
        {
            byte[]? presentValueBytes = null;
            foreach (BacnetPropertyValue pv in values)
            {
                if (pv.property.propertyIdentifier == (uint)BacnetPropertyIds.PROP_PRESENT_VALUE
                    && pv.value != null && pv.value.Count > 0)
                {
                    // Only the first value of the property's list is used; e.g. a REAL present
                    // value of 1.0 for a FLOAT tag becomes the bytes 3F 80 00 00.
                    presentValueBytes = SerializeSingleBacnetValue(pv.value[0], GetTagSizeForCov(tag));
                    break;
                }
            }

            if (presentValueBytes != null)
                _onCovTagData?.Invoke(tag, presentValueBytes);
        }
        catch (Exception ex)
        {
            // Logged without awaiting because this handler is synchronous.
            _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, LogName, "HandleCovNotification",
                $"Error processing COV for {monitoredObjectIdentifier}: {ex.Message}");
        }

        // Confirmed COV notifications MUST be acknowledged or the device retries forever.
        if (needConfirm)
        {
            try
            {
                // The ACK echoes the notification's invoke ID so the device can match it to the
                // request it sent.
                sender.SimpleAckResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_COV_NOTIFICATION, invokeId);
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, LogName, "HandleCovNotification",
                    "Failed to ACK COV notification: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Length hint for SerializeBacnetValues. It only changes the result for an empty list and for
    /// ENUMERATED values, where a 1-byte BOOL tag gets 0 or 1. STRING tags with Length 0 or 1 get
    /// 256.
    /// </summary>
    private static int GetTagSizeForCov(OTTag tag)
    {
        return tag.DataType switch
        {
            OTDataType.BOOL   => 1,
            OTDataType.DOUBLE => 8,
            OTDataType.STRING => tag.Length > 1 ? tag.Length : 256,
            _                 => 4  // FLOAT, INT, UINT
        };
    }

    /// <summary>
    /// Hands each event notification and its confirmation flag to the route callback. It then
    /// acknowledges confirmed ones itself, whether or not the callback succeeded.
    /// </summary>
    private void HandleEventNotification(
        BacnetClient sender,
        BacnetAddress adr,
        byte invokeId,
        BacnetEventNotificationData eventData,
        bool needConfirm)
    {
        // Forward the event notification to the route-level handler.
        try
        {
            // The null check covers an alarm callback cleared by a later ConfigureSubscriptions
            // call while this handler is still hooked.
            _onAlarmEvent?.Invoke(eventData, needConfirm);
        }
        catch (Exception ex)
        {
            _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, LogName, "HandleEventNotification",
                $"Error processing alarm event: {ex.Message}");
        }

        // Confirmed event notifications MUST be acknowledged
        if (needConfirm)
        {
            try
            {
                // Uses the event-notification service code, unlike the COV acknowledgement, and
                // echoes the incoming invoke ID.
                sender.SimpleAckResponse(adr, BacnetConfirmedServices.SERVICE_CONFIRMED_EVENT_NOTIFICATION, invokeId);
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, LogName, "HandleEventNotification",
                    "Failed to ACK event notification: " + ex.Message);
            }
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // COV subscription management
    // ─────────────────────────────────────────────────────────────────────────

    private async Task SubscribeCovTagsInternalAsync()
    {
        // Sends SubscribeCOV for every configured tag on the currently published client and
        // schedules renewals. ConnectAsync calls it after hooking the handlers, so a notification
        // sent right after a subscribe already finds a handler.
        if (_covSubscriptions.Count == 0)
            return;

        BacnetClient? client;
        BacnetAddress? deviceAddr;

        // Snapshot of the published client; the checks inside the loop compare against it to
        // notice a reconnect.
        lock (_connectionLock)
        {
            client    = _bacnetClient;
            deviceAddr = _deviceAddress;
        }

        if (client == null || deviceAddr == null)
            return;

        // Timers from the previous pass are disposed before new ones are made, so repeated
        // connects do not stack renewals for the same tag.
        DisposeCovRenewalTimers();

        foreach (CovSubscription sub in _covSubscriptions)
        {
            // The lock is taken per subscription rather than for the whole loop, so reads and
            // writes can interleave with a long subscribe pass.
            await _commandLock.WaitAsync().ConfigureAwait(false);

            // Bail out if the client was disposed while we were waiting for the semaphore
            if (!IsCurrentClient(client))
            {
                // This early exit sits outside the try/finally, so it must release the lock
                // itself.
                _commandLock.Release();
                return;
            }

            try
            {
                // Exceptions from this request are not caught in this method; they leave through
                // the finally, which still releases the lock, and end up in ConnectAsync's catch.
                bool success = client.SubscribeCOVRequest(
                    deviceAddr,
                    sub.ObjectId,
                    sub.SubscribeId,
                    cancel: false,
                    issueConfirmedNotifications: sub.Confirmed,
                    lifetime: sub.Lifetime,
                    invokeId: 0);

                // A rejected subscription is logged and skipped; the continue still runs the
                // finally, so the lock is released.
                if (!success)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, LogName, "SubscribeCovTags",
                        $"SubscribeCOV failed for tag '{sub.Tag.Name}' ({sub.ObjectId})").ConfigureAwait(false);
                    continue;
                }

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, LogName, "SubscribeCovTags",
                    $"Subscribed COV for tag '{sub.Tag.Name}' ({sub.ObjectId}), lifetime={sub.Lifetime}s").ConfigureAwait(false);

                // Schedule background renewal at 75 % of lifetime
                if (sub.Lifetime > 0)
                {
                    // E.g. a lifetime of 300 s gives 300 * 750 = 225000 ms, so renewal happens
                    // after 225 s and every 225 s after that. A lifetime of 0 schedules no timer.
                    int renewalMs = (int)sub.Lifetime * 750; // 75 % of lifetime in ms
                    CovSubscription captured = sub;
                    // The callback runs on a thread-pool thread. It skips renewal while
                    // disconnected but keeps firing until DisposeCovRenewalTimers runs.
                    var timer = new System.Threading.Timer(async _ =>
                    {
                        if (!IsConnected) return;
                        await RenewCovSubscriptionAsync(captured).ConfigureAwait(false);
                    }, null, renewalMs, renewalMs);
                    _covRenewalTimers.Add(timer);
                }
            }
            finally
            {
                _commandLock.Release();
            }
        }
    }

    /// <summary>
    /// Re-sends the original SubscribeCOV with the same ID, object, lifetime and confirmation flag,
    /// so the device refreshes the existing subscription instead of adding a second one. Exceptions
    /// are logged and swallowed so the timer callback does not throw.
    /// </summary>
    private async Task RenewCovSubscriptionAsync(CovSubscription sub)
    {
        BacnetClient? client;
        BacnetAddress? deviceAddr;
        lock (_connectionLock)
        {
            client    = _bacnetClient;
            deviceAddr = _deviceAddress;
        }
        // Nothing to renew while no client is published; the timer simply fires again at its next
        // period.
        if (client == null || deviceAddr == null) return;

        await _commandLock.WaitAsync().ConfigureAwait(false);
        // Drops this renewal if a reconnect replaced the client, or the adapter disconnected,
        // while the call waited for the lock.
        if (!IsCurrentClient(client))
        {
            _commandLock.Release();
            return;
        }

        try
        {
            client.SubscribeCOVRequest(deviceAddr, sub.ObjectId, sub.SubscribeId,
                cancel: false,
                issueConfirmedNotifications: sub.Confirmed,
                lifetime: sub.Lifetime,
                invokeId: 0);
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, LogName, "RenewCovSubscription",
                $"COV renewal failed for '{sub.Tag.Name}': {ex.Message}").ConfigureAwait(false);
        }
        finally
        {
            _commandLock.Release();
        }
    }

    /// <summary>
    /// Asks the device to drop each COV subscription before the client is replaced or disposed;
    /// ConnectAsync and DisconnectAsync both call it first.
    /// </summary>
    private async Task CancelCovSubscriptionsInternalAsync()
    {
        // Timers are disposed first so they start no further renewals during or after the
        // cancellation.
        DisposeCovRenewalTimers();

        BacnetClient? client;
        BacnetAddress? deviceAddr;

        lock (_connectionLock)
        {
            client    = _bacnetClient;
            deviceAddr = _deviceAddress;
        }

        // With no published client, e.g. on the first connect or after a failure-triggered drop,
        // no cancel requests are sent.
        if (client == null || deviceAddr == null || _covSubscriptions.Count == 0)
            return;

        foreach (CovSubscription sub in _covSubscriptions)
        {
            // Unlike the subscribe and request paths, the check below ignores _isConnected and
            // only requires the same client instance.
            await _commandLock.WaitAsync().ConfigureAwait(false);

            // Bail out if the client was disposed while we were waiting for the semaphore
            if (!IsSameClient(client))
            {
                _commandLock.Release();
                return;
            }

            try
            {
                // Cancel requests carry lifetime 0. Failures are ignored because the client is
                // about to be dropped anyway.
                client.SubscribeCOVRequest(deviceAddr, sub.ObjectId, sub.SubscribeId,
                    cancel: true,
                    issueConfirmedNotifications: sub.Confirmed,
                    lifetime: 0,
                    invokeId: 0);
            }
            catch
            {
                // Best-effort teardown
            }
            finally
            {
                _commandLock.Release();
            }
        }
    }

    /// <summary>
    /// Timer.Dispose stops future callbacks. A renewal already running may still finish, and its
    /// own client checks reject it if the client changed.
    /// </summary>
    private void DisposeCovRenewalTimers()
    {
        foreach (System.Threading.Timer t in _covRenewalTimers)
            t.Dispose();
        _covRenewalTimers.Clear();
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Alarm acknowledgement
    // ─────────────────────────────────────────────────────────────────────────

    public async Task AcknowledgeAlarmAsync(string address, BacnetEventStates eventState, string ackText, BacnetGenericTime? eventTimestamp = null)
    {
        // Acknowledges one alarm on the device, with the address in the same "TYPE:INSTANCE" form
        // as tags. Throws InvalidOperationException when disconnected and
        // BACnetClientReplacedException after a reconnect during the wait. Throws a plain
        // Exception when the device rejects the acknowledgement. Unlike reads and writes, it
        // leaves the failure counter alone.
        BacnetClient? client;
        BacnetAddress? deviceAddr;
        lock (_connectionLock)
        {
            if (!_isConnected || _bacnetClient == null || _deviceAddress == null)
                throw new InvalidOperationException("BACnet adapter is not connected");
            client    = _bacnetClient;
            deviceAddr = _deviceAddress;
        }

        BacnetObjectId objectId = ParseObjectId(address);
        DateTime now = DateTime.UtcNow;
        // Without a timestamp from the original event, the event time falls back to the same UTC
        // moment used as the acknowledgement time.
        BacnetGenericTime eventTime = eventTimestamp ?? new BacnetGenericTime(now, BacnetTimestampTags.TIME_STAMP_TIME);
        var ackTime = new BacnetGenericTime(now, BacnetTimestampTags.TIME_STAMP_TIME);

        await _commandLock.WaitAsync().ConfigureAwait(false);
        if (!IsCurrentClient(client))
        {
            _commandLock.Release();
            throw new BACnetClientReplacedException();
        }

        try
        {
            bool ok = client.AlarmAcknowledgement(deviceAddr, objectId, eventState, ackText, eventTime, ackTime);
            if (!ok)
                throw new Exception($"AlarmAcknowledgement failed for {address}");
        }
        finally
        {
            _commandLock.Release();
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Device resolution (Who-Is or direct IP)
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Resolves BACnet device address: direct IP (skips Who-Is) or targeted/broadcast Who-Is.
    /// Called from ConnectAsync after the Start() call.
    /// </summary>
    private async Task<BacnetAddress?> ResolveDeviceAddressAsync(BacnetClient client)
    {
        // DirectIp selects one path only; a failure in either returns null without trying the
        // other.
        if (_config.DirectIp)
            return await TryDirectIpConnectAsync(client).ConfigureAwait(false);

        return await DiscoverViaWhoIsAsync(client).ConfigureAwait(false);
    }

    /// <summary>
    /// Direct IP connect: skip Who-Is entirely and verify the device by reading
    /// PROP_OBJECT_IDENTIFIER (75) on the BACnet Device object (instance = DeviceId).
    /// </summary>
    private async Task<BacnetAddress?> TryDirectIpConnectAsync(BacnetClient client)
    {
        // Direct mode needs a UDP endpoint, so an MS/TP configuration ends here with a logged
        // error.
        if (_config.Transport != BACnetTransport.IP)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, LogName, "ConnectAsync",
                "WITH DIRECT_IP true is only supported for BACnet/IP (TRANSPORT IP).").ConfigureAwait(false);
            return null;
        }

        if (string.IsNullOrWhiteSpace(_config.IP))
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, LogName, "ConnectAsync",
                "WITH DIRECT_IP true requires WITH IP (or HOST) to be set.").ConfigureAwait(false);
            return null;
        }

        string targetIpv4;
        try
        {
            // Accepts a host name or an IPv4 literal; a resolver failure is logged and ends the
            // connect attempt with null.
            targetIpv4 = await BACnetEndpointResolver.ResolveIPv4Async(_config.IP).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, LogName, "ConnectAsync",
                $"Failed to resolve BACnet target '{_config.IP}': {ex.Message}").ConfigureAwait(false);
            return null;
        }

        // The resolution is logged only when the configured text was not already the same IPv4
        // literal.
        if (!string.Equals(targetIpv4, _config.IP.Trim(), StringComparison.Ordinal))
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, LogName, "ConnectAsync",
                $"Resolved BACnet host '{_config.IP}' to {targetIpv4}").ConfigureAwait(false);
        }

        // The address string is "ipv4:port" built with the device's port, not the local UDP port.
        var address = new BacnetAddress(BacnetAddressTypes.IP, $"{targetIpv4}:{_config.Port}");

        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, LogName, "ConnectAsync",
            $"Using direct IP for device {_config.DeviceId} at {targetIpv4}:{_config.Port} (Who-Is/I-Am skipped)").ConfigureAwait(false);

        // Verify device presence via ReadProperty PROP_OBJECT_IDENTIFIER on the Device object
        BacnetObjectId deviceObjectId = new(BacnetObjectTypes.OBJECT_DEVICE, _config.DeviceId);
        // The read uses the Timeout and Retries set in ConnectAsync. Its value is discarded,
        // because any reply shows the device instance answers at this endpoint. No _commandLock is
        // taken since this client is not yet published.
        if (!client.ReadPropertyRequest(address, deviceObjectId,
                BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, out _))
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, LogName, "ConnectAsync",
                $"Direct IP connect failed: no ReadProperty response from device {_config.DeviceId} at {targetIpv4}:{_config.Port}. " +
                $"Verify IP, port, and device instance.").ConfigureAwait(false);
            return null;
        }

        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, LogName, "ConnectAsync",
            $"Device {_config.DeviceId} reachable at {address} via direct IP").ConfigureAwait(false);

        return address;
    }

    /// <summary>
    /// Discovery Who-Is: narrow range to DeviceId, optional unicast target.
    /// </summary>
    private async Task<BacnetAddress?> DiscoverViaWhoIsAsync(BacnetClient client)
    {
        // Starts at 0 with a maximum of 1, so the wait below completes on the first matching I-Am.
        // A second matching I-Am makes Release throw SemaphoreFullException, which the empty catch
        // absorbs.
        using var discoverySemaphore = new SemaphoreSlim(0, 1);
        BacnetAddress? foundAddress = null;

        // I-Am replies from other device instances are ignored; a later matching reply overwrites
        // foundAddress.
        client.OnIam += (BacnetClient sender, BacnetAddress adr, uint deviceId, uint maxApdu, BacnetSegmentations segmentation, ushort vendorId) =>
        {
            if (deviceId == _config.DeviceId)
            {
                foundAddress = adr;
                try { discoverySemaphore.Release(); } catch { /* already released */ }
            }
        };

        // Prefer targeted Who-Is when host is IPv4 — unicast reaches devices across subnets and
        // works when the adapter has multiple NICs or broadcast is filtered.
        if (_config.Transport == BACnetTransport.IP && !string.IsNullOrEmpty(_config.IP))
        {
            try
            {
                string targetIpv4 = await BACnetEndpointResolver.ResolveIPv4Async(_config.IP).ConfigureAwait(false);
                if (!string.Equals(targetIpv4, _config.IP.Trim(), StringComparison.Ordinal))
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, LogName, "ConnectAsync",
                        $"Resolved BACnet host '{_config.IP}' to {targetIpv4} for Who-Is").ConfigureAwait(false);
                }

                var targetAddress = new BacnetAddress(BacnetAddressTypes.IP, $"{targetIpv4}:{_config.Port}");
                // Low and high limits are both DeviceId, so only that device instance should
                // reply.
                client.WhoIs((int)_config.DeviceId, (int)_config.DeviceId, targetAddress);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, LogName, "ConnectAsync",
                    $"Targeted Who-Is to '{_config.IP}' failed ({ex.Message}); falling back to broadcast.").ConfigureAwait(false);
            }
        }

        // The broadcast is sent in every case, even after a successful targeted Who-Is, so the
        // device can answer either one.
        client.WhoIs((int)_config.DeviceId, (int)_config.DeviceId);

        // DiscoveryTimeout is in seconds; e.g. 5 waits up to five seconds for the first matching
        // I-Am.
        bool discovered = await discoverySemaphore.WaitAsync(TimeSpan.FromSeconds(_config.DiscoveryTimeout)).ConfigureAwait(false);

        if (!discovered || foundAddress == null)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, LogName, "ConnectAsync",
                $"Device {_config.DeviceId} not found via Who-Is/I-Am within {_config.DiscoveryTimeout}s. " +
                $"Verify IP {_config.IP}, port {_config.Port}, and that the device responds to discovery, " +
                $"or set WITH DIRECT_IP true if the device accepts ReadProperty without I-Am.").ConfigureAwait(false);
            return null;
        }

        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, LogName, "ConnectAsync",
            $"Device {_config.DeviceId} discovered via Who-Is/I-Am at {foundAddress}").ConfigureAwait(false);
        return foundAddress;
    }

    /// <summary>
    /// Disconnect from BACnet device
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Cancel COV subscriptions before teardown
        await CancelCovSubscriptionsInternalAsync().ConfigureAwait(false);

        // Subscriptions were cancelled before this lock because the cancel requests need the
        // client. The configured subscription list stays for the next ConnectAsync.
        lock (_connectionLock)
        {
            try
            {
                DropClientLocked();
                _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, LogName, "DisconnectAsync",
                    "BACnet adapter disconnected");
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, LogName, "DisconnectAsync",
                    "Error during disconnect: " + ex.Message);
            }
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Transport reliability
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Resets the consecutive-failure count while <paramref name="client"/> is still the active instance.
    /// </summary>
    private void NoteTransportSuccess(BacnetClient client)
    {
        // A success reported through a client that has since been replaced is ignored, so it
        // cannot reset the new client's count.
        lock (_connectionLock)
        {
            if (!ReferenceEquals(client, _bacnetClient))
                return;
            _transportReliability.NoteSuccess();
        }
    }

    /// <summary>
    /// Counts a failure for the live client. When the tracker says so, it drops the client inside
    /// the same lock, so no request can observe a half-dropped instance. IsConnected then reads
    /// false until a later ConnectAsync builds a new client.
    /// </summary>
    private void NoteTransportFailure(BacnetClient client)
    {
        bool shouldReconnect = false;
        lock (_connectionLock)
        {
            if (!ReferenceEquals(client, _bacnetClient))
                return;

            if (_transportReliability.NoteFailure(_isConnected))
            {
                DropClientLocked();
                shouldReconnect = true;
            }
        }

        if (shouldReconnect)
        {
            // Logged outside the lock and without awaiting, so the caller's request path is not
            // held up.
            _ = Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                LogName,
                "NoteTransportFailure",
                $"BACnet device {_config.DeviceId} missed {3} consecutive reads/writes. " +
                $"Disposed the UDP client so it can be rebuilt.");
        }
    }

    /// <summary>True while <paramref name="client"/> still owns the active connection (under <see cref="_connectionLock"/>).</summary>
    private bool IsSameClient(BacnetClient client)
    {
        lock (_connectionLock)
        {
            return ReferenceEquals(client, _bacnetClient);
        }
    }

    /// <summary>True only when the adapter is still connected and <paramref name="client"/> is the live instance.</summary>
    private bool IsCurrentClient(BacnetClient client)
    {
        lock (_connectionLock)
        {
            return _isConnected && ReferenceEquals(client, _bacnetClient);
        }
    }

    /// <summary>Caller must hold <see cref="_connectionLock"/>.</summary>
    private void DropClientLocked()
    {
        // Disposal errors are swallowed so the fields below are always cleared.
        if (_bacnetClient != null)
        {
            try
            {
                _bacnetClient.Dispose();
            }
            catch
            {
                /* best-effort */
            }

            _bacnetClient = null;
        }

        // The reset runs even when no client existed, so repeated calls are harmless. COV
        // subscription records and renewal timers are left alone; the timers skip renewal while
        // IsConnected is false.
        _deviceAddress = null;
        _isConnected   = false;
        _handlersRegistered = false;
        // The next client starts with a clean failure count.
        _transportReliability.NoteSuccess();
    }

    /// <summary>
    /// Read BACnet object property and convert to byte array.
    /// Uses BacnetClient.ReadPropertyRequest and serializes the first returned value
    /// to big-endian bytes.
    /// </summary>
    public async Task<byte[]> ReadAsync(string address, int length, string addressType)
    {
        BacnetClient? client;
        BacnetAddress? deviceAddr;

        lock (_connectionLock)
        {
            if (!_isConnected || _bacnetClient == null || _deviceAddress == null)
                throw new InvalidOperationException("BACnet adapter is not connected");
            client     = _bacnetClient;
            deviceAddr = _deviceAddress;
        }

        // address is "TYPE:INSTANCE" and addressType names the property, with empty meaning
        // PRESENT_VALUE. Parse errors throw ArgumentException before the command lock is taken.
        BacnetObjectId objectId = ParseObjectId(address);
        BacnetPropertyIds propertyId = ParsePropertyId(addressType);

        // Waiting here queues this read behind any other in-flight request, including a COV
        // subscribe pass.
        await _commandLock.WaitAsync().ConfigureAwait(false);

        // Bail out if the client was disposed while we were waiting for the semaphore
        if (!IsCurrentClient(client))
        {
            _commandLock.Release();
            throw new BACnetClientReplacedException();
        }

        try
        {
            // This is a blocking call, so _commandLock stays held through the client's full
            // timeout and retries when the device does not answer.
            bool success = client.ReadPropertyRequest(deviceAddr, objectId, propertyId, out IList<BacnetValue> values);

            if (!success)
            {
                // A missing reply counts as a transport failure before the generic exception is
                // thrown. That exception also passes the generic catch below, where it is logged.
                NoteTransportFailure(client);
                throw new Exception($"BACnet ReadProperty failed for {address} property {propertyId}");
            }

            // An empty reply is treated as an error without recording a success.
            if (values == null || values.Count == 0)
                throw new Exception($"BACnet ReadProperty returned no values for {address} property {propertyId}");

            NoteTransportSuccess(client);
            // Only the first value is serialised; SerializeBacnetValues defines the byte layout
            // per type.
            return SerializeBacnetValues(values, length);
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex)
        {
            // InvalidOperationException was rethrown above untouched, so only other exceptions are
            // logged here and checked for a transport cause.
            if (BACnetTransportReliability.IsTransportException(ex))
                NoteTransportFailure(client);
            _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, LogName, "ReadAsync",
                $"Error reading {address}.{addressType}: {ex.Message}");
            throw;
        }
        finally
        {
            _commandLock.Release();
        }
    }

    /// <summary>
    /// Write bytes to BACnet object property.
    /// Deserializes raw route bytes into a typed BacnetValue matching the property requirement.
    /// </summary>
    public async Task WriteAsync(string address, byte[] data, string addressType)
    {
        BacnetClient? client;
        BacnetAddress? deviceAddr;

        lock (_connectionLock)
        {
            if (!_isConnected || _bacnetClient == null || _deviceAddress == null)
                throw new InvalidOperationException("BACnet adapter is not connected");
            client     = _bacnetClient;
            deviceAddr = _deviceAddress;
        }

        BacnetObjectId objectId    = ParseObjectId(address);
        BacnetPropertyIds propertyId = ParsePropertyId(addressType);

        // The bytes are used twice. Text properties (limits, deadband, time delay, notification
        // class, enable bits) parse the UTF-8 text with trailing NULs removed, and all others use
        // the raw bytes. E.g. text "2.5" for HIGH_LIMIT becomes REAL 2.5, and bytes 40 20 00 00
        // written to AV:1 PRESENT_VALUE also become REAL 2.5.
        string valueText = System.Text.Encoding.UTF8.GetString(data).TrimEnd('\0');
        // Conversion errors throw before the lock is taken, so a bad value does not hold up other
        // requests.
        BacnetValue bacnetValue = CreateWriteBacnetValue(propertyId, valueText, data, objectId);
        var values = new[] { bacnetValue };

        await _commandLock.WaitAsync().ConfigureAwait(false);

        // Bail out if the client was disposed while we were waiting for the semaphore
        if (!IsCurrentClient(client))
        {
            _commandLock.Release();
            throw new BACnetClientReplacedException();
        }

        try
        {
            bool success = client.WritePropertyRequest(deviceAddr, objectId, propertyId, values, 0, null);

            if (!success)
            {
                // Same failure path as in ReadAsync: counted, thrown, then logged by the generic
                // catch.
                NoteTransportFailure(client);
                throw new Exception($"BACnet WriteProperty failed for {address} property {propertyId}");
            }

            NoteTransportSuccess(client);
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex)
        {
            // Other InvalidOperationExceptions were rethrown above without logging; everything
            // else is logged and rethrown.
            if (BACnetTransportReliability.IsTransportException(ex))
                NoteTransportFailure(client);
            _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, LogName, "WriteAsync",
                $"Error writing {address}.{addressType}: {ex.Message}");
            throw;
        }
        finally
        {
            _commandLock.Release();
        }
    }

    /// <summary>
    /// Parse BACnet address string 'OBJECT_TYPE:INSTANCE' into BacnetObjectId.
    /// E.g. 'AI:100' -> BacnetObjectId(OBJECT_ANALOG_INPUT, 100)
    ///      'BO:5'   -> BacnetObjectId(OBJECT_BINARY_OUTPUT, 5)
    /// </summary>
    internal static BacnetObjectId ParseObjectId(string address)
    {
        // Rejects null or empty. The split allows exactly one colon, so "AI:1:2" fails. Whitespace
        // around each part is trimmed and the type is upper-cased, so " ai : 7 " parses as analog
        // input 7. The instance must fit a uint, so "-1" fails.
        if (string.IsNullOrEmpty(address))
            throw new ArgumentException("BACnet address cannot be empty");

        string[] parts = address.Split(':');
        if (parts.Length != 2)
            throw new ArgumentException($"Invalid BACnet address format: '{address}'. Expected 'OBJECT_TYPE:INSTANCE'");

        string objectTypeStr = parts[0].Trim().ToUpperInvariant();
        if (!uint.TryParse(parts[1].Trim(), out uint instance))
            throw new ArgumentException($"Invalid instance number in BACnet address: '{parts[1]}'");

        // Unknown type names throw ArgumentException from MapObjectType.
        BacnetObjectTypes objectType = MapObjectType(objectTypeStr);
        return new BacnetObjectId(objectType, instance);
    }

    /// <summary>
    /// Format a BacnetObjectTypes enum to its name without the 'OBJECT_' prefix (e.g. 'ANALOG_INPUT').
    /// </summary>
    internal static string FormatObjectType(BacnetObjectTypes objectType)
    {
        // Multi-state types drop the underscore inside MULTI_STATE so the result matches names
        // MapObjectType accepts. Any other type just loses its "OBJECT_" prefix, e.g.
        // OBJECT_SCHEDULE gives "SCHEDULE".
        return objectType switch
        {
            BacnetObjectTypes.OBJECT_ANALOG_INPUT           => "ANALOG_INPUT",
            BacnetObjectTypes.OBJECT_ANALOG_OUTPUT          => "ANALOG_OUTPUT",
            BacnetObjectTypes.OBJECT_ANALOG_VALUE           => "ANALOG_VALUE",
            BacnetObjectTypes.OBJECT_BINARY_INPUT           => "BINARY_INPUT",
            BacnetObjectTypes.OBJECT_BINARY_OUTPUT          => "BINARY_OUTPUT",
            BacnetObjectTypes.OBJECT_BINARY_VALUE           => "BINARY_VALUE",
            BacnetObjectTypes.OBJECT_MULTI_STATE_INPUT      => "MULTISTATE_INPUT",
            BacnetObjectTypes.OBJECT_MULTI_STATE_OUTPUT     => "MULTISTATE_OUTPUT",
            BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE      => "MULTISTATE_VALUE",
            BacnetObjectTypes.OBJECT_DEVICE                 => "DEVICE",
            _ => objectType.ToString().Replace("OBJECT_", "")
        };
    }

    /// <summary>
    /// Maps a state name to an event state for alarm acknowledgements. Null or blank gives NORMAL,
    /// and both hyphen and underscore spellings of the limit and life-safety names are accepted.
    /// </summary>
    internal static BacnetEventStates ParseEventState(string? stateName)
    {
        if (string.IsNullOrWhiteSpace(stateName))
            return BacnetEventStates.EVENT_STATE_NORMAL;

        // The fallback tries the library's enum names on the untrimmed input, e.g.
        // "event_state_fault". Anything it cannot parse silently becomes NORMAL.
        return stateName.Trim().ToUpperInvariant() switch
        {
            "NORMAL"     => BacnetEventStates.EVENT_STATE_NORMAL,
            "FAULT"      => BacnetEventStates.EVENT_STATE_FAULT,
            "OFFNORMAL"  => BacnetEventStates.EVENT_STATE_OFFNORMAL,
            "OFF_NORMAL" => BacnetEventStates.EVENT_STATE_OFFNORMAL,
            "HIGH_LIMIT" => BacnetEventStates.EVENT_STATE_HIGH_LIMIT,
            "HIGH-LIMIT" => BacnetEventStates.EVENT_STATE_HIGH_LIMIT,
            "LOW_LIMIT"  => BacnetEventStates.EVENT_STATE_LOW_LIMIT,
            "LOW-LIMIT"  => BacnetEventStates.EVENT_STATE_LOW_LIMIT,
            "LIFE_SAFETY" => BacnetEventStates.EVENT_STATE_LIFE_SAFETY_ALARM,
            "LIFE-SAFETY" => BacnetEventStates.EVENT_STATE_LIFE_SAFETY_ALARM,
            _ => Enum.TryParse<BacnetEventStates>(stateName, ignoreCase: true, out BacnetEventStates parsed)
                ? parsed
                : BacnetEventStates.EVENT_STATE_NORMAL
        };
    }

    /// <summary>
    /// Receives the type text already upper-cased by ParseObjectId. Long and short forms map to the
    /// same type, and anything else throws ArgumentException.
    /// </summary>
    private static BacnetObjectTypes MapObjectType(string typeName)
    {
        return typeName switch
        {
            "ANALOG_INPUT" or "AI"           => BacnetObjectTypes.OBJECT_ANALOG_INPUT,
            "AO" or "ANALOG_OUTPUT"          => BacnetObjectTypes.OBJECT_ANALOG_OUTPUT,
            "ANALOG_VALUE" or "AV"           => BacnetObjectTypes.OBJECT_ANALOG_VALUE,
            "BINARY_INPUT" or "BI"           => BacnetObjectTypes.OBJECT_BINARY_INPUT,
            "BO" or "BINARY_OUTPUT"          => BacnetObjectTypes.OBJECT_BINARY_OUTPUT,
            "BINARY_VALUE" or "BV"           => BacnetObjectTypes.OBJECT_BINARY_VALUE,
            "MULTISTATE_INPUT" or "MSI"      => BacnetObjectTypes.OBJECT_MULTI_STATE_INPUT,
            "MSO" or "MULTISTATE_OUTPUT"     => BacnetObjectTypes.OBJECT_MULTI_STATE_OUTPUT,
            "MULTISTATE_VALUE" or "MSV"      => BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE,
            "DEV" or "DEVICE"                => BacnetObjectTypes.OBJECT_DEVICE,
            "SCHEDULE" or "SCHED"            => BacnetObjectTypes.OBJECT_SCHEDULE,
            "CAL" or "CALENDAR"              => BacnetObjectTypes.OBJECT_CALENDAR,
            "TL" or "TREND_LOG"              => BacnetObjectTypes.OBJECT_TRENDLOG,
            "NC" or "NOTIFICATION_CLASS"     => BacnetObjectTypes.OBJECT_NOTIFICATION_CLASS,
            "LOOP"                           => BacnetObjectTypes.OBJECT_LOOP,
            "CMD" or "COMMAND"               => BacnetObjectTypes.OBJECT_COMMAND,
            "EE" or "EVENT_ENROLLMENT"       => BacnetObjectTypes.OBJECT_EVENT_ENROLLMENT,
            "FILE"                           => BacnetObjectTypes.OBJECT_FILE,
            "GROUP"                          => BacnetObjectTypes.OBJECT_GROUP,
            "PROGRAM"                        => BacnetObjectTypes.OBJECT_PROGRAM,
            "ACC" or "ACCUMULATOR"           => BacnetObjectTypes.OBJECT_ACCUMULATOR,
            "PC" or "PULSE_CONVERTER"        => BacnetObjectTypes.OBJECT_PULSE_CONVERTER,
            "LO" or "LIGHTING_OUTPUT"        => BacnetObjectTypes.OBJECT_LIGHTING_OUTPUT,
            "NETWORK_PORT" or "NP"           => BacnetObjectTypes.OBJECT_NETWORK_PORT,
            "IV" or "INTEGER_VALUE"          => BacnetObjectTypes.OBJECT_INTEGER_VALUE,
            "PIV" or "POSITIVE_INTEGER_VALUE" => BacnetObjectTypes.OBJECT_POSITIVE_INTEGER_VALUE,
            "LAV" or "LARGE_ANALOG_VALUE"    => BacnetObjectTypes.OBJECT_LARGE_ANALOG_VALUE,
            "CSV" or "CHARACTERSTRING_VALUE" => BacnetObjectTypes.OBJECT_CHARACTERSTRING_VALUE,
            _ => throw new ArgumentException($"Unsupported BACnet object type: '{typeName}'")
        };
    }

    /// <summary>
    /// Null, empty or "PRESENT_VALUE" in any case short-circuits to PRESENT_VALUE. Other names are
    /// matched upper-cased, with "NC" as an alias for NOTIFICATION_CLASS; unknown names throw
    /// ArgumentException.
    /// </summary>
    private static BacnetPropertyIds ParsePropertyId(string propertyName)
    {
        if (string.IsNullOrEmpty(propertyName) || propertyName.Equals("PRESENT_VALUE", StringComparison.OrdinalIgnoreCase))
            return BacnetPropertyIds.PROP_PRESENT_VALUE;

        return propertyName.ToUpperInvariant() switch
        {
            "PRESENT_VALUE"                 => BacnetPropertyIds.PROP_PRESENT_VALUE,
            "OBJECT_NAME"                   => BacnetPropertyIds.PROP_OBJECT_NAME,
            "DESCRIPTION"                   => BacnetPropertyIds.PROP_DESCRIPTION,
            "STATUS_FLAGS"                  => BacnetPropertyIds.PROP_STATUS_FLAGS,
            "OUT_OF_SERVICE"                => BacnetPropertyIds.PROP_OUT_OF_SERVICE,
            "UNITS"                         => BacnetPropertyIds.PROP_UNITS,
            "MIN_PRES_VALUE"                => BacnetPropertyIds.PROP_MIN_PRES_VALUE,
            "MAX_PRES_VALUE"                => BacnetPropertyIds.PROP_MAX_PRES_VALUE,
            "RELIABILITY"                   => BacnetPropertyIds.PROP_RELIABILITY,
            "RELINQUISH_DEFAULT"            => BacnetPropertyIds.PROP_RELINQUISH_DEFAULT,
            "PRIORITY_ARRAY"                => BacnetPropertyIds.PROP_PRIORITY_ARRAY,
            "POLARITY"                      => BacnetPropertyIds.PROP_POLARITY,
            "ACTIVE_TEXT"                   => BacnetPropertyIds.PROP_ACTIVE_TEXT,
            "INACTIVE_TEXT"                 => BacnetPropertyIds.PROP_INACTIVE_TEXT,
            "NUMBER_OF_STATES"              => BacnetPropertyIds.PROP_NUMBER_OF_STATES,
            "STATE_TEXT"                    => BacnetPropertyIds.PROP_STATE_TEXT,
            "OBJECT_IDENTIFIER"             => BacnetPropertyIds.PROP_OBJECT_IDENTIFIER,
            "OBJECT_TYPE"                   => BacnetPropertyIds.PROP_OBJECT_TYPE,
            "SYSTEM_STATUS"                 => BacnetPropertyIds.PROP_SYSTEM_STATUS,
            "VENDOR_NAME"                   => BacnetPropertyIds.PROP_VENDOR_NAME,
            "VENDOR_IDENTIFIER"             => BacnetPropertyIds.PROP_VENDOR_IDENTIFIER,
            "MODEL_NAME"                    => BacnetPropertyIds.PROP_MODEL_NAME,
            "FIRMWARE_REVISION"             => BacnetPropertyIds.PROP_FIRMWARE_REVISION,
            "APPLICATION_SOFTWARE_VERSION"  => BacnetPropertyIds.PROP_APPLICATION_SOFTWARE_VERSION,
            "PROTOCOL_VERSION"              => BacnetPropertyIds.PROP_PROTOCOL_VERSION,
            "PROTOCOL_REVISION"             => BacnetPropertyIds.PROP_PROTOCOL_REVISION,
            "COV_INCREMENT"                 => BacnetPropertyIds.PROP_COV_INCREMENT,
            "NOTIFICATION_CLASS" or "NC"    => BacnetPropertyIds.PROP_NOTIFICATION_CLASS,
            "TIME_DELAY"                    => BacnetPropertyIds.PROP_TIME_DELAY,
            "EVENT_ENABLE"                  => BacnetPropertyIds.PROP_EVENT_ENABLE,
            "LIMIT_ENABLE"                  => BacnetPropertyIds.PROP_LIMIT_ENABLE,
            "HIGH_LIMIT"                    => BacnetPropertyIds.PROP_HIGH_LIMIT,
            "LOW_LIMIT"                     => BacnetPropertyIds.PROP_LOW_LIMIT,
            "DEADBAND"                      => BacnetPropertyIds.PROP_DEADBAND,
            _ => throw new ArgumentException($"Unsupported BACnet property: '{propertyName}'")
        };
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Write value deserialisation
    // ─────────────────────────────────────────────────────────────────────────

    internal static BacnetValue CreateWriteBacnetValue(
        BacnetPropertyIds propertyId,
        string valueText,
        byte[] rawData,
        BacnetObjectId objectId)
    {
        // normalized serves only the keyword checks; the numeric parses below use valueText as
        // given.
        string normalized = valueText.Trim().ToUpperInvariant();

        // Properties not listed fall through to DeserializeToBacnetValue, which chooses the
        // encoding from the object type instead of the property.
        switch (propertyId)
        {
            case BacnetPropertyIds.PROP_TIME_DELAY:
            case BacnetPropertyIds.PROP_NOTIFICATION_CLASS:
                // E.g. "30" becomes UNSIGNED_INT 30, while "-1" or "2.5" throws.
                if (!uint.TryParse(valueText, out uint unsignedValue))
                    throw new ArgumentException($"Property {propertyId} requires an unsigned integer value, got '{valueText}'");
                return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, unsignedValue);

            case BacnetPropertyIds.PROP_EVENT_ENABLE:
                // Only the all-transitions form is supported. "ALL", "ALL_TRANSITIONS" and "7"
                // (binary 111) all set the same three bits, and any other value, including a
                // partial mask, throws.
                if (normalized == "ALL" || normalized == "ALL_TRANSITIONS" || normalized == "7")
                    return CreateEventTransitionBitsValue();
                throw new ArgumentException(
                    $"Property EVENT_ENABLE supports ALL or ALL_TRANSITIONS (to-offnormal, to-fault, to-normal), got '{valueText}'");

            case BacnetPropertyIds.PROP_LIMIT_ENABLE:
                // "3" is binary 11, the same two bits as BOTH; a single limit cannot be enabled
                // through this path.
                if (normalized == "BOTH" || normalized == "HIGH_LOW" || normalized == "3")
                    return CreateLimitEnableBitsValue();
                throw new ArgumentException(
                    $"Property LIMIT_ENABLE supports BOTH or HIGH_LOW (low + high limits), got '{valueText}'");

            case BacnetPropertyIds.PROP_DEADBAND:
            case BacnetPropertyIds.PROP_HIGH_LIMIT:
            case BacnetPropertyIds.PROP_LOW_LIMIT:
                // Invariant culture makes "2.5" parse the same on every host locale; "2,5" fails.
                if (!float.TryParse(valueText, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float floatValue))
                    throw new ArgumentException($"Property {propertyId} requires a numeric value, got '{valueText}'");
                return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL, floatValue);
        }

        // Default: use raw byte deserialiser
        return DeserializeToBacnetValue(rawData, objectId);
    }

    /// <summary>
    /// OFFNORMAL, FAULT and NORMAL have the distinct values 0 to 2 in the event-state enum.
    /// Together they set bits 0, 1 and 2, the to-offnormal, to-fault and to-normal transition bits.
    /// </summary>
    private static BacnetValue CreateEventTransitionBitsValue()
    {
        var bits = new BacnetBitString();
        bits.SetBit((byte)BacnetEventStates.EVENT_STATE_OFFNORMAL, true);
        bits.SetBit((byte)BacnetEventStates.EVENT_STATE_FAULT, true);
        bits.SetBit((byte)BacnetEventStates.EVENT_STATE_NORMAL, true);
        return new BacnetValue(bits);
    }

    private static BacnetValue CreateLimitEnableBitsValue()
    {
        var bits = new BacnetBitString();
        bits.SetBit(0, true); // low limit
        bits.SetBit(1, true); // high limit
        return new BacnetValue(bits);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // BACnet value serialisation / deserialisation
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>Serialize a single BacnetValue to raw bytes (used by COV notification handler).</summary>
    private byte[] SerializeSingleBacnetValue(BacnetValue first, int expectedLength)
    {
        // Wraps one value in a list so COV values and read results go through the same conversion.
        return SerializeBacnetValues(new List<BacnetValue> { first }, expectedLength);
    }

    /// <summary>
    /// Serialize a list of BacnetValue (from ReadPropertyRequest) to raw bytes.
    /// Uses the first value in the list; handles REAL, DOUBLE, UNSIGNED, SIGNED,
    /// ENUMERATED, BOOL, CHARACTER_STRING.
    /// </summary>
    private byte[] SerializeBacnetValues(IList<BacnetValue> values, int expectedLength)
    {
        // An empty list yields expectedLength zero bytes. Otherwise the output length follows the
        // value type, not expectedLength.
        if (values.Count == 0)
            return new byte[expectedLength];

        BacnetValue first = values[0];

        switch (first.Tag)
        {
            // IEEE 754 single precision in network byte order. BitConverter returns host order, so
            // little-endian hosts reverse it; e.g. 1.0f becomes 3F 80 00 00.
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL:
            {
                float fValue = Convert.ToSingle(first.Value);
                byte[] fBytes = BitConverter.GetBytes(fValue);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(fBytes);
                return fBytes;
            }

            case BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE:
            {
                // Same layout as REAL with eight bytes, e.g. 1.0 becomes 3F F0 00 00 00 00 00 00.
                double dValue = Convert.ToDouble(first.Value);
                byte[] dBytes = BitConverter.GetBytes(dValue);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(dBytes);
                return dBytes;
            }

            case BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT:
            {
                // Most significant byte first; e.g. 258 becomes 00 00 01 02.
                uint uValue = Convert.ToUInt32(first.Value);
                return new[]
                {
                    (byte)(uValue >> 24),
                    (byte)((uValue >> 16) & 0xFF),
                    (byte)((uValue >> 8)  & 0xFF),
                    (byte)( uValue        & 0xFF)
                };
            }

            case BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT:
            {
                // Two's complement, most significant byte first; e.g. -2 becomes FF FF FF FE.
                int iValue = Convert.ToInt32(first.Value);
                return new[]
                {
                    (byte)(iValue >> 24),
                    (byte)((iValue >> 16) & 0xFF),
                    (byte)((iValue >> 8)  & 0xFF),
                    (byte)( iValue        & 0xFF)
                };
            }

            case BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED:
            {
                uint eValue = Convert.ToUInt32(first.Value);
                // With a 1-byte tag, such as a BOOL reading a binary object, any nonzero
                // enumeration collapses to 01. Longer tags get all four bytes, so 5 becomes 00 00
                // 00 05.
                if (expectedLength == 1)
                    return new[] { (byte)(eValue != 0 ? 1 : 0) };
                return new[]
                {
                    (byte)(eValue >> 24),
                    (byte)((eValue >> 16) & 0xFF),
                    (byte)((eValue >> 8)  & 0xFF),
                    (byte)( eValue        & 0xFF)
                };
            }

            case BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN:
            {
                bool bValue = Convert.ToBoolean(first.Value);
                return new[] { (byte)(bValue ? 1 : 0) };
            }

            case BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING:
            {
                // UTF-8 without terminator or padding, so the byte count follows the string rather
                // than the tag length.
                string strValue = first.Value?.ToString() ?? "";
                return System.Text.Encoding.UTF8.GetBytes(strValue);
            }

            default:
            {
                // Fallback: encode as UTF8 string
                string genericStr = first.Value?.ToString() ?? "";
                return System.Text.Encoding.UTF8.GetBytes(genericStr);
            }
        }
    }

    /// <summary>
    /// Deserialize raw bytes from a Calrorel tag to a BacnetValue suitable for writing.
    /// Uses object type to infer the BACnet application tag type.
    /// </summary>
    private static BacnetValue DeserializeToBacnetValue(byte[] data, BacnetObjectId objectId)
    {
        // The encoding depends only on the object type. E.g. a binary object always gets
        // ENUMERATED and a multi-state object UNSIGNED_INT, whatever the property.
        BacnetApplicationTags tag = InferApplicationTag(objectId.Type);

        switch (tag)
        {
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL:
            {
                // Short input is copied to the front and zero-padded before the byte swap, so 3F
                // 80 becomes 3F 80 00 00 = 1.0f. Bytes past the fourth are ignored.
                byte[] fBytes = new byte[4];
                Array.Copy(data, fBytes, Math.Min(data.Length, 4));
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(fBytes);
                float fVal = BitConverter.ToSingle(fBytes, 0);
                return new BacnetValue(tag, fVal);
            }

            case BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE:
            {
                byte[] dBytes = new byte[8];
                Array.Copy(data, dBytes, Math.Min(data.Length, 8));
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(dBytes);
                double dVal = BitConverter.ToDouble(dBytes, 0);
                return new BacnetValue(tag, dVal);
            }

            case BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT:
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED:
            {
                // E.g. bytes 00 01 written to a binary output give ENUMERATED 1, and 03 written to
                // a multi-state value gives UNSIGNED_INT 3.
                uint uVal = DecodeBigEndianUnsigned(data);
                return new BacnetValue(tag, uVal);
            }

            case BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT:
            {
                // Sign is taken from the significant bytes, e.g. FF FE gives -2.
                int iVal = DecodeBigEndianSigned(data);
                return new BacnetValue(tag, iVal);
            }

            case BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN:
            {
                bool bVal = data.Length > 0 && data[0] != 0;
                return new BacnetValue(tag, bVal);
            }

            case BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING:
            {
                // Trailing NULs from a fixed-length tag buffer are removed so the device receives
                // only the text.
                string sVal = System.Text.Encoding.UTF8.GetString(data).TrimEnd('\0');
                return new BacnetValue(tag, sVal);
            }

            default:
            {
                // Default to float for analog objects
                float floatVal = 0f;
                if (data.Length >= 4)
                {
                    byte[] fb = new byte[4];
                    Array.Copy(data, fb, 4);
                    if (BitConverter.IsLittleEndian) Array.Reverse(fb);
                    floatVal = BitConverter.ToSingle(fb, 0);
                }
                return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL, floatVal);
            }
        }
    }

    /// <summary>
    /// Accepts any length. Bytes before the last four must be zero, and the last four or fewer are
    /// read most significant first. E.g. 00 00 01 02 and 01 02 both give 258, 01 00 00 00 00
    /// throws, and an empty array gives 0.
    /// </summary>
    private static uint DecodeBigEndianUnsigned(byte[] data)
    {
        int signifCount = Math.Max(0, data.Length - 4);
        for (int i = 0; i < signifCount; i++)
        {
            if (data[i] != 0)
                throw new ArgumentException("BACnet unsigned value exceeds 32 bits");
        }

        uint result = 0;
        for (int i = signifCount; i < data.Length; i++)
            result = (result << 8) | data[i];
        return result;
    }

    /// <summary>
    /// Leading pad bytes must copy the sign of the first significant byte. E.g. FF FF FF FF FF FE
    /// gives -2, while FF 00 00 00 01 throws because its pad does not match the positive sign of
    /// 00. Empty input gives 0.
    /// </summary>
    private static int DecodeBigEndianSigned(byte[] data)
    {
        if (data.Length == 0)
            return 0;

        int signifCount = Math.Max(0, data.Length - 4);
        byte expectedPad = (data[signifCount] & 0x80) != 0 ? (byte)0xFF : (byte)0x00;
        for (int i = 0; i < signifCount; i++)
        {
            if (data[i] != expectedPad)
                throw new ArgumentException("BACnet signed value exceeds 32 bits");
        }

        int significantLength = data.Length - signifCount;
        uint raw = 0;
        for (int i = signifCount; i < data.Length; i++)
            raw = (raw << 8) | data[i];

        // With four or more bytes the shift is 0 and no extension is needed. With two bytes it is
        // 16, so raw 0xFFFE moves to the top and the arithmetic shift back yields -2.
        int shift = 32 - (significantLength * 8);
        return unchecked((int)raw << shift) >> shift;
    }

    /// <summary>
    /// Defines the write encoding per object type; types not listed, such as schedules or loops,
    /// are written as REAL.
    /// </summary>
    private static BacnetApplicationTags InferApplicationTag(BacnetObjectTypes objectType)
    {
        return objectType switch
        {
            BacnetObjectTypes.OBJECT_ANALOG_INPUT or
            BacnetObjectTypes.OBJECT_ANALOG_OUTPUT or
            BacnetObjectTypes.OBJECT_ANALOG_VALUE or
            BacnetObjectTypes.OBJECT_LARGE_ANALOG_VALUE
                => BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL,

            BacnetObjectTypes.OBJECT_BINARY_INPUT or
            BacnetObjectTypes.OBJECT_BINARY_OUTPUT or
            BacnetObjectTypes.OBJECT_BINARY_VALUE
                => BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED,

            BacnetObjectTypes.OBJECT_MULTI_STATE_INPUT or
            BacnetObjectTypes.OBJECT_MULTI_STATE_OUTPUT or
            BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE
                => BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT,

            BacnetObjectTypes.OBJECT_INTEGER_VALUE
                => BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT,

            BacnetObjectTypes.OBJECT_POSITIVE_INTEGER_VALUE
                => BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT,

            BacnetObjectTypes.OBJECT_CHARACTERSTRING_VALUE
                => BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING,

            _ => BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL // safe default
        };
    }

    /// <summary>
    /// One configured COV subscription, built in ConfigureSubscriptions and reused unchanged for
    /// every subscribe, renewal and cancel.
    /// </summary>
    private sealed class CovSubscription
    {
        public OTTag Tag { get; init; } = null!;
        public uint SubscribeId { get; init; }
        public BacnetObjectId ObjectId { get; init; }
        /// <summary>
        /// In seconds; a value of 0 schedules no renewal timer.
        /// </summary>
        public uint Lifetime { get; init; }
        public bool Confirmed { get; init; }
    }
}
