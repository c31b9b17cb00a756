using System.Threading.Tasks;
using TalroTix.Station;
using Coravel.Invocable;

namespace TalroTix.Schedulers;

/// <summary>
/// Coravel invocable that publishes the broker's global statistics; the MQTT service does the work
/// through the station's global-stats event.
/// </summary>
public class StoreBrokerStats : IInvocable
{
    public Task Invoke()
    {
        StationRuntime.SendMQTTGlobalStats();
        return Task.CompletedTask;
    }
}
