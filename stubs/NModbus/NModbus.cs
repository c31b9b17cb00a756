// Stand-in for the NModbus library (namespaces NModbus, NModbus.IO), which no registry here serves.
// A small working Modbus implementation with only the members the program calls: a master over
// Modbus TCP (MBAP framing) or RTU (CRC-16 framing over an IStreamResource), the slave side
// (one data store per unit) served over a TcpListener or an RTU stream, and the function codes
// 1, 2, 3, 4, 5, 6, 15 and 16. Written from the callers in src/Routes/OT (ModbusAdapter,
// ModbusServerEngine) and from the Modbus application protocol, not from the library's code.
using System.Collections.Concurrent;
using System.Net.Sockets;
using NModbus.IO;

namespace NModbus.IO
{
    /// <summary>A byte stream a Modbus RTU master or slave talks over (a serial port).</summary>
    public interface IStreamResource : IDisposable
    {
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
        void DiscardInBuffer();
    }
}

namespace NModbus
{
    /// <summary>Retry settings of a master's transport.</summary>
    public interface IModbusTransport
    {
        /// <summary>How many times a transaction is retried after a timeout or a busy slave.</summary>
        int Retries { get; set; }
        /// <summary>
        /// Only these two retry settings exist here; NModbus's transport also carries ReadTimeout,
        /// WriteTimeout, SlaveBusyUsesRetryCount and RetryOnOldResponseThreshold.
        /// </summary>
        int WaitToRetryMilliseconds { get; set; }
    }

    /// <summary>
    /// Only the synchronous calls for function codes 1, 2, 3, 4, 5, 6, 15 and 16 exist here;
    /// NModbus's master also has an Async form of each and ReadWriteMultipleRegisters (function
    /// 23).
    /// </summary>
    public interface IModbusMaster : IDisposable
    {
        IModbusTransport Transport { get; }
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    /// <summary>One table of a slave (coils, discrete inputs, holding or input registers).</summary>
    public interface IPointSource<T>
    {
        T[] ReadPoints(ushort startAddress, ushort numberOfPoints);
        /// <summary>A master write. Throwing ArgumentException answers "illegal data address".</summary>
        void WritePoints(ushort startAddress, T[] points);
    }

    public interface ISlaveDataStore
    {
        IPointSource<bool> Coils { get; }
        IPointSource<bool> DiscreteInputs { get; }
        IPointSource<ushort> HoldingRegisters { get; }
        IPointSource<ushort> InputRegisters { get; }
    }

    public interface IModbusSlave
    {
        byte UnitId { get; }
        ISlaveDataStore DataStore { get; }
    }

    public interface IModbusSlaveNetwork : IDisposable
    {
        void AddSlave(IModbusSlave slave);
        /// <summary>Serves masters until cancelled or disposed.</summary>
        Task ListenAsync(CancellationToken cancellationToken = default);
    }

    public interface IModbusTcpSlaveNetwork : IModbusSlaveNetwork
    {
        /// <summary>The masters connected now.</summary>
        IReadOnlyCollection<TcpClient> Masters { get; }
    }

    /// <summary>A slave answered with a Modbus exception response.</summary>
    public class SlaveException : Exception
    {
        public byte FunctionCode { get; }
        public byte SlaveExceptionCode { get; }

        public SlaveException(byte functionCode, byte exceptionCode)
            : base($"Function code {functionCode}. Exception code {exceptionCode} - {Describe(exceptionCode)}")
        {
            FunctionCode = functionCode;
            SlaveExceptionCode = exceptionCode;
        }

        private static string Describe(byte code) => code switch
        {
            1 => "The function code received in the query is not an allowable action for the server.",
            2 => "The data address received in the query is not an allowable address for the server.",
            3 => "A value contained in the query data field is not an allowable value for the server.",
            4 => "An unrecoverable error occurred while the server was attempting to perform the requested action.",
            6 => "The server is engaged in processing a long-duration program command.",
            _ => "Unknown exception code."
        };
    }

    public class ModbusFactory
    {
        public IModbusMaster CreateMaster(TcpClient client) => new ModbusMaster(new TcpMasterTransport(client));

        public IModbusMaster CreateRtuMaster(IStreamResource streamResource) => new ModbusMaster(new RtuMasterTransport(streamResource));

        /// <summary>
        /// A null data store stays null in this stub, so every request to that slave ends in
        /// exception code 4; NModbus's CreateSlave puts a default data store in place of a null
        /// one.
        /// </summary>
        public IModbusSlave CreateSlave(byte unitId, ISlaveDataStore dataStore) => new ModbusSlave(unitId, dataStore);

