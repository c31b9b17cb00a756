// Stand-in for the BACnet library (namespace System.IO.BACnet), which no registry here serves.
// Only the types and members the program calls (BACnetAdapter, BACnetClient, BACnetAlarmContract,
// BacnetAlarmRegistry); enum values are the ones the BACnet standard (ASHRAE 135) assigns. There is
// no BACnet/IP or MS/TP stack behind it: starting a client fails with a clear error, so nothing is
// ever sent (in particular no Who-Is broadcast).
namespace System.IO.BACnet
{
    /// <summary>
    /// Imitates the BACnet client library; a BacnetClient built over either transport throws from
    /// Start, WhoIs, Iam and SimpleAckResponse, answers every read, write, subscribe and
    /// acknowledge request with false, and never raises its three events.
    /// </summary>
    public enum BacnetObjectTypes : uint
    {
        OBJECT_ANALOG_INPUT = 0,
        OBJECT_ANALOG_OUTPUT = 1,
        OBJECT_ANALOG_VALUE = 2,
        OBJECT_BINARY_INPUT = 3,
        OBJECT_BINARY_OUTPUT = 4,
        OBJECT_BINARY_VALUE = 5,
        OBJECT_CALENDAR = 6,
        OBJECT_COMMAND = 7,
        OBJECT_DEVICE = 8,
        OBJECT_EVENT_ENROLLMENT = 9,
        OBJECT_FILE = 10,
        OBJECT_GROUP = 11,
        OBJECT_LOOP = 12,
        OBJECT_MULTI_STATE_INPUT = 13,
        OBJECT_MULTI_STATE_OUTPUT = 14,
        OBJECT_NOTIFICATION_CLASS = 15,
        OBJECT_PROGRAM = 16,
        OBJECT_SCHEDULE = 17,
        OBJECT_MULTI_STATE_VALUE = 19,
        OBJECT_TRENDLOG = 20,
        OBJECT_ACCUMULATOR = 23,
        OBJECT_PULSE_CONVERTER = 24,
        OBJECT_CHARACTERSTRING_VALUE = 40,
        OBJECT_INTEGER_VALUE = 45,
        OBJECT_LARGE_ANALOG_VALUE = 46,
        OBJECT_POSITIVE_INTEGER_VALUE = 48,
        OBJECT_LIGHTING_OUTPUT = 54,
        OBJECT_NETWORK_PORT = 56
    }

    public enum BacnetPropertyIds : uint
    {
        PROP_ACTIVE_TEXT = 4,
        PROP_APPLICATION_SOFTWARE_VERSION = 12,
        PROP_NOTIFICATION_CLASS = 17,
        PROP_COV_INCREMENT = 22,
        PROP_DEADBAND = 25,
        PROP_DESCRIPTION = 28,
        PROP_EVENT_ENABLE = 35,
        PROP_FIRMWARE_REVISION = 44,
        PROP_HIGH_LIMIT = 45,
        PROP_INACTIVE_TEXT = 46,
        PROP_LIMIT_ENABLE = 52,
        PROP_LOW_LIMIT = 59,
        PROP_MAX_PRES_VALUE = 65,
        PROP_MIN_PRES_VALUE = 69,
        PROP_MODEL_NAME = 70,
        PROP_NUMBER_OF_STATES = 74,
        PROP_OBJECT_IDENTIFIER = 75,
        PROP_OBJECT_NAME = 77,
        PROP_OBJECT_TYPE = 79,
        PROP_OUT_OF_SERVICE = 81,
        PROP_POLARITY = 84,
        PROP_PRESENT_VALUE = 85,
        PROP_PRIORITY_ARRAY = 87,
        PROP_PROTOCOL_VERSION = 98,
        PROP_RELIABILITY = 103,
        PROP_RELINQUISH_DEFAULT = 104,
        PROP_STATE_TEXT = 110,
        PROP_STATUS_FLAGS = 111,
        PROP_SYSTEM_STATUS = 112,
        PROP_TIME_DELAY = 113,
        PROP_UNITS = 117,
        PROP_VENDOR_IDENTIFIER = 120,
        PROP_VENDOR_NAME = 121,
        PROP_PROTOCOL_REVISION = 139
    }

