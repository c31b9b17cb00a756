using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using TalroTix.Station;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.OT;

/// <summary>
/// EtherNet/IP (CIP) protocol adapter implementation
/// Implements full EtherNet/IP with TCP socket connection, session management, and CIP message handling
/// </summary>
public class EthernetIPAdapter : IOTAdapter
{
    private readonly EthernetIPConfig _config;
    private TcpClient? _tcpClient;
    private NetworkStream? _stream;
    private bool _isConnected;
    private uint _sessionHandle;
    private readonly string _routeName;

    /// <summary>
    /// Monotonically increasing source of the 8-byte Sender Context. Each new value pairs a
    /// request with its reply, which is what lets <see cref="ExchangeAsync"/> discard a stale
    /// reply left over from a timed-out request on a reused session.
    /// </summary>
    private long _senderContext;

    // Constants for EtherNet/IP protocol
    private const int EncapHeaderLength = 24;  // EtherNet/IP encapsulation header is 24 bytes

    // Connection management — see ConnectAsync for how these relate to each other
    private readonly object _lock = new object();
    // Serialises every send/receive on the socket. EtherNet/IP has no per-packet
    // transaction ID, so two in-flight requests would steal each other's replies.
    private readonly SemaphoreSlim _streamLock = new(1, 1);
    private Task<bool>? _connectTask;

    /// <summary>
    /// Last time a read error was logged, per address — keeps unreachable addresses from
    /// producing a log line on every poll (see <see cref="_errorLogInterval"/>).
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastReadErrorLog = new();
    private readonly ConcurrentDictionary<string, DateTime> _lastWriteErrorLog = new();
    private static readonly TimeSpan _errorLogInterval = TimeSpan.FromMinutes(5);

    // EtherNet/IP commands
    private const ushort RegisterSessionCommand = 0x0065;

