using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using TalroTix.MQTT;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TalroTix.Certificates
{
    /// <summary>
    /// Publishes the certificate + server-settings summary to the system topic so
    /// connected API/CLI clients stay in sync without polling.
    ///
    /// The summary is published with QoS 0 and retain=true.
    /// </summary>
    public static class BrokerCertificatePublisher
    {
        public const string SummaryTopic = "$SYS/Calrorel/Certificates/Summary";
        public const string PublisherClientId = TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel + "Certificates";

        /// <summary>
        /// Last wall-clock time a summary was published to the system topic.
        /// <see cref="PublishIfDue"/> uses it to rate-limit frequent triggers.
        /// </summary>
        private static DateTime _lastPublishUtc = DateTime.MinValue;

        /// <summary>
        /// The minimum interval between summaries published through <see cref="PublishIfDue"/>.
        /// </summary>
        public static readonly TimeSpan PeriodicInterval = TimeSpan.FromMinutes(5);

        /// <summary>Last known state of the certificate storage path (null until first published).</summary>
        private static bool? _lastPathOk;

        /// <summary>
        /// Guards _lastPathOk and _lastPublishUtc, which request handlers and periodic triggers can
        /// reach from different threads.
        /// </summary>
        private static readonly object Gate = new object();

        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Include
        };

        /// <summary>
        /// Builds the certificate/settings summary: storage availability, counts per
        /// certificate status, server and Root CA details and an overall status.
        /// </summary>
        public static object BuildSummary(DateTime? nowUtc = null)
        {
            var now = nowUtc ?? DateTime.UtcNow;
            var threshold = BrokerCertificateStore.ThresholdDays;

            var storage = BrokerCertificateStore.CheckPath(null);
            int valid = 0, expiring = 0, expired = 0, notYetValid = 0, unreadable = 0, total = 0;
            if (storage.Ok)
            {
                // Only entries of kind "certificate" are counted. Any status the switch does not
                // name counts as unreadable.
                foreach (var info in BrokerCertificateStore.List(storage.Path, threshold, false).Where(i => i.Kind == "certificate"))
                {
                    total++;
                    switch (info.Status)
                    {
                        case "valid": valid++; break;
                        case "expiring": expiring++; break;
                        case "expired": expired++; break;
                        case "notYetValid": notYetValid++; break;
                        default: unreadable++; break;
                    }
                }
            }

            var server = BrokerCertificateStore.ReadServerCertificate();
            var root = BrokerCertificateStore.ReadRootCa();
            var serverStatus = server == null ? null : CertificateFileInspector.ComputeStatus(
                server.NotBefore.ToUniversalTime(), server.NotAfter.ToUniversalTime(), threshold, now);
            var rootStatus = root == null ? null : CertificateFileInspector.ComputeStatus(
                root.NotBefore.ToUniversalTime(), root.NotAfter.ToUniversalTime(), threshold, now);

            // The server and Root CA certificates add to the expired and expiring totals, so an
            // expired server certificate alone makes the overall status "expired".
            var expiredCount = expired + new[] { serverStatus, rootStatus }.Count(s => s == "expired");
            var expiringCount = expiring + new[] { serverStatus, rootStatus }.Count(s => s == "expiring");
            // Expired outranks expiring. "ok" ignores notYetValid and unreadable files.
            var overall = expiredCount > 0 ? "expired" : expiringCount > 0 ? "expiring" : "ok";

            return new
            {
                storageOk = storage.Ok,
                storageError = storage.Ok ? null : "Certificate storage path is unavailable.",
                expiryThresholdDays = threshold,
                certificateCount = total,
                valid,
                expiring,
                expired,
                notYetValid,
                unreadableFiles = unreadable,
                serverCertificate = Fill(server, threshold, now),
                rootCA = Fill(root, threshold, now),
                summary = new { expiringCount, expiredCount, attentionNeeded = expiringCount + expiredCount },
                overallStatus = overall,
                generatedAtUtc = now
            };
        }

        private static object Fill(X509Certificate2 cert, int threshold, DateTime now)
        {
            if (cert == null) return null;
            var info = new CertificateFileInfo();
            CertificateFileInspector.Fill(info, cert, threshold, now);
            return new
            {
                commonName = info.CommonName,
                notAfter = info.NotAfter,
                status = info.Status,
                daysUntilExpiry = info.DaysUntilExpiry
            };
        }

        /// <summary>The current summary as the compact JSON published by <see cref="Publish"/>.</summary>
        public static string BuildPayload(DateTime? nowUtc = null)
        {
            return JsonConvert.SerializeObject(BuildSummary(nowUtc), Formatting.None, JsonSettings);
        }

        /// <summary>
        /// Publishes the summary (QoS 0, retain) to <see cref="SummaryTopic"/>. It must never
        /// throw into a request handler — failures are caught and logged.
        /// </summary>
        public static void Publish()
        {
            try
            {
                // The payload is built before the state is recorded, so an exception while
                // building leaves the path state and timestamp unchanged and the next check
                // retries.
                var payload = BuildPayload();
                lock (Gate)
                {
                    // The path is checked again here rather than taken from the caller, so the
                    // recorded state matches what the summary reflects.
                    _lastPathOk = BrokerCertificateStore.CheckPath(null).Ok; // cheap — no certificate I/O
                }
                lock (Gate)
                {
                    _lastPublishUtc = DateTime.UtcNow;
                }
                // Retained at QoS 0, so a client that subscribes later gets the latest summary at
                // once.
                StationRuntime.SendPublishOfTopic(SummaryTopic, payload, PublisherClientId, 0, true);
            }
            catch (Exception ex)
            {
                // Fire-and-forget logging keeps publish failures from reaching request handlers.
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(BrokerCertificatePublisher), "Publish",
                    $"Failed to publish certificate summary: {ex.Message}");
            }
        }

        /// <summary>
        /// Publishes when the certificate storage path's availability changed since the
        /// last published summary.
        /// </summary>
        public static void PublishIfPathStateChanged(bool pathOk)
        {
            lock (Gate)
            {
                // The first call always publishes, because _lastPathOk starts as null.
                if (_lastPathOk == pathOk) return;
            }
            Publish();
        }

        /// <summary>
        /// Publishes at most once per <see cref="PeriodicInterval"/>.
        /// </summary>
        public static void PublishIfDue()
        {
            lock (Gate)
            {
                if (DateTime.UtcNow - _lastPublishUtc < PeriodicInterval) return;
                // The timestamp is claimed inside the lock before publishing, so concurrent
                // callers cannot both pass the interval check.
                _lastPublishUtc = DateTime.UtcNow;
            }
            Publish();
        }
    }
}