        public IModbusTcpSlaveNetwork CreateSlaveNetwork(TcpListener listener) => new TcpSlaveNetwork(listener);

        public IModbusSlaveNetwork CreateRtuSlaveNetwork(IStreamResource streamResource) => new RtuSlaveNetwork(streamResource);
    }

    internal sealed class ModbusSlave : IModbusSlave
    {
        public ModbusSlave(byte unitId, ISlaveDataStore dataStore) { UnitId = unitId; DataStore = dataStore; }
        public byte UnitId { get; }
        public ISlaveDataStore DataStore { get; }
    }

    /// <summary>PDU encoding shared by the master and the slave side.</summary>
    internal static class ModbusPdu
    {
        public const int MaxReadBits = 2000, MaxReadRegisters = 125, MaxWriteBits = 1968, MaxWriteRegisters = 123;

        public static ushort U16(byte[] b, int i) => (ushort)((b[i] << 8) | b[i + 1]);

        public static void Put(List<byte> list, ushort v) { list.Add((byte)(v >> 8)); list.Add((byte)v); }

        public static byte[] PackBits(bool[] bits)
        {
            var bytes = new byte[(bits.Length + 7) / 8];
            for (int i = 0; i < bits.Length; i++)
                if (bits[i]) bytes[i / 8] |= (byte)(1 << (i % 8));
            return bytes;
        }

        public static bool[] UnpackBits(byte[] bytes, int offset, int count)
        {
            var bits = new bool[count];
            for (int i = 0; i < count; i++)
                bits[i] = (bytes[offset + i / 8] & (1 << (i % 8))) != 0;
            return bits;
        }

        /// <summary>Executes one request PDU against a slave's data store and returns the response PDU.</summary>
        public static byte[] Execute(ISlaveDataStore store, byte[] request)
        {
            byte fc = request[0];
            try
            {
                var response = new List<byte> { fc };
                switch (fc)
                {
                    case 1:
                    case 2:
                        {
                            ushort start = U16(request, 1), count = U16(request, 3);
                            if (count < 1 || count > MaxReadBits) return Error(fc, 3);
                            CheckRange(start, count);
                            var bits = (fc == 1 ? store.Coils : store.DiscreteInputs).ReadPoints(start, count);
                            var packed = PackBits(bits);
                            response.Add((byte)packed.Length);
                            response.AddRange(packed);
                            return response.ToArray();
                        }
                    case 3:
                    case 4:
                        {
                            ushort start = U16(request, 1), count = U16(request, 3);
                            if (count < 1 || count > MaxReadRegisters) return Error(fc, 3);
                            CheckRange(start, count);
                            var regs = (fc == 3 ? store.HoldingRegisters : store.InputRegisters).ReadPoints(start, count);
                            response.Add((byte)(regs.Length * 2));
                            foreach (var r in regs) Put(response, r);
                            return response.ToArray();
                        }
                    case 5:
                        {
                            ushort address = U16(request, 1), value = U16(request, 3);
                            if (value != 0xFF00 && value != 0x0000) return Error(fc, 3);
                            store.Coils.WritePoints(address, new[] { value == 0xFF00 });
                            return request[..5];
                        }
                    case 6:
                        store.HoldingRegisters.WritePoints(U16(request, 1), new[] { U16(request, 3) });
                        return request[..5];
                    case 15:
                        {
                            ushort start = U16(request, 1), count = U16(request, 3);
                            if (count < 1 || count > MaxWriteBits || request[5] != (count + 7) / 8) return Error(fc, 3);
                            CheckRange(start, count);
                            store.Coils.WritePoints(start, UnpackBits(request, 6, count));
                            return request[..5];
                        }
                    case 16:
                        {
                            ushort start = U16(request, 1), count = U16(request, 3);
                            if (count < 1 || count > MaxWriteRegisters || request[5] != count * 2) return Error(fc, 3);
                            CheckRange(start, count);
                            var regs = new ushort[count];
                            for (int i = 0; i < count; i++) regs[i] = U16(request, 6 + i * 2);
                            store.HoldingRegisters.WritePoints(start, regs);
                            return request[..5];
                        }
                    default:
                        // Any code not handled above, 23 (read/write multiple registers) included,
                        // gets exception code 1 (illegal function) here, while NModbus's slave
                        // also serves function 23.
                        return Error(fc, 1);
                }
            }
            catch (ArgumentException) { return Error(fc, 2); }
            catch (Exception) { return Error(fc, 4); }
        }

        private static void CheckRange(ushort start, ushort count)
        {
            if (start + count > 0x10000) throw new ArgumentOutOfRangeException(nameof(start));
        }

