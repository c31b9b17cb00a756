/*
 * Reads and writes Allen Bradley controller tags through libplctag, and keeps its own EtherNet/IP
 * session for connection checks and CIP type queries. ConnectAsync opens a TCP socket, registers a
 * session and stores the handle the controller returns. GetCipTypeAsync then sends Read Tag
 * requests over that socket inside SendRRData, wrapped in Unconnected Send when a route path is
 * configured. Tag reads and writes do not use that socket: each one creates a libplctag handle
 * from an attribute string, moves the bytes one at a time and destroys the handle. _sessionLock
 * serializes every use of the socket and session handle, and CloseSessionLocked expects its caller
 * to hold it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    /// <summary>The libplctag calls the Allen Bradley adapter makes; results are libplctag status codes or handles.</summary>
    internal interface IPlcTagNative
    {
        /// <summary>
        /// CreateTag reads a negative result as a status code for DecodeError, and any other result
        /// as a tag handle.
        /// </summary>
        int Create(string attributes, int timeoutMs);
        /// <summary>
        /// ReadTag and WriteTag treat any nonzero status from Read, SetUInt8 or Write as a failure.
        /// </summary>
        int Read(int handle, int timeoutMs);
        int GetSize(int handle);
        int GetUInt8(int handle, int offset);
        void Destroy(int handle);
        int SetUInt8(int handle, int offset, byte value);
        int Write(int handle, int timeoutMs);
        string DecodeError(int status);
    }

    /// <summary>
    /// Allen Bradley (Logix, PLC-5, SLC 500, Micro800, MicroLogix) adapter. Tags are read and written
    /// by symbol through libplctag; the connection check opens an EtherNet/IP session on the
    /// controller (or reads the probe tag when one is set), and the CIP type of a tag is asked with
    /// a Read Tag request sent over that session.
    /// </summary>
    public class AllenBradleyAdapter : IOTAdapter
    {
        /// <summary>
        /// These command codes go into the first two bytes of the 24-byte encapsulation header
        /// built by Encapsulation.
        /// </summary>
        private const ushort RegisterSessionCommand = 0x65;
        private const ushort UnRegisterSessionCommand = 0x66;
        private const ushort SendRRDataCommand = 0x6F;

        private readonly AllenBradleyConfig _config;
        private readonly string _routeName;
        private readonly IPlcTagNative _native;
        /// <summary>
        /// Guards _client and _sessionHandle, so one frame exchange completes before another starts
        /// on the same stream.
        /// </summary>
        private readonly SemaphoreSlim _sessionLock = new SemaphoreSlim(1, 1);
        private TcpClient? _client;
        /// <summary>
        /// Assigned by the controller in the RegisterSession reply and written into the header of
        /// every later frame, including the unregister.
        /// </summary>
        private uint _sessionHandle;
        /// <summary>
        /// Volatile because IsConnected reads it without taking _sessionLock.
        /// </summary>
        private volatile bool _connected;

        /// <summary>
        /// Public callers get the real libplctag binding; the internal constructor lets another
        /// IPlcTagNative be supplied.
        /// </summary>
        public AllenBradleyAdapter(AllenBradleyConfig config, string routeName = "")
            : this(config, routeName, LibPlcTagNative.Instance)
        {
        }

        internal AllenBradleyAdapter(AllenBradleyConfig config, string routeName, IPlcTagNative native)
        {
            _config = config;
            _routeName = routeName;
            _native = native;
        }

        /// <summary>A tag read to prove the controller answers; null opens only an EtherNet/IP session.</summary>
        public string? ProbeAddress { get; set; }

        /// <summary>Why the last connect failed, for the connection test.</summary>
        public string? LastConnectError { get; private set; }

        public bool IsConnected => _connected;

        public string ProtocolName => "AllenBradley";

        /// <summary>
        /// A configured timeout of zero or less falls back to 5000 ms; this value bounds the socket
        /// connect, each frame exchange and each libplctag call.
        /// </summary>
        private int TimeoutMs => _config.Timeout > 0 ? _config.Timeout : 5000;

        private string LogName => string.IsNullOrEmpty(_routeName) ? "AllenBradleyAdapter" : $"AllenBradleyAdapter ({_routeName})";

        public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Any earlier session is unregistered and dropped first, so a reconnect never
                // leaves two sockets open.
                CloseSessionLocked(sendUnregister: true);
                var client = new TcpClient();
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // The linked source gives the TCP connect and the RegisterSession exchange one
                    // shared deadline of TimeoutMs, while still honoring the caller's token.
                    cts.CancelAfter(TimeoutMs);
                    try
                    {
                        await client.ConnectAsync(_config.IP, _config.Port, cts.Token).ConfigureAwait(false);
                        var stream = client.GetStream();
                        // The session field is 0 because no session exists yet; the reply header
                        // carries the new one.
                        var reply = await ExchangeAsync(stream, Encapsulation(RegisterSessionCommand, 0, new byte[] { 1, 0, 0, 0 }), cts.Token).ConfigureAwait(false);
                        // Offset 8 of the encapsulation header holds its status; any nonzero value
                        // turns into an IOException, which the catch below reports as a failed
                        // session.
                        uint status = BinaryPrimitives.ReadUInt32LittleEndian(reply.AsSpan(8));
                        if (status != 0)
                            throw new IOException($"RegisterSession refused with encapsulation status 0x{status:X}");
                        _sessionHandle = BinaryPrimitives.ReadUInt32LittleEndian(reply.AsSpan(4));
                        _client = client;
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        client.Dispose();
                        return Fail($"no EtherNet/IP session from {_config.IP}:{_config.Port} within {TimeoutMs} ms");
                    }
                    catch (Exception ex) when (ex is SocketException or IOException)
                    {
                        client.Dispose();
                        return Fail($"EtherNet/IP session to {_config.IP}:{_config.Port} failed: {ex.Message}");
                    }
                }

                if (!string.IsNullOrWhiteSpace(ProbeAddress))
                {
                    try
                    {
                        // The probe goes through libplctag on its own connection, not through this
                        // session. Length 0 takes the tag's full reported size, and Task.Run keeps
                        // the blocking native call off the caller's thread.
                        await Task.Run(() => ReadTag(ProbeAddress!, 0), cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // If the probe fails, the session opened above is also torn down, so a
                        // failed connect leaves nothing open.
                        CloseSessionLocked(sendUnregister: true);
                        return Fail($"probe tag '{ProbeAddress}' could not be read: {ex.Message}");
                    }
                }

                LastConnectError = null;
                _connected = true;
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, LogName, "ConnectAsync",
                    $"Connected to Allen Bradley controller at {_config.IP}:{_config.Port} ({_config.DeviceFamily})").ConfigureAwait(false);
                return true;
            }
            finally
            {
                _sessionLock.Release();
            }
        }

        /// <summary>
        /// Records the reason for the connection test and clears _connected; the log call is
        /// started without being awaited.
        /// </summary>
        private bool Fail(string reason)
        {
            LastConnectError = reason;
            _connected = false;
            _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, LogName, "ConnectAsync", reason);
            return false;
        }

        public async Task DisconnectAsync()
        {
            await _sessionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                CloseSessionLocked(sendUnregister: true);
            }
            finally
            {
                _sessionLock.Release();
            }
        }

        /// <summary>
        /// _connected and _client are cleared before any I/O, so state is already reset even if the
        /// unregister write throws. The unregister frame is written synchronously and gets no
        /// reply.
        /// </summary>
        private void CloseSessionLocked(bool sendUnregister)
        {
            _connected = false;
            var client = _client;
            _client = null;
            if (client == null) return;
            try
            {
                if (sendUnregister && client.Connected)
                {
                    var frame = Encapsulation(UnRegisterSessionCommand, _sessionHandle, Array.Empty<byte>());
                    client.GetStream().Write(frame, 0, frame.Length);
                }
            }
            catch (Exception) { /* the session is gone either way */ }
            client.Dispose();
        }

        /// <summary>
        /// Runs the blocking libplctag read on the thread pool; the length is passed on to ReadTag.
        /// </summary>
        public Task<byte[]> ReadAsync(string address, int length, string addressType) =>
            Task.Run(() => ReadTag(address, length));

        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            // WriteTag can block for up to TimeoutMs in Create and again in Write, so the guard
            // allows both plus one second; with the 5000 ms default that is 11000 ms.
            int safetyTimeoutMs = TimeoutMs * 2 + 1000;
            var write = Task.Run(() => WriteTag(address, data));
            try
            {
                await write.WaitAsync(TimeSpan.FromMilliseconds(safetyTimeoutMs)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // WaitAsync stops waiting but not the write itself, so it may still reach the
                // controller; the exception reports an unknown outcome rather than a failure.
                throw new AllenBradleyWriteOutcomeUnknownException(address, safetyTimeoutMs);
            }
        }

        /// <summary>
        /// The CIP type code of a plain symbol (Read Tag over the EtherNet/IP session), or null when
        /// it cannot be asked: not connected, not a plain symbol, or the controller refused.
        /// </summary>
        public async Task<ushort?> GetCipTypeAsync(string address)
        {
            // Addresses that are not plain symbols return null before the lock is taken.
            if (!AllenBradleyTypeCheck.IsPlainSymbol(address)) return null;
            await _sessionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var client = _client;
                // When there is no live session, null is returned instead of connecting here.
                if (client == null || !client.Connected) return null;
                using var cts = new CancellationTokenSource(TimeoutMs);
                var request = AllenBradleyTypeCheck.BuildReadTagRequest(address);
                var reply = await ExchangeAsync(client.GetStream(),
                    Encapsulation(SendRRDataCommand, _sessionHandle, CommonPacket(RouteRequest(request))), cts.Token).ConfigureAwait(false);
                // A nonzero encapsulation status means the controller refused the request, which
                // also yields null.
                if (BinaryPrimitives.ReadUInt32LittleEndian(reply.AsSpan(8)) != 0) return null;
                var cip = UnconnectedData(reply);
                return cip != null && AllenBradleyTypeCheck.TryParseReadTagReply(cip, out var code) ? code : null;
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
            {
                return null;
            }
            finally
            {
                _sessionLock.Release();
            }
        }

        // ═══ libplctag ═══════════════════════════════════════════════════════

        private string TagAttributes(string address, int length)
        {
            // Example: an SLC500 family with length 2 and address N7:0 gives an attribute string
            // ending "&plc=slc500&elem_size=2&elem_count=1&name=N7:0", with "&path=…" before
            // elem_size when a path is set.
            var attributes = new StringBuilder($"protocol=ab_eip&gateway={_config.IP}:{_config.Port}&plc={PlcAttribute()}");
            if (!string.IsNullOrEmpty(_config.Path)) attributes.Append("&path=").Append(_config.Path);
            // Logix-class controllers report the tag's own size; PCCC ones need it given.
            bool pccc = _config.DeviceFamily is AllenBradleyDeviceFamily.PLC5 or AllenBradleyDeviceFamily.SLC500
                or AllenBradleyDeviceFamily.ControlLogixPLC5 or AllenBradleyDeviceFamily.MicroLogix;
            // With length 0, no elem_size is sent even for PCCC families, and libplctag uses its
            // own default size.
            if (pccc && length > 0) attributes.Append("&elem_size=").Append(length);
            attributes.Append("&elem_count=1&name=").Append(address);
            return attributes.ToString();
        }

        /// <summary>
        /// ControlLogix, and any value not listed, maps to "controllogix".
        /// </summary>
        private string PlcAttribute() => _config.DeviceFamily switch
        {
            AllenBradleyDeviceFamily.PLC5 => "plc5",
            AllenBradleyDeviceFamily.SLC500 => "slc500",
            AllenBradleyDeviceFamily.ControlLogixPLC5 => "logixpccc",
            AllenBradleyDeviceFamily.Micro800 => "micro800",
            AllenBradleyDeviceFamily.MicroLogix => "micrologix",
            AllenBradleyDeviceFamily.Omron => "omron-njnx",
            _ => "controllogix"
        };

        private int CreateTag(string address, int length)
        {
            int handle = _native.Create(TagAttributes(address, length), TimeoutMs);
            if (handle < 0)
                throw new IOException($"Allen Bradley tag '{address}' could not be created: {_native.DecodeError(handle)}");
            return handle;
        }

        private byte[] ReadTag(string address, int length)
        {
            // Each read gets a fresh libplctag handle, and the finally block destroys it even when
            // the read or the size check throws.
            int handle = CreateTag(address, length);
            try
            {
                int status = _native.Read(handle, TimeoutMs);
                if (status != 0)
                    throw new IOException($"Allen Bradley read of '{address}' failed: {_native.DecodeError(status)}");
                int size = _native.GetSize(handle);
                if (length > 0) AllenBradleyTypeCheck.ValidateReadSize(address, length, size);
                // Example: length 4 with a reported size of 88 copies 4 bytes; length 0 copies all
                // 88. Math.Max turns a negative size into an empty array.
                int count = length > 0 ? Math.Min(length, size) : size;
                var data = new byte[Math.Max(count, 0)];
                for (int i = 0; i < data.Length; i++)
                    data[i] = (byte)_native.GetUInt8(handle, i);
                return data;
            }
            finally
            {
                _native.Destroy(handle);
            }
        }

        private void WriteTag(string address, byte[] data)
        {
            // Passing data.Length makes elem_size equal to the payload size on PCCC families.
            int handle = CreateTag(address, data.Length);
            try
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // Every byte is staged in the tag buffer before the single Write call sends
                    // them together; the first failing byte stops the write.
                    int status = _native.SetUInt8(handle, i, data[i]);
                    if (status != 0)
                        throw new IOException($"Allen Bradley write of '{address}' failed: {_native.DecodeError(status)}");
                }
                int written = _native.Write(handle, TimeoutMs);
                if (written != 0)
                    throw new IOException($"Allen Bradley write of '{address}' failed: {_native.DecodeError(written)}");
            }
            finally
            {
                _native.Destroy(handle);
            }
        }

        // ═══ EtherNet/IP encapsulation ═══════════════════════════════════════

        private static byte[] Encapsulation(ushort command, uint session, byte[] data)
        {
            // The header is 24 bytes: command at 0, data length at 2 and session at 4. The status,
            // context and options fields stay zero. RegisterSession's 4-byte data gives a 28-byte
            // frame with length 4.
            var frame = new byte[24 + data.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(0), command);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2), (ushort)data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), session);
            data.CopyTo(frame, 24);
            return frame;
        }

        private static async Task<byte[]> ExchangeAsync(NetworkStream stream, byte[] request, CancellationToken token)
        {
            await stream.WriteAsync(request, token).ConfigureAwait(false);
            var header = new byte[24];
            await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
            // The body length comes from bytes 2–3 of the received header; a header announcing 4
            // bytes gives a 28-byte reply, which is then filled exactly.
            var reply = new byte[24 + BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
            header.CopyTo(reply, 0);
            await stream.ReadExactlyAsync(reply.AsMemory(24), token).ConfigureAwait(false);
            return reply;
        }

        /// <summary>SendRRData body: interface handle, timeout, a null address item and one unconnected data item.</summary>
        private static byte[] CommonPacket(byte[] cip)
        {
            // The 16-bit item length is appended little-endian after this fixed prefix; the
            // capacity of 16 covers the prefix plus those two bytes.
            var body = new List<byte>(16 + cip.Length) { 0, 0, 0, 0, 0x0A, 0, 2, 0, 0, 0, 0, 0, 0xB2, 0 };
            body.Add((byte)cip.Length);
            body.Add((byte)(cip.Length >> 8));
            body.AddRange(cip);
            return body.ToArray();
        }

        /// <summary>
        /// Wraps a request in Unconnected Send (Connection Manager) when the controller is reached
        /// through a route path ("port,link" pairs); Micro800 takes the request directly.
        /// </summary>
        private byte[] RouteRequest(byte[] request)
        {
            var path = ParsePath(_config.Path);
            // An empty or fully unparseable path sends the request unwrapped.
            if (path.Count == 0) return request;
            var message = new List<byte> { 0x52, 0x02, 0x20, 0x06, 0x24, 0x01, 0x0A, 0x0E };
            message.Add((byte)request.Length);
            message.Add((byte)(request.Length >> 8));
            message.AddRange(request);
            // The embedded request is padded to an even byte count. The path size that follows is
            // in 16-bit words: path "1,0" gives 2 bytes and size 1; "1,0,2" gives 3 bytes, size 2
            // and one pad byte.
            if (request.Length % 2 == 1) message.Add(0);
            message.Add((byte)((path.Count + 1) / 2));
            message.Add(0);
            message.AddRange(path);
            if (path.Count % 2 == 1) message.Add(0);
            return message.ToArray();
        }

        private static List<byte> ParsePath(string? path)
        {
            var bytes = new List<byte>();
            if (string.IsNullOrWhiteSpace(path)) return bytes;
            // Parts that are not integers from 0 to 255 are skipped, so "1, 0" gives [1, 0] and
            // "1,x,0" gives the same.
            foreach (var part in path.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (byte.TryParse(part, out var value)) bytes.Add(value);
            return bytes;
        }

        /// <summary>The CIP reply in the unconnected data item of a SendRRData reply.</summary>
        private static byte[]? UnconnectedData(byte[] reply)
        {
            // Skips the 24-byte header and the 4-byte interface handle and 2-byte timeout that
            // open the SendRRData body, which leaves the item count.
            int offset = 24 + 6;
            if (reply.Length < offset + 2) return null;
            int items = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(offset));
            offset += 2;
            for (int i = 0; i < items && reply.Length >= offset + 4; i++)
            {
                ushort type = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(offset));
                int length = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(offset + 2));
                offset += 4;
                // Each item's length is bounds-checked before it is used; a truncated reply
                // returns null instead of throwing.
                if (reply.Length < offset + length) return null;
                // The first item whose type matches the unconnected data item type written by
                // CommonPacket is returned; other items are skipped over.
                if (type == 0xB2) return reply.AsSpan(offset, length).ToArray();
                offset += length;
            }
            return null;
        }
    }
}
