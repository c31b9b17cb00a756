using System;
using System.Text.Json;
using TalroTix.Station;
using MQTTnet;
using MQTTnet.Protocol;

namespace TalroTix.Helpers;

/// <summary>
/// MQTT client ids of the broker's own internal clients (its publishers, the peer mesh, the
/// cluster-topic writer, the MCP helpers and the component publishers), and the only place that
/// classifies a client as broker-internal. Every id containing <see cref="InternalSentinel"/>, the
/// fixed ids below and the ids starting with <see cref="ModelClientPrefix"/> or
/// <see cref="ActionClientPrefix"/> are internal.
/// </summary>
public static class BrokerMqttClientIds
{
    public const string ActionClientPrefix = "AC_";
    public const string ModelClientPrefix = "ModelClient_";

    public const string ProcessPublisher = "HelgaTorvinProcess";
    public const string InternalSentinel = "HelgaTorvin";
    public const string McpHost = "McpServerHost";
    public const string McpTools = "McpServerTools";
    public const string McpClientRoute = "McpClientRoute";
    public const string ClusterTopics = "ClusterSysTopics";
    public const string PeerMesh = "HelgaTorvinPeer";
    public const string PeerReliable = "HelgaTorvinFwd";
    public const string RouteDefinitions = "RouteDefinitionPublisher";
    public const string ThingPublisher = "ThingPublisher";

    /// <summary>True for the peer bridge's own two ids (MQTT-mesh and reliable-HTTP copies).</summary>
    public static bool IsPeerCopy(string clientId)
    {
        // These are exact ordinal matches. Other sentinel-containing ids are internal but are not
        // peer copies.
        return string.Equals(clientId, PeerMesh, StringComparison.Ordinal)
               || string.Equals(clientId, PeerReliable, StringComparison.Ordinal);
    }

    /// <summary>True for all broker-internal client ids, plus their prefixed forms.</summary>
    public static bool IsBrokerInternal(string clientId)
    {
        if (string.IsNullOrEmpty(clientId))
            return false;

        // This is a substring match anywhere in the id, so the peer, process and entity-retract
        // ids are all covered by this one check, and so is any client id that merely contains the
        // sentinel.
        if (clientId.Contains(InternalSentinel, StringComparison.Ordinal))
            return true;

        // These are exact, case-sensitive matches. An id that only begins with one of these names
        // is not internal unless a later check matches it.
        if (clientId == McpHost || clientId == McpTools
                                || clientId == McpClientRoute || clientId == ClusterTopics || clientId == RouteDefinitions || clientId == ThingPublisher)
            return true;

        if (clientId.StartsWith(ModelClientPrefix, StringComparison.Ordinal))
            return true;

        return clientId.StartsWith(ActionClientPrefix, StringComparison.Ordinal);
    }
}

/// <summary>
/// The $SYS retain-delete for live entities (routes and things) removed from the stores: publishes
/// an empty retained message on the entity's $SYS topic.
/// Noop when the topic was never retained.
///
/// One persistent internal client: a per-call id would leak a session per deletion.
/// </summary>
public static class EntitySysTopics
{
    private const string ClientId = "HelgaTorvinEntityRetract";

    /// <summary>Directory kind of things.</summary>
    public const string Things = "Things";

    /// <summary>
    /// Kind and name are inserted as they are. A name containing '/' adds topic levels, and '+' or
    /// '#' would make the topic an invalid publish target.
    /// </summary>
    public static string Topic(string kind, string name) => $"$SYS/Calrorel/{kind}/{name}";

    public static void Retract(string kind, string name)
    {
        // Blank names are skipped, so the retract can never target the kind-level topic itself.
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            // An empty retained payload is the MQTT way to delete a retained message. QoS 1 is
            // used for delivery.
            StationRuntime.SendPublishOfTopic(Topic(kind, name), string.Empty, ClientId, 1, retain: true);
        }
        catch (Exception ex)
        {
            try
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(EntitySysTopics),
                    $"Retract failed for {kind} '{name}': {ex.Message}",
                    "Kind: {Kind}, Name: {Name}", kind, name);
            }
            catch
            {
                // A retained-topic tidy-up never fails its caller.
            }
        }
    }
}
