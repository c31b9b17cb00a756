using TalroTix.LOT;
using TalroTix.Routes.OT;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// Discovery for Modbus TCP drafts. Browsing Modbus register ranges is not built into this broker
/// (see <see cref="ConnectorBrowsers"/>); a probe reports the endpoint in this form.
/// </summary>
internal class ModbusConnectorBrowser
{
    /// <summary>"host:port, unit N" of a Modbus TCP draft, with the host shown by its reference when it has one.</summary>
    public static string EndpointOf(RouteProvider draft, ModbusConfig config)
    {
        var host = DiscoveryEndpoint.Describe(draft) ?? $"{config.IP}:{config.Port}";
        return $"{host}, unit {config.SlaveId}";
    }
}