    public EthernetIPAdapter(EthernetIPConfig config, string routeName = "")
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _routeName = routeName;
    }

    /// <summary>
    /// Get formatted log name with route
    /// </summary>
    private string GetLogName()
    {
        return string.IsNullOrEmpty(_routeName) ? "EthernetIPAdapter" : $"EthernetIPAdapter ({_routeName})";
    }

    /// <summary>
    /// True when this (map, key) pair has not logged within <see cref="_errorLogInterval"/>
    /// yet; records the attempt. Used to log each failing address once per interval instead
    /// of on every poll.
    /// </summary>
    private static bool ShouldLogError(ConcurrentDictionary<string, DateTime> map, string key)
    {
        var now = DateTime.UtcNow;
        // A key never seen counts as last logged at DateTime.MinValue, so its first error is
        // always logged.
        var lastLogged = map.TryGetValue(key, out var t) ? t : DateTime.MinValue;
        // With a 5-minute interval, an address failing at 10:00 logs again only on a failure after
        // 10:05.
        if (now - lastLogged <= _errorLogInterval)
        {
            return false;
        }

        // The check and the write are not atomic; two threads can both log for the same key once.
        map[key] = now;
        return true;
    }

    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        Task<bool> task;
        lock (_lock)
        {
            // Already connected — nothing to do.
            if (_isConnected && (_tcpClient?.Connected ?? false))
            {
                return true;
            }

            // A connection attempt is already in flight: await that one instead of
            // race-connecting twice and double-registering the session. It keeps running
            // if this caller cancels — the caller just stops waiting.
            if (_connectTask != null && !_connectTask.IsCompleted)
            {
                task = _connectTask;
            }
            else
            {
                // Start the attempt as an independent task. PerformConnectAsync owns the
                // socket for its whole lifetime, so a caller cancelling on its own timeout
                // does not abandon a half-opened connection.
                _connectTask = RunConnectAsync();
                task = _connectTask;
            }
        }

        // The connect task itself takes no token; a never-ending delay tied to the caller's token
        // lets this caller stop waiting without cancelling the shared attempt.
        var cancelTask = cancellationToken.CanBeCanceled
            ? Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken)
            : null;
        if (cancelTask != null)
        {
            var first = await Task.WhenAny(task, cancelTask).ConfigureAwait(false);
            if (first != task)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        return await task.ConfigureAwait(false);
    }

    private async Task<bool> RunConnectAsync()
    {
        // Yields first so RunConnectAsync returns to ConnectAsync before awaiting the stream lock,
        // letting _connectTask be stored inside the lock before any work starts.
        await Task.Yield();

        // EtherNet/IP has no per-packet transaction ID — two requests in flight at once
        // would steal each other's replies — so a reconnect must not interleave with
        // another task's exchange on the old stream.
        await _streamLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await PerformConnectAsync().ConfigureAwait(false);
        }
        finally
        {
            _streamLock.Release();
        }
    }

    private async Task<bool> PerformConnectAsync()
    {
        TcpClient? newClient = null;
        try
        {
            await Logger.LogEventAsync(
                Level.Information,
                Outcome.Success,
                GetLogName(),
                "ConnectAsync",
                $"Attempting to connect to EtherNet/IP device at {_config.IP}:{_config.Port}");

            newClient = new TcpClient
            {
                SendTimeout = _config.ReadWriteTimeout,
                ReceiveTimeout = _config.ReadWriteTimeout
            };

            var connectTask = newClient.ConnectAsync(_config.IP, _config.Port);
            var timeoutTask = Task.Delay(_config.ConnectionTimeout);
            var completedTask = await Task.WhenAny(connectTask, timeoutTask);

            if (completedTask != connectTask)
            {
                throw new TimeoutException($"Connection timeout after {_config.ConnectionTimeout}ms");
            }

            // Awaited again so a connect failure surfaces as its exception rather than as a
            // completed task being ignored.
            await connectTask;

            // Swap the fresh client in as the current connection, then register a session on it.
            lock (_lock)
            {
                // Marked not connected before the old stream closes so IsConnected never reports
                // true for a stream being replaced.
                _isConnected = false;
                _stream?.Close();
                _tcpClient?.Close();
                _tcpClient = newClient;
                _stream = _tcpClient.GetStream();
            }

            // _stream is read outside the lock; this is safe here only because the stream lock is
            // held for the whole attempt.
            await RegisterSessionAsync(_stream);

            // Only a registered session makes the connection usable.
            lock (_lock)
            {
                _isConnected = true;
            }

            await Logger.LogEventAsync(
                Level.Information,
                Outcome.Success,
                GetLogName(),
                "ConnectAsync",
                $"Successfully connected to EtherNet/IP device at {_config.IP}:{_config.Port} (session: 0x{_sessionHandle:X8})");

            return true;
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(
                Level.Error,
                Outcome.Fail,
                GetLogName(),
                "ConnectAsync",
                $"Failed to connect to EtherNet/IP device at {_config.IP}:{_config.Port}. Error: {ex.Message}");

            newClient?.Close();

            // The attempt failed with the previous connection already closed by the swap
            // above — leaving its stale state in place would make IsConnected lie.
            DropConnection();
            // A zero handle is what UnRegisterSessionAsync treats as no session to release.
            _sessionHandle = 0;

            return false;
        }
    }

    private async Task RegisterSessionAsync(NetworkStream stream)
    {
        // Build Register Session command
        var command = new List<byte>();

        // Command code (2 bytes) = 0x0065
        command.AddRange(BitConverter.GetBytes(RegisterSessionCommand));

        // Length (2 bytes) = 4 (just the data portion)
        command.AddRange(BitConverter.GetBytes((ushort)4));

        // Session handle (4 bytes) = 0 (for register session, we start with 0)
        command.AddRange(BitConverter.GetBytes((uint)0));

        // Status (4 bytes) = 0
        command.AddRange(BitConverter.GetBytes((uint)0));

        // Sender context (8 bytes) = unique per request
        command.AddRange(NextSenderContext());

        // Options (4 bytes) = 0
        command.AddRange(BitConverter.GetBytes((uint)0));

        // Protocol version (2 bytes) = 1, Interface handle (2 bytes) = 0
        command.AddRange(BitConverter.GetBytes((ushort)1));  // Protocol version
        command.AddRange(BitConverter.GetBytes((ushort)0));  // Interface handle

        // ExchangeAsync pairs a request with the reply that echoes its sender context and
        // command, so a stale reply from an earlier timed-out request is not picked up here.
        var reply = await ExchangeAsync(stream, command.ToArray()).ConfigureAwait(false);

        // The session handle is at offset 4 of the reply's encapsulation header
        _sessionHandle = BitConverter.ToUInt32(reply.header, 4);

        if (_sessionHandle == 0)
        {
            throw new InvalidOperationException("RegisterSession returned invalid session handle 0");
        }

        await Logger.LogEventAsync(
            Level.Information,
            Outcome.Success,
            GetLogName(),
            "RegisterSessionAsync",
            $"Session registered: 0x{_sessionHandle:X8}");
    }

    private async Task UnRegisterSessionAsync()
    {
        if (_sessionHandle == 0 || _stream == null) return;

        // Caller (DisconnectAsync) already holds _streamLock — acquiring it again here
        // would deadlock on the non-reentrant SemaphoreSlim.
        try
        {
            // Build Unregister Session command
            var command = new List<byte>();

            // Command code (2 bytes) = 0x0066
            command.AddRange(BitConverter.GetBytes((ushort)0x0066));

            // Length (2 bytes) = 0 (no data)
            command.AddRange(BitConverter.GetBytes((ushort)0));

            // Session handle (4 bytes)
            command.AddRange(BitConverter.GetBytes(_sessionHandle));

            // Status (4 bytes) = 0
            command.AddRange(BitConverter.GetBytes((uint)0));

            // Sender context (8 bytes) = 0
            command.AddRange(new byte[8]);

            // Options (4 bytes) = 0
            command.AddRange(BitConverter.GetBytes((uint)0));

            var message = command.ToArray();

            try
            {
                // UnRegisterSession has no reply, so it is written directly rather than
                // through ExchangeAsync. The timeout keeps shutdown from hanging on a dead socket.
                using var cts = new CancellationTokenSource(Math.Max(1, _config.ReadWriteTimeout));
                await _stream.WriteAsync(message.AsMemory(), cts.Token).ConfigureAwait(false);
                await _stream.FlushAsync(cts.Token).ConfigureAwait(false);

                await Logger.LogEventAsync(
                    Level.Information,
                    Outcome.Success,
                    GetLogName(),
                    "UnRegisterSessionAsync",
                    $"Session unregistered: 0x{_sessionHandle:X8}");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Level.Warning,
                    Outcome.Fail,
                    GetLogName(),
                    "UnRegisterSessionAsync",
                    $"Failed to unregister session: {ex.Message}");
            }
        }
        finally
        {
            // Cleared even when the write fails, so a second disconnect does not resend it.
            _sessionHandle = 0;
        }
    }

    public async Task DisconnectAsync()
    {
        // UnRegisterSession writes on the socket, so it must not interleave with another
        // task's exchange. Waited on only briefly so a hung read cannot stall shutdown;
        // the connection is closed either way.
        var locked = await _streamLock.WaitAsync(Math.Max(1000, _config.ReadWriteTimeout * 2))
            .ConfigureAwait(false);
        try
        {
            // Without the lock the unregister packet could interleave with another exchange, so it
            // is skipped and the socket is just closed.
            if (locked)
            {
                await UnRegisterSessionAsync();
            }

            lock (_lock)
            {
                _isConnected = false;
                _sessionHandle = 0;

                _stream?.Close();
                _tcpClient?.Close();

                _stream = null;
                _tcpClient = null;
            }

            await Logger.LogEventAsync(
                Level.Information,
                Outcome.Success,
                GetLogName(),
                "DisconnectAsync",
                "Disconnected from EtherNet/IP device");
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(
                Level.Error,
                Outcome.Fail,
                GetLogName(),
                "DisconnectAsync",
                $"Error disconnecting: {ex.Message}");
        }
        finally
        {
            if (locked)
            {
                _streamLock.Release();
            }
        }
    }

    /// <summary>
    /// Returns a Sender Context for a new request — 8 bytes, unique to this process. The
    /// reply echoes it, which keeps a stale reply left over from a timed-out request from
    /// being read back by the next request.
    /// </summary>
    private byte[] NextSenderContext()
    {
        long l = Interlocked.Increment(ref _senderContext);
        return BitConverter.GetBytes(l);
    }

    /// <summary>
    /// Sends one encapsulation packet and returns its reply: the 24-byte header and the
    /// payload that follows it. Reads until the reply echoes this request's sender context
    /// (or carries an all-zero one) and command; other replies are discarded. The read and
    /// write share one deadline, and a reply carrying a non-zero encapsulation status throws.
    /// </summary>
    private async Task<(byte[] header, byte[] payload)> ExchangeAsync(NetworkStream stream, byte[] request)
    {
        if (stream == null)
        {
            throw new IOException("Not connected to EtherNet/IP device");
        }
        
        // One deadline covers the write, the flush and every read in the loop, so a stream of
        // discarded replies still ends in a timeout. Math.Max keeps a zero or negative setting
        // from producing an already expired token.
        using var cts = new CancellationTokenSource(Math.Max(1, _config.ReadWriteTimeout));
        
        try
        {
            await stream.WriteAsync(request.AsMemory(), cts.Token).ConfigureAwait(false);
            await stream.FlushAsync(cts.Token).ConfigureAwait(false);

            byte[] header;
            byte[] payload;

            // The loop has no count limit; only the shared deadline on cts ends it if matching
            // replies never come.
            while (true)
            {
                header = new byte[EncapHeaderLength];
                await ReadExactAsync(stream, header, cts.Token).ConfigureAwait(false);

                // The encapsulation length field is 16-bit, so a payload is at most 65535 bytes.
                ushort dataLength = BitConverter.ToUInt16(header, 2);
                payload = new byte[dataLength];
                if (dataLength > 0)
                {
                    await ReadExactAsync(stream, payload, cts.Token).ConfigureAwait(false);
                }

                // The reply must carry the request's command code in bytes 0-1.
                ushort expectedCommand = BitConverter.ToUInt16(request, 0);
                bool commandMatches =
                    header[0] == request[0] && header[1] == request[1];
                bool senderContextEchoed = request.AsSpan(12, 8).SequenceEqual(header.AsSpan(12, 8));
                // Only checked when the echo failed, so a request whose own context were all zero
                // never takes this path.
                bool senderContextZero = !senderContextEchoed
                    && header.AsSpan(12, 8).IndexOfAnyExcept((byte)0) < 0;
                // RegisterSession is exempt because the session handle is not known until its
                // reply arrives; every other reply must carry the current handle.
                bool sessionMatches = expectedCommand == RegisterSessionCommand
                    || BitConverter.ToUInt32(header, 4) == _sessionHandle;

                if (commandMatches
                    && (senderContextEchoed || senderContextZero)
                    && sessionMatches)
                {
                    // An all-zero reply context is accepted as the reply when the command
                    // and session match.
                    if (senderContextZero)
                    {
                        _ = Logger.LogEventAsync(Level.Debug, Outcome.Success, GetLogName(),
                            "ExchangeAsync",
                            $"Device replied to command 0x{expectedCommand:X4} with an all-zero Sender Context; accepted as the reply");
                    }
                    break;
                }

                // A stale reply from an earlier request that timed out. Discard it and keep
                // reading until the reply to this request arrives; the request's own
                // deadline bounds the loop.
                _ = Logger.LogEventAsync(
                    Level.Information,
                    Outcome.Fail,
                    GetLogName(),
                    "ExchangeAsync",
                    $"Dropped an EtherNet/IP reply that does not match the request (command 0x{BitConverter.ToUInt16(header, 0):X4}, expected 0x{expectedCommand:X4}; session 0x{BitConverter.ToUInt32(header, 4):X8}, expected 0x{_sessionHandle:X8}; sender context {(senderContextEchoed ? "matches" : "differs")})");
            }
            
            // An encapsulation-level error comes back as a full 24-byte header, so this
            // check runs before any payload parsing. A non-zero status means the operation failed.
            uint status = BitConverter.ToUInt32(header, 8);
            if (status != 0)
            {
                // Statuses that end the session are raised as IOException so callers reconnect;
                // other statuses keep the connection and raise EthernetIPEncapsulationException.
                if (IsSessionFatalStatus(status))
                {
                    throw new IOException($"EtherNet/IP encapsulation error: status 0x{status:X8}");
                }

                throw new EthernetIPEncapsulationException(status);
            }
            
            return (header, payload);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            DropConnection();
            throw new TimeoutException($"EtherNet/IP device at {_config.IP}:{_config.Port} did not reply within {_config.ReadWriteTimeout} ms");
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // After any socket failure the stream position is unknown, so the connection is
            // dropped before rethrowing; non-IO exceptions are wrapped so callers see one
            // IOException type.
            DropConnection();
            if (ex is IOException)
            {
                throw;
            }
            throw new IOException(ex.Message, ex);
        }
    }

    private static async Task ReadExactAsync(NetworkStream stream, byte[] buffer, CancellationToken ct)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct).ConfigureAwait(false);
            // A zero-byte read means the peer closed the connection; without this check the loop
            // would spin forever.
            if (n == 0)
            {
                throw new IOException(
                    $"Connection closed by the EtherNet/IP device (got {total} of {buffer.Length} bytes)");
            }
            total += n;
        }
    }

    /// <summary>
    /// Encapsulation statuses that leave the session itself unusable.
    /// </summary>
    internal static bool IsSessionFatalStatus(uint status) =>
        status is 0x00000003 or 0x00000064 or 0x00000065 or 0x00000069;

    /// <summary>
    /// Drops to the disconnected state explicitly — used where the caller knows the
    /// stream can no longer be trusted.
    /// </summary>
    private void DropConnection()
    {
        lock (_lock)
        {
            _isConnected = false;
            // Close can throw on an already disposed object; the state flag is what matters here.
            try { _stream?.Close(); } catch { /* already closed */ }
            try { _tcpClient?.Close(); } catch { /* already closed */ }
        }
    }

    /// <summary>
    /// One parsed CIP message-router reply: the general status, any additional-status
    /// words, and where the reply data starts.
    /// </summary>
    internal readonly record struct CipReplyHeader(
        byte GeneralStatus,
        ushort[] AdditionalStatus,
        int DataOffset);

    public async Task<byte[]> ReadAsync(string address, int length, string addressType)
    {
        try
        {
            // Log 'connection check' section - EthernetIP-specific logic
            bool connected = await ConnectAsync();
            if (!connected)
            {
                return Array.Empty<byte>();
            }
            
            // Log 'read check' section - EthernetIP-specific logic
            await Logger.LogEventAsync(
                Level.Debug,
                Outcome.Success,
                GetLogName(),
                "ReadAsync",
                $"Reading from EtherNet/IP device at address {address}, length: {length}");
            
            // Translate address into CIP class/instance/attribute format
            // EtherNet/IP uses address format: Class.Instance.Attribute or similar format
            // For read operations, this means reading attribute values from CIP objects
            
            // Parse ClassID, InstanceID, and attribute from address
            // Format: "ClassID.InstanceID.AttributeID" e.g., "4.1.3" for Assembly class, instance 1, attribute 3
            var addressParts = address.Split('.');
            if (addressParts.Length < 3)
            {
                // Log read check - address format error
                await Logger.LogEventAsync(
                    Level.Error,
                    Outcome.Fail,
                    GetLogName(),
                    "ReadAsync",
                    $"Invalid address format: {address}. Expected format: ClassID.InstanceID.AttributeID (e.g., 4.1.3)");
                return Array.Empty<byte>();
            }
            
            // int.Parse throws FormatException on a non-numeric part; the catch below logs and
            // rethrows it.
            int classID = int.Parse(addressParts[0]);
            int instanceID = int.Parse(addressParts[1]);
            int attributeID = int.Parse(addressParts[2]);
            
            // Optional: attribute index for array elements (default -1: whole attribute)
            int attributeIndex = -1;
            if (addressParts.Length >= 4)
            {
                attributeIndex = int.Parse(addressParts[3]);
            }
            
            await _streamLock.WaitAsync().ConfigureAwait(false);
            (byte[] header, byte[] payload) data;
            try
            {
                var stream = _stream;
                // ConnectAsync may have succeeded while another task dropped the connection since;
                // this catches that window.
                if (stream == null || !stream.Socket.Connected)
                {
                    return Array.Empty<byte>();
                }
                
                // Build CIP read request
                byte[] cipRequest = BuildReadRequest(classID, instanceID, attributeID, attributeIndex, length);
                
                // Encapsulate CIP request (timeout-guarded and error-checked)
                var encapsulatedRequest = EncapsulateMessage(cipRequest);
                data = await ExchangeAsync(stream, encapsulatedRequest).ConfigureAwait(false);
            }
            finally
            {
                _streamLock.Release();
            }
            
            // Extract data from response payload
            var responseData = ExtractDataFromResponse(data.payload);

            await Logger.LogEventAsync(
                Level.Debug,
                Outcome.Success,
                GetLogName(),
                "ReadAsync",
                $"Successfully read {responseData.Length} bytes from {address}");
            
            return responseData;
        }
        catch (Exception ex)
        {
            // Rate limiting applies only to logging; the exception is always rethrown.
            if (ShouldLogError(_lastReadErrorLog, address))
            {
                await Logger.LogEventAsync(
                    Level.Error,
                    Outcome.Fail,
                    GetLogName(),
                    "ReadAsync",
                    $"Failed to read from EtherNet/IP device at address {address}. Error: {ex.Message}");
            }
            throw; // Re-throw to trigger reconnection in the caller
        }
    }

    public async Task WriteAsync(string address, byte[] data, string addressType)
    {
        try
        {
            // Log 'connection check' section - EthernetIP-specific logic
            bool connected = await ConnectAsync();
            if (!connected)
            {
                return;
            }
            
            // Log 'write check' section - EthernetIP-specific logic
            await Logger.LogEventAsync(
                Level.Debug,
                Outcome.Success,
                GetLogName(),
                "WriteAsync",
                $"Writing {data.Length} bytes to EtherNet/IP device at address {address}");
            
            // Translate address into CIP class/instance/attribute format
            // EtherNet/IP uses address format: Class.Instance.Attribute or similar format
            // For write operations, this means writing attribute values to CIP objects
            
            // Parse ClassID, InstanceID, and attribute from address
            // Format: "ClassID.InstanceID.AttributeID" e.g., "4.1.3" for Assembly class, instance 1, attribute 3
            var addressParts = address.Split('.');
            if (addressParts.Length < 3)
            {
                // Log write check - address format error
                await Logger.LogEventAsync(
                    Level.Error,
                    Outcome.Fail,
                    GetLogName(),
                    "WriteAsync",
                    $"Invalid address format: {address}. Expected format: ClassID.InstanceID.AttributeID (e.g., 4.1.3)");
                return;
            }
            
            int classID = int.Parse(addressParts[0]);
            int instanceID = int.Parse(addressParts[1]);
            int attributeID = int.Parse(addressParts[2]);
            
            // Optional: attribute index for array elements (default -1: whole attribute)
            int attributeIndex = -1;
            if (addressParts.Length >= 4)
            {
                attributeIndex = int.Parse(addressParts[3]);
            }
            
            await _streamLock.WaitAsync().ConfigureAwait(false);
            (byte[] header, byte[] payload) reply;
            try
            {
                var stream = _stream;
                if (stream == null || !stream.Socket.Connected)
                {
                    return;
                }
                
                // Build CIP write request
                byte[] cipRequest = BuildWriteRequest(classID, instanceID, attributeID, attributeIndex, data);

                // Encapsulate CIP request (timeout-guarded and error-checked)
                var encapsulatedRequest = EncapsulateMessage(cipRequest);
                reply = await ExchangeAsync(stream, encapsulatedRequest).ConfigureAwait(false);
            }
            finally
            {
                _streamLock.Release();
            }

            // A write that is refused in the CIP reply (device under HMI control,
            // illegal address, bad service) must not be reported as success
            var writeResponse = GetCipReplyItem(reply.payload);
            var header = ParseCipReplyHeader(writeResponse);
            // General status 0x06 with additional status words is logged here and then treated as
            // success rather than rejected.
            if (header.GeneralStatus == 0x06 && header.AdditionalStatus.Length > 0)
            {
                await Logger.LogEventAsync(
                    Level.Information,
                    Outcome.Success,
                    GetLogName(),
                    "WriteAsync",
                    $"Write reply for {address} reported general status 0x06 with additional status(es) {string.Join(",", header.AdditionalStatus.Select(s => $"0x{s:X4}"))} — CIP treats this as Success (spec rule)");
            }
            else if (header.GeneralStatus != 0)
            {
                await Logger.LogEventAsync(
                    Level.Error,
                    Outcome.Fail,
                    GetLogName(),
                    "WriteAsync",
                    $"Write to {address} rejected by the device: CIP general status 0x{header.GeneralStatus:X2}, additional status(es) {string.Join(",", header.AdditionalStatus.Select(s => $"0x{s:X4}"))}");
                throw new CipStatusException(header.GeneralStatus, header.AdditionalStatus);
            }

            await Logger.LogEventAsync(
                Level.Debug,
                Outcome.Success,
                GetLogName(),
                "WriteAsync",
                $"Successfully wrote {data.Length} bytes to {address}");
        }
        catch (Exception ex)
        {
            if (ShouldLogError(_lastWriteErrorLog, address))
            {
                await Logger.LogEventAsync(
                    Level.Error,
                    Outcome.Fail,
                    GetLogName(),
                    "WriteAsync",
                    $"Failed to write to EtherNet/IP device at address {address}. Error: {ex.Message}");
            }
            throw; // Re-throw to trigger reconnection in the caller
        }
    }

    public bool IsConnected
    {
        get
        {
            lock (_lock)
            {
                return _isConnected && _tcpClient?.Connected == true;
            }
        }
    }

    public string ProtocolName => "EtherNet/IP";

    /// <summary>
    /// Appends one CIP logical segment: <paramref name="segmentType8"/> carries an 8-bit
    /// value; <paramref name="segmentType16"/> is the equivalent 16-bit form used for any
    /// value from 256 upward.
    /// </summary>
    private static void AddCipSegment(List<byte> message, byte segmentType8, byte segmentType16, int value)
    {
        // Values 0..255 take the 2-byte 8-bit form; larger ones take 4 bytes: type, pad byte,
        // 16-bit little-endian value. Example: class 300 gives 0x21, 0x00, 0x2C, 0x01.
        if (value <= 0xFF)
        {
            message.Add(segmentType8);
            message.Add((byte)value);
        }
        else
        {
            message.Add(segmentType16);
            message.Add(0x00);
            // Values above 65535 are truncated by the ushort cast.
            message.AddRange(BitConverter.GetBytes((ushort)value));
        }
    }

    /// <summary>
    /// Builds a CIP Read Attribute Single message (service 0x0E)
    /// </summary>
    private byte[] BuildReadRequest(int classID, int instanceID, int attributeID, int attributeIndex, int length)
    {
        var message = new List<byte>();

        // CIP path: logical class/instance/attribute segments
        AddCipSegment(message, 0x20, 0x21, classID);
        AddCipSegment(message, 0x24, 0x25, instanceID);
        AddCipSegment(message, 0x30, 0x31, attributeID);
        if (attributeIndex >= 0)
        {
            AddCipSegment(message, 0x28, 0x29, attributeIndex);
        }

        // Message Router Request header: service 0x0E (Read Attribute Single) +
        // path size in words, then the path itself
        var request = new List<byte>();
        request.Add(0x0E);                    // Service: Read Attribute Single
        // Each segment is 2 or 4 bytes, so the path length is always even and divides into words
        // exactly.
        request.Add((byte)(message.Count / 2)); // Path size (in words)
        request.AddRange(message);            // Path

        return request.ToArray();
    }

    /// <summary>
    /// Builds a CIP Write Attribute Single message (service 0x10)
    /// </summary>
    private byte[] BuildWriteRequest(int classID, int instanceID, int attributeID, int attributeIndex, byte[] data)
    {
        var message = new List<byte>();

        // CIP path: logical class/instance/attribute segments
        AddCipSegment(message, 0x20, 0x21, classID);
        AddCipSegment(message, 0x24, 0x25, instanceID);
        AddCipSegment(message, 0x30, 0x31, attributeID);
        if (attributeIndex >= 0)
        {
            AddCipSegment(message, 0x28, 0x29, attributeIndex);
        }

        // Message Router Request header: service 0x10 (Write Attribute Single) +
        // path size in words, then the path and the data being written
        var request = new List<byte>();
        request.Add(0x10);                      // Service: Write Attribute Single
        request.Add((byte)(message.Count / 2)); // Path size (in words)
        request.AddRange(message);              // Path
        request.AddRange(data);                 // Data to write

        return request.ToArray();
    }

    /// <summary>
    /// Encapsulates a CIP message in an EtherNet/IP encapsulation packet
    /// </summary>
    private byte[] EncapsulateMessage(byte[] cipMessage)
    {
        var encapsulated = new List<byte>();

        // Command code (2 bytes) = 0x006F (Send RR Data)
        encapsulated.AddRange(BitConverter.GetBytes((ushort)0x006F));

        // Length (2 bytes) = CIP message length plus the 16 bytes of data header and item headers
        encapsulated.AddRange(BitConverter.GetBytes((ushort)(cipMessage.Length + 16)));

        // Session handle (4 bytes)
        encapsulated.AddRange(BitConverter.GetBytes(_sessionHandle));

        // Status (4 bytes) = 0
        encapsulated.AddRange(BitConverter.GetBytes((uint)0));

        // Sender context (8 bytes) = unique per request; the reply must echo it
        encapsulated.AddRange(NextSenderContext());

        // Options (4 bytes) = 0
        encapsulated.AddRange(BitConverter.GetBytes((uint)0));

        // Encapsulated data (8 bytes) - Interface handle, timeout, and item count
        encapsulated.AddRange(BitConverter.GetBytes((uint)0)); // Interface handle = 0
        encapsulated.AddRange(BitConverter.GetBytes((ushort)0)); // Timeout = 0
        encapsulated.AddRange(BitConverter.GetBytes((ushort)2)); // Item count = 2

        // Item 1: Address item (null) - Address length = 0
        encapsulated.AddRange(BitConverter.GetBytes((ushort)0)); // Type ID = 0 (Null)
        encapsulated.AddRange(BitConverter.GetBytes((ushort)0)); // Length = 0

        // Item 2: Unconnected data item wrapping the message router request
        encapsulated.AddRange(BitConverter.GetBytes((ushort)0x00B2)); // Type ID = 0xB2 (Unconnected Data)
        encapsulated.AddRange(BitConverter.GetBytes((ushort)cipMessage.Length)); // Item data length
        encapsulated.AddRange(cipMessage);

        return encapsulated.ToArray();
    }

    /// <summary>
    /// Parses the 4-byte message-router response header: reply service, a reserved byte,
    /// the general status and the count of 16-bit additional-status words, followed by
    /// those words.
    /// </summary>
    internal static CipReplyHeader ParseCipReplyHeader(byte[] cipResponse)
    {
        ArgumentNullException.ThrowIfNull(cipResponse);
        if (cipResponse.Length < 4)
        {
            throw new ArgumentException($"CIP reply too short ({cipResponse.Length} bytes, minimum 4)", nameof(cipResponse));
        }

        byte generalStatus = cipResponse[2];
        int additionalCount = cipResponse[3];

        // Guard a lying count against a truncated buffer — the reply body is what
        // actually arrived, not what the count claims
        int available = Math.Min(additionalCount, (cipResponse.Length - 4) / 2);
        var additional = new ushort[available];
        for (int i = 0; i < available; i++)
        {
            additional[i] = BitConverter.ToUInt16(cipResponse, 4 + i * 2);
        }

        return new CipReplyHeader(generalStatus, additional, 4 + available * 2);
    }

    /// <summary>
    /// Returns the CIP reply carried in the first connected or unconnected data item of an
    /// encapsulated reply payload, or an empty array when there is none.
    /// </summary>
    private static byte[] GetCipReplyItem(byte[] response)
    {
        if (response.Length < 8)
        {
            return Array.Empty<byte>();
        }

        ushort itemCount = BitConverter.ToUInt16(response, 6);
        int index = 8;
        for (int i = 0; i < itemCount && index + 4 <= response.Length; i++)
        {
            ushort typeID = BitConverter.ToUInt16(response, index);
            ushort itemLength = BitConverter.ToUInt16(response, index + 2);
            index += 4;
            if (index + itemLength > response.Length)
            {
                break;
            }
            if (typeID == 0x00B1 || typeID == 0x00B2)
            {
                return response.AsSpan(index, itemLength).ToArray();
            }
            index += itemLength;
        }

        return Array.Empty<byte>();
    }

    /// <summary>
    /// Extracts the reply data from an EtherNet/IP encapsulated reply payload, skipping the
    /// CIP reply header. A CIP reply with a non-zero general status throws
    /// <see cref="CipStatusException"/>; a reply without a data item or without data
    /// returns an empty array.
    /// </summary>
    private byte[] ExtractDataFromResponse(byte[] response, bool expectData = true)
    {
        if (response.Length < 8)
        {
            // Wait blocks the calling thread until the log entry is written.
            Logger.LogEventAsync(
                Level.Warning,
                Outcome.Fail,
                GetLogName(),
                "ExtractDataFromResponse",
                $"Response too short to contain CPF data ({response.Length} bytes, minimum 8)").Wait();
            return Array.Empty<byte>();
        }

        // Payload: interface handle (4) + timeout (2) + item count (2), then a list of
        // <type>[2] + <length>[2] + <item data> items
        int index = 6; // Skip interface handle and timeout
        ushort itemCount = BitConverter.ToUInt16(response, index);
        index += 2;

        // Item type 0xB1 — "Connected Data Item"
        const ushort ConnectedDataItem = 0x00B1;
        byte[]? cpfData = null;

        for (int itemIndex = 0; itemIndex < itemCount; itemIndex++)
        {
            // Each item needs a 4-byte type and length header; a short buffer ends the scan rather
            // than throwing.
            if (index + 4 > response.Length)
            {
                break;
            }

            ushort typeID = BitConverter.ToUInt16(response, index);
            index += 2;
            ushort itemLength = BitConverter.ToUInt16(response, index);
            index += 2;

            // An item that claims more bytes than arrived ends the scan, leaving cpfData null.
            if (index + itemLength > response.Length)
            {
                break;
            }

            // Connected (0xB1) and unconnected (0xB2) data items both carry the CIP reply
            if (typeID == ConnectedDataItem || typeID == 0x00B2)
            {
                cpfData = new byte[itemLength];
                Array.Copy(response, index, cpfData, 0, itemLength);
                break;
            }

            index += itemLength;
        }

        // Fewer than 4 bytes cannot hold the reply header that ParseCipReplyHeader requires.
        if (cpfData == null || cpfData.Length < 4)
        {
            Logger.LogEventAsync(
                Level.Warning,
                Outcome.Fail,
                GetLogName(),
                "ExtractDataFromResponse",
                $"No CIP data item found in CPF response ({itemCount} items, response {response.Length} bytes)").Wait();
            return Array.Empty<byte>();
        }

        var header = ParseCipReplyHeader(cpfData);
        // Any non-zero general status throws here, including 0x06, which WriteAsync treats
        // differently.
        if (header.GeneralStatus != 0x00)
        {
            throw new CipStatusException(header.GeneralStatus, header.AdditionalStatus);
        }

        int dataOffset = header.DataOffset;
        int dataLen = cpfData.Length - dataOffset;
        if (dataLen <= 0)
        {
            // A successful reply with no data must never look like a value.
            if (expectData)
            {
                Logger.LogEventAsync(
                    Level.Warning,
                    Outcome.Fail,
                    GetLogName(),
                    "ExtractDataFromResponse",
                    $"CIP response contains no data after the {dataOffset}-byte reply header (service reply: 0x{cpfData[0]:X2})").Wait();
            }
            return Array.Empty<byte>();
        }

        var data = new byte[dataLen];
        Array.Copy(cpfData, dataOffset, data, 0, dataLen);

        return data;
    }
}
