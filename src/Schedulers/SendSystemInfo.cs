using System.Threading.Tasks;
using TalroTix.Station;
using Coravel.Invocable;

namespace TalroTix.Schedulers;

/// <summary>
/// Coravel invocable that publishes the broker's state ($SYS/Calrorel/*) through the station's
/// state event, which the MQTT service answers.
/// </summary>
public class SendSystemInfo : IInvocable
{
    public Task Invoke()
    {
        StationRuntime.SendMQTTState();
        Telemetry.ShutdownMarker.Current?.Touch();
        return Task.CompletedTask;
    }
}
