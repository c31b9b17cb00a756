using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NModbus;
using NModbus.Serial;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    public class ModbusAdapter : IOTAdapter
    {
        private IModbusMaster _master;
        private TcpClient _tcpClient;
        private SerialPort _serialPort;
        private readonly ModbusConfig _config;
        private readonly string _routeName;

        // Retry settings captured from the master's transport on adoption;
        // the transaction safety timeout is derived from these so a slow
        // read (timeout attempt + NModbus's N retries) is not declared
        // "hung" -- and the connection torn down -- mid-retry-cycle.
        private int _transportRetries;
        private int _transportRetryWaitMs;

        public string ProtocolName => "MODBUS";
        /// <summary>
        /// Reads under the same lock that teardown takes, so it never sees a half-replaced client
        /// or port.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (_connectionLock)
                {
                    return _config.ConnectionType == ModbusConnectionType.TCP
                        ? _tcpClient?.Connected ?? false
                        : _serialPort?.IsOpen ?? false;
                }
            }
        }

        // One modbus transaction at a time per adapter, INCLUDING the
        // attempt timeout. NModbus is not thread-safe: a timed-out
        // transaction (or the inter-frame silence wait) can still be running
        // inside the library while the next request's frame is clocked onto
        // the shared serial bus (or TCP socket) -- stray bytes on the RS-485
        // bus were the root cause of "function code not supported" spills.
        // The gate makes 'timed out' mean 'the operation is really over':
        // the connection is dropped when it is not, and the caller waits
        // until it has released before it may transact again.
        private readonly object _connectionLock = new object();
        /// <summary>
        /// A capacity of one gives strictly one in-flight transaction; it is separate from
        /// _connectionLock because it is held across awaits.
        /// </summary>
        private readonly SemaphoreSlim _transactionGate = new SemaphoreSlim(1, 1);

        public ModbusAdapter(ModbusConfig config, string routeName = "")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
        }

        private string GetLogName() => string.IsNullOrEmpty(_routeName) ? "ModbusAdapter" : $"ModbusAdapter ({_routeName})";

        public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Any earlier link is torn down first, so a reconnect never leaves two masters driving
            // the same bus or socket.
            lock (_connectionLock)
            {
                TearDownConnectionLocked();
            }

            try
            {
                if (_config.ConnectionType == ModbusConnectionType.TCP)
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Attempting to connect to MODBUS TCP device at {_config.IP}:{_config.Port}");

                    var newClient = new TcpClient();
                    var connectTask = newClient.ConnectAsync(_config.IP, _config.Port);
                    // Cancellation ends only the wait; a connect still running is left to fail on
                    // its own, and newClient is closed below.
                    var timeoutTask = Task.Delay(_config.ConnectionTimeout, cancellationToken);

                    if (await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false) == connectTask)
                    {
                        // Task.WhenAny never faults (it just waits), so an exception from
                        // connectTask must be observed explicitly.
                        cancellationToken.ThrowIfCancellationRequested();
                        await connectTask.ConfigureAwait(false);

                        // These are socket timeouts for each read and write, separate from the
                        // connect timeout above.
                        newClient.ReceiveTimeout = _config.ReadTimeout;
                        newClient.SendTimeout = _config.WriteTimeout;

                        lock (_connectionLock)
                        {
                            _tcpClient = newClient;
                            var factory = new ModbusFactory();
                            // The master is published together with its client under the lock, so
                            // transactions see both or neither.
                            AdoptMasterLocked(factory.CreateMaster(_tcpClient));
                        }

                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Successfully connected to MODBUS TCP device at {_config.IP}:{_config.Port}");
                        return true;
                    }
                    else
                    {
                        // Cancellation is translated by the outer catch; a config-value
                        // timeout is not.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                        newClient.Close();
                        newClient.Dispose();
                        throw new TimeoutException($"Connection timeout after {_config.ConnectionTimeout}ms");
                    }
                }
                else
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Attempting to open MODBUS Serial port {_config.ComPort} at {_config.BaudRate} baud");

                    var newPort = new SerialPort(_config.ComPort)
                    {
                        BaudRate = _config.BaudRate,
                        DataBits = _config.DataBits,
                        Parity = ParseParity(_config.Parity),
                        StopBits = ParseStopBits(_config.StopBits),
                        ReadTimeout = _config.ReadTimeout,
                        WriteTimeout = _config.WriteTimeout
                    };

                    // Open throws for a missing or busy port, and the outer catch reports that as
                    // false.
                    newPort.Open();
                    var serialPortAdapter = new SerialPortAdapter(newPort);

                    lock (_connectionLock)
                    {
                        _serialPort = newPort;
                        var factory = new ModbusFactory();
                        AdoptMasterLocked(factory.CreateRtuMaster(serialPortAdapter));
                    }

                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Successfully opened MODBUS Serial port {_config.ComPort}");
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns false without logging, unlike the other failures.
                return false;
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync", $"Failed to connect to MODBUS device. Error: {ex.Message}");
                return false;
            }
        }

        public async Task DisconnectAsync()
        {
            await Task.Run(() =>
            {
                lock (_connectionLock)
                {
                    TearDownConnectionLocked();
                }
            });
        }

        // Reads and writes go through ExecuteTransactionAsync, i.e. one at a
        // time per adapter (see the gate above). The attempt timeout and the
        // derived safety timeout are the attempt-timeout / retry-wait window:
        // the caller times out -- and the next transaction may start -- only
        // once NModbus itself (timeout attempt + retries) must have given up.
        public Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            // The read timeout is the attempt timeout that sets the safety window for reads.
            return ExecuteTransactionAsync(master => ReadCore(master, address, length, addressType), _config.ReadTimeout, "read");
        }

        public Task WriteAsync(string address, byte[] data, string addressType)
        {
            return WriteAsync(address, data, addressType, data.Length == 1 ? 1 : data.Length * 8);
        }

        // coilCount is how many coils a coil write sets; the unused high bits of the last byte
        // are not written.
        public Task WriteAsync(string address, byte[] data, string addressType, int coilCount)
        {
            return ExecuteTransactionAsync<bool>(master =>
            {
                WriteCore(master, address, data, addressType, coilCount);
                return true;
            }, Math.Max(_config.ReadTimeout, _config.WriteTimeout), "write");
        }

        internal async Task<T> ExecuteTransactionAsync<T>(Func<IModbusMaster, T> operation, int attemptTimeoutMs, string kind)
        {
            // The gate is NOT bounded by the attempt timeout: a caller may
            // wait for an earlier, still-running (to-be-abandoned) attempt to
            // release the bus. Stale waiters are safe -- once an attempt is
            // abandoned the dead master fails their transactions fast.
            await _transactionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                IModbusMaster master;
                int safetyTimeoutMs;
                lock (_connectionLock)
                {
                    master = _master;
                    // Taken together with the master so the window matches the transport settings
                    // of the master being used.
                    safetyTimeoutMs = SafetyTimeoutMs(attemptTimeoutMs, _transportRetries, _transportRetryWaitMs);
                }
                if (master == null)
                {
                    throw new System.IO.IOException("MODBUS master is not connected");
                }

                // Run on the thread pool because the NModbus calls are synchronous and would
                // otherwise block the awaiting caller.
                var operationTask = Task.Run(() => operation(master));

                // Task.WhenAny never throws on a faulted task (it just waits), so
                // an exception from operationTask must be observed explicitly --
                // otherwise it surfaces later as an UnobservedTaskException.
                if (await Task.WhenAny(operationTask, Task.Delay(safetyTimeoutMs)).ConfigureAwait(false) != operationTask)
                {
                    // Harvest any exception the abandoned attempt may still
                    // raise, so it cannot be unobserved.
                    operationTask.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    // NModbus cannot cancel: the abandoned attempt still owns
                    // the serial port / socket. Drop the connection so its
                    // late response can never be read as the next request's.
                    DropConnection(master);
                    // The caller gets a timeout even if the attempt later succeeds; a write may
                    // therefore have reached the device.
                    throw new TimeoutException($"MODBUS {kind} operation timed out after {safetyTimeoutMs}ms; connection dropped so a late response cannot be read by the next request");
                }
                return await operationTask.ConfigureAwait(false);
            }
            finally
            {
                _transactionGate.Release();
            }
        }

        /// <summary>
        /// With attempt 1000, 3 retries and 250 wait: 1000*4 + 250*3 + max(1000,500) = 5750 ms.
        /// Negative retries or waits count as zero.
        /// </summary>
        internal static int SafetyTimeoutMs(int attemptTimeoutMs, int retries, int retryWaitMs)
        {
            retries = Math.Max(retries, 0);
            return attemptTimeoutMs * (retries + 1) + Math.Max(retryWaitMs, 0) * retries + Math.Max(1000, attemptTimeoutMs / 2);
        }

        private void DropConnection(IModbusMaster master)
        {
            lock (_connectionLock)
            {
                // Tears down only if this is still the current master; a reconnect made in the
                // meantime is left alone.
                if (ReferenceEquals(_master, master))
                {
                    TearDownConnectionLocked();
                }
            }
        }

        /// <summary>
        /// Each step swallows its own errors, so a failing dispose cannot stop the later ones from
        /// running. The caller must hold _connectionLock.
        /// </summary>
        private void TearDownConnectionLocked()
        {
            try { _master?.Dispose(); } catch { /* ignore */ }
            _master = null;

            if (_tcpClient != null)
            {
                try { _tcpClient.Close(); } catch { /* ignore */ }
                try { _tcpClient.Dispose(); } catch { /* ignore */ }
                _tcpClient = null;
            }

            if (_serialPort != null)
            {
                try { if (_serialPort.IsOpen) _serialPort.Close(); } catch { /* ignore */ }
                try { _serialPort.Dispose(); } catch { /* ignore */ }
                _serialPort = null;
            }
        }

        private void AdoptMasterLocked(IModbusMaster master)
        {
            _master = master;
            // Read once, on adoption; later changes to the transport's retry settings do not
            // change the safety timeout.
            _transportRetries = master.Transport.Retries;
            _transportRetryWaitMs = master.Transport.WaitToRetryMilliseconds;
        }

        /// <summary>
        /// Test-only: swap in an NModbus master without a real TCP/serial
        /// connection.
        /// </summary>
        internal void AttachMasterForTests(IModbusMaster master, int retries = 0, int retryWaitMs = 0)
        {
            lock (_connectionLock)
            {
                _master = master;
                _transportRetries = retries;
                _transportRetryWaitMs = retryWaitMs;
            }
        }

        private void WriteCore(IModbusMaster master, string address, byte[] data, string addressType, int coilCount)
        {
            var slaveId = _config.SlaveId;
            var startAddress = ResolvePduAddress(address);

            switch (addressType.ToUpper())
            {
                case "HOLDING_REGISTER":
                case "HOLDING_REGISTERS":
                    var registers = ConvertBytesToRegisters(data);
                    // A single register uses function 06 instead of 16, so a device that supports
                    // only one of them still gets a matching request.
                    if (registers.Length == 1)
                    {
                        master.WriteSingleRegister(slaveId, startAddress, registers[0]);
                    }
                    else
                    {
                        master.WriteMultipleRegisters(slaveId, startAddress, registers);
                    }
                    break;
                case "COIL":
                case "COILS":
                    // One coil is one byte, where any non-zero value is on; more coils are
                    // unpacked from 8 coils per byte.
                    if (coilCount == 1)
                    {
                        master.WriteSingleCoil(slaveId, startAddress, data[0] != 0);
                    }
                    else
                    {
                        var coils = ConvertBytesToCoils(data)[..coilCount];
                        master.WriteMultipleCoils(slaveId, startAddress, coils);
                    }
                    break;
                default:
                    throw new ArgumentException($"Unsupported address type for write: {addressType}");
            }
        }

        /// <summary>
        /// Resolve an address string to an NModbus PDU address (0-based data
        /// unit address). Addressing convention is one per adapter config:
        /// <para>Default (<see cref="ModbusConfig.OneBasedAddresses"/> false):
        /// classic protocol addressing — 4xxxxx/3xxxxx/1xxxxx prefixed
        /// references (master reference N addresses PDU N - base) and plain
        /// values treated as PDU addresses verbatim (40001 -> 40001).</para>
        /// <para>One-based (true): plain values are 1-based register
        /// indices (1 -> PDU 0, 2 -> PDU 1; 65536 -> PDU 65535 max);
        /// 4xxxxx/3xxxxx remain as prefixed references.</para>
        /// </summary>
        internal ushort ResolvePduAddress(string address)
        {
            return ToPduAddress(address, _config.OneBasedAddresses);
        }

        internal static ushort ToPduAddress(string address, bool oneBasedPlainAddresses)
        {
            // Text that is not a number, or is negative, maps to address 0 and does not raise an
            // error.
            if (!int.TryParse(address, out var addressValue) || addressValue < 0)
            {
                return 0;
            }

            // Prefixed references are checked before the plain range, so 400001 is PDU 0 and never
            // a plain value.
            if (addressValue >= 400001 && addressValue <= 465536)
            {
                return (ushort)(addressValue - 400001);
            }
            if (addressValue >= 300001 && addressValue <= 365536)
            {
                return (ushort)(addressValue - 300001);
            }
            if (addressValue >= 100001 && addressValue <= 165536)
            {
                return (ushort)(addressValue - 100001);
            }

            // One-based mode allows 65536 so that it reaches the top PDU address 65535.
            int plainMax = oneBasedPlainAddresses ? 65536 : 65535;
            if (addressValue >= 1 && addressValue <= plainMax)
            {
                // In the default mode 0 does not match this range; it falls through to the clamp
                // and still resolves to 0.
                return (ushort)(oneBasedPlainAddresses ? addressValue - 1 : addressValue);
            }

            // Anything beyond the plain range: prefix-strip or clamp.
            if (addressValue >= 300000 && addressValue <= 399999)
            {
                return (ushort)(addressValue - 300001);
            }
            if (addressValue >= 400000 && addressValue <= 499999)
            {
                return (ushort)(addressValue - 400001);
            }
            // Everything else is clamped. For example, 70000 becomes 65535 and 200000 becomes
            // 65535.
            return (ushort)Math.Clamp(addressValue, 0, 65535);
        }

        private byte[] ReadCore(IModbusMaster master, string address, int length, string addressType)
        {
            var slaveId = _config.SlaveId;
            var startAddress = ResolvePduAddress(address);

            try
            {
                switch (addressType.ToUpper())
                {
                    case "HOLDING_REGISTER":
                    case "HOLDING_REGISTERS":
                        // The cast wraps counts above 65535; range checking on the count is left
                        // to NModbus and the device.
                        var holdingRegisters = master.ReadHoldingRegisters(slaveId, startAddress, (ushort)length);
                        return ConvertRegistersToBytes(holdingRegisters);

                    case "INPUT_REGISTER":
                    case "INPUT_REGISTERS":
                        var inputRegisters = master.ReadInputRegisters(slaveId, startAddress, (ushort)length);
                        return ConvertRegistersToBytes(inputRegisters);

                    case "COIL":
                    case "COILS":
                        var coils = master.ReadCoils(slaveId, startAddress, (ushort)length);
                        return ConvertCoilsToBytes(coils);

                    case "DISCRETE_INPUT":
                    case "DISCRETE_INPUTS":
                        var discreteInputs = master.ReadInputs(slaveId, startAddress, (ushort)length);
                        return ConvertCoilsToBytes(discreteInputs);

                    default:
                        throw new ArgumentException($"Unsupported address type: {addressType}");
                }
            }
            catch (Exception ex) when (ex.Message.Contains("Function code", StringComparison.OrdinalIgnoreCase)
                                       && ex.Message.Contains("not supported", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"MODBUS response parsing failed. Request: address={address}, length={length}, slaveId={slaveId}. " +
                    $"The device response had an unexpected function code byte (possible serial corruption or non-standard device). {ex.Message}",
                    ex);
            }
        }

        // Helper methods
        private byte[] ConvertRegistersToBytes(ushort[] registers)
        {
            var bytes = new byte[registers.Length * 2];
            for (int i = 0; i < registers.Length; i++)
            {
                var registerBytes = BitConverter.GetBytes(registers[i]);
                // Output is big-endian in all cases, as on the wire. For example, 0x1234 becomes
                // 12 34.
                if (BitConverter.IsLittleEndian)
                {
                    bytes[i * 2] = registerBytes[1];
                    bytes[i * 2 + 1] = registerBytes[0];
                }
                else
                {
                    bytes[i * 2] = registerBytes[0];
                    bytes[i * 2 + 1] = registerBytes[1];
                }
            }
            return bytes;
        }

        private ushort[] ConvertBytesToRegisters(byte[] bytes)
        {
            // An odd byte count is padded with zero, so 3 bytes give 2 registers and the last is
            // the final byte shifted high.
            var registers = new ushort[(bytes.Length + 1) / 2];
            for (int i = 0; i < registers.Length; i++)
            {
                var lowByte = i * 2 + 1 < bytes.Length ? bytes[i * 2 + 1] : (byte)0;
                // Big-endian pairs are built by hand; the ToUInt16 branch gives the same result on
                // big-endian hosts.
                if (BitConverter.IsLittleEndian || i * 2 + 1 >= bytes.Length)
                {
                    registers[i] = (ushort)((bytes[i * 2] << 8) | lowByte);
                }
                else
                {
                    registers[i] = BitConverter.ToUInt16(bytes, i * 2);
                }
            }
            return registers;
        }

        private byte[] ConvertCoilsToBytes(bool[] coils)
        {
            var bytes = new byte[(coils.Length + 7) / 8];
            for (int i = 0; i < coils.Length; i++)
            {
                if (coils[i])
                {
                    // Coil i goes to bit i%8 of byte i/8, least significant bit first, as in
                    // Modbus coil packing.
                    bytes[i / 8] |= (byte)(1 << (i % 8));
                }
            }
            return bytes;
        }

        private bool[] ConvertBytesToCoils(byte[] bytes)
        {
            var coils = new bool[bytes.Length * 8];
            for (int i = 0; i < coils.Length; i++)
            {
                coils[i] = (bytes[i / 8] & (1 << (i % 8))) != 0;
            }
            return coils;
        }

        private Parity ParseParity(string parity) => parity?.ToUpper() switch
        {
            "NONE" => Parity.None,
            "ODD" => Parity.Odd,
            "EVEN" => Parity.Even,
            "MARK" => Parity.Mark,
            "SPACE" => Parity.Space,
            _ => Parity.None
        };

        private StopBits ParseStopBits(string stopBits) => stopBits?.ToUpper() switch
        {
            "NONE" => StopBits.None,
            "ONE" => StopBits.One,
            "TWO" => StopBits.Two,
            "ONEPOINTFIVE" => StopBits.OnePointFive,
            _ => StopBits.One
        };
    }
}