        private static byte[] Error(byte fc, byte code) => new[] { (byte)(fc | 0x80), code };

        /// <summary>Length of the request PDU that follows the first 6 bytes read (fc + 4 bytes + byte count).</summary>
        public static int RequestFixedLength(byte fc) => fc is 15 or 16 ? 6 : 5;
    }

    /// <summary>Sends one request PDU and returns the response PDU of the addressed unit.</summary>
    internal abstract class MasterTransport : IModbusTransport, IDisposable
    {
        public int Retries { get; set; } = 3;
        public int WaitToRetryMilliseconds { get; set; } = 250;
        public abstract byte[] Transact(byte unit, byte[] pdu);
        public abstract void Dispose();

        protected static void ReadExactly(Func<byte[], int, int, int> read, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = read(buffer, offset, count);
                if (n <= 0) throw new IOException("The Modbus connection was closed by the remote end.");
                offset += n;
                count -= n;
            }
        }
    }

    internal sealed class TcpMasterTransport : MasterTransport
    {
        private readonly TcpClient _client;
        private ushort _transactionId;

        public TcpMasterTransport(TcpClient client) { _client = client; }

        public override byte[] Transact(byte unit, byte[] pdu)
        {
            var stream = _client.GetStream();
            ushort tid = unchecked(++_transactionId);
            var frame = new List<byte>(7 + pdu.Length);
            ModbusPdu.Put(frame, tid);
            ModbusPdu.Put(frame, 0);
            ModbusPdu.Put(frame, (ushort)(pdu.Length + 1));
            frame.Add(unit);
            frame.AddRange(pdu);
            stream.Write(frame.ToArray(), 0, frame.Count);

            while (true)
            {
                var header = new byte[7];
                ReadExactly(stream.Read, header, 0, 7);
                int length = ModbusPdu.U16(header, 4);
                if (length < 2 || length > 254) throw new IOException($"Invalid Modbus TCP length field {length}.");
                var body = new byte[length - 1];
                ReadExactly(stream.Read, body, 0, body.Length);
                // A late answer to an earlier, abandoned request is skipped.
                if (ModbusPdu.U16(header, 0) != tid) continue;
                return body;
            }
        }

        public override void Dispose() => _client.Dispose();
    }

    internal sealed class RtuMasterTransport : MasterTransport
    {
        private readonly IStreamResource _stream;

        public RtuMasterTransport(IStreamResource stream) { _stream = stream; }

        public override byte[] Transact(byte unit, byte[] pdu)
        {
            var frame = new byte[pdu.Length + 1];
            frame[0] = unit;
            pdu.CopyTo(frame, 1);
            var adu = Crc16.Append(frame);
            _stream.DiscardInBuffer();
            _stream.Write(adu, 0, adu.Length);

            // unit, function code, then the rest by function code.
            var head = new byte[3];
            ReadExactly(_stream.Read, head, 0, 3);
            int rest = (head[1] & 0x80) != 0 ? 0
                : head[1] is 1 or 2 or 3 or 4 ? head[2]
                : 3;
            var tail = new byte[rest + 2];
            ReadExactly(_stream.Read, tail, 0, tail.Length);
            var whole = head.Concat(tail).ToArray();
            if (!Crc16.Check(whole)) throw new IOException("Modbus RTU response failed its CRC check.");
            if (whole[0] != unit) throw new IOException($"Modbus RTU response came from unit {whole[0]}, not {unit}.");
            return whole[1..^2];
        }

        public override void Dispose() => _stream.Dispose();
    }

    internal static class Crc16
    {
        public static ushort Compute(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public static byte[] Append(byte[] frame)
        {
            ushort crc = Compute(frame, frame.Length);
            var adu = new byte[frame.Length + 2];
            frame.CopyTo(adu, 0);
            adu[^2] = (byte)crc;
            adu[^1] = (byte)(crc >> 8);
            return adu;
        }

        public static bool Check(byte[] adu) =>
            adu.Length >= 4 && Compute(adu, adu.Length - 2) == (ushort)(adu[^2] | (adu[^1] << 8));
    }

    internal sealed class ModbusMaster : IModbusMaster
    {
        private readonly MasterTransport _transport;

        public ModbusMaster(MasterTransport transport) { _transport = transport; }

