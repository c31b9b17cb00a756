namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Data types a LOT TAG can declare (see ASTParser.ParseDataType); every OT client decodes
    /// and encodes its raw bytes by this type.
    /// </summary>
    public enum OTDataType
    {
        BOOL,
        BIT,
        INT8,
        SINT,
        UINT8,
        USINT,
        BYTE,
        SBYTE,
        INT16,
        UINT16,
        INT32,
        UINT32,
        INT64,
        UINT64,
        WORD,
        DWORD,
        LWORD,
        FLOAT,
        DOUBLE,
        FLOAT64,
        BCD,
        CHAR,
        WCHAR,
        STRING,
        WSTRING,
        TIME,
        DATE,
        TOD,
        DATETIME,
        ARRAY,
        STRUCT
    }

    /// <summary>Byte order inside a register or word.</summary>
    public enum ByteOrder
    {
        BigEndian,
        LittleEndian
    }

    /// <summary>Order of the 16-bit words of a multi-register value.</summary>
    public enum WordOrder
    {
        BigEndian,
        LittleEndian
    }

    /// <summary>OPC UA-style quality of a tag's last read.</summary>
    public enum OTQuality
    {
        GOOD,
        BAD,
        UNCERTAIN
    }

    /// <summary>VALUE_ONLY publishes the clean value; JSON publishes value with metadata.</summary>
    public enum OTPublishMode
    {
        VALUE_ONLY,
        JSON
    }

    /// <summary>A tag write outside MIN_VALUE/MAX_VALUE: REJECT refuses it (default), CLAMP sends the nearest limit.</summary>
    public enum OTWriteLimit
    {
        REJECT,
        CLAMP
    }

    /// <summary>What a route stop does with the retained tag values it published.</summary>
    public enum OTStopMode
    {
        KeepRetainedTagValues,
        ClearRetainedTagValues
    }

    public enum ModbusConnectionType
    {
        TCP,
        SERIAL
    }

    /// <summary>The "operation" of a MODBUS event's JSON query.</summary>
    public enum ModbusOperation
    {
        READ_COILS,
        READ_DISCRETE_INPUTS,
        READ_HOLDING_REGISTERS,
        READ_INPUT_REGISTERS,
        WRITE_SINGLE_COIL,
        WRITE_SINGLE_REGISTER,
        WRITE_MULTIPLE_COILS,
        WRITE_MULTIPLE_REGISTERS
    }

    /// <summary>Omron FINS transport; TCP is the template's default.</summary>
    public enum FinsProtocol
    {
        TCP,
        UDP
    }

    /// <summary>Omron FINS memory areas.</summary>
    public enum FinsMemoryType
    {
        CIO,
        WR,
        HR,
        AR,
        DM,
        TIM,
        CNT,
        EM
    }

    public enum BACnetTransport
    {
        IP,
        MSTP
    }

    /// <summary>Numbered as the DEVICE_FAMILY setting of the route template gives them.</summary>
    public enum AllenBradleyDeviceFamily
    {
        ControlLogix = 0,
        PLC5 = 1,
        SLC500 = 2,
        ControlLogixPLC5 = 3,
        Micro800 = 4,
        MicroLogix = 5,
        Omron = 6
    }

    public enum S7ConnectionType
    {
        PG,
        OP,
        S7Basic
    }

    /// <summary>Default leaves the choice to the engine (Basic256Sha256 on the server route).</summary>
    public enum OpcUaSecurityPolicy
    {
        Default,
        None,
        Basic128Rsa15,
        Basic256,
        Basic256Sha256,
        Aes128_Sha256_RsaOaep,
        Aes256_Sha256_RsaPss
    }

    public enum OpcUaMessageSecurity
    {
        None,
        Sign,
        SignAndEncrypt
    }

    public enum OpcUaAuthMode
    {
        Anonymous,
        UserPassword,
        Certificate
    }
}
