using TalroTix.Routes.Base;
using TalroTix.Routes.Base.Certificates;
using TalroTix.Station;
using static TalroTix.LOT.ModelProvider;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Base class for all OT (Operational Technology) protocol routes
    /// Provides common functionality for industrial protocol connectivity
    /// </summary>
    public abstract partial class OTRouteBase : IEventBasedRoute, IMonitoredRoute, IStorableRoute, ITriggerableRoute
    {
        protected volatile bool _isRunning;
        protected readonly IOTAdapter _adapter;
        
        // ULTRA-FAST MODE: Disable batch optimization for age-critical data
        // When true: each TAG is read individually (no batching)
        // When false: TAGs are grouped into batches and read together (default)
        protected bool _disableBatching = false;

        private readonly OtReconnectSettings _reconnectSettings;
        private int _consecutiveReconnectFailures;
        private bool _reconnectExhausted;
        /// <summary>
        /// This is also the fastest rate at which a lost link is noticed between scans.
        /// </summary>
        private static readonly TimeSpan ReconnectionMonitorPollInterval = TimeSpan.FromMilliseconds(500);

        // Bounded waits so a wedged/orphaned background task or a hung driver call
        // can never stall StopAsync forever.
        private const int ReconnectionMonitorStopTimeoutMs = 10000;
        private const int ReconnectGateStopTimeoutMs = 5000;
        /// <summary>
        /// This value is shared as the fast-poll threshold, the disconnected retry delay, the
        /// maximum batch span in address units, and the poller drain timeout at stop.
        /// </summary>
        internal const int DisconnectedFastPollDelayMs = 100;
        private Task? _reconnectionMonitorTask;

        // Backoff constants
        private const int MAX_BACKOFF_SECONDS = 30;

        // Consecutive connection-level read failures before the connection is dropped and re-established
        internal const int ConnectionLossThreshold = 3;

        // ONLINE TAG PROPERTIES
        public string Name { get; }
        public bool IsConnected => _adapter?.IsConnected ?? false;
        public bool IsRunning => _isRunning;
        public RouteStatus Status { get; } = new RouteStatus(20);

        // Route-level stop intent (see StopAsync(OTStopMode)). Ambient for the
        // Stop chain; never an instance field.
        private static readonly AsyncLocal<OTStopMode?> s_stopMode = new();

        // STATE
        protected readonly Dictionary<string, DatabaseEvent> _events = new();
        protected readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Timer> _scheduledTimers = new();
        // Agnostic TAG storage - works for any OT protocol (OPC UA, BACnet, S7, Modbus, etc.)
        protected readonly Dictionary<string, List<OTTag>> _mappingTags = new();

        // Single-flight gate so only one reconnect attempt at a time
        private readonly SemaphoreSlim _reconnectGate = new(1, 1);
        /// <summary>
        /// DateTime.MinValue means the next reconnect may happen immediately.
        /// </summary>
        private DateTime _nextReconnectAllowedUtc = DateTime.MinValue;

        // TAG polling - map of mapping names to polling tasks
        protected readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task> _fastPollingTasks = new();
        // Exposed to derived responders (e.g. a downloader uploading a generated certificate).
        protected System.Threading.CancellationTokenSource _cancellationTokenSource = new();

        // Connection cancellation
        private System.Threading.CancellationTokenSource _connectCts = new();

        // Backoff & Error Tracking
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _consecutiveErrors = new();
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _nextAllowedReadTime = new();

        // ERROR LOG GUARD: Track mappings that already logged a connection error, to avoid flooding logs.
        // Only the FIRST failure per mapping per outage is logged.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _hasLoggedConnectionError = new();

        // PER-TAG BACKOFF: a failing batch (keyed by "mapping|firstTagName") is
        // backed off on its own, so one dead tag / unreachable unit can never
        // stall the other tags' polling period.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _tagConsecutiveErrors = new();
        /// <summary>
        /// Entries are keyed "mapping|firstTagSourceTopic". They are removed on batch success, on
        /// reconnect, or on stop.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _tagNextAllowedReadTime = new();

        // Guard against overlapping reads on the same client for the same mapping
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _mappingExecuting = new();

        protected OTRouteBase(IOTAdapter adapter, string name, OtReconnectSettings? reconnectSettings = null)
        {
            // The adapter is required. _adapter is never null afterwards, even where later code
            // still checks for it.
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            // Without explicit settings, the defaults from OtReconnectSettings.Default apply.
            _reconnectSettings = reconnectSettings ?? OtReconnectSettings.Default;
        }

        /// <summary>
        /// Classify an exception as a transport-level (connection) failure, as opposed to
        /// a failure of a single batch or tag. Inner exceptions are inspected as well.
        /// </summary>
        public static bool IsConnectionError(Exception? ex)
        {
            if (ex == null) return false;
            if (ex is TimeoutException) return true;
            if (ex is SocketException) return true;
            if (ex is System.IO.IOException) return true;
            // The ADS check runs before the message scan, because ADS transport errors need not
            // carry any of the status-code texts.
            if (AdsAdapter.IsAdsTransportError(ex)) return true;

            string[] connectionStatusCodes =
            {
                "BadConnectionClosed", "BadSecureChannelClosed", "BadSessionClosed", "BadSessionIdInvalid",
                "BadSessionNotActivated", "BadSessionIdInvalidForUser", "BadSecurityChecksFailed", "BadInvalidState",
                "BadServerNotConnected", "BadServerHalted", "BadCommunicationError", "BadNoCommunication",
                "BadTcpInternalError", "BadTcpEndpointUrlInvalid", "BadTcpServerTooBusy", "BadDisconnect",
                "BadConnectionRejected", "BadNotConnected", "BadTimeout", "BadRequestTimeout",
                "BadSecureChannelIdInvalid", "BadSecureChannelTokenUnknown"
            };

            // The whole inner-exception chain is checked, because drivers often wrap the transport
            // error one or more levels deep.
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                if (current is S7.Net.PlcException plcEx)
                {
                    // S7 errors count as connection-level either by their error code or by the
                    // phrase "not connected" in the message.
                    if (plcEx.ErrorCode == S7.Net.ErrorCode.ConnectionError ||
                        plcEx.Message.Contains("not connected", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                string message = current.Message;
                if (!string.IsNullOrEmpty(message))
                {
                    foreach (var code in connectionStatusCodes)
                    {
                        // This is a substring match on the message, so any exception whose text
                        // contains one of these status names counts as a connection error,
                        // whatever its type.
                        if (message.Contains(code, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }

            return false;
        }

        // ===========================
        // EVENT EXECUTION
        // ===========================
        
        public async virtual Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
        {
            if (!_events.TryGetValue(eventName, out var evt))
                throw new Exception($"Event '{eventName}' not found in connector '{Name}'");

            try
            {
                // ===========================
                // TAG WRITE: Check if this is a TAG write event
                // ===========================
                if (eventName.EndsWith("_Write"))
                {
                    // Extract TAG name (remove "_Write" suffix)
                    string tagName = eventName.Substring(0, eventName.Length - 6);

                    // Find the TAG in any mapping
                    OTTag? tag = null;
                    foreach (var kvp in _mappingTags)
                    {
                        tag = kvp.Value.FirstOrDefault(t => t.Name == tagName);
                        if (tag != null) break;
                    }

                    // If no tag matches, the "_Write" event falls through to the mapping check and
                    // then to the legacy query.
                    if (tag != null)
                    {
                        // Get payload from parameters
                        string payload = parameters?.GetValueOrDefault("payload")?.ToString()
                                      ?? parameters?.GetValueOrDefault("value")?.ToString()
                                      ?? "";

                        await HandleTagWrite(tag, payload);
                        return;
                    }
                }

                // ===========================
                // TAG POLLING: Check if this is a TAG mapping
                // ===========================
                if (_mappingTags.ContainsKey(eventName))
                {
                    // This is a TAG mapping - execute TAG reading and publishing
                    await ReadAndPublishTags(_mappingTags[eventName]);
                    // A mapping name always reads and publishes the whole mapping once, even when
                    // it is also polled. This read can overlap a timer tick, because it bypasses
                    // the _mappingExecuting guard.
                    return;
                }
                
                // ===========================
                // LEGACY: Non-TAG events (maintained for backwards compatibility)
                // ===========================
                await ExecuteLegacyQuery(evt, parameters);
            }
            catch (Exception ex)
            {
                // The failure is logged and rethrown, so TriggerAsync, the caller here, logs it a
                // second time.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OTRouteBase", "ExecuteEventAsync",
                    $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                throw;
            }
        }

        public IEnumerable<DatabaseEvent> GetEvents() 
        {
            return _events.Values;
        }

        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            if (_events.Remove(eventName))
            {
                // The timer is removed only when the event existed. Removing a polling mapping
                // with no DatabaseEvent entry leaves its timer running.
                if (_scheduledTimers.TryRemove(eventName, out var timer))
                {
                    timer?.Dispose();
                }
            }
        }

        // ===========================
        // TRIGGERING
        // ===========================
        
        public virtual async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            try
            {
                var parameters = TalroTix.Routes.Base.ParameterReplacer.CreateStandardParameters(
                    payload: payload,
                    topic: topic
                );

                await ExecuteEventAsync(mappingName, parameters);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OTRouteBase", "TriggerAsync", "Error in TriggerAsync: " + ex.Message);
            }
        }

        // ===========================
        // STORING
        // ===========================
        
        public virtual void Store(string targetName, string payload, Dictionary<string, ModelField>? fields = null)
        {
            // This is fire and forget: Store returns before the query runs, and failures only
            // reach the log.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ExecuteLegacyQuery(payload);
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OTRouteBase", "Store",
                        "Error: " + ex.Message);
                }
            });
        }

        public virtual async Task StoreAsync(string targetName, string payload, Dictionary<string, ModelField>? fields = null)
        {
            try
            {
                await ExecuteLegacyQuery(payload);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OTRouteBase", "StoreAsync",
                    "Error: " + ex.Message);
            }
      }

        // ===========================
        // TAG POLLING
        // ===========================

        /// <summary>
        /// Execute TAG polling for a specific mapping
        /// Automatically groups TAGs into optimal batches for protocol-specific reads
        /// </summary>
        protected async Task ExecuteTagPolling(string mappingName, List<OTTag> tags, int intervalMs)
        {
            _mappingTags[mappingName] = tags;

            // Use high-performance polling if interval is very short (<= 100ms)
            if (intervalMs <= DisconnectedFastPollDelayMs)
            {
                // Intervals of 100 ms or less run in a dedicated loop instead of a timer. Zero or
                // negative values are raised to 1 ms.
                int targetIntervalMs = Math.Max(intervalMs, 1);
                var token = _cancellationTokenSource.Token;
                var fastPollTask = Task.Run(async () =>
                {
                    var sw = new System.Diagnostics.Stopwatch();
                    try
                    {
                        // This loop checks both the running flag and the token, so it exits on
                        // whichever changes first during stop.
                        while (_isRunning && !token.IsCancellationRequested)
                        {
                            try
                            {
                                // RECONNECTION GATE: Wait until connection is restored
                                if (_adapter == null || !_adapter.IsConnected)
                                {
                                    // Only a Connected route moves to Reconnecting, so repeated
                                    // disconnected checks do not create one transition each.
                                    if (Status.ConnectionState == RouteConnectionState.Connected)
                                    {
                                        Status.RecordReconnecting();
                                    }

                                    // The delay uses the cancellable token, so stopping ends the
                                    // wait at once through the OperationCanceledException handler.
                                    await Task.Delay(DisconnectedFastPollDelayMs, token);
                                    continue;
                                }

                                sw.Restart();
                                await ReadAndPublishTags(tags);
                                sw.Stop();

                                int elapsed = (int)sw.ElapsedMilliseconds;
                                // Calculate precise delay
                                int precisionDelay = Math.Max(1, targetIntervalMs - elapsed);
                            
                                await Task.Delay(precisionDelay, token);
                            }
                            catch (OperationCanceledException) 
                            {
                                // Trap specific from Task.Delay, must exit cleanly 
                                return;
                            }
                            catch (System.ObjectDisposedException) 
                            {
                                // Clean exit if the adapter or socket was disposed while waiting for a request
                                return; 
                            }
                            catch (Exception ex)
                            {
                                // After stop, unexpected exceptions end the loop without a log
                                // line or a one-second pause.
                                if (!_isRunning) break; // Final defense for any other thrown exception denoting shutdown
                                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OTRouteBase", "FastTagPolling", $"Error in fast TAG polling for mapping '{mappingName}': {ex.Message}");
                                // Critical: Backoff when an error occurs so we don't tie up the CPU 100% in a failure loop
                                await Task.Delay(1000, token);
                            }
                        }
                    }
                    catch (OperationCanceledException) { /* Graceful task shutdown */ }
                    finally
                    {
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "FastTagPolling", $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, token);

                _fastPollingTasks[mappingName] = fastPollTask;
            }
            else
            {
                // Standard timer based polling for longer intervals
                Timer pollingTimer = new Timer(async _ =>
                {
                    if (!_isRunning) return;
                    // The source may be replaced by a restart while this timer's tick is still
                    // queued. This check reads whichever source is current.
                    if (_cancellationTokenSource?.IsCancellationRequested == true) return;
                    
                    // RECONNECTION GATE: skip this tick — the reconnection monitor handles
                    // retries, and we resume exactly at the next scheduled interval.
                    if (_adapter == null || !_adapter.IsConnected) return;
                    
                    // Prevent overlapping executions for the same mapping
                    if (!_mappingExecuting.TryAdd(mappingName, 1)) return;
                    
                    try
                    {
                        await ReadAndPublishTags(tags);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (System.ObjectDisposedException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged only while running, so failures caused by shutdown
                        // stay quiet.
                        if (_isRunning)
                        {
                            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OTRouteBase", "TagPolling", $"Error in TAG polling for mapping '{mappingName}': {ex.Message}");
                        }
                    }
                    finally
                    {
                        // The finally block always removes the guard, including on the early
                        // returns above.
                        _mappingExecuting.TryRemove(mappingName, out int _);
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));
                
                _scheduledTimers.AddOrUpdate(mappingName, pollingTimer, (_, old) => { old?.Dispose(); return pollingTimer; });
            }
        }

        /// <summary>
        /// Read all TAGs, group them into optimal batches, and publish each TAG to its own MQTT topic
        /// </summary>
        protected virtual async Task ReadAndPublishTags(List<OTTag> tags)
        {
            if (!_isRunning || _cancellationTokenSource?.IsCancellationRequested == true)
            {
                return;
            }

            // The mapping is identified by the first tag's SourceTopic, not by the mapping name.
            // An empty tag list falls back to "unknown", so all empty mappings share one backoff
            // and log key.
            string mappingId = tags.FirstOrDefault()?.SourceTopic ?? "unknown";

            if (!_adapter.IsConnected)
            {
                // Only a Connected route moves to Reconnecting. Repeated disconnected scans do not
                // emit a fresh transition each time.
                if (Status.ConnectionState == RouteConnectionState.Connected)
                {
                    Status.RecordReconnecting();
                }

                // Mark all tags as BAD quality but don't attempt reads while disconnected
                foreach (var tag in tags)
                {
                    // While disconnected, tags are republished with their last value as BAD. Tags
                    // with no value yet publish nothing, because PublishTag returns on null.
                    tag.Quality = OTQuality.BAD;
                    PublishTag(tag, tag.LastValue);
                }

                return;
            }

            // CHECK BACKOFF: Do not aggressively poll if we just saw errors.
            // Mapping-level gate (bounded to MAX_BACKOFF_SECONDS) plus the
            // per-tag gates below.
            if (_nextAllowedReadTime.TryGetValue(mappingId, out var nextAllowed))
            {
                // While the mapping-level backoff is active, the whole scan is skipped silently.
                // No BAD-quality republish happens until the window ends.
                if (DateTime.UtcNow < nextAllowed) return;
            }

            // Optimize reads into batches, skipping tags on per-tag backoff
            var batches = OptimizeBatchReads(tags)
                .Where(b => !IsBatchInBackoff(mappingId, b))
                .ToList();

            // If every batch is backed off, the pass returns before FinishReadCycle. No success is
            // recorded, and the per-batch counters stay as they are.
            if (batches.Count == 0) return;

            // SCAN-CYCLE OUTCOME: batch results are tallied and the cycle's error
            // state is decided ONCE when the pass ends, so a dead link does not
            // produce one error transition per failing batch.
            var outcome = new ReadCycleOutcome();

            // ULTRA-FAST MODE: Bulk read mode - send all batch requests at once
            if (_disableBatching && batches.Count > 1)
            {
                // Bulk mode is only used for more than one batch. A single batch goes through the
                // sequential path, which also handles its exceptions per batch.
                await BulkReadAndPublish(batches, mappingId, outcome);
                await FinishReadCycle(outcome, mappingId);
                return;
            }

            // NORMAL MODE: Read each batch sequentially and extract TAG values
            foreach (var batch in batches)
            {
                try
                {
                    // Read batch data from protocol
                    var rawData = await _adapter.ReadAsync(batch.StartAddress, batch.Length, batch.AddressType);

                    // Extract individual TAGs from batch
                    foreach (var tag in batch.Tags)
                    {
                        var processedData = await PostProcessReadAsync(rawData, tag);
                        var tagData = ExtractTagData(processedData, tag, batch);
                        // The parse step may reverse the extracted array in place. ExtractTagData
                        // returns a copy, except for bit reads, so the batch buffer is not changed
                        // for later tags.
                        var parsedValue = ParseTagValue(tagData, tag);
                        var scaledValue = SkipsScaling(tag) ? parsedValue : ApplyScaling(parsedValue, tag);
                        
                        // Quality becomes GOOD even when the deadband suppresses the publish, so
                        // the next BAD or GOOD change is relative to this read.
                        tag.Quality = OTQuality.GOOD;

                        // Only publish if condition is met (deadband, on-change, etc.)
                        if (ShouldPublish(tag, scaledValue))
                        {
                            // LastValue is updated only on publish, so the deadband compares
                            // against the last published value, not the last sampled one.
                            tag.LastValue = scaledValue;
                            tag.LastPublished = DateTime.UtcNow;
                            
                            // PUBLISH TO UNIQUE MQTT TOPIC FOR THIS TAG
                            PublishTag(tag, scaledValue);
                        }
                    }

                    // SUCCESS: the reset of error count and backoff is deferred to the scan end.
                    outcome.Ok.Add(batch);
                }
                catch (OperationCanceledException)
                {
                    // Route is stopping; finish silently.
                    return;
                }
                catch (System.ObjectDisposedException)
                {
                    // The underlying connection (client) was disposed — e.g. the
                    // route was stopped while a scan cycle was holding a reference.
                    // Finish silently: no ERROR flood, no error-state change.
                    return;
                }
                catch (Exception ex)
                {
                    // Categorize: connection-level failures are tallied for the
                    // cycle-end outcome; non-transport batch failures stay
                    // per-batch and only the LAST one is remembered for the
                    // all-batches-failed edge.
                    if (IsConnectionError(ex))
                    {
                        // A connection-level error wins over any batch error: Error and Address
                        // always describe the last transport failure.
                        outcome.ConnectionLevel = true;
                        outcome.Error = ex;
                        outcome.Address = batch.StartAddress;
                    }
                    else
                    {
                        // The failure is the batch's, not the transport's.
                        outcome.Failed.Add(batch);
                        // A batch error is kept only while no connection error has been seen. A
                        // later batch failure cannot mask the transport failure that drives
                        // health.
                        if (!outcome.ConnectionLevel)
                        {
                            outcome.Error = ex;
                            outcome.Address = batch.StartAddress;
                        }
                    }

                    // Mark all TAGs in batch as BAD quality
                    foreach (var tag in batch.Tags)
                    {
                        tag.Quality = OTQuality.BAD;
                        // A failed batch republishes its last value with BAD quality, which
                        // overwrites the retained value when the publish mode wraps metadata.
                        PublishTag(tag, tag.LastValue); // Republish with last known value
                    }

                    // Only log if still running (suppress expected errors during shutdown)
                    if (_isRunning)
                    {
                        // This is reclassified here because the outcome branch above does not log.
                        // Both branches must keep using IsConnectionError so counting and logging
                        // stay consistent.
                        bool isConnectionError = IsConnectionError(ex);

                        if (isConnectionError)
                        {
                            // Log only the first connection error per mapping per outage,
                            // to avoid flooding logs when the connection is down.
                            bool firstFailure = !_hasLoggedConnectionError.GetOrAdd(mappingId, false);
                            if (firstFailure)
                            {
                                _hasLoggedConnectionError[mappingId] = true;
                                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "ReadAndPublishTags",
                                    $"Route '{Name}': Connection lost for mapping '{mappingId}'. Automatic reconnection in progress...");
                            }
                        }
                        else
                        {
                            // Distinguish device-response-format errors from other errors.
                            // The Modbus library emits the phrase "Function code X is not
                            // supported by master" when the DEVICE returns a wrong FN byte in its
                            // response — this is not a host-side programming error.
                            string exMsg  = ex.Message;
                            string innerMsg = ex.InnerException?.Message;
                            // Both the exception and its inner exception are checked, because the
                            // phrase can arrive wrapped by the adapter.
                            bool isDeviceResponseFormatError = (exMsg  != null && exMsg.Contains("Function code",  StringComparison.OrdinalIgnoreCase) && exMsg.Contains("not supported", StringComparison.OrdinalIgnoreCase)) ||
                                                               (innerMsg != null && innerMsg.Contains("Function code", StringComparison.OrdinalIgnoreCase) && innerMsg.Contains("not supported", StringComparison.OrdinalIgnoreCase));

                            if (isDeviceResponseFormatError)
                            {
                                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "ReadAndPublishTags",
                                    $"Response parsing / device response issue: NModbus received an unexpected response byte (possible serial corruption or device format mismatch). Request was correct: address={batch.StartAddress}, length={batch.Length}, addressType={batch.AddressType}. Details: {ex.Message}");
                            }
                            else
                            {
                                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "ReadAndPublishTags",
                                    $"Error reading batch at address {batch.StartAddress}: {ex.Message}");
                            }
                        }
                    }
                }
            }

            // CYCLE EPILOGUE: one backoff/health decision for the whole pass
            // instead of one per failing batch.
            await FinishReadCycle(outcome, mappingId);
        }

        private static string BatchBackoffKey(string mappingId, TagBatch batch)
        {
            // The first tag's SourceTopic identifies the batch. Start address is the fallback only
            // for an empty batch. Two mappings sharing a topic stay distinct through the mapping
            // prefix.
            string firstTag = batch.Tags.Count > 0 ? batch.Tags[0].SourceTopic : batch.StartAddress;
            // Example key: mapping "line1/temp" with first topic "line1/temp/t1" gives
            // "line1/temp|line1/temp/t1".
            return mappingId + "|" + firstTag;
        }

        private bool IsBatchInBackoff(string mappingId, TagBatch batch)
        {
            return _tagNextAllowedReadTime.TryGetValue(BatchBackoffKey(mappingId, batch), out var until)
                && DateTime.UtcNow < until;
        }

        /// <summary>
        /// Backs off only the tags that failed this cycle (1s * 2^n, capped at 30s),
        /// and lets a recovered tag resume its own configured period.
        /// Connection-level failures keep the mapping-level gate and health transitions.
        /// </summary>
        private async Task FinishReadCycle(ReadCycleOutcome outcome, string mappingId)
        {
            // Re-check the adapter: a cycle that read batches successfully can
            // still end on a dead transport — it must not be reported as
            // connected merely because earlier batches succeeded.
            if (!_adapter.IsConnected)
            {
                outcome.ConnectionLevel = true;
            }

            if (outcome.ConnectionLevel)
            {
                // Exactly one dead transport → one scan backoff and one
                // error/health announcement, however many batches aborted.
                await ApplyBackoffOrReset(hadError: true, mappingId,
                    outcome.Error, outcome.Address);
                return;
            }

            // NO connection-level failure: per-batch failures never drive the
            // mapping-level backoff or health — a dead tag/unit must not stall
            // or mark down a healthy mapping.
            foreach (var batch in outcome.Ok)
            {
                var key = BatchBackoffKey(mappingId, batch);
                _tagConsecutiveErrors.TryRemove(key, out _);
                _tagNextAllowedReadTime.TryRemove(key, out _);
            }

            foreach (var batch in outcome.Failed)
            {
                var key = BatchBackoffKey(mappingId, batch);
                // The per-batch count starts at 1 and grows by one per failed pass. The delay is
                // 2^(n-1) seconds capped at 30: n=1 gives 1 s, n=3 gives 4 s, n=5 gives 16 s, and
                // n=6 or more gives 30 s.
                int consecutive = _tagConsecutiveErrors.AddOrUpdate(key, 1, (_, old) => old + 1);
                // Capping the exponent at MAX_BACKOFF_SECONDS keeps Math.Pow far from int
                // overflow. Any exponent above 5 already gives a result above 30, so this cap does
                // not change the outcome.
                int cappedErrors = Math.Min(consecutive, MAX_BACKOFF_SECONDS);
                int backoffSeconds = Math.Min((int)Math.Pow(2, cappedErrors - 1), MAX_BACKOFF_SECONDS);

                _tagNextAllowedReadTime[key] = DateTime.UtcNow.AddSeconds(backoffSeconds);
                
                // The warning is logged on the first failure and then on every fifth (5, 10,
                // 15...), so a permanently dead tag does not log every cycle.
                if (consecutive == 1 || consecutive % 5 == 0)
                {
                    var names = string.Join(", ", batch.Tags.Select(t => t.Name));
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "ReadAndPublishTags",
                        $"Consecutive errors ({consecutive}) reading tag(s) '{names}' of mapping '{mappingId}'. Backing off these tags for {backoffSeconds} seconds; the other tags keep their period.");
                }
            }

            // This covers a pass where every attempted batch failed at driver level while the
            // transport looked alive. Health must still show an error even though the
            // mapping-level backoff is not applied.
            if (outcome.Ok.Count == 0 && outcome.Failed.Count > 0)
            {
                // The pass ended with zero data without a connection-level
                // failure (e.g. every batch failed at driver level while the
                // transport looked alive): report the error so the health
                // still tells the truth.
                var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["mapping"] = mappingId
                };

                if (outcome.Address != null)
                {
                    metadata["address"] = outcome.Address;
                }

                // The operational-issue note is cleared first, so the status shows this error
                // rather than a stale "some batches failing" message.
                Status.ClearOperationalIssue();
                Status.RecordError(outcome.Error, metadata);
                return;
            }

            // The pass recovered (or nothing failed): reset the mapping-level
            // backoff state and name any surviving per-TAG backoff as an
            // operational issue.
            await ApplyBackoffOrReset(hadError: false, mappingId);

            // The count covers every mapping's backoff keys, not only this one. Any mapping with a
            // failing batch keeps the operational issue visible after a healthy pass.
            if (!_tagConsecutiveErrors.IsEmpty)
            {
                Status.RecordOperationalIssue($"{_tagConsecutiveErrors.Count} tag batch(es) failing; the other tags are being read");
            }
        }

        /// <summary>
        /// Applies route-level read backoff and connection health from this scan cycle.
        /// Centralized here because subclasses may override ReadAndPublishTags without
        /// delegating back to the base implementation.
        /// </summary>
        private async Task ApplyBackoffOrReset(bool hadError, string mappingId, Exception? error = null, string? address = null)
        {
            if (hadError)
            {
                var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["mapping"] = mappingId
                };

                if (address != null)
                {
                    metadata["address"] = address;
                }

                Status.RecordError(error, metadata);

                // Only transport errors feed the drop-and-reconnect tripwire. Driver errors still
                // get the mapping-level backoff through the lines below.
                if (IsConnectionError(error))
                {
                    // Counts towards the consecutive connection-failure tripwire, which
                    // drops and re-establishes transports that report IsConnected=true
                    // while their reads keep failing.
                    await HandleConnectionFailureAsync(error);
                }

                // The mapping-level backoff uses the same formula as the per-batch backoff: 1, 2,
                // 4, 8, 16 seconds, then 30 seconds for every later consecutive failure.
                int consecutive = _consecutiveErrors.AddOrUpdate(mappingId, 1, (key, oldValue) => oldValue + 1);
                int cappedErrors = Math.Min(consecutive, MAX_BACKOFF_SECONDS);
                int backoffSeconds = Math.Min((int)Math.Pow(2, cappedErrors - 1), MAX_BACKOFF_SECONDS);
                DateTime now = DateTime.UtcNow;

                _nextAllowedReadTime[mappingId] = now.AddSeconds(backoffSeconds);

                if (consecutive == 1 || consecutive % 5 == 0)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "ReadAndPublishTags",
                        $"Consecutive errors ({consecutive}) for mapping '{mappingId}'. Backing off for {backoffSeconds} seconds to reduce system load.");
                }
            }
            else
            {
                // Success is recorded even when some batches are backed off. Their count is shown
                // separately as an operational issue.
                Status.RecordSuccess();

                // Any successful read clears the driver-failure count: scattered
                // failures must not keep accumulating across otherwise healthy scans.
                System.Threading.Interlocked.Exchange(ref _consecutiveConnectionFailures, 0);

                // A successful read proves the link is alive again.
                if (_isRunning && _adapter.IsConnected && Status.ConnectionState != RouteConnectionState.Connected)
                {
                    Status.RecordConnected();
                }

                // Log recovery if we had logged a connection error during a prior outage
                if (_hasLoggedConnectionError.TryRemove(mappingId, out bool hadLoggedError) && hadLoggedError)
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "ReadAndPublishTags",
                        $"Route '{Name}': Connection restored for mapping '{mappingId}'. Reads are successful.");
                }
                
                // Reset error count and backoff
                _consecutiveErrors.TryRemove(mappingId, out _);
                _nextAllowedReadTime.TryRemove(mappingId, out _);
            }
        }

        /// <summary>
        /// Kicks a reconnect once the consecutive driver-failure tripwire is reached, so
        /// transports whose reads fail while IsConnected stays true get the same
        /// connection-monitor treatment as disconnected links.
        /// </summary>
        private async Task HandleConnectionFailureAsync(Exception? error)
        {
            if (!_isRunning) return;

            // The increment and the threshold test are one atomic step, so concurrent failing
            // reads from several mappings cannot both miss the threshold. With
            // ConnectionLossThreshold = 3, the third connection-level failure since the last good
            // scan passes this gate.
            if (System.Threading.Interlocked.Increment(ref _consecutiveConnectionFailures) < ConnectionLossThreshold)
            {
                return;
            }
            
            // A zero timeout means a caller never waits here. If a reconnect or another tripwire
            // already holds the gate, this failure is dropped, because that holder is already
            // dealing with the link.
            bool acquired = await _reconnectGate.WaitAsync(0).ConfigureAwait(false);
            if (!acquired) return;
            
            try
            {
                if (!_isRunning) return;
                
                // The counter is reset only after the gate is won. A caller that lost the race
                // leaves the count for the next failure instead of wiping it.
                System.Threading.Interlocked.Exchange(ref _consecutiveConnectionFailures, 0);

                if (Status.ConnectionState == RouteConnectionState.Connected)
                {
                    Status.RecordReconnecting();
                }

                // Already disconnected: the monitor will reconnect — leave it alone
                // rather than disconnecting a client that may have reconnected meanwhile.
                if (_adapter.IsConnected)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "ConnectionLost",
                        $"Route '{Name}': {ConnectionLossThreshold} consecutive reads failed with connection errors ({error?.Message}). Dropping the {_adapter.ProtocolName} connection and reconnecting.");

                    try
                    {
                        await _adapter.DisconnectAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        // Best effort -> monitor retries
                    }
                }
            }
            finally
            {
                _reconnectGate.Release();
            }
        }

        /// <summary>
        /// Bulk read mode - sends all batch requests at once without waiting for responses
        /// Used when _disableBatching = true
        /// </summary>
        private async Task BulkReadAndPublish(List<TagBatch> batches, string mappingId, ReadCycleOutcome outcome)
        {
            // A failure of the whole bulk request is RECORDED into the cycle outcome
            // as connection-level; per-batch failures come back as null slots.
            byte[][] rawResults;
            try
            {
                var batchRequests = batches
                    .Select(b => (startAddress: b.StartAddress, length: b.Length, addressType: b.AddressType))
                    .ToList();
                
                rawResults = await _adapter.ReadManyAsync(batchRequests);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (System.ObjectDisposedException)
            {
                return;
            }
            catch (Exception ex)
            {
                // A failure of the whole ReadManyAsync call is treated as connection-level,
                // whatever the exception type. This applies the mapping backoff and error state
                // even when IsConnectionError would say otherwise. IsConnectionError is still
                // consulted below, but only to choose the log text.
                outcome.ConnectionLevel = true;
                outcome.Error = ex;
                
                // Mark all TAGs as BAD quality on error
                foreach (var batch in batches)
                {
                    foreach (var tag in batch.Tags)
                    {
                        tag.Quality = OTQuality.BAD;
                        PublishTag(tag, tag.LastValue); // Republish with last known value
                    }
                }

                if (_isRunning)
                {
                    if (IsConnectionError(ex))
                    {
                        bool firstFailure = !_hasLoggedConnectionError.GetOrAdd(mappingId, false);
                        if (firstFailure)
                        {
                            _hasLoggedConnectionError[mappingId] = true;
                            await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "BulkReadAndPublish",
                                $"Route '{Name}': Connection lost for mapping '{mappingId}' during bulk read. Automatic reconnection in progress.");
                        }
                    }
                    else
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "BulkReadAndPublish",
                            $"Bulk read failed for mapping '{mappingId}': {ex.Message}");
                    }
                }
                return;
            }

            // Responses come back in the same order as the requests.
            for (int i = 0; i < batches.Count; i++)
            {
                var batch = batches[i];
                // A result array shorter than the request list is treated as failed batches
                // instead of throwing. Missing slots count like null slots.
                var rawData = i < rawResults.Length ? rawResults[i] : null;

                if (rawData == null)
                {
                    // This batch hit a driver/device error.
                    foreach (var tag in batch.Tags)
                    {
                        tag.Quality = OTQuality.BAD;
                        PublishTag(tag, tag.LastValue);
                    }
                    outcome.Failed.Add(batch);
                    continue;
                }

                bool batchFailed = false;

                // Same post-processing as the normal mode.
                foreach (var tag in batch.Tags)
                {
                    try
                    {
                        var processedData = await PostProcessReadAsync(rawData, tag);
                        var tagData = ExtractTagData(processedData, tag, batch);
                        var parsedValue = ParseTagValue(tagData, tag);
                        var scaledValue = SkipsScaling(tag) ? parsedValue : ApplyScaling(parsedValue, tag);

                        tag.Quality = OTQuality.GOOD;

                        if (ShouldPublish(tag, scaledValue))
                        {
                            tag.LastValue = scaledValue;
                            tag.LastPublished = DateTime.UtcNow;
                            PublishTag(tag, scaledValue);
                        }
                    }
                    catch (Exception ex)
                    {
                        batchFailed = true;
                        tag.Quality = OTQuality.BAD;
                        PublishTag(tag, tag.LastValue);

                        if (_isRunning)
                        {
                           await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "BulkReadAndPublish",
                               $"Failed to parse/publish tag '{tag.Name}': {ex.Message}");
                        }
                    }
                }

                (batchFailed ? outcome.Failed : outcome.Ok).Add(batch);
            }
        }

        /// <summary>
        /// Optimize TAG reads by grouping consecutive addresses based on protocol
        /// Override this for protocol-specific batching strategies
        /// </summary>
        protected virtual List<TagBatch> OptimizeBatchReads(List<OTTag> tags)
        {
            var batches = new List<TagBatch>();
            
            // ULTRA-FAST MODE: One TAG = One batch (no batching)
            if (_disableBatching)
            {
                foreach (var tag in tags)
                {
                    batches.Add(new TagBatch
                    {
                        StartAddress = tag.Address,
                        StartAddressNumeric = ParseAddressNumeric(tag.Address),
                        AddressType = tag.AddressType,
                        Length = GetTagSizeInAddressUnits(tag),
                        Tags = new List<OTTag> { tag }
                    });
                }
                return batches;
            }

            // NORMAL MODE: Group consecutive TAGs into batches
            var tagsByType = tags.GroupBy(t => t.AddressType);

            foreach (var group in tagsByType)
            {
                // Ordering by numeric address within one address type lets the loop below extend a
                // batch only forward. Tags whose addresses parse equal keep their input order.
                var sortedTags = group.OrderBy(t => ParseAddressNumeric(t.Address)).ToList();
                TagBatch? currentBatch = null;

                foreach (var tag in sortedTags)
                {
                    int tagAddr = ParseAddressNumeric(tag.Address);
                    int tagSize = GetTagSizeInAddressUnits(tag);

                    // A tag joins the current batch only if it starts 0 to 10 units past the batch
                    // end and the total span stays at most 100 units. Example: a batch at 0 of
                    // length 2 ends at 2. A tag at 8 of size 2 gives gap 6 and span 10, so it
                    // joins. A tag at 15 gives gap 13, so it starts a new batch.
                    if (currentBatch == null || !CanAddToBatch(currentBatch, tagAddr, tagSize, 10, DisconnectedFastPollDelayMs)) // Max gap of 10 units
                    {
                        currentBatch = new TagBatch
                        {
                            StartAddress = tag.Address,
                            StartAddressNumeric = tagAddr,
                            AddressType = tag.AddressType,
                            Length = tagSize,
                            Tags = new List<OTTag> { tag }
                        };
                        batches.Add(currentBatch);
                    }
                    else
                    {
                        currentBatch.Tags.Add(tag);
                        UpdateBatchBounds(currentBatch, tagAddr, tagSize);
                    }
                }
            }

            return batches;
        }

        /// <summary>
        /// Parse a TAG address into a numeric value for pointer arithmetic
        /// Base class uses: "100" → 100
        /// Override for protocol-specific parsing
        /// </summary>
        protected virtual int ParseAddressNumeric(string address)
        {
            // Remove any non-digit characters and parse
            string numericPart = new string(address.Where(char.IsDigit).ToArray());
            if (!string.IsNullOrEmpty(numericPart))
            {
                // Every digit in the address is joined before parsing. "DB1.DBW20" gives 120, not
                // 20, and very long digit runs throw on int overflow. An address with no digits
                // gives 0.
                return int.Parse(numericPart);
            }
            return 0;
        }

        /// <summary>
        /// Get the size of a TAG in address units (16-bit words by default).
        /// Int32/UInt32/Float need 2 consecutive words, 64-bit types need 4.
        /// </summary>
        protected virtual int GetTagSizeInAddressUnits(OTTag tag)
        {
            return tag.DataType switch
            {
                OTDataType.BOOL => 1,
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 1,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 2,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 4,
                OTDataType.STRING => tag.Length > 1 ? tag.Length : 256,
                _ => 1
            };
        }

        /// <summary>
        /// Check if a TAG can be added to a batch without exceeding protocol limits
        /// </summary>
        protected virtual bool CanAddToBatch(TagBatch batch, int tagAddress, int tagSize, int maxGap, int maxBatchSize)
        {
            // The batch end is exclusive: a start of 100 with length 4 covers 100 to 103 and ends
            // at 104.
            int batchEnd = batch.StartAddressNumeric + batch.Length;
            int gapFromBatch = tagAddress - batchEnd;
            // The span is measured from the batch start to the end of the new tag. Example: start
            // 100 and a tag at 190 of size 4 give span 94, which is within 100.
            int finalBatchSpan = (tagAddress + tagSize) - batch.StartAddressNumeric;

            // A negative gap means the tag overlaps the batch or starts inside it. Such a tag
            // opens its own batch instead of being merged.
            return gapFromBatch >= 0 && gapFromBatch <= maxGap && finalBatchSpan <= maxBatchSize;
        }

        /// <summary>
        /// Update batch bounds when adding a TAG
        /// </summary>
        protected virtual void UpdateBatchBounds(TagBatch batch, int tagAddress, int tagSize)
        {
            int tagEnd = tagAddress + tagSize;
            int batchEnd = batch.StartAddressNumeric + batch.Length;
            
            if (tagEnd > batchEnd)
            {
                // The length only grows, so a smaller tag inside the span never shortens the
                // batch. Example: start 100, length 2, then a tag at 104 of size 2 gives length 6.
                batch.Length = tagEnd - batch.StartAddressNumeric;
            }
        }

        /// <summary>
        /// Extract a single TAG's raw data from batch data (protocol-agnostic)
        /// Base implementation optimized for Modbus/S7-style byte extraction
        /// Override for protocol-specific extraction
        /// </summary>
        protected virtual byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            int tagAddr = ParseAddressNumeric(tag.Address);
            bool isBit = tag.AddressType.ToUpper() == "COIL" || tag.AddressType.ToUpper() == "COILS" || 
                         tag.AddressType.ToUpper() == "DISCRETE_INPUT" || tag.AddressType.ToUpper() == "DISCRETE_INPUTS";
            
            if (isBit && tag.DataType == OTDataType.BOOL)
            {
                // Coil and discrete-input batches are bit-packed: the address offset from the
                // batch start is a bit index. Example: start 10, tag 21 gives offset 11, so byte
                // 1, bit 3.
                int bitOffset = tagAddr - batch.StartAddressNumeric;
                int byteIndex = bitOffset / 8;
                int bitIndex = bitOffset % 8;
                
                // Only the byte bound is checked. Bits beyond the requested count but inside the
                // last byte read as whatever the device padded.
                if (byteIndex >= batchData.Length) throw new IndexOutOfRangeException($"Tag {tag.Name} data exceeds batch bounds");
                
                bool bitValue = (batchData[byteIndex] & (1 << bitIndex)) != 0;
                return new byte[] { (byte)(bitValue ? 1 : 0) }; // Return as single byte: 0=false, 1=true
            }

            // Register data is counted in 16-bit words, so offsets and sizes double to bytes.
            // Example: batch start 100, a FLOAT tag at 102 gives offset 4 bytes and length 4
            // bytes.
            int offsetBytes = (tagAddr - batch.StartAddressNumeric) * 2;
            int tagSizeBytes = GetTagSizeInAddressUnits(tag) * 2; // Word offsets to bytes
            
            // Example: batch length 6 words (12 bytes), tag at offset 5 words of size 2 needs
            // bytes 10 to 13, so it throws and fails the batch.
            if (offsetBytes + tagSizeBytes > batchData.Length)
            {
                throw new IndexOutOfRangeException($"Tag {tag.Name} data exceeds batch bounds");
            }
            
            byte[] tagData = new byte[tagSizeBytes];
            Array.Copy(batchData, offsetBytes, tagData, 0, tagSizeBytes);
            return tagData;
        }

        /// <summary>
        /// Hook for protocol-specific data transformation after batch read
        /// Override this to convert protocol semantics to agnostic data layout (e.g. masking bits into 16-bit words)
        /// </summary>
        protected virtual Task<byte[]> PostProcessReadAsync(byte[] rawData, OTTag tag)
        {
            return Task.FromResult(rawData);
        }

        /// <summary>
        /// Parse TAG value based on data type (protocol-agnostic)
        /// </summary>
        protected virtual object ParseTagValue(byte[] data, OTTag tag)
        {
            // Handle endianness and word order before BitConverter
            if (tag.ByteOrder == ByteOrder.LittleEndian && !BitConverter.IsLittleEndian)
            {
                // Reversing swaps the whole buffer, both bytes and words. The word-order swap
                // below then runs on the reversed data, so both settings combine.
                Array.Reverse(data);
            }
            else if (tag.ByteOrder == ByteOrder.BigEndian && BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }

            // Word Order swapping for 32-bit and 64-bit values
            if (data.Length >= 4 && tag.WordOrder == WordOrder.LittleEndian)
            {
                if (data.Length == 4)
                {
                    // Swap 2-byte words for 4-byte data
                    byte[] swapped = new byte[4];
                    // Example for 4 bytes: A B C D becomes C D A B.
                    Array.Copy(data, 2, swapped, 0, 2);
                    Array.Copy(data, 0, swapped, 2, 2);
                    data = swapped;
                }
                else if (data.Length == 8)
                {
                    // Swap 2-byte words for 8-byte data
                    byte[] swapped = new byte[8];
                    // For 8 bytes the four words are reversed: W0 W1 W2 W3 becomes W3 W2 W1 W0.
                    Array.Copy(data, 6, swapped, 0, 2);
                    Array.Copy(data, 4, swapped, 2, 2);
                    Array.Copy(data, 2, swapped, 4, 2);
                    Array.Copy(data, 0, swapped, 6, 2);
                    data = swapped;
                }
            }

            // Validate data length against expected type size.
            // If DATA_TYPE in the mapping does not match the device's configured attribute type,
            // BitConverter throws ArgumentException even though the read was successful.
            int expectedBytes = tag.DataType switch
            {
                OTDataType.BOOL    => 1,
                OTDataType.INT8    => 1, OTDataType.UINT8  => 1, OTDataType.CHAR  => 1,
                OTDataType.INT16   => 2, OTDataType.UINT16 => 2, OTDataType.WCHAR => 2,
                OTDataType.DATE    => 2, OTDataType.WORD   => 2,
                OTDataType.INT32   => 4, OTDataType.UINT32 => 4, OTDataType.FLOAT => 4,
                OTDataType.TIME    => 4, OTDataType.TOD    => 4, OTDataType.DWORD => 4,
                OTDataType.INT64   => 8, OTDataType.UINT64 => 8, OTDataType.DOUBLE => 8,
                OTDataType.LWORD   => 8,
                _                  => 0  // unknown/complex types — skip the check
            };

            // Short data yields int 0 instead of throwing, so the tag still publishes with GOOD
            // quality and the batch counts as OK. The warning is not awaited because this runs
            // once per tag per cycle.
            if (expectedBytes > 0 && data.Length < expectedBytes)
            {
                // Fire-and-forget log: this data-type mismatch is per tag read and can repeat
                // every polling cycle.
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "ParseTagValue",
                    $"Tag '{tag.Name}': expected {expectedBytes} bytes for {tag.DataType} but received {data.Length} bytes. " +
                    $"Verify DATA_TYPE matches the device attribute type.");

                // Return safe zero/default
                return 0;
            }

            // TIME stays a raw millisecond int and DATE a raw day count. Neither is converted to a
            // time type.
            return tag.DataType switch
            {
                OTDataType.BOOL => data[0] != 0,
                OTDataType.INT8 => (sbyte)data[0],
                OTDataType.UINT8 => data[0],
                OTDataType.INT16 => BitConverter.ToInt16(data, 0),
                OTDataType.UINT16 => BitConverter.ToUInt16(data, 0),
                OTDataType.INT32 => BitConverter.ToInt32(data, 0),
                OTDataType.UINT32 => BitConverter.ToUInt32(data, 0),
                OTDataType.INT64 => BitConverter.ToInt64(data, 0),
                OTDataType.UINT64 => BitConverter.ToUInt64(data, 0),
                OTDataType.WORD => $"16#{BitConverter.ToUInt16(data, 0):X4}",
                OTDataType.DWORD => $"16#{BitConverter.ToUInt32(data, 0) >> 16:X4}_{BitConverter.ToUInt32(data, 0) & 0xFFFF:X4}",
                OTDataType.LWORD => $"16#{BitConverter.ToUInt64(data, 0) >> 48:X4}_{(BitConverter.ToUInt64(data, 0) >> 32) & 0xFFFF:X4}_{(BitConverter.ToUInt64(data, 0) >> 16) & 0xFFFF:X4}_{BitConverter.ToUInt64(data, 0) & 0xFFFF:X4}",
                OTDataType.FLOAT => BitConverter.ToSingle(data, 0),
                OTDataType.DOUBLE => BitConverter.ToDouble(data, 0),
                OTDataType.STRING => Encoding.ASCII.GetString(data).TrimEnd('\0'),
                OTDataType.CHAR => ((char)data[0]).ToString(),
                OTDataType.WCHAR => Encoding.Unicode.GetString(data, 0, 2),
                OTDataType.TIME => BitConverter.ToInt32(data, 0),
                OTDataType.DATE => BitConverter.ToUInt16(data, 0),
                OTDataType.TOD => TimeSpan.FromMilliseconds(BitConverter.ToUInt32(data, 0)).ToString(@"hh\:mm\:ss\.fff"),
                _ => 0
            };
        }

        /// <summary>
        /// Controls whether ApplyScaling() is skipped for this TAG.
        ///
        /// Strings, temporal values, bit fields and arrays/structs are never scaled.
        /// Full-range 64-bit integers are published unchanged unless the mapping
        /// gives them a non-identity transformation (Scaling other than 1, Offset
        /// other than 0, or explicit Min/Max limits), since scaling round-trips
        /// them through a lossy double conversion.
        ///
        /// Returns true  → publish the raw value as-is (parsed, never rescaled).
        /// Returns false → apply engineering scaling (normal path).
        /// </summary>
        protected virtual bool SkipsScaling(OTTag tag)
        {
            switch (tag.DataType)
            {
                // Never scale strings, temporal, bit-field or array values.
                case OTDataType.STRING:
                case OTDataType.CHAR:
                case OTDataType.WCHAR:
                case OTDataType.DATE:
                case OTDataType.TOD:
                case OTDataType.DATETIME:
                case OTDataType.ARRAY:
                case OTDataType.STRUCT:
                case OTDataType.WORD:
                case OTDataType.DWORD:
                case OTDataType.LWORD:
                    return true;
                case OTDataType.INT64:
                case OTDataType.UINT64:
                    // Full 64-bit integers can exceed double's 2^53 exact range —
                    // scaling them round-trips through floating point and corrupts
                    // the value. Preserve them unchanged unless the mapping explicitly
                    // asks to engineer the value.
                    return tag.Scaling == 1.0 && tag.Offset == 0.0 &&
                           !tag.MinValue.HasValue && !tag.MaxValue.HasValue;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Apply scaling, offset, and limits
        /// </summary>
        protected virtual double ApplyScaling(object rawValue, OTTag tag)
        {
            // Fast path: identity transform AND no limits.
            if (tag.Scaling == 1.0 && tag.Offset == 0.0 &&
                !tag.MinValue.HasValue && !tag.MaxValue.HasValue)
            {
                // The identity path still converts to double, so every numeric type other than the
                // skipped ones publishes as double. Only FLOAT and DOUBLE are rounded to
                // DecimalPlaces.
                double val = Convert.ToDouble(rawValue);
                // Integer types skip rounding entirely. DecimalPlaces affects only FLOAT, DOUBLE
                // and scaled values.
                if (tag.DataType == OTDataType.FLOAT || tag.DataType == OTDataType.DOUBLE)
                {
                    // Math.Round uses banker's rounding (midpoint to even) by default: 2.5 at 0
                    // places gives 2.
                    return Math.Round(val, tag.DecimalPlaces);
                }
                return val;
            }

            double rawAsDouble = Convert.ToDouble(rawValue);
            // Scaling is applied before the limits, and the limits apply to the engineering value.
            // Example: raw 1000, Scaling 0.1, Offset -5 gives 95, then it is clamped to MaxValue
            // if that is lower.
            double scaled = rawAsDouble * tag.Scaling + tag.Offset;

            // Apply limits
            if (tag.MinValue.HasValue && scaled < tag.MinValue.Value)
                scaled = tag.MinValue.Value;
            if (tag.MaxValue.HasValue && scaled > tag.MaxValue.Value)
                scaled = tag.MaxValue.Value;

            return Math.Round(scaled, tag.DecimalPlaces);
        }

        /// <summary>
        /// Check if TAG should be published based on deadband and publish mode
        /// </summary>
        protected virtual bool ShouldPublish(OTTag tag, object newValue)
        {
            // Always publish if no previous value
            if (tag.LastValue == null)
                return true;

            // Check deadband
            if (tag.Deadband == 0)
            {
                // With no deadband every sample publishes, even an unchanged one. On-change
                // filtering only exists through a non-zero Deadband.
                return true; // No deadband = always publish
            }

            // Calculate delta
            try
            {
                double last = Convert.ToDouble(tag.LastValue);
                double current = Convert.ToDouble(newValue);
                double delta = Math.Abs(current - last);

                // The delta compares against the last published value, not the last read. Example:
                // deadband 0.5, last published 10.0, reads of 10.3 then 10.6: the first is held
                // back and the second publishes.
                return delta >= tag.Deadband;
            }
            catch
            {
                // If conversion fails, publish anyway
                return true;
            }
        }

        /// <summary>
        /// Publish a single TAG to its unique MQTT topic
        /// </summary>
        protected virtual void PublishTag(OTTag tag, object? value)
        {
            // A tag that has never had a value produces no message, even when it is being marked
            // BAD.
            if (value == null) return;
            
            // Skip BAD quality TAGs with PublishMode.CurrentValue (they don't have valid values to publish)
            if (tag.PublishMode == OTPublishMode.VALUE_ONLY && tag.Quality == OTQuality.BAD)
                return;

            string payload;

            // PublishMode.CurrentValue - publish clean value only
            if (tag.PublishMode == OTPublishMode.VALUE_ONLY)
            {
                if (tag.DataType == OTDataType.BOOL)
                {
                    // A BOOL may arrive as a bool from parsing or as a double after ApplyScaling.
                    // Both forms map to "true" or "false".
                    bool isTrue = value is bool b && b ||
                                  value is double d && d != 0.0 ||
                                  value is float f && f != 0.0f ||
                                  value is int i && i != 0;
                    payload = isTrue ? "true" : "false";
                }
                else if (value is double dblVal)
                {
                    // G15 with InvariantCulture keeps a dot decimal separator and drops
                    // float-noise digits beyond 15 significant digits.
                    payload = dblVal.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (value is float fltVal)
                {
                    payload = fltVal.ToString("G7", System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    payload = value.ToString() ?? "";
                }
            }
            // Otherwise - publish with metadata wrapper
            else
            {
                var publishValue = value;
                if (tag.DataType == OTDataType.BOOL)
                {
                    // The wrapped payload always carries a JSON boolean for BOOL tags, whatever
                    // numeric form the value arrived in.
                    bool isTrue = value is bool b && b ||
                                  value is double d && d != 0.0 ||
                                  value is float f && f != 0.0f ||
                                  value is int i && i != 0;
                    publishValue = isTrue;
                }

                var publishData = new
                {
                    tag = tag.Name,
                    value = publishValue,
                    unit = tag.Unit,
                    quality = tag.Quality.ToString(),
                    address = tag.Address,
                    dataType = tag.DataType.ToString(),
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    description = tag.Description
                };

                payload = Newtonsoft.Json.JsonConvert.SerializeObject(publishData);
            }

            // Values are retained, so a new subscriber gets the last value at once. Stopping with
            // ClearRetainedTagValues publishes empty payloads to remove them.
            StationRuntime.SendPublishOfTopic(tag.SourceTopic, payload, clientid: Name, retain: true);
        }

        // ===========================
        // LIFECYCLE
        // ===========================

        public virtual async Task StartAsync()
        {
            if (_isRunning)
                return;

            // Cancellation sources are replaced only if cancelled, so a restart after StopAsync
            // gets fresh tokens. A first start reuses the ones made at construction.
            ResetLifecycleCancellationSources();

            _isRunning = true;
            // Backoff is reset before connecting, so a previously exhausted route can reconnect
            // after a restart.
            ResetReconnectBackoff();
            System.Threading.Interlocked.Exchange(ref _consecutiveConnectionFailures, 0);

            Status.RecordConnecting();

            try
            {
                // Connect to protocol. A connect that throws counts as a failed connect.
                bool connected;
                try
                {
                    connected = await _adapter.ConnectAsync(_connectCts.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "StartAsync",
                        $"Initial connection attempt for route '{Name}' threw: {ex.Message}");
                    connected = false;
                }
                if (connected)
                {
                    Status.RecordConnected();
                    ResetReconnectBackoff();
                }
                
                if (!connected)
                {
                    // Don't throw - route should stay loaded and retry in background
                    Status.RecordReconnecting();
                    // A failed first connect schedules the first backoff step. The monitor will
                    // not retry before that time.
                    ScheduleReconnectBackoff();
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "StartAsync", 
                        $"Initial connection failed for route '{Name}'. Route will start and retry connection in background.");
                }

                // Start a background reconnection monitor (runs regardless of connection state).
                // Reconnection attempts are spaced by the configured backoff.
                _reconnectionMonitorTask = Task.Run(async () =>
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "ReconnectionMonitor",
                        $"Route '{Name}': Reconnection monitor started");
                    
                    while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        try
                        {
                            // The monitor checks the link every 500 ms. The reconnect pacing
                            // itself comes from _nextReconnectAllowedUtc inside TryReconnectAsync.
                            await Task.Delay(ReconnectionMonitorPollInterval, _cancellationTokenSource.Token);

                            // Check if still connected
                            if (_adapter.IsConnected)
                                continue;

                            await TryReconnectAsync(_cancellationTokenSource.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            break; // Normal cancellation
                        }
                        catch (Exception ex)
                        {
                            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OTRouteBase", "ReconnectionMonitor",
                                $"Route '{Name}': Error in reconnection monitor: {ex.Message}");
                        }
                    }

                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "ReconnectionMonitor",
                        $"Route '{Name}': Reconnection monitor stopped");
                }, _cancellationTokenSource.Token);

                // Start TAG polling for mappings with schedules
                var eventList = _events.ToList();
                
                foreach (var kvp in eventList)
                {
                    string eventName = kvp.Key;
                    var evt = kvp.Value;
                    
                    // Start TAG polling if this is a TAG mapping with a schedule
                    if (evt.Type == EventType.Scheduled && !string.IsNullOrEmpty(evt.Schedule))
                    {
                        // Check if this is a TAG mapping (has tags in _mappingTags)
                        if (_mappingTags.ContainsKey(eventName))
                        {
                            // Parse schedule using the static parser
                            int intervalMs = OTRouteBase.ParseScheduleToMilliseconds(evt.Schedule);
                            
                            // Start TAG polling for this mapping
                            await ExecuteTagPolling(eventName, _mappingTags[eventName], intervalMs);
                            
                            // Register triggers for any writable TAGs in the mapping
                            RegisterWritableTags(_mappingTags[eventName]);
                        }
                        else
                        {
                            // Legacy schedule handling (non-TAG)
                            // Parse schedule to seconds for legacy compatibility
                            int legacyIntervalMs = OTRouteBase.ParseScheduleToMilliseconds(evt.Schedule);
                            // Legacy events use whole seconds. Schedules under 1000 ms, or
                            // unparseable ones returning 0, start no timer.
                            int scheduleSeconds = legacyIntervalMs / 1000;
                            
                            if (scheduleSeconds > 0)
                            {
                                var timer = new Timer(async _ => 
                                {
                                    try
                                    {
                                        await ExecuteEventAsync(eventName, null);
                                    }
                                    catch (Exception)
                                    {
                                        // Already logged by ExecuteEventAsync.
                                    }
                                }, null, TimeSpan.Zero, TimeSpan.FromSeconds(scheduleSeconds));
                                
                                _scheduledTimers[eventName] = timer;
                            }
                        }
                    }
                }
                
                // Also register writable TAGs that might not have explicit polling
                foreach (var kvp in _mappingTags)
                {
                    string mappingName = kvp.Key;
                    var tags = kvp.Value;
                    
                    // If TAG polling wasn't started for this mapping, still register writable TAGs
                    if (!_events.ContainsKey(mappingName) || _events[mappingName].Type != EventType.Scheduled)
                    {
                        RegisterWritableTags(tags);
                    }
                }

                // Refresh topic routing so the newly registered write triggers are picked up
                TalroTix.LOT.ScriptManager.RebuildTopicRoutingMap();
                TalroTix.LOT.ScriptManager.RegisterTopics();
                
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "StartAsync",
                    $"{_adapter.ProtocolName} route '{Name}' started successfully");

                // If this route carries certificates, publish its summary to the TUI.
                if (this is ICertificateManagedRoute certSource)
                {
                    RouteCertificatePublisher.PublishSummary(Name, certSource);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OTRouteBase", "StartAsync",
                    $"Failed to start route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Register triggers for writable TAGs in the mapping
        /// When these TAGs receive MQTT messages, they trigger a WRITE operation
        /// </summary>
        protected virtual void RegisterWritableTags(List<OTTag> tags)
        {
            var writableTags = tags.Where(t => t.Writable).ToList();
            
            foreach (var tag in writableTags)
            {
                // Validate DESTINATION_TOPIC exists
                if (string.IsNullOrEmpty(tag.DestinationTopic))
                {
                    // This log call is not awaited, because the method is synchronous.
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "RegisterWritableTags",
                        $"TAG '{tag.Name}' is WRITABLE but has no DESTINATION_TOPIC - skipping");
                    continue;
                }
                
                // Create a pseudo-event for this TAG write
                var writeEvent = new DatabaseEvent
                {
                    Name = $"{tag.Name}_Write",
                    Type = EventType.Triggered,
                    SourceTopic = tag.DestinationTopic, // Requires DESTINATION_TOPIC
                    DestinationTopic = "", // Not used for writes
                    Query = "" // Not used for writes
                };
                
                // Register this event
                AddEvent(writeEvent);
                
                // Register with RouteEventController to listen for this TAG's trigger topic
                RouteEventController.RegisterTopicTriggeredRoute(Name, writeEvent.Name, writeEvent);
                
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "RegisterWritableTags",
                    $"TAG '{tag.Name}' configured as WRITABLE - subscribed to '{tag.DestinationTopic}'");
            }
        }

        /// <summary>
        /// Handle a TAG write request (triggered by MQTT message)
        /// </summary>
        protected virtual async Task HandleTagWrite(OTTag tag, string payload)
        {
            try
            {
                // RECONNECTION GUARD: Skip writes while disconnected — the reconnection
                // monitor re-establishes the connection.
                if (!_adapter.IsConnected)
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OTRouteBase", "HandleTagWrite",
                        $"Cannot write to TAG '{tag.Name}' - adapter is disconnected. Reconnection monitor will retry in background.");
                    return;
                }

                // Parse incoming payload
                var typedValue = ParseIncomingValue(payload, tag.DataType);
                
                // Convert value to bytes
                byte[] data;
                // CHAR goes through string encoding, so the written length follows tag.Length: 256
                // bytes when the length is unset.
                if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || 
                    tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT)
                {
                    // String/array/struct values are encoded directly — no engineering-unit scaling applies.
                    data = ConvertStringToBytes(typedValue?.ToString() ?? "", tag);
                }
                else if (tag.DataType == OTDataType.WORD || tag.DataType == OTDataType.DWORD || tag.DataType == OTDataType.LWORD)
                {
                    // Raw bit-field values are written unscaled. LWORD hands its full 64 bits to the
                    // conversion, as a double cannot hold them.
                    _exactLWordWrite = tag.DataType == OTDataType.LWORD ? Convert.ToUInt64(typedValue) : null;
                    try { data = ConvertValueToBytes(Convert.ToDouble(typedValue), tag); }
                    finally { _exactLWordWrite = null; }
                }
                else
                {
                    // Numeric (and boolean) values apply the reverse scaling transformation.
                    double reversedValue = ApplyReverseScaling(typedValue, tag);
                    data = ConvertValueToBytes(reversedValue, tag);
                }
                
                // Write to device
                await _adapter.WriteAsync(tag.Address, data, GetWriteParameterForAdapter(tag));
                
                // Publish success result
                PublishWriteResult(tag, true, payload, null);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OTRouteBase", "HandleTagWrite",
                    $"Failed to write to TAG '{tag.Name}': {ex.Message}");
                
                // Publish error result
                if (ex is WriteOutcomeUnknownException)
                {
                    // The device never answered the write — it may have been applied
                    // anyway. Publish the outcome-unknown payload instead of a
                    // definitive failure.
                    PublishResultPayload(tag,
                        BuildWriteOutcomeUnknownPayload(Name, tag, ex.Message, DateTime.UtcNow));
                    return;
                }

                var describedError = DescribeWriteError(ex);
                PublishWriteResult(tag, false, null, describedError.Error, describedError.CipStatus);
            }
        }

        /// <summary>
        /// Return the value that should be passed as parameter.addressType to the adapter.
        /// Base implementation returns tag.AddressType unchanged.
        /// Override to transform the protocol-specific section token when an adapter requires
        /// a different encoding from the raw one stored in the TAG mapping.
        /// </summary>
        protected virtual string GetWriteParameterForAdapter(OTTag tag)
        {
            return tag.AddressType;
        }

        protected virtual (string Error, int? CipStatus) DescribeWriteError(Exception ex)
        {
            return (ex.Message, null);
        }

        private void PublishWriteResult(OTTag tag, bool success, string? value, string? error, int? cipStatus = null)
        {
            // Without a destination topic the write result is dropped. The write itself still went
            // to the device.
            if (string.IsNullOrEmpty(tag.DestinationTopic)) return;

            // Results go to DestinationTopic + "/result". A trailing slash is trimmed first, so
            // "a/b/" and "a/b" both give "a/b/result".
            string resultTopic = tag.DestinationTopic.TrimEnd('/') + "/result";

            // The failure payload includes cip_status only when the protocol reported one.
            // Otherwise the field is absent instead of null.
            string resultPayload = success
                ? JsonConvert.SerializeObject(new
                {
                    success = true,
                    source = Name,
                    tag = tag.Name,
                    address = tag.Address,
                    value = value,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                })
                : cipStatus is int status
                ? JsonConvert.SerializeObject(new
                {
                    success = false,
                    source = Name,
                    error = error ?? "Unknown error",
                    cip_status = status,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                })
                : JsonConvert.SerializeObject(new
                {
                    success = false,
                    source = Name,
                    error = error ?? "Unknown error",
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });

            PublishResultPayload(tag, resultPayload);
        }

        /// <summary>
        /// Result payload for a write whose outcome is unknown: the device never answered
        /// the write, it may have been applied anyway.
        /// </summary>
        internal static string BuildWriteOutcomeUnknownPayload(string routeName, OTTag tag, string error, DateTime utcNow)
        {
            return JsonConvert.SerializeObject(new
            {
                success = false,
                error_code = "unknown",
                source = routeName,
                tag = tag.Name,
                address = tag.Address,
                error = error,
                timestamp = utcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Send the write result to its MQTT topic. Protected virtual so route-local tests can
        /// capture the result without a real MQTT server configured; default delegates to the
        /// broker publish path.
        /// </summary>
        protected virtual void SendWriteResult(string resultTopic, string payload)
        {
            // Results are not retained, so an old result is never replayed to a new subscriber.
            StationRuntime.SendPublishOfTopic(resultTopic, payload, clientid: Name, retain: false);
        }

        private void PublishResultPayload(OTTag tag, string payload)
        {
            if (string.IsNullOrEmpty(tag.DestinationTopic)) return;

            string resultTopic = tag.DestinationTopic.TrimEnd('/') + "/result";

            try
            {
                SendWriteResult(resultTopic, payload);
            }
            catch (Exception exPublish)
            {
                // A publish failure is logged but not rethrown, so HandleTagWrite's catch never
                // handles a second exception.
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "PublishWriteResult",
                    $"Failed to publish write result to '{resultTopic}': {exPublish.Message}");
            }
        }

        // ===========================
        // WRITE HELPER METHODS
        // ===========================

        /// <summary>
        /// Parse incoming MQTT payload to target data type
        /// </summary>
        protected virtual object ParseIncomingValue(string payload, OTDataType dataType)
        {
            payload = payload.Trim();

            switch (dataType)
            {
                case OTDataType.BOOL:
                    string lower = payload.ToLower();
                    if (lower == "true" || lower == "1") return true;
                    // Only true, false, 1 and 0 are accepted, ignoring case. "yes" and "on" are
                    // rejected.
                    if (lower == "false" || lower == "0") return false;
                    throw new ArgumentException($"Invalid value for BOOL: expected true/false/1/0, got '{payload}'");

                case OTDataType.INT8:
                    try { return sbyte.Parse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { throw new ArgumentException($"Invalid value for INT8: expected -128 to 127, got '{payload}'"); }
                    catch (OverflowException) { throw new ArgumentException($"Invalid value for INT8: expected -128 to 127, got '{payload}'"); }

                case OTDataType.UINT8:
                    try { return byte.Parse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { throw new ArgumentException($"Invalid value for UINT8: expected 0-255, got '{payload}'"); }
                    catch (OverflowException) { throw new ArgumentException($"Invalid value for UINT8: expected 0-255, got '{payload}'"); }

                case OTDataType.INT16:
                    try { return short.Parse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { throw new ArgumentException($"Invalid value for INT16: expected -32768 to 32767, got '{payload}'"); }
                    catch (OverflowException) { throw new ArgumentException($"Invalid value for INT16: expected -32768 to 32767, got '{payload}'"); }

                case OTDataType.UINT16:
                    try { return ushort.Parse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { throw new ArgumentException($"Invalid value for UINT16: expected 0-65535, got '{payload}'"); }
                    catch (OverflowException) { throw new ArgumentException($"Invalid value for UINT16: expected 0-65535, got '{payload}'"); }

                case OTDataType.INT32:
                    try { return int.Parse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { throw new ArgumentException($"Invalid value for INT32: expected numeric value, got '{payload}'"); }
                    catch (OverflowException) { throw new ArgumentException($"Invalid value for INT32: value out of range, got '{payload}'"); }

                case OTDataType.UINT32:
                    try { return uint.Parse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { throw new ArgumentException($"Invalid value for UINT32: expected 0 to 4294967295, got '{payload}'"); }
                    catch (OverflowException) { throw new ArgumentException($"Invalid value for UINT32: expected 0 to 4294967295, got '{payload}'"); }

                case OTDataType.INT64:
                    try { return long.Parse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { throw new ArgumentException($"Invalid value for INT64: expected numeric value, got '{payload}'"); }
                    catch (OverflowException) { throw new ArgumentException($"Invalid value for INT64: value out of range, got '{payload}'"); }

                case OTDataType.UINT64:
                    try { return ulong.Parse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { throw new ArgumentException($"Invalid value for UINT64: expected 0 to 18446744073709551615, got '{payload}'"); }
                    catch (OverflowException) { throw new ArgumentException($"Invalid value for UINT64: expected 0 to 18446744073709551615, got '{payload}'"); }

                case OTDataType.FLOAT:
                    // The float parse uses default number styles with the invariant culture, so
                    // "1.5e3" and "1,000" both parse; the latter gives 1000.
                    try { return float.Parse(payload, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { throw new ArgumentException($"Invalid value for FLOAT: expected numeric value, got '{payload}'"); }
                    catch (OverflowException) { throw new ArgumentException($"Invalid value for FLOAT: value out of range, got '{payload}'"); }

                case OTDataType.DOUBLE:
                    try { return double.Parse(payload, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { throw new ArgumentException($"Invalid value for DOUBLE: expected numeric value, got '{payload}'"); }
                    catch (OverflowException) { throw new ArgumentException($"Invalid value for DOUBLE: value out of range, got '{payload}'"); }

                case OTDataType.WORD:
                    // Hex parsing rejects a sign and any prefix not stripped above. Any failure,
                    // including overflow, becomes the same ArgumentException.
                    try { return ushort.Parse(NormalizeHexInput(payload), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture); }
                    catch { throw new ArgumentException($"Invalid value for WORD: expected hex (16#XXXX, 0xXXXX, or plain hex), got '{payload}'"); }

                case OTDataType.DWORD:
                    try { return uint.Parse(NormalizeHexInput(payload), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture); }
                    catch { throw new ArgumentException($"Invalid value for DWORD: expected hex (16#XXXX_XXXX, 0xXXXXXXXX, or plain hex), got '{payload}'"); }

                case OTDataType.LWORD:
                    try { return ulong.Parse(NormalizeHexInput(payload), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture); }
                    catch { throw new ArgumentException($"Invalid value for LWORD: expected hex (16#XXXX_XXXX_XXXX_XXXX, 0x..., or plain hex), got '{payload}'"); }

                case OTDataType.STRING:
                case OTDataType.CHAR:
                case OTDataType.WCHAR:
                case OTDataType.ARRAY:
                case OTDataType.STRUCT:
                    // String and non-standard types are returned as-is
                    return payload;

                case OTDataType.TIME:
                    // TIME: accept milliseconds (integer) or IEC T# format
                    if (payload.StartsWith("T#", StringComparison.OrdinalIgnoreCase))
                    {
                        // This accepts "T#500ms" or "T#5s"; seconds are converted to
                        // milliseconds, so "T#5s" gives 5000. Mixed units such as "T#1m30s" do not
                        // parse.
                        string tVal = payload.Substring(2);
                        int tScale = tVal.EndsWith("ms", StringComparison.OrdinalIgnoreCase) || !tVal.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? 1 : 1000;
                        tVal = tVal.TrimEnd('s', 'm');
                        try { return checked(int.Parse(tVal, System.Globalization.CultureInfo.InvariantCulture) * tScale); }
                        catch { throw new ArgumentException($"Invalid TIME value: '{payload}'"); }
                    }
                    try { return int.Parse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
                    catch { throw new ArgumentException($"Invalid value for TIME: expected milliseconds or T# format, got '{payload}'"); }

                case OTDataType.DATE:
                    try { return ushort.Parse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
                    catch { throw new ArgumentException($"Invalid value for DATE: expected numeric days value, got '{payload}'"); }

                case OTDataType.TOD:
                    // TOD: accept milliseconds (int) or HH:mm:ss string
                    if (payload.Contains(":"))
                    {
                        // TimeSpan parsing uses the current culture. The result is milliseconds
                        // since midnight: "01:00:00" gives 3600000.
                        if (TimeSpan.TryParse(payload, out var ts)) return (uint)ts.TotalMilliseconds;
                        throw new ArgumentException($"Invalid TOD value: expected HH:mm:ss format, got '{payload}'");
                    }
                    try { return uint.Parse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture); }
                    catch { throw new ArgumentException($"Invalid value for TOD: expected milliseconds or HH:mm:ss, got '{payload}'"); }

                // Types without a case are parsed as double and then encoded as a UInt16 by
                // ConvertValueToBytes.
                default:
                    try { return double.Parse(payload, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { throw new ArgumentException($"Invalid value for {dataType}: expected numeric value, got '{payload}'"); }
                    catch (OverflowException) { throw new ArgumentException($"Invalid value for {dataType}: value out of range, got '{payload}'"); }
            }
        }

        /// <summary>
        /// Normalize hex input from any IEC formatting convention:
        ///   "16#CAFE"        → "CAFE"   (IEC 61131-3 prefix)
        ///   "0xCAFE"         → "CAFE"   (C/C++ style)
        ///   "CAFE"           → "CAFE"   (plain hex passthrough)
        /// Underscores used as visual separators (e.g. CAFE_BABE) are stripped.
        /// </summary>
        private static string NormalizeHexInput(string input)
        {
            input = input.Trim();
            if (input.StartsWith("16#", StringComparison.OrdinalIgnoreCase))
                input = input.Substring(3);
            else if (input.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                input = input.Substring(2);
            // Underscore grouping is stripped after the prefix: "16#CAFE_BABE" becomes "CAFEBABE".
            return input.Replace("_", "");
        }

        /// <summary>
        /// Apply reverse scaling to convert engineered value to raw device value
        /// </summary>
        protected virtual double ApplyReverseScaling(object? engineeredValue, OTTag tag)
        {
            double engineered = Convert.ToDouble(engineeredValue);
            // This is the inverse of ApplyScaling: engineering 95 with Scaling 0.1 and Offset -5
            // gives raw 1000. The min and max limits are not inverted.
            return (engineered - tag.Offset) / tag.Scaling;
        }

        /// <summary>
        /// Convert string value to bytes based on TAG definition
        /// </summary>
        protected virtual byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            // Default: UTF-8 encoding, padded/truncated to TAG length if specified
            byte[] encoded = System.Text.Encoding.UTF8.GetBytes(value);
            // The byte length is fixed: shorter text is zero-padded, and longer text is cut at the
            // byte level, which can split a UTF-8 multi-byte character.
            int maxLength = tag.Length > 0 ? tag.Length : 256;
            
            if (encoded.Length > maxLength)
            {
                byte[] truncated = new byte[maxLength];
                Array.Copy(encoded, 0, truncated, 0, maxLength);
                return truncated;
            }
            else if (encoded.Length < maxLength)
            {
                byte[] padded = new byte[maxLength];
                Array.Copy(encoded, 0, padded, 0, encoded.Length);
                return padded;
            }
            
            return encoded;
        }

        /// <summary>The exact LWORD value of the tag write in progress on this thread.</summary>
        [ThreadStatic] private static ulong? _exactLWordWrite;

        /// <summary>
        /// Convert numeric value to bytes based on data type and endianness
        /// </summary>
        protected virtual byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            byte[] bytes = tag.DataType switch
            {
                OTDataType.BOOL => BitConverter.GetBytes(value != 0 ? true : false),
                OTDataType.INT8 => new byte[] { (byte)(sbyte)value },
                OTDataType.UINT8 => new byte[] { (byte)value },
                OTDataType.INT16 => BitConverter.GetBytes((short)value),
                OTDataType.UINT16 or OTDataType.WORD => BitConverter.GetBytes((ushort)value),
                OTDataType.INT32 => BitConverter.GetBytes((int)value),
                OTDataType.UINT32 or OTDataType.DWORD => BitConverter.GetBytes((uint)value),
                OTDataType.INT64 => BitConverter.GetBytes((long)value),
                OTDataType.UINT64 or OTDataType.LWORD => BitConverter.GetBytes(_exactLWordWrite ?? (ulong)value),
                OTDataType.FLOAT => BitConverter.GetBytes((float)value),
                OTDataType.DOUBLE => BitConverter.GetBytes(value),
                OTDataType.WCHAR => BitConverter.GetBytes((ushort)value),
                OTDataType.TIME => BitConverter.GetBytes((int)value),
                OTDataType.DATE => BitConverter.GetBytes((ushort)value),
                OTDataType.TOD => BitConverter.GetBytes((uint)value),
                _ => BitConverter.GetBytes((ushort)value) // DATETIME, ARRAY, ENUM, and remaining complex types
            };

            // Apply word order and endianness (big-endian = reverse on little-endian systems)
            return ApplyWriteByteOrder(bytes, tag);
        }

        /// <summary>
        /// Escapes a topic segment so it can sit inside a JSON string value.
        /// </summary>
        protected static string EscapeJsonSegment(string segment)
        {
            string quoted = JsonConvert.ToString(segment);
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Inverse of the read-side word and byte ordering in ParseTagValue.
        /// </summary>
        private static byte[] ApplyWriteByteOrder(byte[] bytes, OTTag tag)
        {
            if ((bytes.Length == 4 || bytes.Length == 8) && tag.WordOrder == WordOrder.LittleEndian)
            {
                byte[] swapped = new byte[bytes.Length];
                for (int w = 0; w < bytes.Length / 2; w++)
                {
                    Array.Copy(bytes, w * 2, swapped, bytes.Length - 2 - w * 2, 2);
                }
                bytes = swapped;
            }

            if (tag.ByteOrder == ByteOrder.BigEndian && BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }

        // ===========================
        // HELPER METHODS
        // ===========================

        // RECONNECTION STATE TRACKING
        // Connection-level failures observed since the last successful scan: bounded by
        // ConnectionLossThreshold (dead-connection detector) and reset for every new
        // connection epoch.
        private int _consecutiveConnectionFailures;

        /// <summary>
        /// Reset exponential backoff state after a successful connection
        /// </summary>
        private void ResetReconnectBackoff()
        {
            _consecutiveReconnectFailures = 0;
            _nextReconnectAllowedUtc = DateTime.MinValue;
            _reconnectExhausted = false;
        }

        /// <summary>
        /// Schedule the next reconnection attempt using the configured backoff
        /// </summary>
        private void ScheduleReconnectBackoff()
        {
            _consecutiveReconnectFailures++;

            // A positive MaxAttempts caps reconnection.
            if (_reconnectSettings.MaxAttempts > 0 && _consecutiveReconnectFailures >= _reconnectSettings.MaxAttempts)
            {
                _reconnectExhausted = true;
                Status.RecordDisconnected();
                return;
            }

            var delay = OtReconnectSettings.CalculateBackoffDelay(_consecutiveReconnectFailures, _reconnectSettings);
            _nextReconnectAllowedUtc = DateTime.UtcNow.Add(delay);
        }

        /// <summary>
        /// Attempt a single reconnection if allowed by backoff and AutoReconnect setting.
        /// Returns true when the connection is established.
        /// </summary>
        private async Task<bool> TryReconnectAsync(CancellationToken cancellationToken, bool disconnectFirst = false)
        {
            if (!_isRunning || cancellationToken.IsCancellationRequested)
                return false;

            // Reconnection stops for good once exhausted, or when AutoReconnect is off.
            if (!_reconnectSettings.AutoReconnect || _reconnectExhausted)
                return false;

            // An existing connection reports success without an attempt. Callers treat "already
            // connected" and "just reconnected" the same.
            if (_adapter.IsConnected)
                return true;

            // Honor the backoff window
            if (DateTime.UtcNow < _nextReconnectAllowedUtc)
                return false;

            // Single-flight: only one reconnect attempt at a time
            try
            {
                // This waits without a timeout for the gate. HandleConnectionFailureAsync holds it
                // only briefly, and the cancellation token lets stop abort the wait.
                await _reconnectGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            
            try
            {
                // Double-check under the gate
                if (!_isRunning || cancellationToken.IsCancellationRequested)
                    return false;
                // Another caller may have exhausted the attempts or reconnected while this one
                // waited. Every early check is repeated under the gate.
                if (!_reconnectSettings.AutoReconnect || _reconnectExhausted)
                    return false;
                if (_adapter.IsConnected)
                    return true;
                // The backoff is checked again under the gate, because a failure scheduled by
                // another caller may have pushed the window while this caller waited.
                if (DateTime.UtcNow < _nextReconnectAllowedUtc)
                    return false;

                // Reconnecting is recorded once per real attempt. Calls inside the backoff window
                // return earlier and record nothing.
                Status.RecordReconnecting();
                // Reconnect attempts are logged on the first, the second and every fifth failure
                // streak count.
                bool shouldLog = (_consecutiveReconnectFailures == 0 || _consecutiveReconnectFailures == 1 || _consecutiveReconnectFailures % 5 == 0);
                if (shouldLog)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "ReconnectionMonitor",
                        $"Route '{Name}': Connection lost detected. Attempting to reconnect to {_adapter.ProtocolName}...");
                }

                if (disconnectFirst)
                {
                    try
                    {
                        await _adapter.DisconnectAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        // Best effort
                    }
                }

                // Linking to _connectCts lets StopAsync abort a connect that is already in
                // progress, even when the caller's token stays live.
                using var connectLinked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _connectCts.Token);
                bool reconnected;
                try
                {
                    reconnected = await _adapter.ConnectAsync(connectLinked.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (Exception ex) when (_isRunning && !cancellationToken.IsCancellationRequested)
                {
                    // Scheduling the backoff can mark the route as exhausted and Disconnected.
                    // Later calls then return at the exhausted check.
                    ScheduleReconnectBackoff();

                    if (shouldLog)
                    {
                        // The remaining wait is computed after the backoff is scheduled, so the
                        // log shows the real delay.
                        double backoffSecondsExc = Math.Max(0, (_nextReconnectAllowedUtc - DateTime.UtcNow).TotalSeconds);
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "ReconnectionMonitor",
                            $"Route '{Name}': Reconnection attempt failed: {ex.Message}. Will retry in {backoffSecondsExc:F1} seconds.");
                    }

                    return false;
                }

                // A connect that finished after stop began is torn down, so a stopped route never
                // holds a live connection.
                if (!_isRunning || cancellationToken.IsCancellationRequested || connectLinked.Token.IsCancellationRequested)
                {
                    // Route lifecycle changed while the reconnect was in flight (stop/cancel):
                    // release the connection instead of resurrecting it.
                    if (reconnected)
                    {
                        try { await _adapter.DisconnectAsync().ConfigureAwait(false); } catch { }
                    }
                    return false;
                }

                if (reconnected)
                {
                    ResetReconnectBackoff();
                    Status.RecordConnected();

                    // Clear backoff and error caches to make the monitor responsive
                    _consecutiveErrors.Clear();
                    _nextAllowedReadTime.Clear();
                    _tagConsecutiveErrors.Clear();
                    _tagNextAllowedReadTime.Clear();

                    // Clear logged error flags so that if a new failure starts later, we log it again exactly once
                    _hasLoggedConnectionError.Clear();

                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "ReconnectionMonitor",
                        $"Route '{Name}': Successfully reconnected to {_adapter.ProtocolName} device");

                    // Scan re-establishment is the TAG poller's job.
                    return true;
                }

                // A connect that returned false counts as a failed attempt, just like one that
                // threw.
                ScheduleReconnectBackoff();
                if (_reconnectExhausted)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "ReconnectionMonitor",
                        $"Route '{Name}': Reconnection gave up after {_consecutiveReconnectFailures} failed attempts.");
                    // When attempts are exhausted, the route stays Disconnected and the monitor's
                    // later calls return early until a restart.
                    return false;
                }

                if (shouldLog)
                {
                    double backoffSecondsFalse = Math.Max(0, (_nextReconnectAllowedUtc - DateTime.UtcNow).TotalSeconds);
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "ReconnectionMonitor",
                        $"Route '{Name}': Reconnection returned false. Will retry in {backoffSecondsFalse:F1} seconds.");
                }
                return false;
            }
            finally
            {
                _reconnectGate.Release();
            }
        }

        /// <summary>
        /// Out-of-band reconnect for callers outside the poller (certificate changes):
        /// force a disconnect, then go through the normal single-flight reconnect path.
        /// </summary>
        protected async Task RequestCertificateReconnectAsync(CancellationToken cancellationToken = default)
        {
            if (!_isRunning)
                return;

            // disconnectFirst makes the adapter look disconnected, so the reconnect proceeds even
            // while the link was up. It still honours the backoff window and the exhausted state.
            await TryReconnectAsync(cancellationToken, disconnectFirst: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Stop a route with an explicit stop intent. OTStopMode.ClearRetainedTagValues
        /// clears the retained value on every configured source topic of this route
        /// (empty retained payload). Writable TAGs' destination topics are never touched.
        /// Plain StopAsync() keeps retained values.
        /// </summary>
        public async Task StopAsync(OTStopMode mode)
        {
            // This value must be set before awaiting the virtual StopAsync(). An override that
            // calls base.StopAsync() then still sees the mode through the ambient flow.
            s_stopMode.Value = mode;
            await StopAsync();
        }

        public virtual async Task StopAsync()
        {
            // A second StopAsync is a no-op because _isRunning is already false. Its stop mode,
            // including a request to clear retained values, is then ignored.
            if (!_isRunning)
                return;

            // The stop intent is read from an AsyncLocal set by StopAsync(OTStopMode). A plain
            // StopAsync() call from a flow that never set it reads null, and GetValueOrDefault
            // turns that into the default mode, which keeps retained values.
            bool clearRetained = s_stopMode.Value.GetValueOrDefault() == OTStopMode.ClearRetainedTagValues;

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "StopAsync",
                $"Stopping {_adapter.ProtocolName} route '{Name}'...");

            // Stop all tasks
            _isRunning = false;

            // The connect cancel comes before the timers are disposed, so a hanging ConnectAsync
            // in StartAsync or a reconnect stops at once.
            try { _connectCts.Cancel(); } catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "StopAsync",
                    $"Error cancelling connect: {ex.Message}");
            }

            // Cancel all scheduled timers
            int stoppedCount = _scheduledTimers.Count;
            foreach (var timer in _scheduledTimers.Values)
            {
                timer?.Dispose();
            }
            _scheduledTimers.Clear();
            
            if (stoppedCount > 0)
            {
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "StopAsync",
                    $"Disposed {stoppedCount} timer(s)");
            }

            // Cancelling this source after disposing the timers wakes the monitor and the fast
            // pollers from their delays.
            try { _cancellationTokenSource.Cancel(); } catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "StopAsync",
                    $"Error cancelling tasks: {ex.Message}");
            }

            try
            {
                // Briefly taking and releasing the gate waits up to 5 s for an in-flight reconnect
                // or tripwire. After a timeout, shutdown continues anyway.
                var acquired = await _reconnectGate.WaitAsync(ReconnectGateStopTimeoutMs);
                if (acquired)
                {
                    _reconnectGate.Release();
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "StopAsync",
                    $"Error waiting for reconnect gate: {ex.Message}");
            }

            // Mark the route as disconnected BEFORE closing the adapter: route stop is
            // authoritative for the published state.
            Status.RecordDisconnected();

            try
            {
                // The adapter is disconnected even if a reconnect timed out at the gate. A connect
                // that finishes later is torn down by the post-connect check in TryReconnectAsync.
                await _adapter.DisconnectAsync();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "StopAsync",
                    $"Adapter disconnected");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "StopAsync",
                    $"Error disconnecting adapter: {ex.Message}");
            }

            // Wait for the reconnection monitor to finish (bounded: a hung/orphaned task
            // must not stall shutdown forever)
            if (_reconnectionMonitorTask != null)
            {
                try
                {
                    // Task.Delay is not cancelled when the monitor wins the race, so its timer
                    // runs until the 10 s elapse.
                    var stopOutcome = await Task.WhenAny(_reconnectionMonitorTask, Task.Delay(ReconnectionMonitorStopTimeoutMs));
                    if (stopOutcome != _reconnectionMonitorTask)
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "StopAsync",
                            $"Reconnection monitor did not stop within timeout, continuing with shutdown");
                    }
                    else
                    {
                        // Success here means the monitor task finished, whether it ended normally
                        // or faulted.
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "StopAsync",
                            $"Reconnection monitor stopped successfully");
                    }
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "StopAsync",
                        $"Error waiting for reconnection monitor: {ex.Message}");
                }
            }

            // Drain the fast polling TAG workers. The wait is BOUNDED (100ms): a worker
            // finishing later self-terminates via the _isRunning check, and a hung
            // device read cannot stall shutdown.
            if (_fastPollingTasks.Count > 0)
            {
                try
                {
                    // The workers are snapshotted into an array, because the dictionary may still
                    // change while Task.WhenAll enumerates it.
                    var pollingTasks = _fastPollingTasks.Values.ToArray();
                    var drainAll = Task.WhenAll(pollingTasks);
                    // The drain is capped at 100 ms. A worker still running afterwards exits on
                    // its own _isRunning or token check.
                    await Task.WhenAny(drainAll, Task.Delay(DisconnectedFastPollDelayMs));
                }
                catch { }
                // The poller list is cleared even if some workers are still running, because they
                // exit on their own _isRunning check.
                _fastPollingTasks.Clear();
            }

            // Clear all backoff and error caches to make it safe for future restarts
            _consecutiveErrors.Clear();
            _nextAllowedReadTime.Clear();
            _tagConsecutiveErrors.Clear();
            _tagNextAllowedReadTime.Clear();
            _hasLoggedConnectionError.Clear();
            // The tripwire is reset together with the backoff caches, so a restarted route starts
            // from zero failures.
            System.Threading.Interlocked.Exchange(ref _consecutiveConnectionFailures, 0);

            // Clean up TAG-specific resources
            foreach (var mapping in _mappingTags)
            {
                // Every tag in every mapping is visited, but only source topics are cleared.
                // Writable tags only get a log line here; their event registrations stay in
                // _events.
                foreach (var tag in mapping.Value)
                {
                    // On the clear-retained stop mode, clear every source topic's retained value.
                    if (clearRetained && !string.IsNullOrEmpty(tag.SourceTopic))
                    {
                    try
                    {
                        // An empty retained payload removes the retained value for each source
                        // topic. This runs only in ClearRetainedTagValues mode, and only after
                        // polling has stopped, so no late value re-retains it.
                        TalroTix.Station.StationRuntime.SendPublishOfTopic(tag.SourceTopic, "", clientid: Name, retain: true);
                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "StopAsync",
                                $"Cleared topic '{tag.SourceTopic}' for tag '{tag.Name}'");
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OTRouteBase", "StopAsync",
                            $"Failed to clear topic for tag '{tag.Name}': {ex.Message}");
                        }
                    }
                    
                    // Cleanup writable TAG event registrations
                    if (tag.Writable)
                    {
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "StopAsync",
                            $"Cleaning up writable tag '{tag.Name}'");
                    }
                }
            }

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OTRouteBase", "StopAsync",
                $"{_adapter.ProtocolName} route '{Name}' stopped successfully");
        }

        private void ResetLifecycleCancellationSources()
        {
            // Sources are disposed and replaced only once cancelled, so tokens captured by
            // still-running tasks from before stay cancelled.
            if (_connectCts.IsCancellationRequested)
            {
                _connectCts.Dispose();
                _connectCts = new CancellationTokenSource();
            }

            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// Convert human-readable schedule strings to milliseconds:
        ///   "500 milliseconds" / "500 miliseconds" / "1 second"
        ///   "10 seconds"       / "2 minutes"       / "1 hour" / "1 day"
        /// Returns 0 when the schedule cannot be parsed.
        /// </summary>
        public static int ParseScheduleToMilliseconds(string? schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule)) return 0;

            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Exactly two tokens are required: "1 second" parses, while "1second" and "1 and a
            // half seconds" return 0.
            if (parts.Length != 2) return 0;

            // Negative amounts parse: "-5 seconds" gives -5000, which ExecuteTagPolling sends down
            // the fast path as 1 ms.
            if (!int.TryParse(parts[0], out int amount)) return 0;

            // The unit is compared without regard to case: "5 Seconds" parses. The spellings
            // "milisecond" and "miliseconds" are accepted as well.
            return parts[1].ToLowerInvariant() switch
            {
                "millisecond" or "miliseconds" or "milliseconds" or "milisecond" => amount,
                "second" or "seconds" => amount * 1000,
                "minute" or "minutes" => amount * 60 * 1000,
                "hour" or "hours" => amount * 3600 * 1000,
                "days" or "day" => amount * 86400 * 1000,
                _ => 0
            };
        }

        /// <summary>
        /// Add TAGs to a specific mapping for polling
        /// </summary>
        public void AddTagsToMapping(string mappingName, List<OTTag> tags)
        {
            // Tags registered here are used by StartAsync for polling and writes. Adding tags
            // after start has no effect until the next start.
            _mappingTags[mappingName] = tags;
        }

        /// <summary>
        /// Get TAGs for a specific mapping
        /// </summary>
        public List<OTTag>? GetTagsForMapping(string mappingName)
        {
            return _mappingTags.TryGetValue(mappingName, out var tags) ? tags : null;
        }

        /// <summary>
        /// Per-SCAN read outcome. Connection-level failures (the transport broke) are
        /// tallied and reported ONCE by FinishReadCycle instead of once per failing
        /// batch. Batch-level (non-transport) failures keep only the LAST error, and
        /// only when no connection-level failure overrides it. Backoff still lands
        /// per FAILED batch only, so one dead tag can never stall the mapping's
        /// polling period.
        /// </summary>
        private sealed class ReadCycleOutcome
        {
            /// <summary>
            /// ConnectionLevel only turns on during a pass. Once set, it decides the whole cycle's
            /// outcome in FinishReadCycle.
            /// </summary>
            public bool ConnectionLevel;
            public Exception? Error;
            public string? Address;
            /// <summary>
            /// A batch is in at most one of Ok or Failed per pass. Connection-aborted batches are
            /// in neither, so their per-batch backoff is unchanged.
            /// </summary>
            public readonly List<TagBatch> Ok = new();
            public readonly List<TagBatch> Failed = new();
        }
    }
}
