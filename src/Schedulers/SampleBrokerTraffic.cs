/*
 * Coravel job that asks the MQTT service to sample connection traffic, skipping the run when
 * GetMqttService returns null.
 */
using System.Threading.Tasks;
using TalroTix.MQTT;
using Coravel.Invocable;

namespace TalroTix.Schedulers;

public class SampleBrokerTraffic : IInvocable
{
    public async Task Invoke()
    {
        var svc = MQTTServiceStartup.GetMqttService();
        if (svc != null) await svc.SampleConnectionTrafficAsync();
    }
}