    public enum BacnetApplicationTags
    {
        BACNET_APPLICATION_TAG_NULL = 0,
        BACNET_APPLICATION_TAG_BOOLEAN = 1,
        BACNET_APPLICATION_TAG_UNSIGNED_INT = 2,
        BACNET_APPLICATION_TAG_SIGNED_INT = 3,
        BACNET_APPLICATION_TAG_REAL = 4,
        BACNET_APPLICATION_TAG_DOUBLE = 5,
        BACNET_APPLICATION_TAG_CHARACTER_STRING = 7,
        BACNET_APPLICATION_TAG_BIT_STRING = 8,
        BACNET_APPLICATION_TAG_ENUMERATED = 9
    }

    public enum BacnetEventStates : uint
    {
        EVENT_STATE_NORMAL = 0,
        EVENT_STATE_FAULT = 1,
        EVENT_STATE_OFFNORMAL = 2,
        EVENT_STATE_HIGH_LIMIT = 3,
        EVENT_STATE_LOW_LIMIT = 4,
        EVENT_STATE_LIFE_SAFETY_ALARM = 5
    }

    public enum BacnetEventTypes : uint
    {
        EVENT_CHANGE_OF_BITSTRING = 0,
        EVENT_CHANGE_OF_STATE = 1,
        EVENT_CHANGE_OF_VALUE = 2,
        EVENT_COMMAND_FAILURE = 3,
        EVENT_FLOATING_LIMIT = 4,
        EVENT_OUT_OF_RANGE = 5
    }

    public enum BacnetNotifyTypes : uint
    {
        NOTIFY_ALARM = 0,
        NOTIFY_EVENT = 1,
        NOTIFY_ACK_NOTIFICATION = 2
    }

    public enum BacnetSegmentations
    {
        SEGMENTATION_BOTH = 0,
        SEGMENTATION_TRANSMIT = 1,
        SEGMENTATION_RECEIVE = 2,
        SEGMENTATION_NONE = 3
    }

    public enum BacnetMaxSegments : byte
    {
        MAX_SEG0 = 0
    }

    public enum BacnetTimestampTags
    {
        TIME_STAMP_TIME = 0,
        TIME_STAMP_SEQUENCE = 1,
        TIME_STAMP_DATETIME = 2
    }

    public enum BacnetAddressTypes
    {
        None,
        IP,
        MSTP
    }

    public enum BacnetConfirmedServices : byte
    {
        SERVICE_CONFIRMED_COV_NOTIFICATION = 1,
        SERVICE_CONFIRMED_EVENT_NOTIFICATION = 2
    }

    public struct BacnetObjectId
    {
        public BacnetObjectId(BacnetObjectTypes type, uint instance)
        {
            Type = type;
            Instance = instance;
        }

        public BacnetObjectTypes Type { get; set; }
        public uint Instance { get; set; }

        public override string ToString() => $"{Type}:{Instance}";
    }

    public class BacnetAddress
    {
        public BacnetAddress(BacnetAddressTypes type, string address)
        {
            Type = type;
            Address = address;
        }

        public BacnetAddressTypes Type { get; }
        public string Address { get; }

        public override string ToString() => Address;
    }

    public struct BacnetValue
    {
        public BacnetValue(BacnetApplicationTags tag, object value)
        {
            Tag = tag;
            Value = value;
        }

        /// <summary>
        /// Only a bit string gets its own tag here and any other value is tagged NULL, unlike the
        /// library, whose constructor derives the tag from the value's type (a float becomes REAL,
        /// for example).
        /// </summary>
        public BacnetValue(object value)
        {
            Tag = value is BacnetBitString ? BacnetApplicationTags.BACNET_APPLICATION_TAG_BIT_STRING : BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL;
            Value = value;
        }

        public BacnetApplicationTags Tag;
        public object Value;

        public override string ToString() => Value?.ToString() ?? "";
    }

    public struct BacnetBitString
    {
        private uint _bits;
        public byte BitsUsed;

        public void SetBit(byte bit, bool value)
        {
            if (value) _bits |= 1u << bit; else _bits &= ~(1u << bit);
            if (bit + 1 > BitsUsed) BitsUsed = (byte)(bit + 1);
        }
    }

    public struct BacnetPropertyReference
    {
        public uint propertyIdentifier;
        public uint propertyArrayIndex;
    }

    public struct BacnetPropertyValue
    {
        public BacnetPropertyReference property;
        public IList<BacnetValue> value;
    }

    public struct BacnetGenericTime
    {
        public BacnetGenericTime(DateTime time, BacnetTimestampTags tag, ushort sequence = 0)
        {
            Time = time;
            Tag = tag;
            Sequence = sequence;
        }

        public DateTime Time;
        public BacnetTimestampTags Tag;
        public ushort Sequence;
    }

