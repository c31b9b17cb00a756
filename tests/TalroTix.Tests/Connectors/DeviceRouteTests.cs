using TalroTix.Routes;
using Xunit;
using Xunit.Abstractions;

namespace TalroTix.Tests.Connectors;

/// <summary>
/// Routes whose device or server is not here, joined from InitializeRoute to their clients, answer -checkRouteConnection
/// with a failed probe: through the device-library stand-ins (S7.Net, OPC UA SDK, TwinCAT.Ads), the real MongoDB driver and
/// the project's own EtherNet/IP session code, all pointed at 127.0.0.1.
/// </summary>
[Collection("broker")]
public class DeviceRouteTests
{
    private readonly ITestOutputHelper _out;
    public DeviceRouteTests(Support.InProcessBroker broker, ITestOutputHelper output) { _out = output; }

    [Theory]
    [InlineData("SIEMENS_S7", "S7_CONFIG", "WITH IP \"127.0.0.1\"", "S7 connection failed")]
    [InlineData("OPCUA", "OPCUA_CONFIG", "WITH ENDPOINT_URL \"opc.tcp://127.0.0.1:4840\"", "OPC UA connection failed")]
    [InlineData("ADS", "ADS_CONFIG", "WITH TARGET_NET_ID \"127.0.0.1.1.1\"\n        WITH TARGET_IP \"127.0.0.1\"", "ADS")]
    [InlineData("MONGODB", "MONGODB_CONFIG", "WITH CONNECTION_STRING \"mongodb://127.0.0.1:1/?serverSelectionTimeoutMS=2000\"\n        WITH DATABASE \"p5\"", "Connection refused by 127.0.0.1:1")]
    [InlineData("ALLEN_BRADLEY", "ALLEN_BRADLEY_CONFIG", "WITH IP \"127.0.0.1\"\n        WITH PORT 1", "EtherNet/IP session to 127.0.0.1:1 failed")]
    public void DeviceRoute_WithoutItsDevice_FailsTheConnectionCheckWithAClearError(string type, string config, string settings, string expected)
    {
        var name = "P5Dev" + type.Replace("_", "");
        var added = RouteHandler.AddRoute($"""
            DEFINE ROUTE {name} WITH TYPE {type}
                ADD {config}
                    {settings}
            """);
        try
        {
            _out.WriteLine(added.Success + " " + added.Message + " " + string.Join(" | ", added.Errors));
            var check = RouteHandler.CheckRouteConnection(name);
            _out.WriteLine(check.Message);
            Assert.False(check.Success);
            Assert.Contains(expected, check.Message);
        }
        finally
        {
            RouteHandler.RemoveRoute(name);
        }
    }
}
