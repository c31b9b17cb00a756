/*
 * Defines action trigger types, filter methods, a model container exposing its name, MQTT client
 * ID and fields, and the LOT placement kinds.
 */
namespace TalroTix.LOT;

public enum ActionTriggerType
{
    OnTopic,
    OnStart,
    OnConnect,
    OnDisconnect,
    OnSubscribe,
}

public enum FilterMethod
{
    Regex,
    RegexFirstMatch,
    Substring,
    Exact,
    Contains,
    NumericRange,
}

public interface IModelContainer
{
    string Name { get; set; }

    string MqttClientID { get; }

    Dictionary<string, ModelProvider.ModelField> Fields { get; }
}

public enum LotPlacement
{
    Ingress,
    Owner,
    EveryNode,
}
