using System.Threading.Tasks;
using TalroTix.Station;
using Coravel.Invocable;

namespace TalroTix.Schedulers;

/// <summary>
/// Coravel invocable that refreshes the machine's TCP/UDP view: each snapshot kind runs before its
/// "new" kind, which reports what the snapshot found that the previous one did not.
/// </summary>
public class CheckHealthOfComms : IInvocable
{
    public Task Invoke()
    {
        // Without the station device (before start-up prepared it) there is nothing to read.
        if (StationRuntime.Device == null)
            return Task.CompletedTask;

        StationRuntime.SendCOMMHealthCheck(StationRuntime.CommHealthObj.TcpListeners);
        StationRuntime.SendCOMMHealthCheck(StationRuntime.CommHealthObj.TcpNewListeners);
        StationRuntime.SendCOMMHealthCheck(StationRuntime.CommHealthObj.UdpListeners);
        StationRuntime.SendCOMMHealthCheck(StationRuntime.CommHealthObj.UdpNewListeners);
        StationRuntime.SendCOMMHealthCheck(StationRuntime.CommHealthObj.TcpActiveConns);
        StationRuntime.SendCOMMHealthCheck(StationRuntime.CommHealthObj.TcpNewActiveConnections);
        StationRuntime.SendCOMMHealthCheck(StationRuntime.CommHealthObj.UdpActiveConns);
        return Task.CompletedTask;
    }
}
