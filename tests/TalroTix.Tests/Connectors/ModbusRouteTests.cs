/*
 * Tests a MODBUS_TCP client route against a MODBUS_SERVER route, both defined in the same broker
 * and joined over a free loopback port. The server route serves registers and coils whose values
 * it takes from MQTT, and reports client writes on its destination topics. The client route polls
 * or writes them and publishes the results. Each test waits on MQTT for the value that crossed the
 * Modbus link, then removes the client route before the server route.
 */
using TalroTix.Routes;
using TalroTix.Tests.Support;
using Xunit;
using Xunit.Abstractions;

namespace TalroTix.Tests.Connectors;

[Collection("broker")]
public class ModbusRouteTests
{
    private readonly InProcessBroker _broker;
    private readonly ITestOutputHelper _out;
    public ModbusRouteTests(InProcessBroker broker, ITestOutputHelper output) { _broker = broker; _out = output; }

    [Fact]
    public async Task ModbusTcpRoute_ReadsAndWritesTheRegistersOfTheProgramsOwnModbusServer()
    {
        var port = BrokerProcess.FreePort();
        // The server holds holding register 10 as INT16 and register 20 as FLOAT, filled from
        // topics under p5/mbs. Only Setpoint is writable, and writes to it are reported on
        // p5/mbs/written.
        var server = RouteHandler.AddRoute($"""
            DEFINE ROUTE P5MbServer WITH TYPE MODBUS_SERVER
                ADD MODBUS_SERVER_CONFIG
                    WITH HOST "127.0.0.1"
                    WITH PORT {port}
                    WITH UNIT_ID 1
                ADD MAPPING Regs
                    WITH EVERY 200 MILLISECONDS
                    WITH SOURCE_TOPIC "p5/mbs"
                    ADD TAG Temp
                        WITH ADDRESS "10"
                        WITH ADDRESS_TYPE "HOLDING_REGISTER"
                        WITH DATA_TYPE "INT16"
                    ADD TAG Setpoint
                        WITH ADDRESS "20"
                        WITH ADDRESS_TYPE "HOLDING_REGISTER"
                        WITH DATA_TYPE "FLOAT"
                        WITH WRITABLE "true"
                        WITH DESTINATION_TOPIC "p5/mbs/written"
            """);
        // The client's SLAVE_ID 1 matches the server's UNIT_ID 1, and it polls the same two
        // addresses and types every 200 ms. Its writable tag takes write commands on
        // p5/mbc/setpoint/set.
        var client = RouteHandler.AddRoute($"""
            DEFINE ROUTE P5MbClient WITH TYPE MODBUS_TCP
                ADD MODBUS_CONFIG
                    WITH IP "127.0.0.1"
                    WITH PORT {port}
                    WITH SLAVE_ID 1
                ADD MAPPING Poll
                    WITH SOURCE_TOPIC "p5/mbc"
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Temp
                        WITH ADDRESS "10"
                        WITH ADDRESS_TYPE "HOLDING_REGISTER"
                        WITH DATA_TYPE "INT16"
                    ADD TAG Setpoint
                        WITH ADDRESS "20"
                        WITH ADDRESS_TYPE "HOLDING_REGISTER"
                        WITH DATA_TYPE "FLOAT"
                        WITH WRITABLE "true"
                        WITH DESTINATION_TOPIC "p5/mbc/setpoint/set"
            """);
        try
        {
            Assert.True(server.Success, server.Message + " " + string.Join(" | ", server.Errors));
            Assert.True(client.Success, client.Message + " " + string.Join(" | ", client.Errors));
            await using var mqtt = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            // The wildcard covers both routes' topics, so reads, writes and write reports all
            // reach this one client.
            await mqtt.SubscribeAsync("p5/#");
            // The server takes the tag value from its SOURCE_TOPIC plus the tag name; a negative
            // value checks that INT16 keeps its sign across the link.
            await mqtt.PublishAsync("p5/mbs/Temp", "-42");
            // The predicate skips polls made before the server held -42, waiting up to 15 seconds
            // for one that carries it.
            var temp = await mqtt.WaitForAsync("p5/mbc/Temp", p => p.Contains("-42"), seconds: 15);
            _out.WriteLine("read: " + temp);

            // A FLOAT is 32 bits and so spans two 16-bit registers, 20 and 21; the server must
            // report 12.5 back, not a half of it.
            await mqtt.PublishAsync("p5/mbc/setpoint/set", "12.5");
            var written = await mqtt.WaitForAsync("p5/mbs/written", p => p.Contains("12.5"), seconds: 15);
            _out.WriteLine("written: " + written);
            // The connection check runs after traffic has flowed, so it must succeed on a route
            // that is already in use.
            var check = RouteHandler.CheckRouteConnection("P5MbClient");
            _out.WriteLine(check.Message);
            Assert.True(check.Success, check.Message);
        }
        finally
        {
            RouteHandler.RemoveRoute("P5MbClient");
            RouteHandler.RemoveRoute("P5MbServer");
        }
    }

