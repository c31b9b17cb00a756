/*
 * Connects to a Siemens S7 PLC through S7.Net under the IOTAdapter contract. It turns textual S7
 * addresses into an area, DB number, byte offset and data type, and reads or writes raw bytes
 * within a time limit. ConnectAsync lets one connection attempt run at a time, opens a fresh Plc
 * and publishes it through SwapPlc. Each read and write then works on its own snapshot of the _plc
 * field. The blocking S7.Net calls run on the thread pool through RunBounded. A call that overruns
 * its limit is abandoned, not cancelled, and any later fault from it is only logged. Parsed
 * addresses are cached per address and address-type pair.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using S7.Net;

namespace TalroTix.Routes.OT
{
    public class SiemensS7Adapter : IOTAdapter
    {
        /// <summary>
        /// Holds the published connection or null. It is replaced only inside SwapPlc under
        /// _connectionLock, and it is volatile so readers can take a snapshot without locking.
        /// </summary>
        private volatile S7.Net.Plc _plc;
        private readonly SiemensS7Config _config;

        public string ProtocolName => "Siemens S7";
        /// <summary>
        /// Reads the field once and reports false while no Plc is published.
        /// </summary>
        public bool IsConnected => _plc?.IsConnected ?? false;

        /// <summary>
        /// Makes the read-and-replace of _plc in SwapPlc atomic.
        /// </summary>
        private readonly object _connectionLock = new object();
        /// <summary>
        /// Admits one ConnectAsync at a time. DisconnectAsync does not wait on it.
        /// </summary>
        private readonly SemaphoreSlim _connectGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Used only to build log source names.
        /// </summary>
        private readonly string _routeName;

        // Cache for parsed S7 addresses to avoid repeated string parsing
        private readonly ConcurrentDictionary<string, (S7.Net.DataType varType, int db, int startByte, VarType varDataType)> _addressCache = new ConcurrentDictionary<string, (S7.Net.DataType varType, int db, int startByte, VarType varDataType)>();

        public SiemensS7Adapter(SiemensS7Config config, string routeName = "")
        {
            // A null config throws at construction, while routeName may be left empty.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
        }

        private string GetLogName()
        {
            // An empty route gives "SiemensS7Adapter" and a route named Line1 gives
            // "SiemensS7Adapter (Line1)".
            return string.IsNullOrEmpty(_routeName) ? "SiemensS7Adapter" : $"SiemensS7Adapter ({_routeName})";
        }

        /// <summary>
        /// Returns true only when a new Plc opens and reports itself connected. Connection errors
        /// and cancellation during the attempt return false instead of throwing, but cancellation
        /// before or while waiting on the gate throws, because those two steps sit outside the try
        /// and the gate is then never taken.
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _connectGate.WaitAsync(cancellationToken).ConfigureAwait(false);

            // Tracks the Plc that is not yet published so the catch blocks can close it. It is
            // cleared after publishing so a later exception cannot close the live connection.
            S7.Net.Plc newPlcForTimeout = null;

            try
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Attempting to connect to Siemens S7 PLC at {_config.IP} (CPU: {_config.CpuType}, Rack: {_config.Rack}, Slot: {_config.Slot})");

                // Any existing connection is unpublished and closed first, so a failed reconnect
                // leaves _plc null and IsConnected false.
                ClosePlc(SwapPlc(null));

                // The read timeout doubles as the connect timeout. A zero or negative setting
                // falls back to 5000 ms, and the same applies to the write timeout.
                int connectionTimeout = _config.ReadTimeout > 0 ? _config.ReadTimeout : 5000;
                var newPlc = new S7.Net.Plc(
                    _config.CpuType,
                    _config.IP,
                    _config.Port,
                    _config.Rack,
                    _config.Slot)
                {
                    ReadTimeout = connectionTimeout,
                    WriteTimeout = _config.WriteTimeout > 0 ? _config.WriteTimeout : 5000
                };

                newPlcForTimeout = newPlc;

                // The linked source fires either on caller cancellation or when the connect timer
                // expires.
                using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                connectionCts.CancelAfter(connectionTimeout);

                try
                {
                    await newPlc.OpenAsync(connectionCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter means the caller's token was not cancelled, so the timer did it.
                    // That case becomes a TimeoutException, which the general catch logs before
                    // returning false. Caller cancellation instead reaches the
                    // OperationCanceledException catch and returns false without logging.
                    throw new TimeoutException($"Connection attempt to {_config.IP} timed out after {connectionTimeout}ms");
                }

                if (!newPlc.IsConnected)
                {
                    Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, GetLogName(), "ConnectAsync", "Connection to " + _config.IP + " opened but IsConnected returned false");
                    // Closed here and returned before any exception, so the catch blocks never
                    // close this instance a second time.
                    ClosePlc(newPlc);
                    return false;
                }

                // Publishes the new Plc and closes whatever was published since the earlier swap,
                // which is normally null because the gate keeps other connects out.
                ClosePlc(SwapPlc(newPlc));
                newPlcForTimeout = null;

                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, GetLogName(), "ConnectAsync", "Successfully connected to Siemens S7 PLC at " + _config.IP);
                return true;
            }
            catch (OperationCanceledException)
            {
                ClosePlc(newPlcForTimeout);
                return false;
            }
            catch (Exception ex)
            {
                ClosePlc(newPlcForTimeout);
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, GetLogName(), "ConnectAsync", "Failed to connect to Siemens S7 PLC at " + _config.IP + ": " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every path that entered the try, including the early false return.
                _connectGate.Release();
            }
        }


        /// <summary>
        /// Unpublishes and closes synchronously. Reads or writes already holding a snapshot keep
        /// using the closed instance.
        /// </summary>
        public Task DisconnectAsync()
        {
            ClosePlc(SwapPlc(null));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs blocking work on the thread pool and waits for it for no more than timeoutMs.
        /// </summary>
        private Task<T> RunBounded<T>(Func<T> work, int timeoutMs, string address)
        {
            var task = Task.Run(work);
            return WaitBounded(task, timeoutMs, address);
        }

        private async Task RunBounded(Action work, int timeoutMs, string address)
        {
            var task = Task.Run(work);
            // Wraps the Action task in a Task<int> so WaitBounded can be reused. GetResult
            // rethrows the work's original exception rather than an AggregateException, so callers
            // see the real error type.
            await WaitBounded(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }, TaskScheduler.Default), timeoutMs, address).ConfigureAwait(false);
        }

        private async Task<T> WaitBounded<T>(Task<T> task, int timeoutMs, string address)
        {
            try
            {
                // When the limit passes, WaitAsync throws TimeoutException, but the work keeps
                // running on its thread.
                return await task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // Attaches a logger that fires only if the abandoned work faults later, then
                // rethrows the timeout. For the Action overload the task here is the wrapping
                // continuation, which faults whenever the work does.
                _ = task.ContinueWith(
                    t => Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, GetLogName(), "RunBounded", $"Abandoned S7 request for {address} later failed: {t.Exception?.GetBaseException().Message}"),
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
                throw;
            }
        }

        /// <summary>
        /// Exchanges the field under the lock and hands back the previous instance, so the caller
        /// closes it outside the lock.
        /// </summary>
        private S7.Net.Plc SwapPlc(S7.Net.Plc next)
        {
            lock (_connectionLock)
            {
                var previous = _plc;
                _plc = next;
                return previous;
            }
        }

        /// <summary>
        /// A null argument does nothing. Close errors are logged under the DisconnectAsync event
        /// name whichever method called, and they are not rethrown.
        /// </summary>
        private void ClosePlc(S7.Net.Plc plc)
        {
            if (plc == null)
            {
                return;
            }

            try
            {
                plc.Close();
            }
            catch (Exception ex)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, GetLogName(), "DisconnectAsync", "Error disconnecting from PLC: " + ex.Message);
            }
        }

        /// <summary>
        /// length counts elements of the address's data type and is converted to bytes before the
        /// read.
        /// </summary>
        public async Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            // Snapshot so a concurrent swap cannot change the instance partway through the call.
            var plc = _plc;
            if (plc == null || !plc.IsConnected)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, GetLogName(), "ReadAsync", $"Cannot read - PLC is not connected (PLC null: {plc == null}, IsConnected: {plc?.IsConnected ?? false})");
                throw new IOException("Siemens S7 PLC is not connected");
            }

            (S7.Net.DataType varType, int db, int startByteAddress, VarType varDataType) = GetOrParseCachedAddress(address, addressType);
            // For example, DB1.DBD4 with length 2 parses as DWord, so 8 bytes are read starting at
            // byte 4.
            int bytesToRead = CalculateBytesToRead(length, varDataType);

            // The limit sits above the library's own read timeout. A ReadTimeout of 5000 gives
            // max(6000, 7500) = 7500 ms, and 1000 gives max(2000, 1500) = 2000 ms. A setting of 0
            // is used raw here, giving 1000 ms.
            int safetyTimeout = Math.Max(_config.ReadTimeout + 1000, _config.ReadTimeout * 3 / 2);

            try
            {
                // Address parsing happens before this try, so a malformed address throws its parse
                // exception without being logged here.
                return await RunBounded(() => plc.ReadBytes(varType, db, startByteAddress, bytesToRead), safetyTimeout, address).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, GetLogName(), "ReadAsync", $"S7 read operation timed out after {safetyTimeout}ms for address {address}");
                // Rethrows with a message that carries the limit used. A TimeoutException raised
                // by ReadBytes itself also lands here.
                throw new TimeoutException($"S7 read operation timed out after {safetyTimeout}ms");
            }
            catch (Exception ex) when (ex is not TimeoutException)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, GetLogName(), "ReadAsync", "Error reading from address " + address + ": " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads exactly byteCount bytes. The parsed data type is discarded and only the area, DB
        /// and start byte are used.
        /// </summary>
        public async Task<byte[]> ReadRawBytesAsync(string address, int byteCount, string addressType)
        {
            var plc = _plc;
            if (plc == null || !plc.IsConnected)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, GetLogName(), "ReadRawBytesAsync", $"Cannot read - PLC is not connected (PLC null: {plc == null}, IsConnected: {plc?.IsConnected ?? false})");
                throw new IOException("Siemens S7 PLC is not connected");
            }

            var (varType, db, startByteAddress, _) = GetOrParseCachedAddress(address, addressType);

            int safetyTimeout = Math.Max(_config.ReadTimeout + 1000, _config.ReadTimeout * 3 / 2);

            try
            {
                return await RunBounded(() => plc.ReadBytes(varType, db, startByteAddress, byteCount), safetyTimeout, address).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, GetLogName(), "ReadRawBytesAsync", $"S7 read operation timed out after {safetyTimeout}ms for address {address}");
                throw new TimeoutException($"S7 read operation timed out after {safetyTimeout}ms");
            }
            catch (Exception ex) when (ex is not TimeoutException)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, GetLogName(), "ReadRawBytesAsync", "Error reading from address " + address + ": " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Writes data unchanged from the parsed start byte, ignoring the parsed data type. Unlike
        /// the reads, the not-connected case is thrown without logging.
        /// </summary>
        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            var plc = _plc;
            if (plc == null || !plc.IsConnected)
            {
                throw new IOException("Siemens S7 PLC is not connected");
            }

            (S7.Net.DataType varType, int db, int startByteAddress, _) = GetOrParseCachedAddress(address, addressType);

            // Same sizing as the reads, based on WriteTimeout. 5000 gives 7500 ms.
            int safetyTimeout = Math.Max(_config.WriteTimeout + 1000, _config.WriteTimeout * 3 / 2);

            try
            {
                await RunBounded(() => plc.WriteBytes(varType, db, startByteAddress, data), safetyTimeout, address).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, GetLogName(), "WriteAsync", $"S7 write operation timed out after {safetyTimeout}ms for address {address}");
                throw new TimeoutException($"S7 write operation timed out after {safetyTimeout}ms");
            }
            catch (Exception ex) when (ex is not TimeoutException)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, GetLogName(), "WriteAsync", "Error writing to address " + address + ": " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gets or parses and caches an S7 address to avoid repeated string operations
        /// </summary>
        private (S7.Net.DataType varType, int db, int startByte, VarType varDataType) GetOrParseCachedAddress(string address, string addressType)
        {
            // The key uses the raw strings, so "db1.dbw0" and "DB1.DBW0" are cached separately
            // even though they parse the same. If parsing throws, GetOrAdd stores nothing, so a
            // bad address is parsed again on every call.
            string cacheKey = $"{address}|{addressType}";
            return _addressCache.GetOrAdd(cacheKey, _ => ParseS7Address(address, addressType));
        }

        /// <summary>
        /// Parses an S7 address into its components (data type, DB number, start byte, bit/data type)
        /// Supports both standard S7 address formats and simple numeric addresses
        /// </summary>
        private (S7.Net.DataType varType, int db, int startByte, VarType varDataType) ParseS7Address(string address, string addressType)
        {
            // Upper-casing lets the prefix checks below match addresses in any case.
            address = address.Trim().ToUpper();
            addressType = addressType.ToUpper();

            // Default values
            S7.Net.DataType varType = S7.Net.DataType.DataBlock;
            int db = 0;
            int startByteAddress = 0;
            VarType varDataType = VarType.Word;

            // Parse standard S7 address formats (e.g., DB1.DBW0, M10.0, I0.0, Q0.0)
            if (address.StartsWith("DB"))
            {
                // Data Block address (e.g., DB1.DBW0, DB1.DBB2, DB1.DBD4)
                varType = S7.Net.DataType.DataBlock;
                var parts = address.Split('.');
                // With fewer than two parts, as in "DB5", db and start stay 0 and the type stays
                // Word.
                if (parts.Length >= 2)
                {
                    // For DB1.DBW0, the parts are "DB1" and "DBW0", giving db 1 and then Word at
                    // byte 0. For DB1.DBX2.3, the bit number in the third part is not used and
                    // only byte 2 is kept.
                    db = int.Parse(parts[0].Substring(2));
                    var addressPart = parts[1];

                    // Determine data type from prefix
                    if (addressPart.StartsWith("DBX"))
                    {
                        varDataType = VarType.Bit;
                        // Bit addresses keep only the byte offset, which ReadAsync later combines
                        // with length through bit-count rounding.
                        startByteAddress = int.Parse(addressPart.Substring(3));
                    }
                    else if (addressPart.StartsWith("DBB"))
                    {
                        varDataType = VarType.Byte;
                        startByteAddress = int.Parse(addressPart.Substring(3));
                    }
                    else if (addressPart.StartsWith("DBW"))
                    {
                        varDataType = VarType.Word;
                        startByteAddress = int.Parse(addressPart.Substring(3));
                    }
                    else if (addressPart.StartsWith("DBD"))
                    {
                        varDataType = VarType.DWord;
                        startByteAddress = int.Parse(addressPart.Substring(3));
                    }
                    else
                    {
                        // Simple numeric address
                        startByteAddress = int.Parse(new string(addressPart.Where(char.IsDigit).ToArray()));
                    }
                }
            }
            else if (address.StartsWith("M"))
            {
                // Memory address (e.g., M10.0, MW20, MD30)
                varType = S7.Net.DataType.Memory;
                // MW20 goes to ParseMemoryType, giving Word at byte 20 in the Memory area.
                varDataType = ParseMemoryType(address, out startByteAddress);
            }
            else if (address.StartsWith("I"))
            {
                // Input address (e.g., I0.0, IW2)
                varType = S7.Net.DataType.Input;
                // IW2 gives Word at byte 2 in the Input area, and I0.0 gives Bit at byte 0.
                varDataType = ParseMemoryType(address, out startByteAddress);
            }
            else if (address.StartsWith("Q"))
            {
                // Output address (e.g., Q0.0, QW2)
                varType = S7.Net.DataType.Output;
                varDataType = ParseMemoryType(address, out startByteAddress);
            }
            else if (address.StartsWith("T"))
            {
                // Timer (e.g., T0, T100)
                varType = S7.Net.DataType.Timer;
                // T100 gives 100. The data type stays Word and db stays 0, and any text after the
                // T that is not an integer throws.
                startByteAddress = int.Parse(address.Substring(1));
            }
            else if (address.StartsWith("C"))
            {
                // Counter (e.g., C0, C100)
                varType = S7.Net.DataType.Counter;
                // C0 gives 0 in the Counter area, parsed the same way as timers.
                startByteAddress = int.Parse(address.Substring(1));
            }
            else if (addressType.Contains("DB") || addressType.Contains("DATABLOCK"))
            {
                // Simple format - use numeric part as address
                varType = S7.Net.DataType.DataBlock;
                // Keeps only the digits of the address. For example, "X12" gives byte 12 in
                // DataBlock with db 0.
                startByteAddress = int.Parse(new string(address.Where(char.IsDigit).ToArray()));
            }
            else
            {
                // Default to DataBlock with numeric address
                startByteAddress = int.Parse(new string(address.Where(char.IsDigit).ToArray()));
            }

            // db is nonzero only for DB-prefixed addresses, and the data type is Word unless a
            // branch set it.
            return (varType, db, startByteAddress, varDataType);
        }

        /// <summary>
        /// Parses memory type and address from an S7 address string
        /// </summary>
        private VarType ParseMemoryType(string address, out int startByteAddress)
        {
            // Extract memory type and address (e.g., M10.0, MW20, MD30, B1, W2, D4)
            string addressPart = address.Substring(1); // Remove first character (M, I, Q)

            // The dot test comes first, so M10.0 becomes "10.0" and returns Bit at byte 10.
            if (addressPart.Contains("."))
            {
                // Bit address (e.g., M10.0, I0.0, Q0.0)
                var bitParts = addressPart.Split('.');
                // The bit number after the dot is dropped and only the byte offset is returned.
                startByteAddress = int.Parse(bitParts[0]);
                return VarType.Bit;
            }
            else if (addressPart.StartsWith("W"))
            {
                // Word address (e.g., MW20, IW2, QW2)
                startByteAddress = int.Parse(addressPart.Substring(1));
                return VarType.Word;
            }
            else if (addressPart.StartsWith("D"))
            {
                // DWord address (e.g., MD30, ID4, QD4)
                startByteAddress = int.Parse(addressPart.Substring(1));
                return VarType.DWord;
            }
            else if (addressPart.StartsWith("B"))
            {
                // Byte address (e.g., B1, B2)
                startByteAddress = int.Parse(addressPart.Substring(1));
                return VarType.Byte;
            }
            else
            {
                // Simple numeric address
                startByteAddress = int.Parse(new string(addressPart.Where(char.IsDigit).ToArray()));
                // With no size letter, M12 becomes "12" and is treated as Byte at offset 12.
                return VarType.Byte;
            }
        }

        /// <summary>
        /// Calculates the number of bytes to read based on data type and length
        /// </summary>
        private int CalculateBytesToRead(int length, VarType varDataType)
        {
            // Converts an element count to bytes: 10 bits give (10 + 7) / 8 = 2, and 3 Words give
            // 6. Types not listed, such as a string type, are counted at 2 bytes each.
            return varDataType switch
            {
                VarType.Bit => (length + 7) / 8, // Ceiling division for bits
                VarType.Byte => length,
                VarType.Word => length * 2,
                VarType.DWord => length * 4,
                VarType.Int => length * 2,
                VarType.DInt => length * 4,
                VarType.Real => length * 4,
                _ => length * 2 // Default to Word
            };
        }
    }
}
