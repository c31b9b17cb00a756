/*
 * Connects to a TwinCAT PLC over ADS and reads and writes its values. One AdsClient is held at a
 * time: ConnectAsync replaces it and DisconnectAsync clears it, both under a shared lock, while
 * ReadAsync, WriteAsync and GetSymbolsAsync take a lock-free snapshot of it. Each read or write
 * runs the blocking client call on a thread-pool task and races it against a safety delay derived
 * from the configured timeout. A hung call therefore becomes a TimeoutException for the caller,
 * while the task is left to finish and is observed later. Results go through NoteResult, which
 * marks the target unreachable on timeouts and transport-level ADS errors and clears the mark on
 * success; IsConnected reports false while the mark is set. Symbol discovery reads the upload info
 * and the raw symbol table by index group and decodes the table into AdsSymbolInfo records.
 */
using Logger = TalroTix.Station.Logger;
using System;
using System.Text;
using System.Threading.Tasks;
using TwinCAT.Ads;
using System.Collections.Generic;

namespace TalroTix.Routes.OT
{
    public class AdsAdapter : IOTAdapter
    {
        /// <summary>
        /// Current client. IsConnected and the I/O methods read it without the lock and copy it to
        /// a local first; only ConnectAsync and DisconnectAsync replace it, and they do so under
        /// _connectionLock. It is volatile so those lock-free readers see the latest reference.
        /// </summary>
        private volatile TwinCAT.Ads.AdsClient? _adsClient;
        /// <summary>
        /// Set by NoteResult after a timeout or transport error on the current client, and cleared
        /// on success or a fresh connect. It makes IsConnected report false even while the
        /// underlying client still reports a connection.
        /// </summary>
        private volatile bool _targetUnreachable;
        private readonly AdsConfig _config;
        private readonly string _routeName;
        /// <summary>
        /// Fallback used by TimeoutMs and ComputeSafetyTimeoutMs whenever the configured timeout is
        /// zero or negative.
        /// </summary>
        internal const int DefaultTimeoutMs = 5000;
        /// <summary>
        /// Index group passed to ReadWrite in ReadAsync together with the encoded symbol name, so a
        /// SYMBOL read is a single round trip with no handle.
        /// </summary>
        internal const uint AdsIGrpSymValByName = 0xF004;
        /// <summary>
        /// Created once per process; CreateSymbolEncoding registers the code-page provider before
        /// asking for code page 1252.
        /// </summary>
        private static readonly Encoding SymbolEncoding = CreateSymbolEncoding();
        public bool IsConnected
        {
            get
            {
                // Copies the volatile field once, so the null check and the IsConnected call see
                // the same client even if a reconnect swaps it in between.
                var client = _adsClient;
                return client != null && client.IsConnected && !_targetUnreachable;
            }
        }
        /// <summary>
        /// Guards every replacement of _adsClient and the identity check in NoteResult, so a result
        /// can't be recorded against a client that has just been swapped out. Disposal happens
        /// outside the lock.
        /// </summary>
        private readonly object _connectionLock = new object();
        public string ProtocolName => "ADS";

