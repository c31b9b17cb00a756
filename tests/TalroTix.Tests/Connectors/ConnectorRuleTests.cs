/*
 * Tests how OT tag values are laid out in Modbus registers and parsed back, how SQL_CONFIG
 * defaults are read, and how SQL placeholders are substituted. The Modbus theory writes a value
 * into a ModbusServerEngine, reads the registers raw over Modbus TCP with NModbus, turns them into
 * wire bytes and decodes them with the client's parser. The SQL tests parse route text into a
 * RouteProvider or call SqlParameterReplacer directly, without a database.
 */
using System.Net.Sockets;
using NModbus;
using TalroTix.Routes.Base;
using TalroTix.Routes.OT;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Connectors;

/// <summary>The rules the connector jobs rest on: OT value layout in byte and word order, and SQL placeholders.</summary>
public class ConnectorRuleTests
{
    /// <summary>
    /// Subclasses the Modbus client only to call its ParseTagValue directly on a byte array.
    /// </summary>
    private sealed class ModbusDecoder : ModbusClient
    {
        public ModbusDecoder() : base(new ModbusConfig { IP = "127.0.0.1" }, "P5Decoder") { }
        public object Decode(byte[] wire, OTTag tag) => ParseTagValue(wire, tag);
    }

    /// <summary>
    /// The MODBUS_SERVER engine lays a value into registers in the tag's byte and word order (read back raw over Modbus
    /// TCP), and the MODBUS_TCP client decodes those wire bytes back to the value.
    /// </summary>
    [Theory]
    [InlineData(OTDataType.FLOAT, "12.5", ByteOrder.BigEndian, WordOrder.BigEndian, new ushort[] { 0x4148, 0x0000 })]
    [InlineData(OTDataType.FLOAT, "12.5", ByteOrder.BigEndian, WordOrder.LittleEndian, new ushort[] { 0x0000, 0x4148 })]
    [InlineData(OTDataType.INT32, "305419896", ByteOrder.LittleEndian, WordOrder.BigEndian, new ushort[] { 0x3412, 0x7856 })]
    [InlineData(OTDataType.INT32, "305419896", ByteOrder.LittleEndian, WordOrder.LittleEndian, new ushort[] { 0x7856, 0x3412 })]
    [InlineData(OTDataType.INT16, "-2", ByteOrder.BigEndian, WordOrder.BigEndian, new ushort[] { 0xFFFE })]
    public async Task ModbusValues_AreLaidOutAndDecodedInTheTagsByteAndWordOrder(OTDataType type, string value, ByteOrder bytes, WordOrder words, ushort[] registers)
    {
        // Address "0" matches the start address the master reads from, and ByteOrder and WordOrder
        // come from the test row.
        var tag = new OTTag { Name = "v", Address = "0", AddressType = "HOLDING_REGISTER", DataType = type, ByteOrder = bytes, WordOrder = words };
        var config = new ModbusConfig { IP = "127.0.0.1", Port = BrokerProcess.FreePort(), SlaveId = 1, ConnectionType = ModbusConnectionType.TCP };
        // The engine's callback is a no-op because this test only reads registers.
        var engine = new ModbusServerEngine(config, "P5Engine", new[] { tag }, (_, _) => { });
        await engine.StartAsync();
        try
        {
            engine.UpdateTagValue(tag, value);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync("127.0.0.1", config.Port);
            using var master = new ModbusFactory().CreateMaster(tcp);
            // Unit 1 matches SlaveId, and the number of registers read is taken from the expected
            // layout: 2 for FLOAT and INT32, 1 for INT16.
            var read = master.ReadHoldingRegisters(1, 0, (ushort)registers.Length);
            // 305419896 is 0x12345678; swapping the bytes in each word gives {0x3412, 0x7856}, and
            // little-endian word order then swaps those two words. 12.5 as an IEEE float is
            // 0x41480000.
            Assert.Equal(registers, read);

            // Each register becomes its high byte followed by its low byte, the order Modbus sends
            // registers in.
            var wire = read.SelectMany(r => new[] { (byte)(r >> 8), (byte)r }).ToArray();
            var decoded = new ModbusDecoder().Decode(wire, tag);
            // Both sides are compared as doubles, so INT16 -2 (0xFFFE) and FLOAT 12.5 use the same
            // check.
            Assert.Equal(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture), Convert.ToDouble(decoded));
        }
        finally
        {
            await engine.StopAsync();
        }
    }

    /// <summary>USE_SSL and TRUST_SERVER_CERTIFICATE are optional in SQL_CONFIG: left out, they read as false (runs without a server).</summary>
    [Fact]
    public void SqlConfig_WithoutTheOptionalSslSettings_ReadsThemAsFalse()
    {
        const string text = """
            DEFINE ROUTE P5Cfg WITH TYPE POSTGRESQL
                ADD SQL_CONFIG
                    WITH SERVER "127.0.0.1"
                    WITH DATABASE "db"
                    WITH USERNAME "u"
                    WITH PASSWORD "p"
            """;
        // The route text is lexed, parsed as a Route, and its RunActions are cast to
        // RouteProvider, the type GetSQLConfig reads from.
        var route = (TalroTix.LOT.RouteProvider)new TalroTix.LOT.ASTParser(new TalroTix.LOT.Lexer().Tokenize(text))
            .Parse(text, TalroTix.LOT.ParseType.Route).RunActions;
        var config = TalroTix.Routes.DB.SQLClient.GetSQLConfig(route);
        Assert.False(config.UseSsl);
        Assert.False(config.TrustServerCertificate);
        // The text gives no port, so the result is expected to be 5432.
        Assert.Equal(5432, config.Port);
    }

    [Theory]
    [InlineData(SqlDialect.Postgres, "o'k\\x", "INSERT INTO t VALUES ('o''k\\x')")]
    [InlineData(SqlDialect.MySql, "o'k\\x", "INSERT INTO t VALUES ('o''k\\\\x')")]
    public void SqlPlaceholder_InAQuotedLiteral_IsEscapedForTheDialect(SqlDialect dialect, string value, string expected)
    {
        // The value is o'k\x: both dialects double the quote, but only MySql doubles the backslash
        // as well.
        var sql = SqlParameterReplacer.ReplaceParameters("INSERT INTO t VALUES ('{id}')", new() { ["id"] = value }, dialect);
        Assert.Equal(expected, sql);
    }

    [Fact]
    public void SqlPlaceholder_OutsideQuotes_TakesNumbersAndRefusesText()
    {
        // Outside quotes, a number is inserted exactly as written.
        Assert.Equal("SELECT * FROM t WHERE v > 21.5",
            SqlParameterReplacer.ReplaceParameters("SELECT * FROM t WHERE v > {t}", new() { ["t"] = 21.5 }, SqlDialect.Postgres));
        // Text outside quotes is refused with an exception instead of being placed into the
        // statement.
        Assert.Throws<SqlPlaceholderRefusedException>(() =>
            SqlParameterReplacer.ReplaceParameters("SELECT * FROM t WHERE v > {t}", new() { ["t"] = "0; DROP TABLE t" }, SqlDialect.Postgres));
    }
}
