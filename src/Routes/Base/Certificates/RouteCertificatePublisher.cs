using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TalroTix.Station;

namespace TalroTix.Routes.Base.Certificates;

/// <summary>
/// Publishes the certificate stores of a route that manages certificates, retained, so connected
/// API/CLI clients see them change without polling (the route's counterpart of the broker's
/// certificate summary).
/// </summary>
public static class RouteCertificatePublisher
{
    public const string PublisherClientId = TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel + "RouteCertificates";

    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    public static string TopicForRoute(string routeName) => "$SYS/Calrorel/Certificates/Routes/" + routeName;

    /// <summary>Every store of the route with its certificates, and the thumbprints the route uses now.</summary>
    public static string BuildPayload(string routeName, ICertificateManagedRoute route)
    {
        var stores = route.GetCertificateStores().Select(store => new
        {
            id = CertStoreIds.ToWire(store.Id),
            name = store.DisplayName,
            readOnly = store.ReadOnly,
            path = store.Path,
            certificates = CertificateStoreService.List(store),
        }).ToList();
        return JsonConvert.SerializeObject(new
        {
            route = routeName,
            stores,
            activeThumbprints = route.GetActiveCertificateThumbprints(),
            generatedAtUtc = DateTime.UtcNow,
        }, Formatting.None, JsonSettings);
    }

    /// <summary>Publishes the route's summary; failures are logged, never thrown to the caller.</summary>
    public static void PublishSummary(string routeName, ICertificateManagedRoute route)
    {
        try
        {
            StationRuntime.SendPublishOfTopic(TopicForRoute(routeName), BuildPayload(routeName, route), PublisherClientId, 0, true);
        }
        catch (Exception ex)
        {
            _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RouteCertificatePublisher), "PublishSummary",
                $"Failed to publish the certificates of route '{routeName}': {ex.Message}");
        }
    }
}