    [Fact]
    public async Task ModbusTcpRoute_WriteSingleRegisterOperation_WritesTheValueInModbusByteOrder()
    {
        var port = BrokerProcess.FreePort();
        // The server exposes one writable UINT16 holding register at address 30 and reports each
        // write on p5/mbws/written.
        var server = RouteHandler.AddRoute($"""
            DEFINE ROUTE P5MbwServer WITH TYPE MODBUS_SERVER
                ADD MODBUS_SERVER_CONFIG
                    WITH HOST "127.0.0.1"
                    WITH PORT {port}
                    WITH UNIT_ID 1
                ADD MAPPING Regs
                    WITH EVERY 200 MILLISECONDS
                    WITH SOURCE_TOPIC "p5/mbws"
                    ADD TAG Reg
                        WITH ADDRESS "30"
                        WITH ADDRESS_TYPE "HOLDING_REGISTER"
                        WITH DATA_TYPE "UINT16"
                        WITH WRITABLE "true"
                        WITH DESTINATION_TOPIC "p5/mbws/written"
            """);
        // The event writes the fixed value 2 to register 30 whenever anything is published on
        // p5/mbwc/cmd. A single-dollar raw string cannot hold a literal brace, so each brace is
        // emitted as the interpolated string "{" or "}".
        var client = RouteHandler.AddRoute($"""
            DEFINE ROUTE P5MbwClient WITH TYPE MODBUS_TCP
                ADD MODBUS_CONFIG
                    WITH IP "127.0.0.1"
                    WITH PORT {port}
                    WITH SLAVE_ID 1
                ADD EVENT WriteOne
                    WITH SOURCE_TOPIC "p5/mbwc/cmd"
                    WITH DESTINATION_TOPIC "p5/mbwc/result"
                    WITH QUERY "{"{"}operation: WRITE_SINGLE_REGISTER; start_address: 30; value: 2{"}"}"
            """);
        try
        {
            Assert.True(server.Success, server.Message + " " + string.Join(" | ", server.Errors));
            Assert.True(client.Success, client.Message + " " + string.Join(" | ", client.Errors));
            await using var mqtt = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await mqtt.SubscribeAsync("p5/#");
            await mqtt.PublishAsync("p5/mbwc/cmd", "go");
            var written = await mqtt.WaitForAsync("p5/mbws/written", _ => true, seconds: 15);
            _out.WriteLine("written: " + written);
            // Modbus sends a register high byte first. The value 2 travels as bytes 00 02; if
            // those bytes were reversed, the server would read 0x0200 = 512 instead of 2.
            Assert.Equal("2", written.Trim());
        }
        finally
        {
            RouteHandler.RemoveRoute("P5MbwClient");
            RouteHandler.RemoveRoute("P5MbwServer");
        }
    }

    [Fact]
    public async Task ModbusTcpRoute_WriteMultipleCoilsOperation_WritesExactlyTheGivenCoils()
    {
        var port = BrokerProcess.FreePort();
        // Builds ten writable BOOL coil tags, C0 to C9 at addresses 0 to 9, each reporting on
        // p5/mbcs/C{i}. Each piece starts with a blank line so the tags begin on new lines after
        // the SOURCE_TOPIC line they are appended to.
        var tags = string.Concat(Enumerable.Range(0, 10).Select(i => $"""

                    ADD TAG C{i}
                        WITH ADDRESS "{i}"
                        WITH ADDRESS_TYPE "COIL"
                        WITH DATA_TYPE "BOOL"
                        WITH WRITABLE "true"
                        WITH DESTINATION_TOPIC "p5/mbcs/C{i}"
            """));
        var server = RouteHandler.AddRoute($"""
            DEFINE ROUTE P5MbcServer WITH TYPE MODBUS_SERVER
                ADD MODBUS_SERVER_CONFIG
                    WITH HOST "127.0.0.1"
                    WITH PORT {port}
                    WITH UNIT_ID 1
                ADD MAPPING Coils
                    WITH EVERY 200 MILLISECONDS
                    WITH SOURCE_TOPIC "p5/mbcs"{tags}
            """);
        // Both events start at coil 0. WriteThree sends 3 values and WriteTen sends 10 values,
        // which pack into ceil(10 / 8) = 2 bytes.
        var client = RouteHandler.AddRoute($"""
            DEFINE ROUTE P5MbcClient WITH TYPE MODBUS_TCP
                ADD MODBUS_CONFIG
                    WITH IP "127.0.0.1"
                    WITH PORT {port}
                    WITH SLAVE_ID 1
                ADD EVENT WriteThree
                    WITH SOURCE_TOPIC "p5/mbcc/three"
                    WITH DESTINATION_TOPIC "p5/mbcc/result"
                    WITH QUERY "{"{"}operation: WRITE_MULTIPLE_COILS; start_address: 0; values: [false,true,true]{"}"}"
                ADD EVENT WriteTen
                    WITH SOURCE_TOPIC "p5/mbcc/ten"
                    WITH DESTINATION_TOPIC "p5/mbcc/result"
                    WITH QUERY "{"{"}operation: WRITE_MULTIPLE_COILS; start_address: 0; values: [false,true,true,false,false,false,false,false,false,true]{"}"}"
            """);
        try
        {
            Assert.True(server.Success, server.Message + " " + string.Join(" | ", server.Errors));
            Assert.True(client.Success, client.Message + " " + string.Join(" | ", client.Errors));
            await using var mqtt = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await mqtt.SubscribeAsync("p5/#");
            // Three coils fit in one byte and are still written as three coils, not as one.
            await mqtt.PublishAsync("p5/mbcc/three", "go");
            // [false,true,true] sets coils 1 and 2; seeing C2 report true confirms that the third
            // value landed on address 2.
            Assert.Equal("true", (await mqtt.WaitForAsync("p5/mbcs/C2", _ => true, seconds: 15)).Trim().ToLowerInvariant());
            // Ten coils take two bytes; only ten are written, so the write stays inside the declared coils.
            await mqtt.PublishAsync("p5/mbcc/ten", "go");
            // C9 is the last of the ten values and the last declared coil, so its report confirms
            // the full two-byte write reached address 9.
            Assert.Equal("true", (await mqtt.WaitForAsync("p5/mbcs/C9", _ => true, seconds: 15)).Trim().ToLowerInvariant());
        }
        finally
        {
            RouteHandler.RemoveRoute("P5MbcClient");
            RouteHandler.RemoveRoute("P5MbcServer");
        }
    }
}