        public IModbusTransport Transport => _transport;

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadBits(1, slaveAddress, startAddress, numberOfPoints);

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadBits(2, slaveAddress, startAddress, numberOfPoints);

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) =>
            Request(slaveAddress, Pdu(5, coilAddress, value ? (ushort)0xFF00 : (ushort)0x0000));

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) =>
            Request(slaveAddress, Pdu(6, registerAddress, value));

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            if (data == null || data.Length < 1 || data.Length > ModbusPdu.MaxWriteBits)
                throw new ArgumentException($"Between 1 and {ModbusPdu.MaxWriteBits} coils can be written at once.", nameof(data));
            var packed = ModbusPdu.PackBits(data);
            var pdu = new List<byte>(Pdu(15, startAddress, (ushort)data.Length)) { (byte)packed.Length };
            pdu.AddRange(packed);
            Request(slaveAddress, pdu.ToArray());
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            if (data == null || data.Length < 1 || data.Length > ModbusPdu.MaxWriteRegisters)
                throw new ArgumentException($"Between 1 and {ModbusPdu.MaxWriteRegisters} registers can be written at once.", nameof(data));
            var pdu = new List<byte>(Pdu(16, startAddress, (ushort)data.Length)) { (byte)(data.Length * 2) };
            foreach (var v in data) ModbusPdu.Put(pdu, v);
            Request(slaveAddress, pdu.ToArray());
        }

        private bool[] ReadBits(byte fc, byte unit, ushort start, ushort count)
        {
            if (count < 1 || count > ModbusPdu.MaxReadBits)
                throw new ArgumentException($"Between 1 and {ModbusPdu.MaxReadBits} points can be read at once.", nameof(count));
            var response = Request(unit, Pdu(fc, start, count));
            if (response.Length < 2 || response[1] != (count + 7) / 8 || response.Length != 2 + response[1])
                throw new IOException($"Modbus response to function code {fc} has a wrong byte count.");
            return ModbusPdu.UnpackBits(response, 2, count);
        }

        private ushort[] ReadRegisters(byte fc, byte unit, ushort start, ushort count)
        {
            if (count < 1 || count > ModbusPdu.MaxReadRegisters)
                throw new ArgumentException($"Between 1 and {ModbusPdu.MaxReadRegisters} registers can be read at once.", nameof(count));
            var response = Request(unit, Pdu(fc, start, count));
            if (response.Length < 2 || response[1] != count * 2 || response.Length != 2 + response[1])
                throw new IOException($"Modbus response to function code {fc} has a wrong byte count.");
            var values = new ushort[count];
            for (int i = 0; i < count; i++) values[i] = ModbusPdu.U16(response, 2 + i * 2);
            return values;
        }

        private static byte[] Pdu(byte fc, ushort a, ushort b) =>
            new[] { fc, (byte)(a >> 8), (byte)a, (byte)(b >> 8), (byte)b };

        /// <summary>One transaction, retried after a timeout or a busy answer as Transport says.</summary>
        private byte[] Request(byte unit, byte[] pdu)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var response = _transport.Transact(unit, pdu);
                    byte fc = response[0];
                    if (fc == (pdu[0] | 0x80))
                        throw new SlaveException(pdu[0], response.Length > 1 ? response[1] : (byte)0);
                    if (fc != pdu[0])
                        throw new InvalidOperationException($"Function code {fc} is not supported by master (request had function code {pdu[0]}).");
                    return response;
                }
                catch (Exception ex) when (attempt < _transport.Retries && IsRetryable(ex))
                {
                    Thread.Sleep(_transport.WaitToRetryMilliseconds);
                }
            }
        }

        /// <summary>
        /// A busy answer (exception code 6) uses up one of Transport.Retries here and, once they
        /// run out, reaches the caller as a SlaveException. NModbus by default keeps retrying a
        /// busy slave without counting those tries, unless SlaveBusyUsesRetryCount is set.
        /// </summary>
        private static bool IsRetryable(Exception ex) =>
            ex is SlaveException { SlaveExceptionCode: 6 }
            || ex is TimeoutException
            || ex is IOException { InnerException: SocketException { SocketErrorCode: SocketError.TimedOut } };

        public void Dispose() => _transport.Dispose();
    }

    internal abstract class SlaveNetworkBase : IModbusSlaveNetwork
    {
        private readonly ConcurrentDictionary<byte, IModbusSlave> _slaves = new();

        public void AddSlave(IModbusSlave slave) => _slaves[slave.UnitId] = slave;

        /// <summary>The response PDU, or null when no slave of this network answers to the unit.</summary>
        protected byte[]? Handle(byte unit, byte[] pdu)
        {
            if (!_slaves.TryGetValue(unit, out var slave))
            {
                // Unit 0 (broadcast) and 255 (Modbus TCP "no unit") reach the only slave there is.
                if ((unit == 0 || unit == 255) && _slaves.Count == 1) slave = _slaves.Values.First();
                else return null;
            }
            return ModbusPdu.Execute(slave.DataStore, pdu);
        }

        public abstract Task ListenAsync(CancellationToken cancellationToken = default);
        public abstract void Dispose();
    }

    internal sealed class TcpSlaveNetwork : SlaveNetworkBase, IModbusTcpSlaveNetwork
    {
        private readonly TcpListener _listener;
        private readonly ConcurrentDictionary<TcpClient, byte> _masters = new();
        private readonly CancellationTokenSource _disposed = new();

        public TcpSlaveNetwork(TcpListener listener) { _listener = listener; }

        public IReadOnlyCollection<TcpClient> Masters => _masters.Keys.ToList();

        public override async Task ListenAsync(CancellationToken cancellationToken = default)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
            _listener.Start();
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(cts.Token).ConfigureAwait(false);
                _masters[client] = 0;
                _ = Task.Run(() => ServeAsync(client, cts.Token));
            }
        }

        private async Task ServeAsync(TcpClient client, CancellationToken token)
        {
            try
            {
                var stream = client.GetStream();
                var header = new byte[7];
                while (!token.IsCancellationRequested)
                {
                    await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
                    int length = ModbusPdu.U16(header, 4);
                    if (ModbusPdu.U16(header, 2) != 0 || length < 2 || length > 254) break;
                    var pdu = new byte[length - 1];
                    await stream.ReadExactlyAsync(pdu, token).ConfigureAwait(false);
                    if (!IsComplete(pdu)) break;
                    var response = Handle(header[6], pdu);
                    if (response == null) continue;
                    var frame = new byte[7 + response.Length];
                    Array.Copy(header, frame, 4);
                    frame[4] = (byte)((response.Length + 1) >> 8);
                    frame[5] = (byte)(response.Length + 1);
                    frame[6] = header[6];
                    response.CopyTo(frame, 7);
                    await stream.WriteAsync(frame, token).ConfigureAwait(false);
                }
            }
            catch (Exception) { /* the master went away or the network stopped */ }
            finally
            {
                _masters.TryRemove(client, out _);
                client.Dispose();
            }
        }

        private static bool IsComplete(byte[] pdu) =>
            pdu.Length >= 5 && (pdu[0] is not (15 or 16) || (pdu.Length >= 6 && pdu.Length == 6 + pdu[5]));

        public override void Dispose()
        {
            _disposed.Cancel();
            foreach (var client in _masters.Keys) { try { client.Dispose(); } catch { } }
            _masters.Clear();
        }
    }

    internal sealed class RtuSlaveNetwork : SlaveNetworkBase
    {
        private readonly IStreamResource _stream;
        private volatile bool _disposed;

        public RtuSlaveNetwork(IStreamResource stream) { _stream = stream; }

        public override Task ListenAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
        {
            while (!cancellationToken.IsCancellationRequested && !_disposed)
            {
                byte[] adu;
                try { adu = ReadRequest(); }
                catch (TimeoutException) { continue; }
                catch (IOException) when (!_disposed) { _stream.DiscardInBuffer(); continue; }
                if (adu == null) { _stream.DiscardInBuffer(); continue; }
                byte unit = adu[0];
                var response = Handle(unit, adu[1..^2]);
                // Broadcast requests are carried out but never answered.
                if (response == null || unit == 0) continue;
                var frame = new byte[response.Length + 1];
                frame[0] = unit;
                response.CopyTo(frame, 1);
                var reply = Crc16.Append(frame);
                _stream.Write(reply, 0, reply.Length);
            }
            cancellationToken.ThrowIfCancellationRequested();
        }, cancellationToken);

        /// <summary>One request ADU, or null when its CRC or shape is wrong.</summary>
        private byte[]? ReadRequest()
        {
            var head = new byte[2];
            Read(head, 0, 2);
            byte fc = head[1];
            if (fc is not (1 or 2 or 3 or 4 or 5 or 6 or 15 or 16)) return null;
            var fixedPart = new byte[fc is 15 or 16 ? 5 : 4];
            Read(fixedPart, 0, fixedPart.Length);
            int extra = fc is 15 or 16 ? fixedPart[4] : 0;
            var tail = new byte[extra + 2];
            Read(tail, 0, tail.Length);
            var adu = head.Concat(fixedPart).Concat(tail).ToArray();
            return Crc16.Check(adu) ? adu : null;
        }

        private void Read(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = _stream.Read(buffer, offset, count);
                if (n <= 0) throw new IOException("The Modbus RTU stream ended.");
                offset += n;
                count -= n;
            }
        }

        public override void Dispose()
        {
            _disposed = true;
            try { _stream.Dispose(); } catch { }
        }
    }
}
