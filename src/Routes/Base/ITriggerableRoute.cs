/*
 * A route fired with a topic, its payload and a mapping name.
 */
namespace TalroTix.Routes.Base;

public interface ITriggerableRoute
{
    Task TriggerAsync(string topic, string payload, string mappingName);
}
