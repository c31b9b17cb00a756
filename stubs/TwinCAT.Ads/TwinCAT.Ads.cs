// Stand-in for Beckhoff's TwinCAT.Ads library (namespace TwinCAT.Ads), which no
// registry here serves. Only the members the program calls (AdsAdapter). There is no AMS/ADS router
// behind it: Connect fails with a clear error, so no read or write reaches a PLC.
namespace TwinCAT.Ads
{
    /// <summary>The ADS return codes the program tells apart (transport failures).</summary>
    public enum AdsErrorCode
    {
        NoError = 0,
        InvalidAmsPort = 0x0C,
        NoIO = 0x0F,
        TargetPortNotFound = 0x06,
        TargetMachineNotFound = 0x07,
        PortDisabled = 0x1A,
        AmsSyncTimeout = 0x1D,
        ClientSyncTimeOut = 0x745,
        ClientW32OR = 0x746,
        ClientPortNotOpen = 0x748,
        ClientNoAmsAddr = 0x749,
        WsaNetDown = 10050,
        WsaNetUnreachable = 10051,
        WsaConnectionReset = 10054,
        WsaTimedOut = 10060,
        WsaConnectionRefused = 10061,
        WsaHostDown = 10064,
        WsaHostUnreachable = 10065,
        WsaDisconnected = 10101
    }

    public class AdsErrorException : Exception
    {
        public AdsErrorException(string message, AdsErrorCode errorCode) : base(message) { ErrorCode = errorCode; }

        public AdsErrorCode ErrorCode { get; }
    }

    public class AdsClient : IDisposable
    {
        public int Timeout { get; set; }

        public bool IsConnected => false;

        public void Connect(string netId, int port) =>
            throw new AdsErrorException(
                $"Cannot connect to ADS target {netId}:{port}: the TwinCAT.Ads library is not available in this build (stand-in).",
                AdsErrorCode.ClientPortNotOpen);

        public void Disconnect() { }

        public int Read(uint indexGroup, uint indexOffset, byte[] readBuffer) => throw NotConnected();

        public int ReadWrite(uint indexGroup, uint indexOffset, byte[] readBuffer, byte[] writeBuffer) => throw NotConnected();

        public void Write(uint indexGroup, uint indexOffset, byte[] writeBuffer) => throw NotConnected();

        public void Write(uint variableHandle, byte[] writeBuffer) => throw NotConnected();

        public uint CreateVariableHandle(string symbolPath) => throw NotConnected();

        public void DeleteVariableHandle(uint variableHandle) => throw NotConnected();

        private static AdsErrorException NotConnected() =>
            new AdsErrorException("ADS client is not connected (TwinCAT.Ads stand-in).", AdsErrorCode.ClientPortNotOpen);

        public void Dispose() { }
    }
}
