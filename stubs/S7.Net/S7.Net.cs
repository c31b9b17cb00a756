// Stand-in for the S7.Net library (S7netplus, namespace S7.Net), which no registry here serves.
// Only the members the program calls (SiemensS7Adapter, SiemensS7Client, SiemensS7Config). There is
// no S7 protocol stack behind it: opening a connection fails with a clear error, so reads and
// writes never reach a PLC.
namespace S7.Net
{
    public enum CpuType
    {
        S7200,
        S7300,
        S7400,
        S71200,
        S71500
    }

    /// <summary>Memory area of an S7 address.</summary>
    public enum DataType
    {
        Input,
        Output,
        Memory,
        DataBlock,
        Timer,
        Counter
    }

    public enum VarType
    {
        Bit,
        Byte,
        Word,
        DWord,
        Int,
        DInt,
        Real
    }

    public enum ErrorCode
    {
        NoError = 0,
        ConnectionError = 1,
        ReadData = 2,
        WriteData = 3
    }

    public class PlcException : Exception
    {
        public PlcException(ErrorCode errorCode, string message) : base(message) { ErrorCode = errorCode; }

        public ErrorCode ErrorCode { get; }
    }

    public class Plc
    {
        public Plc(CpuType cpu, string ip, int port, short rack, short slot)
        {
            CPU = cpu;
            IP = ip;
            Port = port;
            Rack = rack;
            Slot = slot;
        }

        public CpuType CPU { get; }
        public string IP { get; }
        public int Port { get; }
        public short Rack { get; }
        public short Slot { get; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public bool IsConnected => false;

        public Task OpenAsync(CancellationToken cancellationToken = default) =>
            Task.FromException(new PlcException(ErrorCode.ConnectionError,
                $"Cannot connect to S7 PLC at {IP}:{Port}: the S7.Net library is not available in this build (stand-in)."));

        public void Close() { }

        public byte[] ReadBytes(DataType dataType, int db, int startByteAdr, int count) => throw NotConnected();

        public void WriteBytes(DataType dataType, int db, int startByteAdr, byte[] value) => throw NotConnected();

        private PlcException NotConnected() => new PlcException(ErrorCode.ConnectionError, $"S7 PLC at {IP} is not connected (S7.Net stand-in).");
    }
}
