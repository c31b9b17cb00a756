using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// Sends route payload lines to Snowflake tables through the Snowpipe Streaming REST API. Rows are
    /// inserted over HTTPS and become queryable within seconds, without staging files.
    ///
    /// <see cref="EnqueueAsync"/> puts each row on a bounded queue. A single background task groups the
    /// rows per table into gzip NDJSON batches. It appends them to the table's default streaming pipe, or
    /// to the <c>ELASTIC</c> channel of a configured pipe.
    ///
    /// Authentication is key-pair only. A short-lived JWT is exchanged for a scoped ingest token, which is
    /// reused for up to 50 minutes. The ingest hostname is discovered once per run. Ingest statuses are
    /// handled as follows:
    /// - 401/403 refresh the scoped token, at most 3 times.
    /// - 408/429/499/5xx and a bare 404 are retried with exponential backoff plus jitter, until the
    ///   configured retry time runs out.
    /// - Any other client error drops the batch.
    ///
    /// Before a batch is sent, its rows are checked against the table's columns. A background monitor then
    /// reads the channel status to confirm stored rows and to report rows Snowflake rejected after
    /// accepting them.
    /// </summary>
    public sealed class SnowpipeStreamingClient : IAsyncDisposable
    {
        /// <summary>Snowpipe Streaming's body-size cap; the sender also splits bodies at this size.</summary>
        internal const int MaxBodyBytes = 4 * 1024 * 1024;

        /// <summary>
        /// Not used by the code shown here, which checks against MaxBodyBytes.
        /// </summary>
        internal const int MaxBatchBytes = 4 * 1024 * 1024;

        /// <summary>The channel used with a configured pipe and asked for its status.</summary>
        private const string ChannelName = "ELASTIC";

        /// <summary>Dropped and invalid rows are reported at most once every this long.</summary>
        private static readonly TimeSpan ReportInterval = TimeSpan.FromMinutes(1);

        /// <summary>The scoped ingest token is exchanged again after this age.</summary>
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(50);

        /// <summary>Compact serialized JWTs, masked out of error text before it is shown.</summary>
        private static readonly Regex Jwt = new(@"eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*", RegexOptions.Compiled);

        /// <summary>Long opaque blobs containing a digit, masked the same way.</summary>
        private static readonly Regex Opaque = new(@"(?=[A-Za-z0-9+/=_-]*[0-9])[A-Za-z0-9+/=_-]{32,}", RegexOptions.Compiled);

        private static readonly ProductInfoHeaderValue UserAgent =
            new("TalroTix", typeof(SnowpipeStreamingClient).Assembly.GetName().Version?.ToString() ?? "0");

        /// <summary>
        /// Reports are rate-limited across threads. The first call always reports. A caller that
        /// loses the compare-exchange race skips its report, so at most one report goes out per
        /// interval.
        /// </summary>
        private static bool ShouldReport(ref long lastTicks)
        {
            var now = Environment.TickCount64;
            var last = Interlocked.Read(ref lastTicks);
            if (last != 0 && now - last < (long)ReportInterval.TotalMilliseconds)
                return false;
            return Interlocked.CompareExchange(ref lastTicks, now, last) == last;
        }

        private readonly SnowpipeConfig _config;
        private readonly string _routeName;
        private readonly RouteStatus _status;
        private readonly HttpClient _http;

        /// <summary>Connection string view this client needs: account, user, control host and the key loader.</summary>
        private readonly string _account;
        private readonly string _user;
        private readonly string _controlHost;
        private readonly Func<RSA> _loadKey;

        private readonly string _database;
        private readonly string _schema;
        private readonly string? _role;

        private readonly Channel<PendingRow> _queue;
        private readonly CancellationTokenSource _stop = new();
        private Task? _loop;
        private volatile bool _stopping;

        /// <summary>Guards the scoped ingest token cache and the discovered ingest host.</summary>
        private readonly SemaphoreSlim _tokenLock = new(1, 1);
        private string? _ingestHost;
        private string? _scopedToken;
        private DateTime _scopedTokenAt;

        /// <summary>Table columns by qualified table name (<c>DB.SCHEMA.TABLE</c>), used to check rows before they are sent.</summary>
        private readonly Dictionary<string, TableSchema> _schemas = new(StringComparer.Ordinal);

        /// <summary>
        /// Per-table state behind the channel-status monitor. Snowflake rejects rows asynchronously: a wrong
        /// column name or a value that does not fit the column type comes back as <c>rows_error_count</c> on
        /// the channel status, while the row submission itself was answered 200.
        /// </summary>
        private sealed class ChannelWatch(string table)
        {
            public string Table { get; } = table;

            /// <summary>The cumulative counts Snowflake had reported for the channel before this run counted anything.</summary>
            public bool HasBaseline { get; set; }
            public long BaseInserted { get; set; }
            public long BaseErrors { get; set; }

            /// <summary>Rows this run sent to Snowflake against the channel.</summary>
            public long Sent { get; set; }

            /// <summary>Counts already observed for this run, relative to the baseline.</summary>
            public long SeenInserted { get; set; }
            public long SeenErrors { get; set; }

            /// <summary>When the last batch was sent; rows Snowflake has not reported within the confirmation timeout get logged.</summary>
            public DateTime LastSend { get; set; }

            /// <summary>Last channel status code reported; only changes are logged (ACTIVE/SUCCESS are the healthy values).</summary>
            public string? SeenCode { get; set; }

            /// <summary>Consecutive monitor reads that failed; reported once they reach <see cref="MaxStatusFailures"/>.</summary>
            public int Failures { get; set; }

            /// <summary>Baseline reads that failed; after <see cref="MaxStatusFailures"/> no baseline is taken before sending.</summary>
            public int BaselineFailures { get; set; }
            public bool FailureReported { get; set; }
        }

        /// <summary><see cref="ChannelWatch"/> by qualified table name (<c>DB.SCHEMA.TABLE</c>).</summary>
        private readonly Dictionary<string, ChannelWatch> _watches = new(StringComparer.Ordinal);
        private readonly object _watchLock = new();
        private readonly SemaphoreSlim _watchSignal = new(0, 1);
        private readonly CancellationTokenSource _monitorStop = new();
        private Task? _monitor;
        private long _rowsSent;
        private long _rowsRejected;
        private long _rowsConfirmed;
        private long _rowsFailed;
        private long _rowsDropped;
        private long _rowsInvalid;
        private long _lastDroppedReportTicks;
        private long _lastInvalidReportTicks;

        /// <summary>Channel status reads that fail this many times in a row are reported once and no longer polled until rows are sent again.</summary>
        private const int MaxStatusFailures = 3;

        /// <summary>Rows the streaming append call accepted.</summary>
        public long RowsSent => Interlocked.Read(ref _rowsSent);

        /// <summary>Rows given up on: refused, failed after retries, or left unsent when the route stopped.</summary>
        public long RowsFailed => Interlocked.Read(ref _rowsFailed);

        /// <summary>Rows the channel status reported as rejected after Snowflake accepted them (column names, types).</summary>
        public long RowsRejected => Interlocked.Read(ref _rowsRejected);

        /// <summary>Rows Snowflake confirmed stored, by their channel status.</summary>
        public long RowsConfirmed => Interlocked.Read(ref _rowsConfirmed);

        /// <summary>Rows <see cref="EnqueueAsync"/> shed because the queue was full or the route was stopping.</summary>
        public long RowsDropped => Interlocked.Read(ref _rowsDropped);

        /// <summary>Rows <see cref="EnqueueAsync"/> refused because they could not possibly be streamed; these never reach the queue and are not reported as failed rows.</summary>
        public long RowsInvalid => Interlocked.Read(ref _rowsInvalid);

        /// <summary>Base delay of the retry backoff; tests override it to stay fast.</summary>
        internal TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromMilliseconds(500);

        /// <summary>How long <see cref="StopAsync"/> waits for queued rows to be sent before abandoning them.</summary>
        internal TimeSpan StopDrainTimeout { get; set; } = TimeSpan.FromSeconds(8);

        /// <summary>Clock used for token lifetime; tests override it instead of waiting.</summary>
        internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        /// <summary>How often pending channels are asked for their status; tests override it to stay fast.</summary>
        internal TimeSpan StatusPollInterval { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>How long an accepted row may stay unreported before it is logged as unconfirmed; tests override it.</summary>
        internal TimeSpan ConfirmTimeout { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>How long a table's columns are kept before they are read again; tests override it.</summary>
        internal TimeSpan SchemaTtl { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>How often a table's columns may be asked about after a failed or forced lookup; tests override it.</summary>
        internal TimeSpan SchemaMinRefresh { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>Upper bound on one column-describe or baseline status call, so a reply that never comes cannot hold the queue; tests override it.</summary>
        internal TimeSpan CheckCallTimeout { get; set; } = TimeSpan.FromSeconds(15);

        public SnowpipeStreamingClient(SnowpipeConfig config, SnowflakeConfig snowflake, string routeName, RouteStatus status,
            HttpMessageHandler? handler = null, Func<RSA>? loadKey = null)
        {
            _config = config;
            _routeName = routeName;
            _status = status;

            var target = Resolve(config, snowflake);
            var cs = target.ConnectionSettings;
            (_account, _user, _controlHost, _database, _schema) = (target.Account, target.User, target.ControlHost, target.Database, target.Schema);
            _role = snowflake.Role?.Trim();
            _loadKey = loadKey ?? (() => LoadPrivateKey(cs));

            // A supplied handler is not disposed with the HttpClient, because it stays owned by
            // the caller.
            _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            _http.Timeout = TimeSpan.FromSeconds(60);

            // SingleReader matches the single send loop. Because producers use TryWrite, the Wait
            // mode never blocks them.
            _queue = Channel.CreateBounded<PendingRow>(new BoundedChannelOptions(config.QueueCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true
            });
        }

        /// <summary>Everything <see cref="Resolve"/> sorts out: the parsed connection settings, and each target's name with the route config taking precedence.</summary>
        internal sealed record Target(string Account, string User, string ControlHost, string Database, string Schema,
            Dictionary<string, string> ConnectionSettings);

        /// <summary>Connection settings and target, validated without touching the network.</summary>
        internal static Target Resolve(SnowpipeConfig config, SnowflakeConfig snowflake)
        {
            var cs = ParseConnectionString(snowflake.ConnectionString);
            var account = Required(cs, "account");
            var user = Required(cs, "user");
            var database = FirstNonEmpty(config.Database, snowflake.Database, cs.GetValueOrDefault("db"), cs.GetValueOrDefault("database"))
                ?? throw new ArgumentException("SNOWPIPE_CONFIG needs a DATABASE (in SNOWPIPE_CONFIG, SNOWFLAKE_CONFIG or db= in the connection string).");
            var schema = FirstNonEmpty(config.Schema, snowflake.Schema, cs.GetValueOrDefault("schema"))
                ?? throw new ArgumentException("SNOWPIPE_CONFIG needs a SCHEMA (in SNOWPIPE_CONFIG, SNOWFLAKE_CONFIG or schema= in the connection string).");
            if (string.IsNullOrWhiteSpace(cs.GetValueOrDefault("private_key_file")) && string.IsNullOrWhiteSpace(cs.GetValueOrDefault("private_key")))
                throw new ArgumentException("SNOWPIPE_CONFIG needs key-pair authentication: private_key_file= (or private_key=) in the connection string.");

            return new Target(account, user, ControlHost(account, cs.GetValueOrDefault("host")), database, schema, cs);
        }

        /// <summary>
        /// Loads the key <see cref="Resolve"/> points at far enough to know it imports, without waiting for the first row — a bad key is a deployment error.
        /// </summary>
        internal static void ValidatePrivateKey(SnowflakeConfig snowflake)
        {
            try
            {
                using var key = LoadPrivateKey(ParseConnectionString(snowflake.ConnectionString));
            }
            catch (ArgumentException ex) when (ex.Message.StartsWith("SNOWPIPE_CONFIG", StringComparison.Ordinal)) { throw; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or ArgumentException)
            {
                throw new ArgumentException($"SNOWPIPE_CONFIG could not read the private key ({ex.GetType().Name}): check private_key_file / private_key and private_key_pwd.");
            }
        }

        /// <summary>Starts the background send loop and the status monitor (idempotent). Rows enqueued before this are still sent.</summary>
        public void Start()
        {
            _loop ??= Task.Run(RunAsync);
            _monitor ??= Task.Run(MonitorAsync);
        }

        /// <summary>Queues one payload line (JSON object) for the streaming channel without waiting; rows that cannot be
        /// streamed or do not fit in the queue are counted and skipped.</summary>
        public ValueTask EnqueueAsync(string tableName, string payload, DateTime utcNow)
        {
            string row;
            bool autoTimestamp;
            try
            {
                // Table names are resolved here only so a malformed one is refused before it is
                // queued. The result is not used.
                ResolveTable(_database, _schema, tableName ?? string.Empty);
                var obj = ParsePayload(payload);
                // Whether the timestamp column is filled in here, so the column check does not count it as unknown.
                autoTimestamp = obj.Property("timestamp", StringComparison.OrdinalIgnoreCase) is null;
                row = BuildRow(obj, utcNow);
            }
            catch (Exception ex)
            {
                CountInvalid(tableName, $"{ex.GetType().Name}: {ex.Message}");
                return ValueTask.CompletedTask;
            }
            // The added 1 counts the newline that ends each NDJSON line. A row over the cap could
            // never be sent, so it is refused here rather than queued.
            var rowBytes = Encoding.UTF8.GetByteCount(row) + 1; // newline the NDJSON body adds
            if (rowBytes > MaxBodyBytes)
            {
                CountInvalid(tableName, $"the row is {rowBytes} bytes, more than one request can carry ({MaxBodyBytes} bytes)");
                return ValueTask.CompletedTask;
            }

            // TryWrite never waits. A full queue, or one completed by StopAsync, drops the row
            // instead of blocking the producer.
            if (!_queue.Writer.TryWrite(new PendingRow(tableName!, row, autoTimestamp)))
            {
                var dropped = Interlocked.Increment(ref _rowsDropped);
                var why = _stopping ? "the route is stopping"
                    : $"the queue is full ({_config.QueueCapacity} rows waiting; Snowflake is not keeping up or is unreachable)";
                if (ShouldReport(ref _lastDroppedReportTicks))
                {
                    var message = $"Route '{_routeName}': STORE IN rows dropped because {why}; {dropped} dropped so far";
                    _status.RecordOperationalIssue(message);
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "SnowpipeStreaming", "Enqueue", message);
                }
            }
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Counts a row <see cref="EnqueueAsync"/> cannot stream — a payload that is not a JSON object, a row
        /// longer than one request can carry, or a malformed table name — and reports it at most once per
        /// report interval. Counted apart from <see cref="RowsFailed"/>.
        /// </summary>
        private void CountInvalid(string? tableName, string reason)
        {
            var invalid = Interlocked.Increment(ref _rowsInvalid);
            if (ShouldReport(ref _lastInvalidReportTicks))
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "SnowpipeStreaming", "Enqueue",
                    $"Route '{_routeName}': a STORE IN row for '{tableName}' was not queued: {reason}; {invalid} invalid row(s) so far");
        }

        /// <summary>Stops taking new rows, waits for the queue to drain (bounded by <see cref="StopDrainTimeout"/>), then stops the status monitor.</summary>
        public async Task StopAsync()
        {
            // The flag is set before the writer completes, so a failed enqueue during shutdown is
            // reported as stopping rather than as a full queue.
            _stopping = true;
            _queue.Writer.TryComplete();
            if (_loop is null) return;

            // The wait for the loop to drain is bounded. After that the loop is cancelled, and
            // rows it still holds are counted as failed.
            var finished = await Task.WhenAny(_loop, Task.Delay(StopDrainTimeout)).ConfigureAwait(false);
            if (!ReferenceEquals(finished, _loop))
            {
                _stop.Cancel();
                try { await _loop.ConfigureAwait(false); }
                catch (OperationCanceledException) { /* abandoned */ }
            }

            await StopMonitorAsync().ConfigureAwait(false);
        }

        /// <summary>Stops the status monitor and reports rows still unconfirmed at shutdown.</summary>
        private async Task StopMonitorAsync()
        {
            if (_monitor is null) return;

            _monitorStop.Cancel();
            try { await Task.WhenAny(_monitor, Task.Delay(TimeSpan.FromSeconds(1))).ConfigureAwait(false); }
            catch (OperationCanceledException) { /* abandoned */ }

            long pending;
            lock (_watchLock)
                pending = _watches.Values.Sum(w => Math.Max(0, w.Sent - w.SeenInserted - w.SeenErrors));
            if (pending > 0)
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "SnowpipeStreaming", "Confirm",
                    $"Route '{_routeName}': stopped with {pending} accepted row(s) not yet confirmed as stored by Snowflake").ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            await StopAsync().ConfigureAwait(false);
            _http.Dispose();
            _stop.Dispose();
            _monitorStop.Dispose();
        }

        // --- The send loop ---------------------------------------------------------------------

        private async Task RunAsync()
        {
            var batches = new Dictionary<string, Batch>(StringComparer.Ordinal);
            var reader = _queue.Reader;
            var maxAge = TimeSpan.FromMilliseconds(_config.BatchMaxMs);
            var loopFailures = 0;
            while (true)
            {
                bool completed;
                try
                {
                    completed = await PumpAsync(batches, reader, maxAge).ConfigureAwait(false);
                    if (completed) break;
                    // The failure count resets after any pass that completes cleanly, so backoff
                    // only grows across consecutive loop errors.
                    loopFailures = 0;
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                    await FailUnsentAsync(batches, reader, "the route stopped before they were sent").ConfigureAwait(false);
                    return;
                }
                catch (Exception ex)
                {
                    // The loop must keep running: a faulted send loop would strand every producer waiting on
                    // the bounded queue. Batches in progress are counted as failed.
                    var reason = $"{ex.GetType().Name}: {ex.Message}";
                    foreach (var batch in batches.Values)
                        await FailAsync(batch, "-", $"send loop error: {reason}").ConfigureAwait(false);
                    batches.Clear();
                    _status.RecordOperationalIssue($"Snowpipe Streaming send loop error: {reason}");
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowpipeStreaming", "Run",
                        $"Route '{_routeName}': send loop error, resuming after a delay: {reason}").ConfigureAwait(false);
                    // The delay after a loop error grows with each consecutive error, so a
                    // repeating fault does not spin or flood the log.
                    try { await Task.Delay(RetryDelay(RetryBaseDelay, loopFailures++), _stop.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { await FailUnsentAsync(batches, reader, "the route stopped before they were sent").ConfigureAwait(false); return; }
                }
            }
        }

        /// <summary>One pass of the loop: send what hit the batch size/age limits, then wait. <c>true</c> once the queue has drained and completed.</summary>
        private async Task<bool> PumpAsync(Dictionary<string, Batch> batches, ChannelReader<PendingRow> reader, TimeSpan maxAge)
        {
            var completed = false;
            // The youngest batch's age sets the wait. With maxAge 1000 ms and ages of 300 ms and
            // 800 ms, the wait is 200 ms, when the older batch falls due. No batches means waiting
            // indefinitely for a row.
            var waitFor = batches.Count == 0 ? (TimeSpan?)null : batches.Values.Min(b => b.Age.Elapsed);
            var delay = waitFor is null ? Timeout.InfiniteTimeSpan : maxAge - waitFor.Value < TimeSpan.Zero ? TimeSpan.Zero : maxAge - waitFor.Value;

            using (var waitCts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
            {
                if (delay != Timeout.InfiniteTimeSpan) waitCts.CancelAfter(delay);
                // WaitToReadAsync returns false only once the writer has completed and the queue
                // is empty. That is the signal to flush everything and end the loop.
                try { completed = !await reader.WaitToReadAsync(waitCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
                { /* the age limit fired — any batches that came due are sent below */ }
            }
            // The age timer and a route stop both cancel the linked token. Only a stop is allowed
            // to leave the pass, here as an OperationCanceledException for RunAsync.
            _stop.Token.ThrowIfCancellationRequested();

            while (reader.TryRead(out var pending))
            {
                var target = TargetKey(pending.Table);
                if (!batches.TryGetValue(target, out var batch))
                    batches[target] = batch = new Batch(pending.Table);

                var rowBytes = Encoding.UTF8.GetByteCount(pending.Row) + 1; // newline the NDJSON body adds
                // A row that would push the batch over the body cap starts a new batch. The full
                // batch is sent after the new row is safely in place. An empty batch always takes
                // the row, so one oversized row still gets a batch of its own.
                if (batch.Rows.Count > 0 && batch.Bytes + rowBytes > MaxBodyBytes)
                {
                    var full = batch;
                    batches[target] = batch = new Batch(pending.Table);
                    batch.Add(pending.Row, rowBytes, pending.AutoTimestamp);
                    await SendAsync(full).ConfigureAwait(false);
                }
                else
                    batch.Add(pending.Row, rowBytes, pending.AutoTimestamp);

                if (batch.Rows.Count >= _config.BatchMaxRows)
                {
                    // The batch is removed before sending. If the send throws, the loop's failure
                    // handler does not count these rows a second time.
                    batches.Remove(target);
                    await SendAsync(batch).ConfigureAwait(false);
                }
            }

            // Batches that reached the age limit, or all of them once the queue has completed, are sent now.
            foreach (var target in batches.Keys.ToList())
            {
                var batch = batches[target];
                if (completed || batch.Age.Elapsed >= maxAge)
                {
                    batches.Remove(target);
                    await SendAsync(batch).ConfigureAwait(false);
                }
            }

            return completed;
        }

        /// <summary>Counts what is left behind when the loop is abandoned at shutdown.</summary>
        private async Task FailUnsentAsync(Dictionary<string, Batch> batches, ChannelReader<PendingRow> reader, string reason)
        {
            long count = batches.Values.Sum(b => b.Rows.Count);
            batches.Clear();
            while (reader.TryRead(out _)) count++;
            if (count == 0) return;

            Interlocked.Add(ref _rowsFailed, count);
            _status.RecordError(new Exception($"{count} row(s) not sent: {reason}"));
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowpipeStreaming", "Stop",
                $"Route '{_routeName}': {count} row(s) dropped because {reason}").ConfigureAwait(false);
        }

        private async Task SendAsync(Batch batch)
        {
            batch = await ValidateAsync(batch).ConfigureAwait(false);
            if (batch.Rows.Count == 0) return;

            // The byte count measures the uncompressed size, while the limit applies to the gzip
            // body. Splitting is therefore decided again on the compressed output.
            var parts = BuildBodies(batch.Rows, MaxBodyBytes);
            // A single part with a body is the common case and is sent as the batch it already is.
            if (parts.Count > 1 || parts[0].Body is null)
            {
                // The batch is bigger than Snowflake's body cap (one huge row, or rows whose compressed
                // form is not small enough): send the parts separately, and drop a row that still will
                // not fit on its own rather than retrying it forever.
                for (var i = 0; i < parts.Count; i++)
                {
                    var (rows, body) = parts[i];
                    var part = new Batch(batch.Table);
                    foreach (var row in rows) part.Add(row, Encoding.UTF8.GetByteCount(row) + 1);

                    if (body is null)
                        await FailAsync(part, "-", $"the row is over the {MaxBodyBytes}-byte request limit after compression").ConfigureAwait(false);
                    else
                        try { await SendBodyAsync(part, body).ConfigureAwait(false); } catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                        {
                            // On a stop, only the parts not yet attempted are added here. The part
                            // in flight was already counted by SendBodyAsync before it rethrew.
                            var unsent = parts.Skip(i + 1).Sum(p => p.Rows.Count);
                            if (unsent > 0) Interlocked.Add(ref _rowsFailed, unsent);
                            throw;
                        }
                }
                return;
            }

            await SendBodyAsync(batch, parts[0].Body!).ConfigureAwait(false);
        }

        /// <summary>
        /// Gzips a batch's rows (newline after each), splitting in halves until every part fits; a row that does
        /// not fit alone gets a null body. Exposed so the splitting can be unit-tested without the network.
        /// </summary>
        internal static List<(List<string> Rows, byte[]? Body)> BuildBodies(IReadOnlyList<string> rows, int limit)
        {
            var result = new List<(List<string>, byte[]?)>();
            void Build(List<string> part)
            {
                // A part whose gzip body is over the limit is halved and tried again. Example:
                // eight rows over the limit become 4 and 4, then 2 and 2 as needed. A single row
                // that still does not fit gets a null body.
                var body = Gzip(string.Concat(part.Select(r => r + "\n")));
                if (body.Length <= limit) result.Add((part, body));
                else if (part.Count == 1) result.Add((part, null));
                else
                {
                    var half = part.Count / 2;
                    Build(part.GetRange(0, half));
                    Build(part.GetRange(half, part.Count - half));
                }
            }
            Build(rows.ToList());
            return result;
        }

        private async Task SendBodyAsync(Batch batch, byte[] body)
        {
            // One request id is kept across every retry, and the retry count goes in the URL. The
            // server can then tell a retransmission of the same body from a new one.
            var requestId = Guid.NewGuid().ToString();
            var started = Stopwatch.StartNew();
            var authRetries = 0;
            var retry = 0;
            while (true) // bounded by the auth retries and by _config.MaxRetrySeconds below
            {
                string failure;
                try
                {
                    // After an auth failure the next pass forces a new token exchange. The first
                    // pass uses the cache.
                    var token = await GetScopedTokenAsync(refresh: authRetries > 0).ConfigureAwait(false);
                    // The baseline is read before the first rows are sent, so counts from earlier
                    // runs are not counted as this run's.
                    await EnsureBaselineAsync(batch.Table).ConfigureAwait(false);
                    var url = RowsUrl(_ingestHost!, _database, _schema, batch.Table, _config.Pipe, requestId, retry);
                    using var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    SnowflakeHeaders(request);
                    request.Content = new ByteArrayContent(body);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-ndjson");
                    request.Content.Headers.ContentEncoding.Add("gzip");

                    using var response = await _http.SendAsync(request, _stop.Token).ConfigureAwait(false);
                    var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        // Accepted; the status monitor reports whether the rows were stored or rejected.
                        Interlocked.Add(ref _rowsSent, batch.Rows.Count);
                        NoteSent(batch.Table, batch.Rows.Count);
                        _status.RecordSuccess();
                        await Logger.LogEventAsync(Logger.Level.Debug, Logger.Outcome.Success, "SnowpipeStreaming", "Append",
                            $"Route '{_routeName}': {batch.Rows.Count} row(s) to {batch.Table} ({body.Length} bytes, request {requestId}, retry {retry})").ConfigureAwait(false);
                        return;
                    }

                    failure = $"HTTP {(int)response.StatusCode}: {RedactBody(responseBody)}";
                    var kind = Classify(response.StatusCode, response.Content.Headers.ContentType?.MediaType, responseBody);
                    // Up to three auth failures force a token refresh without waiting. They do not
                    // consume retry time, but they do raise retry so the next URL shows a new
                    // attempt.
                    if (kind == FailureKind.Auth && authRetries < 3)
                    {
                        authRetries++; // another iteration refreshes the token
                        retry++;
                        continue;
                    }
                    if (kind != FailureKind.Retry)
                    {
                        await FailAsync(batch, requestId, failure).ConfigureAwait(false);
                        return;
                    }
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                    await FailAsync(batch, requestId, "route stopped before the batch was acknowledged").ConfigureAwait(false);
                    throw;
                }
                catch (HttpRequestException ex) when (IsPermanentSetupFailure(ex.StatusCode))
                {
                    await FailAsync(batch, requestId, ex.Message).ConfigureAwait(false);
                    return;
                }
                catch (ArgumentException ex) // a stored key that no longer imports is a deployment fix, not transient
                {
                    await FailAsync(batch, requestId, ex.Message).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex)
                {
                    failure = ex is HttpRequestException or TaskCanceledException or IOException ? ex.Message : $"{ex.GetType().Name}: {ex.Message}";
                }

                // The retry budget is measured from the first attempt, so one slow attempt uses it
                // up as well. The last failure is kept in the message.
                if (started.Elapsed >= TimeSpan.FromSeconds(_config.MaxRetrySeconds))
                {
                    await FailAsync(batch, requestId, $"gave up after {retry + 1} attempt(s): {failure}").ConfigureAwait(false);
                    return;
                }

                _status.RecordError(new Exception(failure));
                _status.RecordOperationalIssue($"Snowpipe Streaming is retrying: {failure}");
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "SnowpipeStreaming", "Append",
                    $"Route '{_routeName}': {batch.Rows.Count} row(s) to {batch.Table} not sent ({failure}); retry {retry + 1} (request {requestId})").ConfigureAwait(false);
                try { await Task.Delay(RetryDelay(RetryBaseDelay, retry), _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { await FailAsync(batch, requestId, $"route stopped while retrying: {failure}").ConfigureAwait(false); throw; }
                retry++;
            }
        }

        /// <summary>Counts a batch's rows as failed, records the error and logs it.</summary>
        private async Task FailAsync(Batch batch, string requestId, string failure)
        {
            Interlocked.Add(ref _rowsFailed, batch.Rows.Count);
            _status.RecordError(new Exception(failure));
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowpipeStreaming", "Append",
                $"Route '{_routeName}': {batch.Rows.Count} row(s) to {batch.Table} dropped{(requestId == "-" ? string.Empty : $" (request {requestId})")}: {failure}").ConfigureAwait(false);
        }

        // --- Ingest authentication -------------------------------------------------------------

        /// <summary>Returns a cached scoped ingest token, exchanging a fresh one once 50 minutes have passed. <paramref name="refresh"/> forces a new exchange (a 401/403 reply evicted the current token).</summary>
        private async Task<string> GetScopedTokenAsync(bool refresh)
        {
            await _tokenLock.WaitAsync(_stop.Token).ConfigureAwait(false);
            try
            {
                // A cached token is reused until it is TokenLifetime old, unless a refresh is
                // forced. All access happens under _tokenLock, so only one exchange runs at a
                // time.
                if (!refresh && _scopedToken is not null && UtcNow() - _scopedTokenAt < TokenLifetime)
                    return _scopedToken;

                string jwt;
                using (var key = _loadKey())
                    jwt = BuildJwt(key, _account, _user, UtcNow());

                HttpResponseMessage response;
                // The ingest host is discovered only once per client and then kept. A later auth
                // failure refreshes the token but never rediscovers the host.
                if (_ingestHost is null)
                {
                    using var discover = new HttpRequestMessage(HttpMethod.Get, $"https://{_controlHost}/v2/streaming/hostname");
                    discover.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
                    discover.Headers.Add("X-Snowflake-Authorization-Token-Type", "KEYPAIR_JWT");
                    SnowflakeHeaders(discover);
                    response = await _http.SendAsync(discover, _stop.Token).ConfigureAwait(false);
                    using (response)
                    {
                        var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                            throw new HttpRequestException($"ingest host discovery: HTTP {(int)response.StatusCode}: {RedactBody(responseBody)}", null, response.StatusCode);
                        _ingestHost = NormalizeIngestHost(responseBody);
                    }
                }

                using var exchange = new HttpRequestMessage(HttpMethod.Post, $"https://{_controlHost}/oauth/token");
                exchange.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
                SnowflakeHeaders(exchange);
                exchange.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                    ["scope"] = _ingestHost
                });
                response = await _http.SendAsync(exchange, _stop.Token).ConfigureAwait(false);
                using (response)
                {
                    var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"scoped token: HTTP {(int)response.StatusCode}: {RedactBody(responseBody)}", null, response.StatusCode);
                    _scopedToken = ParseToken(responseBody);
                    _scopedTokenAt = UtcNow();
                }
                return _scopedToken;
            }
            finally { _tokenLock.Release(); }
        }

        /// <summary>How a failed ingest status must be handled: refresh token, retry, or give up and drop the batch.</summary>
        internal enum FailureKind { Retry, Auth, Fatal }

        /// <summary>
        /// Classifies a failed ingest response: 401/403 are auth, 408/429/499/5xx are retried, a 404 is
        /// retried unless it carries a JSON error with a code or message, and other client errors mean the
        /// batch can never be streamed.
        /// </summary>
        internal static FailureKind Classify(HttpStatusCode status, string? mediaType, string body)
        {
            var code = (int)status;
            if (code is 401 or 403) return FailureKind.Auth;
            if (code is 408 or 429 or 499 or >= 500) return FailureKind.Retry;
            // A 400, 413, 422 and the like mean the batch itself is refused, so it is dropped.
            if (code != 404) return FailureKind.Fatal; // other client errors: the batch cannot be streamed
            // A 404 with no JSON body, or with JSON that has no code or message, is treated as a
            // transient routing miss and retried. A 404 that carries an explained error is final.
            if (mediaType is null || !mediaType.Contains("json", StringComparison.OrdinalIgnoreCase))
                return FailureKind.Retry;
            try
            {
                var obj = JObject.Parse(body);
                var hasMeaning = !string.IsNullOrEmpty((string?)obj["code"]) || !string.IsNullOrEmpty((string?)obj["message"]);
                return hasMeaning ? FailureKind.Fatal : FailureKind.Retry;
            }
            catch (JsonException) { return FailureKind.Retry; }
        }

        /// <summary>Exponential backoff with jitter: base delay doubled per attempt, 30-second ceiling, randomized between half and all of it so retries do not synchronise across clients.</summary>
        internal static TimeSpan RetryDelay(TimeSpan baseDelay, int retry)
        {
            // The exponent is capped at 10 and the result at 30 s. With a 500 ms base: retry 0
            // gives 250–500 ms, retry 3 gives 2–4 s, and retry 6 or more gives 15–30 s.
            var capped = Math.Min(baseDelay.TotalMilliseconds * Math.Pow(2, Math.Min(retry, 10)), 30_000);
            return TimeSpan.FromMilliseconds(capped / 2 + Random.Shared.NextDouble() * capped / 2);
        }

        // --- Rows, names and requests ----------------------------------------------------------

        /// <summary>Adds a <c>timestamp</c> of <paramref name="utcNow"/> when the row has none, and serializes it on one line.</summary>
        internal static string BuildRow(JObject row, DateTime utcNow)
        {
            // The check ignores case, so a payload with "Timestamp" keeps its own value and no
            // second column is added.
            if (row.Property("timestamp", StringComparison.OrdinalIgnoreCase) is null)
                row["timestamp"] = utcNow.ToString("O", CultureInfo.InvariantCulture);
            return row.ToString(Formatting.None);
        }

        internal static JObject ParsePayload(string payload) => SnowflakeClient.ParseRow(payload);

        /// <summary>The append URL: the table's default pipe, or the <c>ELASTIC</c> channel of a configured pipe.</summary>
        internal static string RowsUrl(string ingestHost, string database, string schema, string table, string? pipe, string requestId, int retryCount)
        {
            var (db, sc, tb) = ResolveTable(database, schema, table);
            var path = string.IsNullOrEmpty(pipe)
                ? $"tables/{Uri.EscapeDataString(tb)}/rows"
                : $"pipes/{Uri.EscapeDataString(Identifier(pipe))}/channels/{ChannelName}/rows";
            return $"https://{ingestHost}/v2/streaming/data/databases/{Uri.EscapeDataString(db)}/schemas/{Uri.EscapeDataString(sc)}/{path}" +
                   $"?requestId={Uri.EscapeDataString(requestId)}&retryCount={retryCount.ToString(CultureInfo.InvariantCulture)}";
        }

        /// <summary>Splits <c>TABLE</c>, <c>SCHEMA.TABLE</c> or <c>DB.SCHEMA.TABLE</c>, filling the missing parts from the defaults.</summary>
        internal static (string Database, string Schema, string Table) ResolveTable(string database, string schema, string table)
        {
            // An empty part, from a leading, trailing or doubled dot, is refused rather than
            // filled from the defaults. Note that a dot inside a quoted identifier still splits
            // the name.
            var parts = table.Split('.');
            if (parts.Any(string.IsNullOrWhiteSpace))
                throw new ArgumentException($"Table name '{table}' is not TABLE, SCHEMA.TABLE or DB.SCHEMA.TABLE.");
            return parts.Length switch
            {
                1 => (Identifier(database), Identifier(schema), Identifier(parts[0])),
                2 => (Identifier(database), Identifier(parts[0]), Identifier(parts[1])),
                3 => (Identifier(parts[0]), Identifier(parts[1]), Identifier(parts[2])),
                _ => throw new ArgumentException($"Table name '{table}' is not TABLE, SCHEMA.TABLE or DB.SCHEMA.TABLE.")
            };
        }

        /// <summary>Snowflake identifier rules: unquoted names are upper-cased, quoted names are kept as written.</summary>
        internal static string Identifier(string name)
        {
            name = name.Trim();
            // Only a name wrapped in double quotes keeps its case. Inside it, a doubled quote
            // stands for one quote, so "a""b" becomes a"b. Every other name is upper-cased.
            if (name.Length < 2 || name[0] != '"' || name[^1] != '"')
                return name.ToUpperInvariant();
            return name.Substring(1, name.Length - 2).Replace("\"\"", "\"");
        }

        /// <summary>Key-pair JWT for Snowflake: issuer carries the public key fingerprint, valid for 59 minutes.</summary>
        internal static string BuildJwt(RSA key, string account, string user, DateTime utcNow)
        {
            var qualifiedUser = JwtAccount(account) + "." + user.ToUpperInvariant();
            // The issuer carries the SHA-256 of the public key's SubjectPublicKeyInfo in base64.
            // It must match the fingerprint registered for the user.
            var fingerprint = "SHA256:" + Convert.ToBase64String(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
            var issuedAt = new DateTimeOffset(utcNow, TimeSpan.Zero).ToUnixTimeSeconds();
            var header = new JObject { ["alg"] = "RS256", ["typ"] = "JWT" };
            var claims = new JObject
            {
                ["iss"] = qualifiedUser + "." + fingerprint,
                ["sub"] = qualifiedUser,
                ["iat"] = issuedAt,
                ["exp"] = issuedAt + 3540
            };
            var unsigned = Base64Url(Encoding.UTF8.GetBytes(header.ToString(Formatting.None))) + "." +
                           Base64Url(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
            var signature = key.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return unsigned + "." + Base64Url(signature);
        }

        /// <summary>The account part of the JWT: the locator without region, unless it is a global account name.</summary>
        internal static string JwtAccount(string account)
        {
            var name = account.Trim();
            // Example: "xy12345.us-east-1" becomes "XY12345". A name containing ".global" is kept
            // whole.
            if (!name.Contains(".global", StringComparison.OrdinalIgnoreCase) && name.Contains('.'))
                name = name.Substring(0, name.IndexOf('.'));
            return name.ToUpperInvariant();
        }

        internal static string ControlHost(string account, string? host)
        {
            if (!string.IsNullOrWhiteSpace(host))
                return host.Trim();
            // Underscores become hyphens in the default host name, as a DNS name requires.
            return account.Trim().Replace('_', '-').ToLowerInvariant() + ".snowflakecomputing.com";
        }

        internal static string NormalizeIngestHost(string discovered)
        {
            // Discovery may answer with a quoted JSON string. The quotes are stripped and
            // underscores replaced so the host can be used in a URL.
            var host = discovered.Trim().Trim('"').Replace('_', '-');
            if (host.Length == 0)
                throw new HttpRequestException("ingest host discovery returned an empty host");
            return host;
        }

        /// <summary>The scoped token from the exchange reply: either a JSON object with <c>token</c>, or the bare token.</summary>
        internal static string ParseToken(string? text)
        {
            var trimmed = (text ?? string.Empty).Trim();
            if (trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                string? token;
                try
                {
                    var value = JObject.Parse(trimmed)["token"];
                    token = value is not null && value.Type == JTokenType.String ? (string?)value : null;
                }
                catch (JsonException)
                {
                    throw new HttpRequestException("scoped token: the reply is not valid JSON");
                }
                if (!string.IsNullOrEmpty(token))
                    return token;
                throw new HttpRequestException("scoped token: response has no 'token'");
            }
            if (trimmed.Length == 0)
                throw new HttpRequestException("scoped token: empty response");
            // A reply containing whitespace, angle brackets or quotes is rejected, so an HTML page
            // or error text is never used as a bearer token.
            if (trimmed.Any(c => char.IsWhiteSpace(c) || c is '<' or '>' or '"'))
                throw new HttpRequestException("scoped token: the reply is not a token");
            return trimmed;
        }

        internal static Dictionary<string, string> ParseConnectionString(string? connectionString)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (connectionString ?? string.Empty).Split(';'))
            {
                var eq = part.IndexOf('=');
                // Entries without '=' or with an empty key are skipped. Keys ignore case and a
                // later duplicate wins. Values keep any '=' after the first one.
                if (eq > 0)
                    settings[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            return settings;
        }

        internal static byte[] Gzip(string text)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        private static RSA LoadPrivateKey(Dictionary<string, string> cs)
        {
            string pem;
            if (cs.TryGetValue("private_key_file", out var file) && !string.IsNullOrWhiteSpace(file))
                pem = File.ReadAllText(file);
            else if (cs.TryGetValue("private_key", out var inline) && !string.IsNullOrWhiteSpace(inline))
                pem = inline;
            else
                throw new ArgumentException("SNOWPIPE_CONFIG needs key-pair authentication: private_key_file= (or private_key=) in the connection string.");

            var rsa = RSA.Create();
            try
            {
                // The encrypted PEM path is chosen by its header text. A missing password becomes
                // an empty one.
                if (pem.Contains("ENCRYPTED PRIVATE KEY", StringComparison.Ordinal))
                    rsa.ImportFromEncryptedPem(pem.AsSpan(), (cs.GetValueOrDefault("private_key_pwd") ?? string.Empty).AsSpan());
                else
                    rsa.ImportFromPem(pem.AsSpan());
                return rsa;
            }
            catch
            {
                // The key is disposed on any import failure, so a key that fails to import is
                // never left open.
                rsa.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Batches are keyed by each name part under Snowflake identifier rules: unquoted parts are
        /// upper-cased, while quoted parts keep their case, so quoted names that differ only in case
        /// get separate batches.
        /// </summary>
        private static string TargetKey(string table) => string.Join(".", table.Split('.').Select(Identifier));

        private static string Required(Dictionary<string, string> cs, string key)
        {
            if (!cs.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
                throw new ArgumentException($"SNOWPIPE_CONFIG needs '{key}=' in the SNOWFLAKE_CONFIG connection string.");
            return value;
        }

        private static string? FirstNonEmpty(params string?[] values)
            => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

        private static string Base64Url(byte[] bytes)
            => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>Shows only the <c>code</c> and <c>message</c> of an error body, masked; anything else is summarized by its size.</summary>
        internal static string RedactBody(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "(empty body)";
            try
            {
                if (JToken.Parse(text) is JObject obj)
                {
                    // Only string or integer codes and string messages are shown. Any other body
                    // is summarized by its size, so unknown fields never reach logs.
                    var code = obj["code"]?.Type is JTokenType.String or JTokenType.Integer ? obj["code"]!.ToString() : null;
                    var message = obj["message"]?.Type == JTokenType.String ? (string?)obj["message"] : null;
                    if (code is not null || message is not null)
                    {
                        var parts = new List<string>();
                        if (code is not null) parts.Add("code " + Mask(code, 40));
                        if (message is not null) parts.Add(Mask(message, 200));
                        return string.Join(": ", parts);
                    }
                }
            }
            catch (JsonException) { }
            return $"({Encoding.UTF8.GetByteCount(text)}-byte body not shown)";
        }

        private static string Mask(string value, int max)
        {
            var text = string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // JWTs are masked first, then long opaque runs that contain a digit. Collapsing
            // whitespace beforehand keeps a token from being split across lines and escaping the
            // patterns.
            text = Opaque.Replace(Jwt.Replace(text, "[redacted]"), "[redacted]");
            return text.Length <= max ? text : text.Substring(0, max) + "...";
        }

        internal static void SnowflakeHeaders(HttpRequestMessage request)
        {
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.UserAgent.Add(UserAgent);
        }

        /// <summary>Client errors other than 408/429 from discovery or the token exchange: retrying cannot fix them.</summary>
        internal static bool IsPermanentSetupFailure(HttpStatusCode? status)
            => status is { } code && (int)code >= 400 && (int)code < 500
               && code != HttpStatusCode.RequestTimeout && code != HttpStatusCode.TooManyRequests;

        // --- Column check ------------------------------------------------------------------------

        /// <summary>Drops rows naming columns the table does not have, or with values that cannot fit numeric columns, before they are sent.</summary>
        private async Task<Batch> ValidateAsync(Batch batch)
        {
            var schema = await GetSchemaAsync(batch.Table, forceRefresh: false).ConfigureAwait(false);
            if (schema is null) return batch;

            var qualified = QualifiedName(_database, _schema, batch.Table);
            var good = new Batch(batch.Table);
            Dictionary<string, Batch>? refused = null;
            var refreshed = false;
            for (var i = 0; i < batch.Rows.Count; i++)
            {
                var row = batch.Rows[i];
                var problem = CheckRow(schema, row, batch.AutoTimestamp[i], qualified, out var unknownColumn);
                // The columns are refreshed at most once per batch. Later rows naming unknown
                // columns are then judged against the refreshed set, so a batch of bad rows cannot
                // trigger one DESCRIBE per row.
                if (problem is not null && unknownColumn && !refreshed)
                {
                    // The column may have been added since the columns were read: read them once more.
                    refreshed = true;
                    var fresh = await GetSchemaAsync(batch.Table, forceRefresh: true).ConfigureAwait(false);
                    if (fresh is not null)
                    {
                        schema = fresh;
                        problem = CheckRow(schema, row, batch.AutoTimestamp[i], qualified, out _);
                    }
                }

                var rowBytes = Encoding.UTF8.GetByteCount(row) + 1;
                if (problem is null)
                    good.Add(row, rowBytes, batch.AutoTimestamp[i]);
                else
                {
                    // Refused rows are grouped by their exact problem text, so each distinct
                    // reason is logged once with its row count rather than once per row.
                    refused ??= new Dictionary<string, Batch>(StringComparer.Ordinal);
                    if (!refused.TryGetValue(problem, out var rejected))
                        refused[problem] = rejected = new Batch(batch.Table);
                    rejected.Add(row, rowBytes);
                }
            }

            // When every row passed, the original batch is returned. Its age and byte count are
            // kept as they were.
            if (refused is null) return batch;
            foreach (var (reason, rejected) in refused)
                await FailAsync(rejected, "-", reason).ConfigureAwait(false);
            return good;
        }

        /// <summary>What is wrong with a row against the table's columns, or <c>null</c>; <paramref name="unknownColumn"/> tells whether a column is missing.</summary>
        internal static string? CheckRow(IReadOnlyDictionary<string, string> columns, string row, bool autoTimestamp, string table, out bool unknownColumn)
        {
            unknownColumn = false;
            var unknown = new List<string>();
            var mismatched = new List<string>();
            foreach (var property in ParsePayload(row).Properties())
            {
                if (!columns.TryGetValue(property.Name, out var columnType))
                {
                    // Only a timestamp column that this client added may be missing from the
                    // table. A timestamp the payload brought itself must exist like any other
                    // column.
                    if (!autoTimestamp || !property.Name.Equals("timestamp", StringComparison.OrdinalIgnoreCase))
                        unknown.Add(Shown(property.Name));
                }
                else
                {
                    var mismatch = TypeMismatch(columnType, property.Value);
                    if (mismatch is not null)
                        mismatched.Add($"column '{Shown(property.Name)}' is {columnType} but the value is {mismatch}");
                }
            }

            if (unknown.Count == 0 && mismatched.Count == 0) return null;
            unknownColumn = unknown.Count > 0;
            var problems = new List<string>();
            if (unknown.Count > 0)
                problems.Add($"column{(unknown.Count > 1 ? "s" : string.Empty)} {string.Join(", ", unknown.Select(c => "'" + c + "'"))} {(unknown.Count > 1 ? "do" : "does")} not exist in {table}");
            problems.AddRange(mismatched);
            return string.Join("; ", problems);
        }

        /// <summary>
        /// The caller passes only a schema whose Columns are set.
        /// </summary>
        private static string? CheckRow(TableSchema schema, string row, bool autoTimestamp, string table, out bool unknownColumn)
            => CheckRow(schema.Columns!, row, autoTimestamp, table, out unknownColumn);

        /// <summary>Why a value cannot go into a numeric column, or <c>null</c>; other column types are left to Snowflake.</summary>
        internal static string? TypeMismatch(string? columnType, JToken value)
        {
            // Only NUMBER and FLOAT columns are checked. A null schema type, or any other type, is
            // left for Snowflake to accept or reject.
            if (columnType is null || (!columnType.StartsWith("NUMBER", StringComparison.Ordinal) && !columnType.StartsWith("FLOAT", StringComparison.Ordinal)))
                return null;
            switch (value.Type)
            {
                case JTokenType.Object:
                    return "an object";
                case JTokenType.Array:
                    return "an array";
                case JTokenType.String:
                    var text = ((string?)value ?? string.Empty).Trim();
                    // Empty or blank text is let through, as are numbers written as text in either
                    // double or decimal form. Example: "1e3" and "12345678901234567890.5" both
                    // pass, and "abc" is refused.
                    if (text.Length == 0
                        || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                        || decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        return null;
                    return "text that is not a number";
                default:
                    return null;
            }
        }

        private static string Shown(string name) => name.Length <= 100 ? name : name.Substring(0, 100) + "...";

        private static string QualifiedName(string database, string schema, string table)
        {
            var (db, sc, tb) = ResolveTable(database, schema, table);
            return $"{db}.{sc}.{tb}";
        }

        private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

        /// <summary>The table's columns, cached for <see cref="SchemaTtl"/>; <c>null</c> when they cannot be read, so rows are sent unchecked.</summary>
        private async Task<TableSchema?> GetSchemaAsync(string table, bool forceRefresh)
        {
            string db, sc, tb;
            try { (db, sc, tb) = ResolveTable(_database, _schema, table); }
            catch (ArgumentException) { return null; }

            var key = $"{db}.{sc}.{tb}";
            var now = UtcNow();
            TableSchema entry;
            lock (_watchLock)
            {
                if (!_schemas.TryGetValue(key, out var found))
                    _schemas[key] = found = new TableSchema();
                entry = found;

                // A fetch is due in these cases: the first time; after a failure, once
                // SchemaMinRefresh has passed; when the cached columns are older than SchemaTtl;
                // or when forced, but no more often than SchemaMinRefresh. This rate limit stops a
                // stream of rows naming an unknown column from issuing a DESCRIBE for every row.
                var due = entry.AttemptedAt == default
                    || (entry.Columns is null && now - entry.AttemptedAt >= SchemaMinRefresh)
                    || (entry.Columns is not null && now - entry.FetchedAt >= SchemaTtl)
                    || (forceRefresh && now - entry.AttemptedAt >= SchemaMinRefresh);
                if (!due)
                    return entry.Columns is null ? null : entry;
                // The attempt time is stamped inside the lock, before the network call. Concurrent
                // callers then see no fetch as due, and only one DESCRIBE runs for the table at a
                // time.
                entry.AttemptedAt = now;
            }

            try
            {
                var columns = await FetchColumnsAsync(db, sc, tb).ConfigureAwait(false);
                lock (_watchLock)
                {
                    entry.Columns = columns;
                    entry.FetchedAt = now;
                    entry.FailureReported = false;
                }
                return entry;
            }
            catch (Exception ex)
            {
                bool report;
                lock (_watchLock)
                {
                    // A failure is logged only once until a fetch succeeds again, which clears the
                    // flag.
                    report = !entry.FailureReported;
                    entry.FailureReported = true;
                }
                if (report)
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "SnowpipeStreaming", "Schema",
                        $"Route '{_routeName}': could not read the columns of {key} ({(ex is HttpRequestException ? ex.Message : ex.GetType().Name)}); " +
                        "rows are sent without checking their columns, and rows Snowflake rejects are still reported from the channel status").ConfigureAwait(false);
                // A failed refresh keeps the columns fetched earlier, if there are any. Rows are
                // sent unchecked only when no columns have ever been read.
                lock (_watchLock)
                    return entry.Columns is null ? null : entry;
            }
        }

        /// <summary>Runs <c>DESCRIBE TABLE</c> through the SQL API, bounded by <see cref="CheckCallTimeout"/>.</summary>
        private async Task<Dictionary<string, string>> FetchColumnsAsync(string db, string sc, string tb)
        {
            string jwt;
            using (var key = _loadKey())
                jwt = BuildJwt(key, _account, _user, UtcNow());

            var statement = new JObject
            {
                ["statement"] = $"DESCRIBE TABLE {Quote(db)}.{Quote(sc)}.{Quote(tb)}",
                ["timeout"] = 30
            };
            if (!string.IsNullOrEmpty(_role))
                statement["role"] = _role;

            using var request = new HttpRequestMessage(HttpMethod.Post, $"https://{_controlHost}/api/v2/statements");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            request.Headers.Add("X-Snowflake-Authorization-Token-Type", "KEYPAIR_JWT");
            SnowflakeHeaders(request);
            request.Content = new StringContent(statement.ToString(Formatting.None), Encoding.UTF8, "application/json");

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            timeout.CancelAfter(CheckCallTimeout);
            HttpResponseMessage sent;
            try { sent = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
            {
                // A timeout of this call becomes an HttpRequestException, so GetSchemaAsync
                // reports it as a failed read. A route stop still surfaces as a cancellation.
                throw new HttpRequestException($"DESCRIBE TABLE: no reply within {CheckCallTimeout.TotalSeconds:0} s");
            }

            using var response = sent;
            var body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"DESCRIBE TABLE: HTTP {(int)response.StatusCode}: {RedactBody(body)}", null, response.StatusCode);
            return ParseDescribe(body);
        }

        /// <summary>Column name to upper-cased type from a SQL API <c>DESCRIBE TABLE</c> reply.</summary>
        internal static Dictionary<string, string> ParseDescribe(string json)
        {
            JObject root;
            try { root = JObject.Parse(json); }
            catch (JsonException) { throw new FormatException("the DESCRIBE TABLE reply is not JSON"); }

            var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root["data"] is JArray data)
            {
                foreach (var entry in data.OfType<JArray>())
                {
                    // Each data row is an array whose first element is the name and whose second
                    // is the type. Entries without a string name are skipped, and a missing type
                    // becomes an empty string.
                    var name = entry.Count > 0 && entry[0].Type == JTokenType.String ? (string?)entry[0] : null;
                    if (!string.IsNullOrEmpty(name))
                        columns[name] = (entry.Count > 1 && entry[1].Type == JTokenType.String ? (string?)entry[1] ?? string.Empty : string.Empty).ToUpperInvariant();
                }
            }
            // An empty column list would refuse every row as unknown, so it is treated as a failed
            // read instead.
            if (columns.Count == 0)
                throw new FormatException("the DESCRIBE TABLE reply has no columns");
            return columns;
        }

        // --- Channel status monitor --------------------------------------------------------------

        private static bool IsPending(ChannelWatch w)
        {
            // A channel whose reads keep failing is not polled again until NoteSent resets
            // Failures. Without a baseline, any sent row counts as pending.
            if (w.Failures >= MaxStatusFailures) return false;
            return w.HasBaseline ? w.Sent > w.SeenInserted + w.SeenErrors : w.Sent > 0;
        }

        private ChannelWatch WatchFor(string table)
        {
            var qualified = QualifiedName(_database, _schema, table);
            lock (_watchLock)
            {
                if (!_watches.TryGetValue(qualified, out var watch))
                    _watches[qualified] = watch = new ChannelWatch(table);
                return watch;
            }
        }

        /// <summary>Reads the channel's counts before this run's first rows are sent, so rows sent earlier are not counted.</summary>
        private async Task EnsureBaselineAsync(string table)
        {
            var watch = WatchFor(table);
            lock (_watchLock)
            {
                // The baseline is read at most once per table. After repeated failures it is no
                // longer attempted, so no send pays the CheckCallTimeout cost again.
                if (watch.HasBaseline || watch.BaselineFailures >= MaxStatusFailures)
                    return;
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            timeout.CancelAfter(CheckCallTimeout);
            ChannelStatus status;
            try
            {
                status = await FetchChannelStatusAsync(table, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !_stop.IsCancellationRequested)
            {
                lock (_watchLock)
                    watch.BaselineFailures++;
                return;
            }

            lock (_watchLock)
            {
                // Another caller may have set the baseline while this read was in flight. The
                // first one wins, so a later and larger reading cannot hide rows that were already
                // sent.
                if (watch.HasBaseline) return;
                watch.BaseInserted = status.Inserted;
                watch.BaseErrors = status.Errors;
                watch.HasBaseline = true;
            }
        }

        private void NoteSent(string table, int rows)
        {
            var watch = WatchFor(table);
            lock (_watchLock)
            {
                watch.Sent += rows;
                watch.LastSend = UtcNow();
                watch.Failures = 0;
            }
            // The semaphore's maximum count is 1. Extra releases while the monitor is already
            // signalled throw SemaphoreFullException and are ignored, so any number of sends
            // collapse into one wake-up.
            try { _watchSignal.Release(); }
            catch (SemaphoreFullException) { }
        }

        private async Task<ChannelStatus> FetchChannelStatusAsync(string table, CancellationToken cancellationToken)
        {
            var (db, sc, tb) = ResolveTable(_database, _schema, table);
            // Without a configured pipe rows go through the table's default pipe, TABLE-STREAMING.
            var pipe = string.IsNullOrEmpty(_config.Pipe) ? tb + "-STREAMING" : Identifier(_config.Pipe);
            var refresh = false;
            for (var attempt = 0; ; attempt++)
            {
                var token = await GetScopedTokenAsync(refresh).ConfigureAwait(false);
                var url = $"https://{_ingestHost}/v2/streaming/databases/{Uri.EscapeDataString(db)}/schemas/{Uri.EscapeDataString(sc)}/pipes/{Uri.EscapeDataString(pipe)}:bulk-channel-status";
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                SnowflakeHeaders(request);
                request.Content = new StringContent(new JObject { ["channel_names"] = new JArray(ChannelName) }.ToString(Formatting.None), Encoding.UTF8, "application/json");

                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return ParseChannelStatus(body, ChannelName);
                // A 404 means the channel does not exist yet. It is treated as all-zero counts
                // rather than as a failed read.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return new ChannelStatus(false, null, 0, 0, 0, null);
                // The token is refreshed and the call retried only once. A second 401/403 is
                // thrown as a read failure.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden && attempt == 0)
                {
                    refresh = true;
                    continue;
                }
                throw new HttpRequestException($"channel status: HTTP {(int)response.StatusCode}: {RedactBody(body)}", null, response.StatusCode);
            }
        }

        internal static ChannelStatus ParseChannelStatus(string json, string channel)
        {
            JObject root;
            try { root = JObject.Parse(json); }
            catch (JsonException) { throw new HttpRequestException("channel status: the reply is not valid JSON"); }

            if (root["channel_statuses"] is not JObject statuses || statuses[channel] is not JObject status)
                return new ChannelStatus(false, null, 0, 0, 0, null);

            long Count(string name) => status[name]?.Type == JTokenType.Integer ? (long)status[name]! : 0;

            var code = status["channel_status_code"]?.Type == JTokenType.String ? (string?)status["channel_status_code"] : null;
            var lastError = status["last_error_message"]?.Type == JTokenType.String ? (string?)status["last_error_message"] : null;
            return new ChannelStatus(true, code, Count("rows_inserted"), Count("rows_parsed"), Count("rows_error_count"), lastError);
        }

        /// <summary>Polls the status of channels with unconfirmed rows; sleeps while nothing is pending.</summary>
        private async Task MonitorAsync()
        {
            var cancellationToken = _monitorStop.Token;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    bool pending;
                    lock (_watchLock)
                        pending = _watches.Values.Any(IsPending);
                    // When nothing is pending, the monitor sleeps until a send signals it rather
                    // than polling in a loop. The fixed delay that follows gives Snowflake time to
                    // report the new rows.
                    if (!pending)
                        await _watchSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
                    await Task.Delay(StatusPollInterval, cancellationToken).ConfigureAwait(false);
                    await PollAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowpipeStreaming", "Confirm",
                    $"Route '{_routeName}': the row confirmation loop stopped: {ex.GetType().Name}: {ex.Message}").ConfigureAwait(false);
            }
        }

        private async Task PollAsync(CancellationToken cancellationToken)
        {
            List<ChannelWatch> pending;
            lock (_watchLock)
                pending = _watches.Values.Where(IsPending).ToList();

            foreach (var watch in pending)
            {
                ChannelStatus status;
                try
                {
                    status = await FetchChannelStatusAsync(watch.Table, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    await StatusReadFailedAsync(watch, ex).ConfigureAwait(false);
                    continue;
                }
                await ApplyStatusAsync(watch, status).ConfigureAwait(false);
            }
        }

        private async Task StatusReadFailedAsync(ChannelWatch watch, Exception ex)
        {
            bool report;
            lock (_watchLock)
            {
                watch.Failures++;
                report = watch.Failures >= MaxStatusFailures && !watch.FailureReported;
                if (report)
                    watch.FailureReported = true;
            }
            if (report)
            {
                var reason = ex is HttpRequestException ? ex.Message : ex.GetType().Name;
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "SnowpipeStreaming", "Confirm",
                    $"Route '{_routeName}': cannot read the channel status for {watch.Table} ({reason}); rows Snowflake rejects after accepting them are not reported until it can be read").ConfigureAwait(false);
            }
        }

        private async Task ApplyStatusAsync(ChannelWatch watch, ChannelStatus status)
        {
            long confirmed;
            long rejected;
            long unconfirmed = 0;
            string? codeChange = null;
            lock (_watchLock)
            {
                watch.Failures = 0;
                watch.FailureReported = false;
                // There was no baseline before the first send, because the baseline read failed or
                // was skipped. The status read now becomes the baseline, and Sent is cleared so
                // the outstanding count starts from zero. Rows sent before this read are therefore
                // never confirmed or logged as unconfirmed.
                if (!watch.HasBaseline)
                {
                    watch.BaseInserted = status.Inserted;
                    watch.BaseErrors = status.Errors;
                    watch.Sent = 0;
                    watch.HasBaseline = true;
                }

                var inserted = status.Inserted - watch.BaseInserted;
                var errors = status.Errors - watch.BaseErrors;
                // A reading lower than what was already seen means the channel's cumulative counts
                // were reset. Re-baselining at the current values keeps confirmed and rejected
                // from going negative, and rows already counted are not counted twice.
                if (inserted < watch.SeenInserted || errors < watch.SeenErrors)
                {
                    // The counters went backwards: count from the values reported now.
                    watch.BaseInserted = status.Inserted;
                    watch.BaseErrors = status.Errors;
                    watch.SeenInserted = watch.SeenErrors = 0;
                    inserted = errors = 0;
                }

                // Only the increase since the last poll is added to the totals, so the same rows
                // are never counted twice. Example: a baseline of 1000 and a current value of 1050
                // with 40 already seen gives 10 newly confirmed.
                confirmed = inserted - watch.SeenInserted;
                rejected = errors - watch.SeenErrors;
                watch.SeenInserted = inserted;
                watch.SeenErrors = errors;

                if (status.Code is not null && !string.Equals(status.Code, watch.SeenCode, StringComparison.Ordinal))
                {
                    // ACTIVE and SUCCESS are recorded silently. Any other new code is reported
                    // once, when it first appears.
                    if (!status.Code.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase) && !status.Code.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase))
                        codeChange = status.Code;
                    watch.SeenCode = status.Code;
                }

                // These are rows Snowflake has neither stored nor rejected. Once the last send is
                // older than ConfirmTimeout, they are logged once and written off by lowering
                // Sent. Example: Sent 100, inserted 90, errors 4 gives 6 unconfirmed, and Sent
                // becomes 94.
                var outstanding = watch.Sent - inserted - errors;
                if (outstanding > 0 && UtcNow() - watch.LastSend >= ConfirmTimeout)
                {
                    unconfirmed = outstanding;
                    watch.Sent = inserted + errors;
                }
            }

            if (confirmed > 0)
                Interlocked.Add(ref _rowsConfirmed, confirmed);

            if (rejected > 0)
            {
                Interlocked.Add(ref _rowsRejected, rejected);
                var detail = string.IsNullOrWhiteSpace(status.LastErrorMessage)
                    ? "Snowflake gives no detail for these rows; the usual cause is a value that does not fit its column type (turn on ERROR_LOGGING for the table, or read SNOWPIPE_STREAMING_CHANNEL_HISTORY, to see which)"
                    : Mask(status.LastErrorMessage, 200);
                var message = $"Snowflake accepted and then rejected {rejected} row(s) for {watch.Table} (rows_error_count {status.Errors}): {detail}";
                _status.RecordError(new Exception(message));
                _status.RecordOperationalIssue(message);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowpipeStreaming", "Confirm",
                    $"Route '{_routeName}': {message}").ConfigureAwait(false);
            }

            if (codeChange is not null)
            {
                var message = $"the Snowpipe Streaming channel for {watch.Table} reports status {Mask(codeChange, 40)}; rows sent to it may not be stored until the route is restarted";
                _status.RecordError(new Exception(message));
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SnowpipeStreaming", "Confirm",
                    $"Route '{_routeName}': {message}").ConfigureAwait(false);
            }

            if (unconfirmed > 0)
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "SnowpipeStreaming", "Confirm",
                    $"Route '{_routeName}': {unconfirmed} row(s) for {watch.Table} were accepted but Snowflake has not reported them stored or rejected after {ConfirmTimeout.TotalSeconds:0} s").ConfigureAwait(false);
        }

        // --- Nested types ------------------------------------------------------------------------

        private readonly record struct PendingRow(string Table, string Row, bool AutoTimestamp);

        private sealed class Batch
        {
            public Batch(string table)
            {
                Table = table;
            }

            public List<string> Rows { get; } = new();

            /// <summary>Per row, whether the timestamp column was filled in by this client.</summary>
            public List<bool> AutoTimestamp { get; } = new();

            public Stopwatch Age { get; } = Stopwatch.StartNew();

            public string Table { get; }

            public int Bytes { get; private set; }

            public void Add(string row, int bytes, bool autoTimestamp = false)
            {
                Rows.Add(row);
                AutoTimestamp.Add(autoTimestamp);
                Bytes += bytes;
            }
        }

        private sealed class TableSchema
        {
            public Dictionary<string, string>? Columns { get; set; }
            public DateTime FetchedAt { get; set; }
            public DateTime AttemptedAt { get; set; }
            public bool FailureReported { get; set; }
        }

        internal sealed record ChannelStatus(bool Exists, string? Code, long Inserted, long Parsed, long Errors, string? LastErrorMessage);
    }
}