    public class BacnetEventNotificationData
    {
        public uint processIdentifier;
        public BacnetObjectId eventObjectIdentifier;
        public BacnetGenericTime timeStamp;
        public BacnetEventTypes eventType;
        public BacnetNotifyTypes notifyType;
        public bool ackRequired;
        public BacnetEventStates fromState;
        public BacnetEventStates toState;
        public float changeOfValue_changeValue;
        public float floatingLimit_referenceValue;
        public float outOfRange_exceedingValue;
    }

    public interface IBacnetTransport : IDisposable
    {
    }

    public class BacnetIpUdpProtocolTransport : IBacnetTransport
    {
        public BacnetIpUdpProtocolTransport(int port) { Port = port; }
        public int Port { get; }
        public void Dispose() { }
    }

    public class BacnetMstpProtocolTransport : IBacnetTransport
    {
        public BacnetMstpProtocolTransport(string portName, int baudRate, short sourceAddress)
        {
            PortName = portName;
            BaudRate = baudRate;
            SourceAddress = sourceAddress;
        }

        public string PortName { get; }
        public int BaudRate { get; }
        public short SourceAddress { get; }
        public void Dispose() { }
    }

    public class BacnetClient : IDisposable
    {
        public delegate void COVNotificationHandler(BacnetClient sender, BacnetAddress adr, byte invokeId,
            uint subscriberProcessIdentifier, BacnetObjectId initiatingDeviceIdentifier,
            BacnetObjectId monitoredObjectIdentifier, uint timeRemaining, bool needConfirm,
            ICollection<BacnetPropertyValue> values, BacnetMaxSegments maxSegments);

        public delegate void EventNotificationCallbackHandler(BacnetClient sender, BacnetAddress adr, byte invokeId,
            BacnetEventNotificationData eventData, bool needConfirm);

        public delegate void IamHandler(BacnetClient sender, BacnetAddress adr, uint deviceId, uint maxApdu,
            BacnetSegmentations segmentation, ushort vendorId);

        public event COVNotificationHandler? OnCOVNotification;
        public event EventNotificationCallbackHandler? OnEventNotify;
        public event IamHandler? OnIam;

        private readonly IBacnetTransport _transport;

        public BacnetClient(IBacnetTransport transport, int timeout, int retries)
        {
            _transport = transport;
            Timeout = timeout;
            Retries = retries;
        }

        public uint WritePriority { get; set; }
        public int Timeout { get; set; }
        public int Retries { get; set; }

        public void Start() =>
            throw new InvalidOperationException(
                "Cannot start the BACnet client: the BACnet library is not available in this build (stand-in).");

        public void WhoIs(int lowLimit = -1, int highLimit = -1, BacnetAddress? receiver = null) => throw NotStarted();

        public void Iam(uint deviceId, BacnetSegmentations segmentation, BacnetAddress receiver) => throw NotStarted();

        /// <summary>
        /// Returns false with an empty list and sends nothing, where the library sends a
        /// ReadProperty request and returns true once the device answers.
        /// </summary>
        public bool ReadPropertyRequest(BacnetAddress address, BacnetObjectId objectId, BacnetPropertyIds propertyId,
            out IList<BacnetValue> valueList)
        {
            valueList = new List<BacnetValue>();
            return false;
        }

        /// <summary>
        /// This and the next two requests return false at once, where the library sends the request
        /// and reports whether the device acknowledged it.
        /// </summary>
        public bool WritePropertyRequest(BacnetAddress address, BacnetObjectId objectId, BacnetPropertyIds propertyId,
            IEnumerable<BacnetValue> valueList, byte invokeId = 0, object? waitHandle = null) => false;

        public bool SubscribeCOVRequest(BacnetAddress address, BacnetObjectId objectId, uint subscribeId, bool cancel,
            bool issueConfirmedNotifications, uint lifetime, byte invokeId = 0) => false;

        public bool AlarmAcknowledgement(BacnetAddress address, BacnetObjectId objectId, BacnetEventStates eventState,
            string ackText, BacnetGenericTime eventTimestamp, BacnetGenericTime ackTimestamp) => false;

        public void SimpleAckResponse(BacnetAddress address, BacnetConfirmedServices service, byte invokeId) => throw NotStarted();

        private static InvalidOperationException NotStarted() =>
            new InvalidOperationException("The BACnet client is not started (BACnet stand-in).");

        public void Dispose() => _transport.Dispose();
    }
}
