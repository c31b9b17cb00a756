// Stand-in for NModbus.Serial (namespace NModbus.Serial), which no registry here serves: the adapter
// that lets the NModbus stand-in's RTU master and slave talk over a System.IO.Ports.SerialPort.
// The stubs project does not reference System.IO.Ports, so the port is taken as object and used
// through its BaseStream and DiscardInBuffer (the callers pass a SerialPort).
using System.Reflection;
using NModbus.IO;

namespace NModbus.Serial
{
    public class SerialPortAdapter : IStreamResource
    {
        private readonly object _port;
        private readonly Stream _stream;
        private readonly MethodInfo? _discardInBuffer;

        public SerialPortAdapter(object serialPort)
        {
            _port = serialPort ?? throw new ArgumentNullException(nameof(serialPort));
            var type = serialPort.GetType();
            _stream = type.GetProperty("BaseStream")?.GetValue(serialPort) as Stream
                ?? throw new ArgumentException($"{type.Name} has no open BaseStream; open the serial port first.", nameof(serialPort));
            _discardInBuffer = type.GetMethod("DiscardInBuffer", Type.EmptyTypes);
        }

        public int ReadTimeout { get => _stream.ReadTimeout; set => _stream.ReadTimeout = value; }
        public int WriteTimeout { get => _stream.WriteTimeout; set => _stream.WriteTimeout = value; }

        public int Read(byte[] buffer, int offset, int count) => _stream.Read(buffer, offset, count);

        public void Write(byte[] buffer, int offset, int count) => _stream.Write(buffer, offset, count);

        public void DiscardInBuffer() => _discardInBuffer?.Invoke(_port, null);

        public void Dispose() => (_port as IDisposable)?.Dispose();
    }
}