        public AdsAdapter(AdsConfig config, string routeName = "")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
            // The invalid value is only logged here; TimeoutMs substitutes DefaultTimeoutMs at
            // each use, so the config object itself is left unchanged. The log task isn't awaited
            // because a constructor can't await.
            if (_config.Timeout <= 0)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "AdsAdapter", $"TIMEOUT {_config.Timeout} ms is not valid; using {DefaultTimeoutMs} ms");
            }
        }

        private string GetLogName()
        {
            return string.IsNullOrEmpty(_routeName) ? "AdsAdapter" : $"AdsAdapter ({_routeName})";
        }

        public async Task<bool> ConnectAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Cancellation is checked only on entry; once the connect has started it can't be
            // cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Attempting to connect to ADS target at {_config.TargetIp}:{_config.TargetPort}");

                TwinCAT.Ads.AdsClient? oldClient;
                // Detach the old client under the lock, then dispose it outside. The lock is never
                // held during a network disconnect, and concurrent readers see null rather than a
                // client being torn down.
                lock (_connectionLock)
                {
                    oldClient = _adsClient;
                    _adsClient = null;
                }
                DisposeClient(oldClient);

                // The new client gets TimeoutMs as its ADS timeout. Connect uses TargetNetId and
                // TargetPort; TargetIp appears only in log text.
                var client = CreateClient();
                try
                {
                    client.Connect(_config.TargetNetId, _config.TargetPort);
                }
                catch
                {
                    // A client that failed to connect is disposed before the exception reaches the
                    // outer catch, which logs it and returns false instead of throwing.
                    client.Dispose();
                    throw;
                }

                // Publishing the client and clearing the unreachable mark together under the lock
                // gives IsConnected a consistent view.
                lock (_connectionLock)
                {
                    _adsClient = client;
                    _targetUnreachable = false;
                }

                // The result comes from the client's own connected state after Connect returned.
                // The client stays stored in _adsClient even when false is returned here.
                if (client.IsConnected)
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Successfully connected to ADS target at {_config.TargetIp}");
                    return true;
                }
                else
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync", $"Failed to establish ADS connection to {_config.TargetIp}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync", $"Exception during ADS connection to {_config.TargetIp}: {ex.Message}");
                return false;
            }
        }

        public Task DisconnectAsync()
        {
            TwinCAT.Ads.AdsClient? client;
            // Same detach-then-dispose order as ConnectAsync; the work is synchronous, so a
            // completed task is returned. With no client stored this does nothing, because
            // DisposeClient ignores null.
            lock (_connectionLock)
            {
                client = _adsClient;
                _adsClient = null;
            }

            DisposeClient(client);
            return Task.CompletedTask;
        }

        internal TwinCAT.Ads.AdsClient CreateClient()
        {
            return new TwinCAT.Ads.AdsClient
            {
                Timeout = TimeoutMs
            };
        }

        /// <summary>
        /// Example: a Timeout of 0 or -1 gives 5000; a Timeout of 2000 gives 2000.
        /// </summary>
        internal int TimeoutMs => _config.Timeout <= 0 ? DefaultTimeoutMs : _config.Timeout;

        private static Encoding CreateSymbolEncoding()
        {
            // On .NET Core and later, code page 1252 is only available after
            // CodePagesEncodingProvider is registered; without this call GetEncoding(1252) throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }

        internal static byte[] SymbolNameRequest(string symbol)
        {
            // The one extra byte stays zero and terminates the name. Example: "MAIN.x" encodes to
            // 6 bytes, so the request is 7 bytes ending in 0.
            var bytes = new byte[SymbolEncoding.GetByteCount(symbol) + 1];
            SymbolEncoding.GetBytes(symbol, 0, symbol.Length, bytes, 0);
            return bytes;
        }

        internal static int ComputeSafetyTimeoutMs(int timeoutMs, string addressType, bool isWrite)
        {
            // Zero or negative timeouts fall back to DefaultTimeoutMs, matching TimeoutMs.
            if (timeoutMs <= 0)
            {
                timeoutMs = DefaultTimeoutMs;
            }

            // A SYMBOL write makes three client calls (create handle, write, delete handle), each
            // bounded by the client timeout, so it gets three timeouts; every other case gets one.
            // The slack on top is half a timeout, but at least one second. Example: 5000 ms gives
            // 5000+2500 = 7500 ms for a read and 3*5000+2500 = 17500 ms for a SYMBOL write; 1000
            // ms gives 1000+1000 = 2000 ms for a read.
            var attempts = isWrite && string.Equals(addressType, "SYMBOL", StringComparison.OrdinalIgnoreCase) ? 3 : 1;
            return attempts * timeoutMs + Math.Max(1000, timeoutMs / 2);
        }

        private void DisposeClient(TwinCAT.Ads.AdsClient? client)
        {
            if (client == null)
            {
                return;
            }

            // Disconnect is attempted only while the client reports a connection. Any failure from
            // Disconnect or Dispose is logged, not thrown, so callers that swap clients always
            // proceed. The log entry is tagged DisconnectAsync even when ConnectAsync is the
            // caller.
            try
            {
                if (client.IsConnected)
                {
                    client.Disconnect();
                }

                client.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "DisconnectAsync", $"Error disconnecting from ADS target: {ex.Message}");
            }
        }

        private void NoteResult(TwinCAT.Ads.AdsClient client, Exception? error)
        {
            lock (_connectionLock)
            {
                // A result from a superseded client (reconnect/disconnect in progress) must not poison the connection.
                if (!ReferenceEquals(client, _adsClient))
                {
                    return;
                }

                // Success clears the mark. Among failures, only TimeoutException and the transport
                // codes in IsAdsTransportError set it. Other errors, such as a bad address format
                // or an ADS error code outside that list, leave the mark unchanged.
                if (error == null)
                {
                    _targetUnreachable = false;
                }
                else if (error is TimeoutException || IsAdsTransportError(error))
                {
                    _targetUnreachable = true;
                }
            }
        }

        internal static bool IsAdsTransportError(Exception ex)
        {
            // Walks the InnerException chain, so an AdsErrorException wrapped in another exception
            // still counts. Only the listed codes return true: unreachable ports and machines,
            // sync timeouts, client port problems and socket-level failures. Any other ADS code or
            // exception type returns false.
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is AdsErrorException ads)
                {
                    switch (ads.ErrorCode)
                    {
                        case AdsErrorCode.TargetPortNotFound:
                        case AdsErrorCode.TargetMachineNotFound:
                        case AdsErrorCode.NoIO:
                        case AdsErrorCode.PortDisabled:
                        case AdsErrorCode.AmsSyncTimeout:
                        case AdsErrorCode.InvalidAmsPort:
                        case AdsErrorCode.ClientSyncTimeOut:
                        case AdsErrorCode.ClientW32OR:
                        case AdsErrorCode.ClientPortNotOpen:
                        case AdsErrorCode.ClientNoAmsAddr:
                        case AdsErrorCode.WsaNetDown:
                        case AdsErrorCode.WsaNetUnreachable:
                        case AdsErrorCode.WsaConnectionReset:
                        case AdsErrorCode.WsaTimedOut:
                        case AdsErrorCode.WsaConnectionRefused:
                        case AdsErrorCode.WsaHostDown:
                        case AdsErrorCode.WsaHostUnreachable:
                        case AdsErrorCode.WsaDisconnected:
                            return true;
                    }
                }
            }
            return false;
        }

        // A caller timeout does not cancel the blocking ADS call, so this keeps the
        // task from being left faulted and unobserved while the call unwinds.
        private void ObserveAbandoned(Task task, string operation)
        {
            // OnlyOnFaulted means a call that later succeeds logs nothing. Reading t.Exception
            // inside the continuation marks the exception as observed. CancellationToken.None and
            // TaskScheduler.Default keep the continuation from being cancelled or run on the
            // caller's scheduler.
            task.ContinueWith(
                t => Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ObserveAbandoned", $"Abandoned {operation} later failed: {t.Exception?.GetBaseException().Message}"),
                System.Threading.CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }

        public async Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            // The check uses only the client's own state, not the unreachable mark, so reads are
            // still attempted after a timeout has been recorded. The snapshot keeps the whole
            // operation, including NoteResult, tied to one client.
            var client = _adsClient;
            if (client == null || !client.IsConnected)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync", "Cannot read - ADS client is not connected");
                throw new System.IO.IOException("ADS client is not connected");
            }

            // The blocking ADS call runs on the thread pool so it can be raced against the safety
            // delay below.
            var readTask = Task.Run(() =>
            {
                try
                {
                    // The buffer has the caller's requested length and is returned as is, so a
                    // short read leaves its tail zero-filled; the shortfall is only logged.
                    var data = new byte[length];

                    // addressType is compared case-insensitively, so "symbol" also selects this
                    // path. The name bytes go out as the write part of ReadWrite, and the value
                    // comes back into data.
                    if (addressType.ToUpper() == "SYMBOL")
                    {
                        var bytesRead = client.ReadWrite(
                            AdsIGrpSymValByName,
                            0,
                            data,
                            SymbolNameRequest(address));

                        if (bytesRead != length)
                        {
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, GetLogName(), "ReadAsync", $"Expected {length} bytes but read {bytesRead} bytes from {address}");
                        }
                    }
                    else if (addressType.ToUpper() == "INDEX")
                    {
                        // INDEX addresses are two decimal numbers: "16448,8" gives indexGroup
                        // 16448 and indexOffset 8. uint.Parse takes no hex prefix, so "0x4040,8"
                        // throws FormatException, which the catch below notes, logs and rethrows.
                        var parts = address.Split(',');
                        if (parts.Length != 2)
                        {
                            throw new ArgumentException($"INDEX address format must be 'indexGroup,indexOffset', got: {address}");
                        }

                        var indexGroup = uint.Parse(parts[0].Trim());
                        var indexOffset = uint.Parse(parts[1].Trim());

                        var bytesRead = client.Read(indexGroup, indexOffset, data);

                        if (bytesRead != length)
                        {
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, GetLogName(), "ReadAsync", $"Expected {length} bytes but read {bytesRead} bytes from indexGroup {indexGroup}, offset {indexOffset}");
                        }
                    }
                    else
                    {
                        throw new ArgumentException($"Unsupported address type: {addressType}. Use SYMBOL or INDEX.");
                    }

                    // Reached only after a successful call, so the unreachable mark is cleared
                    // even after a short read.
                    NoteResult(client, null);
                    return data;
                }
                catch (Exception ex)
                {
                    // Every failure goes to NoteResult first. It is then logged and rethrown to
                    // whoever awaits readTask.
                    NoteResult(client, ex);
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync", $"Error reading from address {address}: {ex.Message}");
                    throw;
                }
            });

            // Example: with the default 5000 ms timeout, the caller waits at most 7500 ms.
            var safetyTimeout = ComputeSafetyTimeoutMs(TimeoutMs, addressType, false);
            var completed = await Task.WhenAny(readTask, Task.Delay(safetyTimeout));
            // On timeout the read task is not cancelled and keeps running; ObserveAbandoned
            // handles its eventual fault. A late success can still call NoteResult and clear the
            // mark again if the client has not been replaced.
            if (completed != readTask)
            {
                ObserveAbandoned(readTask, $"read of {address}");
                NoteResult(client, new TimeoutException());
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync", $"ADS read operation timed out after {safetyTimeout}ms for address {address}");
                throw new TimeoutException($"ADS read operation timed out after {safetyTimeout}ms");
            }
            // Awaiting the finished task returns data or rethrows the exception raised inside the
            // task.
            return await readTask;
        }

        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            // Unlike ReadAsync, a write that finds no connection throws without logging.
            var client = _adsClient;
            if (client == null || !client.IsConnected)
            {
                throw new System.IO.IOException("ADS client is not connected");
            }

            var writeTask = Task.Run(() =>
            {
                try
                {
                    if (addressType.ToUpper() == "SYMBOL")
                    {
                        // A SYMBOL write resolves a variable handle, writes through it and then
                        // tries to release it. The release is skipped once the client has lost its
                        // connection. A failed release is only logged, so it can't replace the
                        // write's own result or exception.
                        var handle = client.CreateVariableHandle(address);
                        try
                        {
                            client.Write(handle, data);
                        }
                        finally
                        {
                            if (client.IsConnected)
                            {
                                try
                                {
                                    client.DeleteVariableHandle(handle);
                                }
                                catch (Exception releaseException)
                                {
                                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "WriteAsync", $"Could not release the ADS handle for {address}: {releaseException.Message}");
                                }
                            }
                        }
                    }
                    else if (addressType.ToUpper() == "INDEX")
                    {
                        // Same decimal "indexGroup,indexOffset" format as ReadAsync; the whole
                        // data array is written.
                        var parts = address.Split(',');
                        if (parts.Length != 2)
                        {
                            throw new ArgumentException($"INDEX address format must be 'indexGroup,indexOffset', got: {address}");
                        }

                        var indexGroup = uint.Parse(parts[0].Trim());
                        var indexOffset = uint.Parse(parts[1].Trim());

                        client.Write(indexGroup, indexOffset, data);
                    }
                    else
                    {
                        throw new ArgumentException($"Unsupported address type: {addressType}. Use SYMBOL or INDEX.");
                    }
                    NoteResult(client, null);
                }
                catch (Exception ex)
                {
                    NoteResult(client, ex);
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync", $"Error writing to address {address}: {ex.Message}");
                    throw;
                }
            });

            // A SYMBOL write gets three timeouts of budget, e.g. 17500 ms with the 5000 ms
            // default; an INDEX write gets 7500 ms.
            var safetyTimeout = ComputeSafetyTimeoutMs(TimeoutMs, addressType, true);
            var completed = await Task.WhenAny(writeTask, Task.Delay(safetyTimeout));
            // Same abandonment handling as ReadAsync: the write may still reach the PLC after the
            // caller has received a TimeoutException.
            if (completed != writeTask)
            {
                ObserveAbandoned(writeTask, $"write of {address}");
                NoteResult(client, new TimeoutException());
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync", $"ADS write operation timed out after {safetyTimeout}ms for address {address}");
                throw new TimeoutException($"ADS write operation timed out after {safetyTimeout}ms");
            }
            await writeTask;
        }

        public async Task<List<AdsSymbolInfo>> GetSymbolsAsync()
        {
            var client = _adsClient;
            // The connection check runs inside the task, so a missing client surfaces as an
            // IOException when the result is awaited. Because it is thrown outside the inner try,
            // it is not passed to NoteResult.
            var result = await Task.Run(() =>
            {
                if (client == null || !client.IsConnected)
                {
                    throw new System.IO.IOException("ADS client is not connected");
                }

                try
                {
                    var symbols = new List<AdsSymbolInfo>();
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "GetSymbolsAsync", "Attempting to read symbol table from PLC...");

                    // Try to read symbol upload info from standard IndexGroups
                    var symbolsLoaded = false;
                    // Only transport errors escape this try: the per-attempt catch rethrows them,
                    // and the exception filter below lets them pass to the outer catch. Any other
                    // failure leaves an empty list instead of an exception.
                    try
                    {
                        // Read symbol upload info from the standard upload-info index group
                        uint[] indexGroupsToTry = { 0xF00C }; // Upload info: symbol count, then symbol table size

                        foreach (var indexGroup in indexGroupsToTry)
                        {
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "GetSymbolsAsync", $"Trying index group 0x{indexGroup:X} for symbol upload info...");

                            // Try reading with larger buffer first, as TwinCAT 3 returns 24 bytes
                            var bufferSizesToTry = new[] { 24, 12, 16, 32, 8 };

                            // Each buffer size is a separate read of the same upload info. A read
                            // returning fewer than 8 bytes, values outside the bounds, a zero
                            // count, or an empty table read moves on to the next size. The first
                            // size that yields a non-empty table read ends both loops.
                            foreach (var bufSize in bufferSizesToTry)
                            {
                                try
                                {
                                    var uploadInfoData = new byte[bufSize];
                                    var bytesRead = client.Read(indexGroup, 0, uploadInfoData);
                                    NoteResult(client, null);
                                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "GetSymbolsAsync", $"Read returned {bytesRead} bytes (buffer size: {bufSize})");

                                    // The first 8 bytes hold the symbol count and the table size
                                    // as 32-bit values, decoded by BitConverter in the host's byte
                                    // order. Example: a count of 120 and a size of 9600 pass the
                                    // bounds, so 9600 bytes are requested from index group 0xF00B.
                                    if (bytesRead >= 8)
                                    {
                                        var symbolCount = BitConverter.ToUInt32(uploadInfoData, 0);
                                        var symbolSize = BitConverter.ToUInt32(uploadInfoData, 4);

                                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "GetSymbolsAsync", $"Parsed: {symbolCount} symbols, {symbolSize} bytes (from index 0x{indexGroup:X}, size {bufSize})");

                                        // Validate that we got reasonable values (not all zeros and not crazy large)
                                        if (symbolCount > 0 && symbolCount < 10000 &&
                                            symbolSize > 0 && symbolSize < 50000000)
                                        {
                                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "GetSymbolsAsync", $"Valid symbol info found! Reading {symbolSize} bytes of symbol data...");
                                            var symbolData = new byte[symbolSize];
                                            bytesRead = client.Read(0xF00B, 0, symbolData);

                                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "GetSymbolsAsync", $"Symbol data read: {bytesRead} bytes");

                                            // bytesRead is not compared with symbolSize;
                                            // ParseSymbolData stops by itself when an entry runs
                                            // past the buffer. A zero-byte read falls through to
                                            // the next buffer size.
                                            if (bytesRead > 0)
                                            {
                                                symbols = ParseSymbolData(symbolData, symbolCount);
                                                symbolsLoaded = true;
                                                break; // Successfully loaded symbols
                                            }
                                        }
                                        else if (symbolCount == 0 && symbolSize == 0)
                                        {
                                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, GetLogName(), "GetSymbolsAsync", "PLC reports 0 symbols. The PLC may not have symbols uploaded, or symbol access might be disabled.");
                                        }
                                    }
                                    // If bytesRead < 8, continue to next buffer size
                                }
                                catch (Exception attemptEx)
                                {
                                    // A failed attempt is noted against the client first.
                                    // Transport errors then stop the whole upload, while other
                                    // failures move on to the next buffer size.
                                    NoteResult(client, attemptEx);
                                    if (IsAdsTransportError(attemptEx))
                                    {
                                        throw;
                                    }

                                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Fail, GetLogName(), "GetSymbolsAsync", $"Read attempt failed (IndexGroup: 0x{indexGroup:X}, Size: {bufSize}): {attemptEx.Message}");
                                }
                            }

                            if (symbolsLoaded)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception uploadEx) when (!IsAdsTransportError(uploadEx))
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "GetSymbolsAsync", $"Symbol upload failed: {uploadEx.Message}");
                    }

                    // Also reached when no attempt produced a table; the list is then empty and
                    // the logged count is 0.
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "GetSymbolsAsync", $"Successfully loaded {symbols.Count} symbols from PLC");

                    return symbols;
                }
                catch (Exception ex)
                {
                    // Transport errors reach here after the inner catch has already noted them, so
                    // NoteResult runs a second time for the same client and only sets the mark
                    // again.
                    NoteResult(client, ex);
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "GetSymbolsAsync", $"Error loading symbols: {ex.Message}");
                    throw;
                }
            });

            return result;
        }

        private List<AdsSymbolInfo> ParseSymbolData(byte[] data, uint symbolCount)
        {
            var symbols = new List<AdsSymbolInfo>();
            int offset = 0;

            try
            {
                // Parsing stops after symbolCount entries, at the end of data, or at the first
                // entry whose fixed fields don't fit. An exception inside also ends parsing, and
                // the entries decoded so far are returned.
                for (int i = 0; i < symbolCount && offset < data.Length; i++)
                {
                    if (offset + 24 > data.Length)
                    {
                        break; // Not enough data for symbol header
                    }

                    // Each entry starts with six 32-bit values: entry length, index group, index
                    // offset, size, data type and flags. Three 16-bit lengths follow at byte 24,
                    // and the name starts at byte 30. offset later advances by the entry length,
                    // so any bytes after the type name are skipped.
                    var entryLength = BitConverter.ToUInt32(data, offset);
                    var indexGroup = BitConverter.ToUInt32(data, offset + 4);
                    var indexOffset = BitConverter.ToUInt32(data, offset + 8);
                    var size = BitConverter.ToUInt32(data, offset + 12);
                    var dataType = BitConverter.ToUInt32(data, offset + 16);
                    var flags = BitConverter.ToUInt32(data, offset + 20);

                    if (offset + 30 > data.Length)
                    {
                        break; // Not enough data for lengths
                    }

                    var nameLength = BitConverter.ToUInt16(data, offset + 24);
                    var typeLength = BitConverter.ToUInt16(data, offset + 26);
                    var arrayLength = BitConverter.ToUInt16(data, offset + 28);

                    // Example: nameLength 6 and typeLength 4 put the name at bytes 30–35 of the
                    // entry, its terminator at 36, and the type name at 37–40. A length that would
                    // run past data leaves that string empty; for the name, nameOffset also stays
                    // where it was.
                    var nameOffset = offset + 30;
                    var name = "";
                    if (nameOffset + nameLength <= data.Length)
                    {
                        name = Encoding.ASCII.GetString(data, nameOffset, nameLength).TrimEnd('\0');
                        nameOffset += nameLength + 1; // +1 for null terminator
                    }

                    var typeName = "";
                    if (nameOffset + typeLength <= data.Length)
                    {
                        typeName = Encoding.ASCII.GetString(data, nameOffset, typeLength).TrimEnd('\0');
                        nameOffset += typeLength + 1; // +1 for null terminator
                    }

                    // Only bit 0 of flags is used, for IsArray. IsStruct is true for any type name
                    // that matches none of IsPrimitiveType's prefixes, including an empty name.
                    // ArrayDimensions stays empty and SubSymbols null for entries parsed here.
                    symbols.Add(new AdsSymbolInfo
                    {
                        Name = name,
                        DataType = typeName,
                        Size = (int)size,
                        IndexGroup = indexGroup,
                        IndexOffset = indexOffset,
                        IsArray = (flags & 0x1) != 0,
                        ArrayDimensions = new int[0],
                        IsStruct = typeName.Contains("STRUCT") || !IsPrimitiveType(typeName),
                        SubSymbols = null // Sub-symbols not parsed in this simple version
                    });

                    // Move to next symbol entry
                    offset += (int)entryLength;
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ParseSymbolData", $"Error parsing symbol data: {ex.Message}");
            }

            return symbols;
        }

        private bool IsPrimitiveType(string typeName)
        {
            // Case-insensitive prefix test: "DINT", "lreal" and "STRING(80)" return true, while
            // "ST_Motor" returns false.
            var upper = typeName.ToUpper();
            return upper.StartsWith("BOOL") || upper.StartsWith("BYTE") || upper.StartsWith("WORD") ||
                   upper.StartsWith("DWORD") || upper.StartsWith("LWORD") || upper.StartsWith("INT") ||
                   upper.StartsWith("UINT") || upper.StartsWith("SINT") || upper.StartsWith("USINT") ||
                   upper.StartsWith("DINT") || upper.StartsWith("UDINT") || upper.StartsWith("LINT") ||
                   upper.StartsWith("ULINT") || upper.StartsWith("REAL") || upper.StartsWith("LREAL") ||
                   upper.StartsWith("STRING");
        }

        private int[] ExtractArrayDimensions(dynamic symbol)
        {
            try
            {
                // Members are bound at runtime through dynamic, so a missing member or a wrong
                // type throws a binder exception. The catch turns that into an empty array, the
                // same result as a non-array symbol.
                if (!symbol.IsArray)
                    return new int[0];

                var dimensions = new List<int>();
                var arrayInfo = symbol.ArrayInfo;
                if (arrayInfo != null)
                {
                    foreach (var dim in arrayInfo.Dimensions)
                    {
                        dimensions.Add(dim.ElementCount);
                    }
                }
                return dimensions.ToArray();
            }
            catch
            {
                return new int[0];
            }
        }

        private bool IsStructureType(dynamic symbol)
        {
            try
            {
                // DataTypeName is used first, then TypeName if that is null, then an empty string
                // if both are null.
                var typeName = (string)(symbol.DataTypeName ?? symbol.TypeName ?? "");
                // In the return below, && binds tighter than ||, so any sub-symbols make the
                // symbol a structure. Otherwise, a name that starts with none of the five listed
                // prefixes counts as one. The prefix test is case-sensitive, unlike
                // IsPrimitiveType; for example, "BOOL" with no sub-symbols gives false.
                var subSymbolCount = 0;
                try
                {
                    subSymbolCount = (int)symbol.SubSymbolCount;
                }
                catch
                {
                    // SubSymbolCount not available - treat as no sub-symbols
                }

                // Simple heuristic: structures typically don't have basic type names
                // More sophisticated checking would examine the actual symbol metadata
                return subSymbolCount > 0 ||
                       !typeName.StartsWith("BOOL") &&
                       !typeName.StartsWith("INT") &&
                       !typeName.StartsWith("REAL") &&
                       !typeName.StartsWith("LREAL") &&
                       !typeName.StartsWith("STRING");
            }
            catch
            {
                return false;
            }
        }

        private List<AdsSymbolInfo>? ExtractSubSymbols(dynamic symbol)
        {
            try
            {
                var subSymbolCount = 0;
                try
                {
                    subSymbolCount = (int)symbol.SubSymbolCount;
                }
                catch
                {
                    // SubSymbolCount not available - treat as no sub-symbols
                }

                // Null rather than an empty list means no sub-symbols, both here and when the loop
                // below adds none.
                if (subSymbolCount == 0)
                    return null;

                var subSymbols = new List<AdsSymbolInfo>();
                // Recurses into each sub-symbol. A failure inside a nested call is caught there
                // and gives null for that child only; a failure reading this level's members
                // discards the whole level and returns null.
                foreach (dynamic subSymbol in symbol.SubSymbols)
                {
                    subSymbols.Add(new AdsSymbolInfo
                    {
                        Name = subSymbol.Name,
                        DataType = subSymbol.DataTypeName ?? subSymbol.TypeName,
                        Size = (int)subSymbol.Size,
                        IndexGroup = (uint)subSymbol.IndexGroup,
                        IndexOffset = (uint)subSymbol.IndexOffset,
                        IsArray = subSymbol.IsArray,
                        IsStruct = IsStructureType(subSymbol),
                        SubSymbols = ExtractSubSymbols(subSymbol)
                    });
                }
                return subSymbols.Count > 0 ? subSymbols : null;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ExtractSubSymbols", $"Error extracting sub-symbols: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Record filled by ParseSymbolData and ExtractSubSymbols. The defaults make an unset name,
        /// type or dimension list empty rather than null, while SubSymbols stays null when there
        /// are none.
        /// </summary>
        public class AdsSymbolInfo
        {
            public string Name { get; set; } = "";
            public string DataType { get; set; } = "";
            public int Size { get; set; }
            public uint IndexGroup { get; set; }
            public uint IndexOffset { get; set; }
            public bool IsArray { get; set; }
            public int[] ArrayDimensions { get; set; } = new int[0];
            public bool IsStruct { get; set; }
            public List<AdsSymbolInfo>? SubSymbols { get; set; }
        }
    }
}
