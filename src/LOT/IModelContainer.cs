namespace TalroTix.LOT;

/// <summary>
/// Anything composition may read as a model and write into (operator rule 1, DP2 2026-07-16).
/// Every sanctioned in-process model producer implements this.
/// </summary>
public interface IModelContainer
{
    /// <summary>
    /// Settable so composition can rename the container; MqttClientID is fixed.
    /// </summary>
    string Name { get; set; }
    string MqttClientID { get; }
    /// <summary>
    /// Field name to definition; writers add to this dictionary in place.
    /// </summary>
    Dictionary<string, ModelProvider.ModelField> Fields { get; }
}
