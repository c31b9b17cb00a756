/*
 * Hosts a Modbus slave over TCP or serial RTU whose coil, discrete, holding and input tables are
 * backed by tag values, and bridges those tables to the broker in both directions.
 * ModbusServerRoute creates a ModbusServerEngine on each start; the engine declares every tag's
 * addresses in one shared ModbusTagDataStore, opens the listener or serial port, and runs the
 * NModbus listen loop in the background. Broker messages arrive through OnTagValueChangedAsync and
 * are encoded into the tables by UpdateTagValue. Per-mapping timers call PollAndPublish, which
 * decodes writable holding registers and coils and publishes any value that differs from a
 * last-synced snapshot. Both directions update that snapshot under one lock, so a broker-fed value
 * is not sent back out as a master write.
 */
using TalroTix.Station;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NModbus;
using NModbus.IO;
using NModbus.Serial;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Settings read by both the engine and the route; the TCP fields or the serial fields apply
    /// depending on ConnectionType, and Parity and StopBits are strings that are parsed
    /// case-insensitively at start.
    /// </summary>
    public class ModbusConfig
    {
        public string IP { get; set; } = "localhost";  // Server IP to bind (TCP)
        public int Port { get; set; } = 502;           // Server Port (TCP)
        public string ComPort { get; set; } = "COM1";  // Serial Port (RTU)
        public int BaudRate { get; set; } = 9600;      // Serial Baud Rate
        public string Parity { get; set; } = "None";   // Serial Parity
        public int DataBits { get; set; } = 8;         // Serial Data Bits
        public string StopBits { get; set; } = "One";  // Serial Stop Bits
        public byte SlaveId { get; set; } = 1;         // Slave/Unit ID
        public ModbusConnectionType ConnectionType { get; set; } // TCP or SERIAL
        public int ConnectionTimeout { get; set; } = 5000;
        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;
        public int RetryCount { get; set; } = 3;
        public int RetryDelay { get; set; } = 100;
        /// <summary>
        /// Advisory only: the engine's watchdog logs a warning when the live master count exceeds
        /// this value but never closes a connection.
        /// </summary>
        public int MaxConnections { get; set; } = 64;  // TCP master connections
        /// <summary>
        /// Passed to the address conversion in TryResolveAddress, so it decides how every tag
        /// address maps to a table address.
        /// </summary>
        public bool OneBasedAddresses { get; set; }    // ADDRESS_BASE 1
    }

    /// <summary>
    /// THE MODBUS SERVER WORLD.
    ///
    /// Calrorel hosts a Modbus slave; a PLC is the master that reads and writes it.
    /// One <see cref="ModbusTagDataStore"/> is exposed as the slave's data store,
    /// so a master read returns the current tag value encoded in the tag's data
    /// type, and a master write is published out to the mapped destination.
    /// NModbus owns the listen loop; this class owns the slave lifecycle, the
    /// address space, and the value encode/decode.
    /// </summary>
    internal sealed class ModbusServerEngine
    {
        /// <summary>Default byte size for a <c>STRING</c> declared without
        /// <c>LENGTH</c>: 40 ASCII bytes, i.e. 20 registers.</summary>
        internal const int DefaultStringBytes = 40;

        private readonly ModbusConfig _config;
        private readonly string _name;
        private readonly List<OTTag> _tags;
        /// <summary>
        /// Called by PollAndPublish with the decoded value of each writable tag a master changed;
        /// an exception it throws is logged for that tag and the scan goes on.
        /// </summary>
        private readonly Action<OTTag, object> _publish;
        /// <summary>
        /// Backing tables that the NModbus slave reads and writes; LogMasterRequest is handed in so
        /// the store can report master requests through this engine's log.
        /// </summary>
        private readonly ModbusTagDataStore _store;

        private TcpListener _listener;
        private SerialPort _serialPort;
        private IModbusSlaveNetwork _network;
        private CancellationTokenSource _cts;
        private Timer _connectionWatchdog;
        /// <summary>
        /// Set when an over-capacity warning is logged and cleared once the count is back at or
        /// below the cap, so each excursion above MaxConnections warns once.
        /// </summary>
        private volatile bool _overCapacityLogged;
        /// <summary>
        /// Connection count seen at the previous watchdog tick; it starts at 0, so the first tick
        /// reports every existing master as new.
        /// </summary>
        private int _lastConnectionCount;

        /// <summary>
        /// Last value known to be in sync for each tag name, held in its decoded type (bool, short,
        /// float, string and so on); seeded at startup and updated by broker writes and polls
        /// alike; tags that share a name share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _lastSynced = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Guards a table write together with its snapshot update, so a poll cannot read the
        /// registers between a broker write and the snapshot entry that records it.
        /// </summary>
        private readonly object _syncLock = new object();

        public ModbusServerEngine(ModbusConfig config, string name, IEnumerable<OTTag> tags,
            Action<OTTag, object> publish)
        {
            _config = config;
            _name = name;
            // A null sequence yields an empty address space.
            _tags = tags != null ? tags.ToList() : new List<OTTag>();
            _publish = publish;
            _store = new ModbusTagDataStore(LogMasterRequest);
        }

        /// <summary>Test seam: build the serial stream without opening a COM port.</summary>
        internal Func<ModbusConfig, IStreamResource> SerialStreamFactory { get; set; }

        /// <summary>
        /// With the defaults this reads "localhost:502 (unit 1)" for TCP, or "COM1 @
        /// 9600,None,8,One (unit 1)" for serial.
        /// </summary>
        public string EndpointSummary =>
            _config.ConnectionType == ModbusConnectionType.SERIAL
                ? $"{_config.ComPort} @ {_config.BaudRate},{_config.Parity},{_config.DataBits},{_config.StopBits} (unit {_config.SlaveId})"
                : $"{_config.IP}:{_config.Port} (unit {_config.SlaveId})";

        /// <summary>Count of live master TCP connections, taken from the
        /// network's <c>Masters</c> collection.</summary>
        public int ConnectionCount
        {
            get
            {
                // Masters is treated as a plain IEnumerable and counted, so a non-TCP network, a
                // null network and a null Masters collection all report 0.
                if (_network is IModbusTcpSlaveNetwork tcp && tcp.Masters is System.Collections.IEnumerable masters)
                    return masters.Cast<object>().Count();
                return 0;
            }
        }

        public Task StartAsync()
        {
            // Declares the addresses of every tag and seeds the sync snapshot before the slave
            // exists and before any master can connect.
            BuildAddressSpace();

            ModbusFactory factory = new ModbusFactory();
            IModbusSlave slave = factory.CreateSlave(_config.SlaveId, _store);

            if (_config.ConnectionType == ModbusConnectionType.SERIAL)
            {
                // Tests swap in their own stream here.
                IStreamResource stream;
                if (SerialStreamFactory != null)
                {
                    stream = SerialStreamFactory(_config);
                }
                else
                {
                    // Parity and StopBits are converted by ParseParity and ParseStopBits;
                    // SerialPort.Open throws if the port cannot be opened, and that happens before
                    // any network is created.
                    _serialPort = new SerialPort(_config.ComPort)
                    {
                        BaudRate = _config.BaudRate,
                        DataBits = _config.DataBits,
                        Parity = ParseParity(_config.Parity),
                        StopBits = ParseStopBits(_config.StopBits)
                    };
                    _serialPort.Open();
                    stream = new SerialPortAdapter(_serialPort);
                }
                _network = factory.CreateRtuSlaveNetwork(stream);
                _network.AddSlave(slave);
            }
            else
            {
                // Hostnames other than localhost bind all interfaces; see ResolveBindAddress.
                IPAddress bindAddress = ResolveBindAddress(_config.IP);
                _listener = new TcpListener(bindAddress, _config.Port);
                _listener.Start();
                _network = factory.CreateSlaveNetwork(_listener);
                _network.AddSlave(slave);

                // NModbus owns accepting masters; we only observe the Masters
                // collection for the connection log and the advisory cap.
                _connectionWatchdog = new Timer(_ => CheckConnectionCap(), null, 2000, 2000);
            }

            // The listen loop runs on the thread pool and StartAsync returns at once; a later
            // listen failure shows up only as a warning from RunListenLoopAsync.
            _cts = new CancellationTokenSource();
            _ = Task.Run(() => RunListenLoopAsync(_cts.Token));
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            // The watchdog is disposed first, so no new tick reads ConnectionCount while the
            // network is being torn down.
            try { _connectionWatchdog?.Dispose(); } catch { }
            _connectionWatchdog = null;
            // RunListenLoopAsync ignores cancellation and disposal exceptions, so ending the loop
            // by cancelling, stopping and disposing logs no warning.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            if (_network != null)
            {
                try { _network.Dispose(); } catch { }
            }
            if (_serialPort != null)
            {
                try { if (_serialPort.IsOpen) _serialPort.Close(); } catch { }
                try { _serialPort.Dispose(); } catch { }
                _serialPort = null;
            }
            _network = null;
            _listener = null;
            _cts?.Dispose();
            _cts = null;
            // All teardown is synchronous; the await only gives the method the awaitable shape
            // that the route expects.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Any other exception ends listening for good: it is logged once and the loop is not
        /// restarted.
        /// </summary>
        private async Task RunListenLoopAsync(CancellationToken token)
        {
            try
            {
                await _network.ListenAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    $"ModbusServerEngine ({_name})", "RunListenLoop",
                    $"Modbus slave listen loop ended: {ex.Message}");
            }
        }

        /// <summary>Test seam: pure classification of a connection-count change.</summary>
        internal static (int Added, int Dropped) ClassifyCountChange(int previous, int current)
        {
            // Example: previous 3 and current 5 give (2, 0); previous 3 and current 1 give (0, 2);
            // equal counts give (0, 0).
            int delta = current - previous;
            return delta > 0 ? (delta, 0) : (0, -delta);
        }

        /// <summary>Logs connects/disconnects and the advisory MAX_CONNECTIONS cap.
        /// NModbus exposes no per-connection source IP or forced close, so this is
        /// an aggregate log plus a non-fatal over-capacity warning.</summary>
        private void CheckConnectionCap()
        {
            // Runs on the timer thread every 2 s, starting 2 s after start; only net changes
            // between ticks are seen, so a master that connects and drops within one tick is never
            // logged.
            int current = ConnectionCount;
            var change = ClassifyCountChange(_lastConnectionCount, current);
            if (change.Added > 0)
                _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    $"ModbusServerEngine ({_name})", "MasterConnected",
                    $"Master connection opened ({change.Added} new; {current} active). " +
                    "NModbus does not expose the master endpoint, so the source IP is unavailable.");
            if (change.Dropped > 0)
                _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    $"ModbusServerEngine ({_name})", "MasterDisconnected",
                    $"Master connection closed ({change.Dropped} dropped; {current} active).");
            _lastConnectionCount = current;

            if (current > _config.MaxConnections)
            {
                if (!_overCapacityLogged)
                {
                    _overCapacityLogged = true;
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        $"ModbusServerEngine ({_name})", "MaxConnections",
                        $"Concurrent master connections ({current}) exceed MAX_CONNECTIONS " +
                        $"({_config.MaxConnections}). Limit is advisory in this version (NModbus " +
                        "exposes no per-connection close).");
                }
            }
            else
            {
                _overCapacityLogged = false;
            }
        }

        // Trace hook for master requests reported by the data store.
        private void LogMasterRequest(string message, bool rejected) =>
            _ = Logger.LogEventAsync(rejected ? Logger.Level.Warning : Logger.Level.Information,
                rejected ? Logger.Outcome.Fail : Logger.Outcome.Success,
                $"ModbusServerEngine ({_name})", "MasterRequest", message);

        /// <summary>
        /// A tag with an unknown address type or a non-integer address is skipped without a log, so
        /// it never appears in the tables and every later call ignores it the same way.
        /// </summary>
        private void BuildAddressSpace()
        {
            foreach (var tag in _tags)
            {
                var bank = BankOf(tag.AddressType);
                if (bank == BankKind.Unknown)
                    continue;
                if (!TryResolveAddress(tag.Address, out ushort baseAddress))
                    continue;

                // Bit banks take one address per tag; register banks take RegisterWidth
                // consecutive addresses from the base, so a FLOAT at 100 declares 100 and 101.
                if (bank == BankKind.Coil || bank == BankKind.Discrete)
                {
                    TagPointSource<bool> src = bank == BankKind.Coil ? _store.Coils : _store.Discretes;
                    src.Declare(baseAddress, tag.Writable);
                }
                else
                {
                    TagPointSource<ushort> src = bank == BankKind.Holding ? _store.Holding : _store.Input;
                    int width = RegisterWidth(tag);
                    // A STRING with no declared length falls back to the default
                    // size; announce it at startup.
                    if (tag.DataType == OTDataType.STRING && tag.Length <= 1)
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                            $"ModbusServerEngine ({_name})", "StringSize",
                            $"STRING tag '{tag.Name}' has no WITH LENGTH — defaulting to " +
                            $"{DefaultStringBytes} bytes ({width} registers). Set WITH LENGTH to size " +
                            $"it explicitly (STRING_SIZE is also accepted).");
                    // baseAddress + i is cast back to ushort, so a multi-register tag that starts
                    // near 65535 wraps around to address 0.
                    for (int i = 0; i < width; i++)
                        src.Declare((ushort)(baseAddress + i), tag.Writable);
                }

                // Seeding the snapshot with what the table holds now means the first poll
                // publishes nothing unless a master has changed the value since.
                _lastSynced[tag.Name] = ReadTagValue(tag);
            }
        }

        /// <summary>Broker → Modbus table: overwrites the tag's address[es] with the
        /// encoded value (applies to sensor and actuator tags alike).</summary>
        public void UpdateTagValue(OTTag tag, string payload)
        {
            // Accepts a bare value or a JSON object that carries "value"; for example {"value":
            // 12.5} becomes "12.5".
            payload = UnwrapJsonValue(payload);
            var bank = BankOf(tag.AddressType);
            if (bank == BankKind.Unknown || !TryResolveAddress(tag.Address, out ushort baseAddress))
                return;

            if (bank == BankKind.Coil || bank == BankKind.Discrete)
            {
                TagPointSource<bool> src = bank == BankKind.Coil ? _store.Coils : _store.Discretes;
                // Coils and discrete inputs hold one bit; a payload other than 1, 0, true or false
                // is written as false.
                bool v = ParseBool(payload);
                lock (_syncLock)
                {
                    src.SetInternal(baseAddress, v);
                    _lastSynced[tag.Name] = v;
                }
                return;
            }

            TagPointSource<ushort> reg = bank == BankKind.Holding ? _store.Holding : _store.Input;
            // Encoding runs outside the lock; only the table writes and the snapshot update are
            // serialized.
            ushort[] regs = EncodeRegisters(tag, payload);
            lock (_syncLock)
            {
                for (int i = 0; i < regs.Length; i++)
                    reg.SetInternal((ushort)(baseAddress + i), regs[i]);

                // The snapshot stores the decoded table content, not the payload, so
                // PollAndPublish compares like with like: a payload of "70000" for an INT16 tag is
                // stored as 0, the value actually in the table.
                _lastSynced[tag.Name] = ReadTagValue(tag);
            }
        }

        /// <summary>Scans the (writable) table for changes a master made and
        /// publishes them to the tag's destination. Idempotent via a last-synced
        /// snapshot.</summary>
        public void PollAndPublish(IEnumerable<OTTag> tags)
        {
            // Called from each mapping's timer; read-only tags and the input and discrete banks
            // are skipped because a master cannot write them.
            foreach (var tag in tags)
            {
                if (!tag.Writable)
                    continue;
                var bank = BankOf(tag.AddressType);
                if (bank == BankKind.Unknown || bank == BankKind.Input || bank == BankKind.Discrete)
                    continue; // not master-writable

                object current;
                lock (_syncLock)
                {
                    current = ReadTagValue(tag);
                    // A tag missing from the snapshot counts as changed; Equals compares the boxed
                    // decoded values by type and value.
                    bool changed = !_lastSynced.TryGetValue(tag.Name, out var previous) || !Equals(previous, current);
                    if (!changed)
                        continue;
                    // The snapshot moves forward before the publish, so a failed publish is not
                    // retried on the next tick unless the value changes again.
                    _lastSynced[tag.Name] = current;
                }

                // Publishing happens outside _syncLock, so a slow callback does not hold up broker
                // writes.
                try { _publish?.Invoke(tag, current); }
                catch (Exception ex)
                {
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        $"ModbusServerEngine ({_name})", "PollAndPublish",
                        $"Failed to publish master write for tag '{tag.Name}': {ex.Message}");
                }
            }
        }

        // ═══ table ⇄ value codec ═══════════════════════════════════════════

        private object ReadTagValue(OTTag tag)
        {
            // Callers filter out unknown banks before calling; a non-integer address yields null.
            var bank = BankOf(tag.AddressType);
            if (!TryResolveAddress(tag.Address, out ushort baseAddress))
                return null;
            if (bank == BankKind.Coil)
                return _store.Coils.GetInternal(baseAddress);
            if (bank == BankKind.Discrete)
                return _store.Discretes.GetInternal(baseAddress);

            TagPointSource<ushort> reg = bank == BankKind.Holding ? _store.Holding : _store.Input;
            int width = RegisterWidth(tag);
            // Reads RegisterWidth registers from the base address (two for an INT32, for example)
            // and decodes them with the tag's byte order and word order.
            ushort[] view = new ushort[width];
            for (int i = 0; i < width; i++)
                view[i] = reg.GetInternal((ushort)(baseAddress + i));
            return DecodeRegisters(tag, view);
        }

        private static BankKind BankOf(string addressType)
        {
            // Matching is trimmed and case-insensitive, so " coil " maps to Coil; any other text
            // is Unknown and the tag is ignored everywhere.
            switch ((addressType ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "HOLDING_REGISTER": return BankKind.Holding;
                case "INPUT_REGISTER": return BankKind.Input;
                case "COIL": return BankKind.Coil;
                case "DISCRETE_INPUT": return BankKind.Discrete;
                default: return BankKind.Unknown;
            }
        }

        /// <summary>Registers a tag of this type occupies (Modbus registers are
        /// 16-bit): two for 32-bit numeric/time, four for 64-bit, else one.</summary>
        private static int RegisterWidth(OTTag tag)
        {
            switch (tag.DataType)
            {
                case OTDataType.INT16: case OTDataType.UINT16: case OTDataType.WORD:
                case OTDataType.BOOL:
                    return 1;
                case OTDataType.INT32: case OTDataType.UINT32: case OTDataType.FLOAT:
                case OTDataType.TIME: case OTDataType.TOD: case OTDataType.DWORD:
                    return 2;
                case OTDataType.INT64: case OTDataType.UINT64: case OTDataType.DOUBLE:
                case OTDataType.LWORD:
                    return 4;
                case OTDataType.STRING:
                    // ceil(size bytes ÷ 2 bytes per register), never fewer than one;
                    // without a declared length the default size applies.
                    int strBytes = tag.Length > 1 ? tag.Length : DefaultStringBytes;
                    // Odd lengths round up: LENGTH 5 gives (5 + 1) / 2 = 3 registers, and a LENGTH
                    // of 1 or less uses 40 bytes, which gives 20 registers.
                    return Math.Max(1, (strBytes + 1) / 2);
                // Any unlisted data type takes one register and is encoded and decoded as UINT16.
                default:
                    return 1;
            }
        }

        /// <summary>Encodes a broker value into the tag's register(s) per its
        /// data type, byte/word order applied (canonical Modbus is big-endian
        /// with word[0] the most significant).</summary>
        private static ushort[] EncodeRegisters(OTTag tag, string payload)
        {
            int width = RegisterWidth(tag);
            // Example for an INT32 of 0x12345678: the bytes 12 34 56 78 give registers [0x1234,
            // 0x5678]; LittleEndian word order alone gives [0x5678, 0x1234], and adding
            // LittleEndian byte order gives [0x7856, 0x3412].
            byte[] be = BigEndianBytes(tag, payload, width * 2);
            ushort[] regs = new ushort[width];
            for (int i = 0; i < width; i++)
            {
                byte hi = be[i * 2], lo = be[i * 2 + 1];
                regs[i] = tag.ByteOrder == ByteOrder.LittleEndian
                    ? (ushort)((lo << 8) | hi) : (ushort)((hi << 8) | lo);
            }
            if (tag.WordOrder == WordOrder.LittleEndian)
                Array.Reverse(regs); // low register first
            return regs;
        }

        private static object DecodeRegisters(OTTag tag, ushort[] regs)
        {
            // The clone keeps the reversal from altering the caller's array; reversing words and
            // swapping bytes undo EncodeRegisters exactly because the two steps commute.
            ushort[] work = (ushort[])regs.Clone();
            if (tag.WordOrder == WordOrder.LittleEndian)
                Array.Reverse(work);

            byte[] be = new byte[work.Length * 2];
            for (int i = 0; i < work.Length; i++)
            {
                byte b0 = (byte)(work[i] >> 8), b1 = (byte)(work[i] & 0xFF);
                if (tag.ByteOrder == ByteOrder.LittleEndian) { be[i * 2] = b1; be[i * 2 + 1] = b0; }
                else { be[i * 2] = b0; be[i * 2 + 1] = b1; }
            }
            var span = new ReadOnlySpan<byte>(be);
            // Each reader uses only the leading bytes it needs; STRING uses the whole buffer.
            switch (tag.DataType)
            {
                case OTDataType.INT16:
                    return System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(span);
                case OTDataType.UINT16: case OTDataType.WORD:
                    return System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(span);
                case OTDataType.INT32:
                    return System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(span);
                case OTDataType.UINT32: case OTDataType.TIME: case OTDataType.TOD:
                case OTDataType.DWORD:
                    return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(span);
                case OTDataType.INT64:
                    return System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(span);
                case OTDataType.UINT64: case OTDataType.LWORD:
                    return System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(span);
                case OTDataType.FLOAT:
                    return System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(span);
                case OTDataType.DOUBLE:
                    return System.Buffers.Binary.BinaryPrimitives.ReadDoubleBigEndian(span);
                case OTDataType.STRING:
                    return DecodeString(be);
                // BOOL and unlisted types decode as UINT16, so a BOOL in a holding register reads
                // back as the number 0 or 1, not as a bool.
                default:
                    return System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(span);
            }
        }

        private static byte[] BigEndianBytes(OTTag tag, string payload, int length)
        {
            // Each value is written from byte 0 of a zeroed buffer of exactly width × 2 bytes, so
            // string bytes that are not used stay 0.
            byte[] bytes = new byte[length];
            switch (tag.DataType)
            {
                case OTDataType.INT16:
                    System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(bytes, ParseShort(payload)); break;
                case OTDataType.UINT16: case OTDataType.WORD:
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(bytes, ParseUShort(payload)); break;
                case OTDataType.INT32:
                    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes, ParseInt(payload)); break;
                case OTDataType.UINT32: case OTDataType.TIME: case OTDataType.TOD:
                case OTDataType.DWORD:
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes, ParseUInt(payload)); break;
                case OTDataType.INT64:
                    System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(bytes, ParseLong(payload)); break;
                case OTDataType.UINT64: case OTDataType.LWORD:
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(bytes, ParseULong(payload)); break;
                case OTDataType.FLOAT:
                    System.Buffers.Binary.BinaryPrimitives.WriteSingleBigEndian(bytes, ParseFloat(payload)); break;
                case OTDataType.DOUBLE:
                    System.Buffers.Binary.BinaryPrimitives.WriteDoubleBigEndian(bytes, ParseDouble(payload)); break;
                case OTDataType.STRING:
                    EncodeString(payload, bytes); break;
                case OTDataType.BOOL:
                    // BOOL is stored as register value 1 or 0.
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(bytes, ParseBool(payload) ? (ushort)1 : (ushort)0); break;
                default:
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(bytes, ParseUShort(payload)); break;
            }
            return bytes;
        }

        private static void EncodeString(string payload, byte[] buf)
        {
            // Text is cut to the buffer size, and the zeroed tail acts as padding; Encoding.ASCII
            // replaces non-ASCII characters with '?'. Example: "HELLO" in a 3-register tag (6
            // bytes) becomes 48 45 4C 4C 4F 00.
            byte[] src = System.Text.Encoding.ASCII.GetBytes(payload ?? string.Empty);
            Array.Copy(src, buf, Math.Min(src.Length, buf.Length));
        }

        /// <summary>
        /// Trailing zero padding is trimmed, so the example above decodes back to "HELLO"; zero
        /// bytes inside the text are kept.
        /// </summary>
        private static string DecodeString(byte[] be) =>
            System.Text.Encoding.ASCII.GetString(be).TrimEnd('\0');

        // ═══ payload parsing ═══════════════════════════════════════════════

        private static string UnwrapJsonValue(string payload)
        {
            // Only text that starts with "{" is tried as JSON; malformed JSON, or an object
            // without "value", falls through and the trimmed payload is used as it is.
            payload = (payload ?? string.Empty).Trim();
            if (payload.StartsWith("{"))
            {
                try
                {
                    JObject obj = JObject.Parse(payload);
                    // Scalars are rendered in invariant culture, so 12.5 stays "12.5" on any
                    // machine locale; an array or object under "value" becomes its JSON text,
                    // which the numeric parsers then turn into 0.
                    if (obj.TryGetValue("value", out JToken value))
                        return value is JValue jv ? jv.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
                }
                catch { }
            }
            return payload;
        }

        private static bool ParseBool(string p)
        {
            p = (p ?? string.Empty).Trim();
            if (p == "1") return true;
            if (p == "0") return false;
            // bool.TryParse accepts "true" and "false" in any case; anything it cannot parse
            // returns false.
            return bool.TryParse(p, out bool v) && v;
        }

        /// <summary>
        /// All numeric parsers use invariant culture and return 0 on failure or overflow; for
        /// example "70000" for INT16, or "12.5" for any integer type, becomes 0.
        /// </summary>
        private static short ParseShort(string p) =>
            short.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out short v) ? v : (short)0;

        private static ushort ParseUShort(string p) =>
            ushort.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out ushort v) ? v : (ushort)0;

        private static int ParseInt(string p) =>
            int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

        private static uint ParseUInt(string p) =>
            uint.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint v) ? v : 0u;

        private static long ParseLong(string p) =>
            long.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0L;

        private static ulong ParseULong(string p) =>
            ulong.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong v) ? v : 0ul;

        private static float ParseFloat(string p) =>
            float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;

        private static double ParseDouble(string p) =>
            double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0d;

        private bool TryResolveAddress(string address, out ushort result)
        {
            result = 0;
            // Only plain integer text is accepted: "40001" passes, while "HR100" or an empty
            // address leaves the tag without an address.
            if (!int.TryParse(address, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                return false;
            result = ModbusAdapter.ToPduAddress(address, _config.OneBasedAddresses);
            return true;
        }

        private static IPAddress ResolveBindAddress(string host)
        {
            if (string.IsNullOrWhiteSpace(host) || host == "0.0.0.0" || host == "*")
                return IPAddress.Any;
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                return IPAddress.Loopback;
            return IPAddress.TryParse(host, out IPAddress parsed) ? parsed : IPAddress.Any;
        }

        private static Parity ParseParity(string parity)
        {
            // Case-insensitive; unrecognized text gives Parity.None.
            switch ((parity ?? string.Empty).ToUpperInvariant())
            {
                case "NONE": return Parity.None;
                case "ODD": return Parity.Odd;
                case "EVEN": return Parity.Even;
                case "MARK": return Parity.Mark;
                case "SPACE": return Parity.Space;
                default: return Parity.None;
            }
        }

        private static StopBits ParseStopBits(string stopBits)
        {
            // Case-insensitive; unrecognized text gives StopBits.One.
            switch ((stopBits ?? string.Empty).ToUpperInvariant())
            {
                case "NONE": return StopBits.None;
                case "ONE": return StopBits.One;
                case "TWO": return StopBits.Two;
                case "ONEPOINTFIVE": return StopBits.OnePointFive;
                default: return StopBits.One;
            }
        }

        private enum BankKind
        {
            Unknown,
            Holding,
            Input,
            Coil,
            Discrete
        }
    }

    /// <summary>
    /// ROUTE_TYPE MODBUS_SERVER — a complete mapping world. Calrorel hosts the
    /// Modbus slave (TCP or RTU); a PLC is the master.
    ///
    /// Modbus carries absolute addresses (ADDRESS_BASE 0 = canonical PDU).
    /// Broker values are written into the slave's tables; writable holding
    /// registers and coils changed by a master are published out on a
    /// change-detected scan at each mapping's sync interval.
    /// </summary>
    public class ModbusServerRoute : OTServerRouteBase
    {
        /// <summary>
        /// Used for mappings registered with an interval of zero or less.
        /// </summary>
        private const int DefaultSyncIntervalMs = 1000;

        private readonly ModbusConfig _config;
        private ModbusServerEngine _engine;
        /// <summary>
        /// Sync interval per mapping name; only the mappings present here get a poll timer.
        /// </summary>
        private readonly Dictionary<string, int> _mappingIntervals = new Dictionary<string, int>();
        private readonly List<Timer> _timers = new List<Timer>();

        public ModbusServerRoute(ModbusConfig config, string routeName) : base(routeName)
        {
            _config = config;
        }

        /// <summary>
        /// For serial routes the value comes from the COM port name: the ordinal hash is reduced
        /// modulo int.MaxValue, made non-positive and shifted down by one, which gives a number
        /// from -int.MaxValue to -1 that can never equal a real TCP port.
        /// </summary>
        protected override int ServerPort => _config.ConnectionType == ModbusConnectionType.SERIAL
            ? -Math.Abs(StringComparer.Ordinal.GetHashCode(_config.ComPort ?? string.Empty) % int.MaxValue) - 1
            : _config.Port;

        protected override string ListenerType => "MODBUS_SERVER";

        protected override string ListenerEndpoint => _config.ConnectionType == ModbusConnectionType.SERIAL
            ? $"serial:{_config.ComPort}"
            : $"tcp://{(string.IsNullOrWhiteSpace(_config.IP) ? "0.0.0.0" : _config.IP)}:{_config.Port}";

        /// <summary>
        /// Before start this falls back to the TCP form, even for a serial route.
        /// </summary>
        public string EndpointSummary => _engine?.EndpointSummary ?? $"{_config.IP}:{_config.Port} (unit {_config.SlaveId})";

        /// <summary>Count of live master TCP connections (0 before Start or for RTU).</summary>
        public int ConnectionCount => _engine?.ConnectionCount ?? 0;

        /// <summary>
        /// Must be called before the server starts: StartPollTimers reads this dictionary once per
        /// start, so changes made later take effect only at the next start.
        /// </summary>
        public void SetMappingSyncInterval(string mappingName, int intervalMs)
        {
            _mappingIntervals[mappingName] = intervalMs > 0 ? intervalMs : DefaultSyncIntervalMs;
        }

        protected override async Task StartServerAsync()
        {
            // A new engine is built for each start from every tag, with PublishMasterWrite as its
            // callback; the poll timers start only after the engine's tables exist.
            _engine = new ModbusServerEngine(_config, Name, GetAllTags(), PublishMasterWrite);
            await _engine.StartAsync();
            StartPollTimers();
        }

        private void PublishMasterWrite(OTTag tag, object value)
        {
            // A tag without a destination topic is still tracked in the snapshot, but nothing is
            // sent for it.
            if (string.IsNullOrEmpty(tag.DestinationTopic))
                return;
            string payload = FormatOutboundValue(tag, value);
            StationRuntime.SendPublishOfTopic(tag.DestinationTopic, payload, Name, 0, true);
            // Master-fed tags persist as externally sourced values.
            RecordPersisted(tag.SourceTopic, payload, Routes.Persistence.SnapshotSource.External);
            Status.RecordSuccess();
        }

        protected override Persistence.PersistenceOwnership GetPersistenceOwnership(OTTag tag)
        {
            string bank = (tag.AddressType ?? string.Empty).Trim().ToUpperInvariant();
            // Uses the same filter as PollAndPublish: only writable holding registers and coils
            // can be changed by a master, and every other tag is owned by the broker.
            bool masterWritable = tag.Writable && (bank == "HOLDING_REGISTER" || bank == "COIL");
            return masterWritable
                ? Persistence.PersistenceOwnership.MasterWritable
                : Persistence.PersistenceOwnership.BrokerFed;
        }

        protected override async Task StopServerAsync()
        {
            // Timers are disposed before the engine stops, so ticks stop calling PollAndPublish; a
            // tick already running is also guarded by _isRunning and by the null check on _engine.
            foreach (var t in _timers)
            {
                try { t.Dispose(); } catch { }
            }
            _timers.Clear();

            if (_engine != null)
            {
                await _engine.StopAsync();
                _engine = null;
            }
        }

        private void StartPollTimers()
        {
            foreach (var kvp in _mappingIntervals)
            {
                // Mappings with no tags get no timer.
                if (!_mappingTags.TryGetValue(kvp.Key, out var tags) || tags == null || tags.Count == 0)
                    continue;
                var captured = tags;
                // Each timer fires first after one interval and then repeats at that period,
                // scanning only the tag list it captured.
                var timer = new Timer(_ =>
                {
                    if (!_isRunning) return;
                    _engine?.PollAndPublish(captured);
                }, null, kvp.Value, kvp.Value);
                _timers.Add(timer);
            }
        }

        protected override Task OnTagValueChangedAsync(OTTag tag, string payload, string topic)
        {
            // Pushes the broker value into the tables; the call is ignored before start or after
            // stop, when there is no engine.
            _engine?.UpdateTagValue(tag, payload);
            return Task.CompletedTask;
        }

        protected override Task OnWildcardTopicMessageAsync(string mappingName, string topic, string payload)
        {
            // Modbus has no topic space to mirror onto; wildcards are unsupported here.
            return Task.CompletedTask;
        }
    }
}
