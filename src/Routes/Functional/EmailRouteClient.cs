/*
 * Sends HTML email over SMTP for named events and can publish a JSON success message to a topic
 * afterwards. Events are registered through AddEvent, and BuildEvent can create them from a route
 * mapping. They run through ExecuteEventAsync, which is reached from TriggerAsync, from Store, or
 * from the timers that StartAsync creates for scheduled events. Each run takes subject, recipient
 * and body from the event's EmailConfig or from its JSON query, fills placeholders from the
 * payload and hands the mail to SendEmailAsync. Outcomes are recorded in Status, and the SMTP
 * connection data comes from one EmailConfig, which GetEmailConfig can build.
 */
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Mail;
using System.Net;

namespace TalroTix.Routes.Functional
{
    /// <summary>
    /// SMTP connection data shared by every send of one route. Its Port and UseTls defaults match
    /// the fallbacks that GetEmailConfig uses when PORT or USE_TLS is absent.
    /// </summary>
    public class EmailConfig
    {
        public string Host { get; set; } = null!;
        public int Port { get; set; } = 587;
        /// <summary>
        /// Used both as the SMTP login and as the From address, so it must parse as a mail address
        /// or MailAddress throws when a mail is built. Store also uses it as the recipient when no
        /// event is registered.
        /// </summary>
        public string Username { get; set; } = null!;
        public string Password { get; set; } = null!;
        public bool UseTls { get; set; } = true;
    }
    public class EmailRouteClient : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        private readonly EmailConfig _config;
        /// <summary>
        /// Events keyed by name. AddEvent overwrites an existing entry with the same name, and
        /// every lookup in this class goes through this key.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        /// <summary>
        /// Timers exist only for scheduled events with a valid interval and only while the route
        /// runs. StopAsync disposes and clears all of them, and RemoveEvent disposes the timer of a
        /// removed event.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Timer> _scheduledTimers = new();
        /// <summary>
        /// Makes StartAsync and StopAsync idempotent, so a second call of either one returns
        /// without touching timers or Status.
        /// </summary>
        private bool _isRunning = false;

        public string Name { get; }
        public RouteStatus Status { get; } = new RouteStatus(20);

        public EmailRouteClient(EmailConfig config, string name)
        {
            _config = config;
            Name = name;
        }
        /// <summary>
        /// Runs the mapping only when it is registered, using parameters built from the payload and
        /// topic. An unknown mapping is logged as a warning and not thrown, unlike a direct
        /// ExecuteEventAsync call with an unknown name.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            if (_events.TryGetValue(mappingName, out var dbEvent))
            {
                var parameters = ParameterReplacer.CreateStandardParameters(payload, topic);
                await ExecuteEventAsync(mappingName, parameters);
            }
            else
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "EmailRouteClient", "TriggerAsync", $"Mapping '{mappingName}' not found in route '{Name}'");
            }
        }
        /// <summary>
        /// Blocks on the send, so any failure surfaces synchronously, wrapped in an
        /// AggregateException by Wait.
        /// </summary>
        public void Store(string targetName, string payload, Dictionary<string, TalroTix.LOT.ModelProvider.ModelField>? fields = null)
        {
            // With several events registered, whichever one the dictionary enumerates first
            // handles the store. targetName and fields do not influence which event is chosen.
            var @event = _events.Values.FirstOrDefault();
            if (@event != null)
            {
                var parameters = new Dictionary<string, object?>
                {
                    ["payload"] = payload,
                    ["value"] = payload
                };
                ExecuteEventAsync(@event.Name, parameters).Wait();
                return;
            }

            // Fallback when no event is registered: the payload travels in the TemplatePath slot
            // and is passed directly to SendEmail as the HTML body, addressed to the configured
            // Username.
            var config = new EmailEventConfig
            {
                Subject = "Data from Calrorel",
                Recipient = _config.Username,
                TemplatePath = payload
            };
            SendEmail(config.Recipient, config.Subject, config.TemplatePath, config.EmbeddedResources).Wait();
        }
        /// <summary>
        /// The returned task is already complete because Store has finished sending, or thrown,
        /// before it returns.
        /// </summary>
        public Task StoreAsync(string targetName, string payload, Dictionary<string, TalroTix.LOT.ModelProvider.ModelField>? fields = null)
        {
            Store(targetName, payload, fields);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Core send path. It builds the mail config, fills placeholders, validates the recipient,
        /// sends, records success and optionally publishes a result. An unknown event name throws
        /// before the try block, so it is neither recorded in Status nor logged here.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object?>? parameters = null)
        {
            if (!_events.TryGetValue(eventName, out var dbEvent))
            {
                throw new Exception($"Event '{eventName}' not found in Email route '{Name}'");
            }

            try
            {
                // "payload" wins over "value". Scheduled runs pass null parameters, so they always
                // send with the payload "{}".
                var payload = parameters?.GetValueOrDefault("payload")?.ToString()
                                ?? parameters?.GetValueOrDefault("value")?.ToString()
                                ?? "{}";

                // Handle EmailConfig - either from DatabaseEvent or parse from JSON query
                EmailEventConfig emailConfig;

                // An event with an EmailConfig ignores its Query entirely. Only events without one
                // fall back to parsing the JSON query.
                if (dbEvent.EmailConfig != null)
                {
                    // Clone the config to avoid modifying the shared instance
                    emailConfig = new EmailEventConfig
                    {
                        TemplatePath = dbEvent.EmailConfig.TemplatePath,
                        Subject = dbEvent.EmailConfig.Subject,
                        Recipient = dbEvent.EmailConfig.Recipient,
                        EmbeddedResources = new List<string>(dbEvent.EmailConfig.EmbeddedResources ?? new List<string>())
                    };
                }
                else
                {
                    emailConfig = ParseEmailEventQuery(dbEvent.Query, payload);
                }

                // Replace parameters in email config fields (in case they have placeholders)
                var standardParams = new Dictionary<string, object?>
                {
                    ["payload"] = payload,
                    ["value"] = payload,
                    ["value.json"] = payload,
                    ["payload.json"] = payload
                };

                // When the config came from ParseEmailEventQuery, these fields are replaced a
                // second time with the same parameters.
                emailConfig.Subject = ParameterReplacer.ReplaceParameters(emailConfig.Subject, standardParams, false, false);
                emailConfig.Recipient = ParameterReplacer.ReplaceParameters(emailConfig.Recipient, standardParams, false, false);

                // Handle template path and payload placeholders
                string htmlBody;
                // A TemplatePath that is set but points to no existing file is ignored silently,
                // and the payload becomes the body.
                if (!string.IsNullOrEmpty(emailConfig.TemplatePath) && File.Exists(emailConfig.TemplatePath))
                {
                    // Load template file and replace placeholders (including {value}, {value.json}, etc.)
                    var templateContent = File.ReadAllText(emailConfig.TemplatePath);
                    htmlBody = ReplacePlaceholders(templateContent, payload);
                }
                else
                {
                    // No template file - payload is the HTML body
                    htmlBody = payload;
                }

                // Validate that we have a recipient
                if (string.IsNullOrWhiteSpace(emailConfig.Recipient))
                {
                    // Checked after the placeholders are filled, so a recipient made only of a
                    // placeholder that resolves to blank also fails here.
                    throw new Exception($"Event '{eventName}' has no RECIPIENT");
                }

                await SendEmailAsync(emailConfig.Recipient, emailConfig.Subject, htmlBody, emailConfig.EmbeddedResources);

                // Success is recorded before publishing. A failed publish is only logged inside
                // PublishToTopic and does not turn this run into an error.
                Status.RecordSuccess();

                // Publish success to destination topic
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var sourceTopic = parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "";
                    // The destination is derived from the event's source and destination patterns
                    // and the incoming "source_topic" parameter, which is empty when the caller
                    // did not supply it.
                    var destinationTopic = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, sourceTopic);
                    var result = new
                    {
                        success = true,
                        eventName = eventName,
                        recipient = emailConfig.Recipient,
                        subject = emailConfig.Subject,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    };

                    var resultJson = JsonConvert.SerializeObject(result);
                    await PublishToTopic(destinationTopic, resultJson);
                }
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "EmailRouteClient", "ExecuteEventAsync", $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                // Rethrown after recording, so callers see the failure. The scheduled timer
                // callback swallows it to keep its schedule running.
                throw;
            }
        }
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            // The timer is disposed only when the event was actually registered. Removing an
            // unknown name changes nothing.
            if (_events.Remove(eventName) && _scheduledTimers.TryRemove(eventName, out var timer))
            {
                timer?.Dispose();
            }
        }
        /// <summary>
        /// Timers are set up only for the events registered at this moment. An event added while
        /// the route runs gets no timer until StopAsync and StartAsync run again.
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning)
                return;

            _isRunning = true;
            Status.RecordConnected();

            // Setup scheduled events
            foreach (var kvp in _events)
            {
                var eventName = kvp.Key;
                var dbEvent = kvp.Value;

                if (dbEvent.Type == EventType.Scheduled && !string.IsNullOrEmpty(dbEvent.Schedule))
                {
                    // An unparsable schedule, or one that yields zero or a negative value, creates
                    // no timer, and the event then runs only when called directly.
                    var intervalSeconds = ParseScheduleToSeconds(dbEvent.Schedule!);
                    if (intervalSeconds > 0)
                    {
                        // A zero due time fires the first run immediately at start, then repeats
                        // every interval. For example, "5 minutes" fires at once and then every
                        // 300 seconds.
                        var timer = new System.Threading.Timer(async _ =>
                            {
                                try
                                {
                                    await ExecuteEventAsync(eventName, null);
                                }
                                catch
                                {
                                    // Failures are recorded by ExecuteEventAsync; keep the schedule running
                                }
                            },
                            null,
                            TimeSpan.Zero,
                            TimeSpan.FromSeconds(intervalSeconds));
                        // Stored by event name so that RemoveEvent and StopAsync can dispose this
                        // timer later.
                        _scheduledTimers[eventName] = timer;
                    }
                }
            }

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "EmailRouteClient", "StartAsync", $"Started event-based Email route '{Name}'");
        }
        public async Task StopAsync()
        {
            if (!_isRunning)
                return;

            _isRunning = false;
            Status.RecordDisconnected();

            foreach (var timer in _scheduledTimers.Values)
            {
                timer?.Dispose();
            }
            _scheduledTimers.Clear();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "EmailRouteClient", "StopAsync", $"Stopped event-based Email route '{Name}'");
        }
        /// <summary>
        /// Reads the keys template_path, subject, to and embedded_resources from the query JSON.
        /// Missing keys leave their fields null, and embedded_resources counts only when it is a
        /// JSON array.
        /// </summary>
        private EmailEventConfig ParseEmailEventQuery(string query, string payload)
        {
            try
            {
                var json = query;
                // Queries that start with the CLEAN: prefix are first converted to regular JSON by
                // ParameterReplacer before parsing.
                if (query.StartsWith("CLEAN:"))
                {
                    json = ParameterReplacer.ConvertCleanJsonToProperJson(query);
                }
                // A query of "null" deserializes to null, and the resulting NullReferenceException
                // is wrapped by the catch below like any parse error.
                var queryObj = JsonConvert.DeserializeObject<JObject>(json);
                var config = new EmailEventConfig
                {
                    TemplatePath = queryObj.GetValue("template_path")?.ToString(),
                    Subject = queryObj.GetValue("subject")?.ToString(),
                    Recipient = queryObj.GetValue("to")?.ToString(),
                    EmbeddedResources = new List<string>()
                };
                // Parse embedded resources
                if (queryObj.ContainsKey("embedded_resources"))
                {
                    var resources = queryObj["embedded_resources"] as JArray;
                    if (resources != null)
                    {
                        foreach (var resource in resources)
                        {
                            // Each array element is stored through ToString, so non-string entries
                            // become their JSON text rather than being rejected.
                            config.EmbeddedResources.Add(resource.ToString());
                        }
                    }
                }
                // Replace parameters
                var standardParams = new Dictionary<string, object?>
                {
                    ["payload"] = payload,
                    ["value"] = payload,
                    ["value.json"] = payload,
                    ["payload.json"] = payload
                };

                config.Subject = ParameterReplacer.ReplaceParameters(config.Subject, standardParams, false, false);
                config.Recipient = ParameterReplacer.ReplaceParameters(config.Recipient, standardParams, false, false);

                // The template path stays a path: ExecuteEventAsync loads and fills the template.
                return config;
            }
            catch (Exception ex)
            {
                // Only the inner message is kept, so JSON and replacement errors all surface as a
                // single generic exception.
                throw new Exception($"Failed to parse email event query: {ex.Message}");
            }
        }

        /// <summary>
        /// Fills template placeholders from a JSON payload in two passes: ParameterReplacer handles
        /// the named parameters, then a regex resolves remaining {value...} tokens directly against
        /// the parsed JSON object.
        /// </summary>
        private string ReplacePlaceholders(string template, string json)
        {
            // An empty or null template yields an empty body even when a payload exists.
            if (string.IsNullOrEmpty(template))
                return string.Empty;

            var result = template;
            try
            {
                // First, replace parameters using the ParameterReplacer with support for value.json.x patterns
                var parameters = new Dictionary<string, object?>
                {
                    ["value.json"] = json,  // This will be used for value.json.x patterns
                    ["payload.json"] = json,
                    ["payload"] = json,
                    ["value"] = json
                };

                result = ParameterReplacer.ReplaceParameters(template, parameters, escapeSqlQuotes: false);

                // Also handle direct {value.json.xxx} patterns that weren't converted by parameter replacer
                // This handles cases where the template directly contains {value.json.xxx} syntax
                var parsed = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                // Matches tokens such as {value} or {value.json.city}. {value} becomes the raw
                // JSON, and a dotted path is looked up key by key. For example, with the payload
                // {"city":"Oslo"}, {value.json.city} becomes Oslo.
                result = System.Text.RegularExpressions.Regex.Replace(result, @"\{(value(?:\.json(?:\.[^{}]+)*)?)\}", match =>
                {
                    var path = match.Groups[1].Value;
                    if(path == "value")
                        return json;

                    var keys = path.Replace("value.json.", "").Split('.');

                    object? value = parsed;
                    foreach (var key in keys)
                    {
                        // Each step must find a Dictionary<string, object> holding the key,
                        // otherwise the whole token becomes an empty string, so an unknown key
                        // produces blank text.
                        if (value is Dictionary<string, object> dict && dict.TryGetValue(key, out var next))
                            value = next;
                        else
                            return string.Empty;
                    }
                    return value?.ToString() ?? string.Empty;
                });

                return result;
            }
            catch
            {
                // A payload that is no JSON object keeps the replacements made before parsing
                return result;
            }
        }
        /// <summary>
        /// Derived classes can override this to replace SMTP delivery. ExecuteEventAsync sends
        /// through it, while Store calls SendEmail directly.
        /// </summary>
        protected virtual Task SendEmailAsync(string to, string subject, string htmlBody, List<string> embeddedResources)
        {
            return SendEmail(to, subject, htmlBody, embeddedResources);
        }
        private async Task SendEmail(string to, string subject, string htmlBody, List<string> embeddedResources)
        {
            // A fresh SmtpClient is created per mail and disposed when the method ends. TLS and
            // credentials come from the shared route config.
            using var client = new SmtpClient(_config.Host, _config.Port)
            {
                EnableSsl = _config.UseTls,
                Credentials = new NetworkCredential(_config.Username, _config.Password)
            };

            var mailMessage = new MailMessage
            {
                From = new MailAddress(_config.Username),
                Subject = subject,
                IsBodyHtml = true
            };

            // The recipient string goes to MailAddressCollection.Add, so it can hold several
            // comma-separated addresses.
            mailMessage.To.Add(to);

            // Create alternate view for HTML content
            var alternateView = AlternateView.CreateAlternateViewFromString(htmlBody, System.Text.Encoding.UTF8, "text/html");

            // Add embedded resources
            foreach (var resourcePath in embeddedResources)
            {
                // Missing resource files are skipped silently, and the mail is still sent without
                // them.
                if (File.Exists(resourcePath))
                {
                    // The Content-ID is the file name without its extension, so a template refers
                    // to logo.png as cid:logo. Two files with the same base name get the same ID.
                    var contentId = Path.GetFileNameWithoutExtension(resourcePath);
                    var mimeType = GetMimeType(resourcePath);

                    var linkedResource = new LinkedResource(resourcePath, mimeType)
                    {
                        ContentId = contentId,
                        ContentType = { Name = Path.GetFileName(resourcePath), MediaType = mimeType }
                    };

                    alternateView.LinkedResources.Add(linkedResource);
                }
            }

            mailMessage.AlternateViews.Add(alternateView);
            await client.SendMailAsync(mailMessage);
        }
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                // Publishing errors are logged and never thrown, so a failed publish cannot undo a
                // mail that has already been sent.
                StationRuntime.SendPublishOfTopic(topic, payload, "EmailRouteClient");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "EmailRouteClient", "PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts exactly a number followed by a unit, for example "2 hours" = 7200 or "1 day" =
        /// 86400. Other shapes, non-integers or unknown units return 0.
        /// </summary>
        private int ParseScheduleToSeconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule))
                return 0;

            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return 0;

            if (!int.TryParse(parts[0], out int value))
                return 0;

            return parts[1].ToLowerInvariant() switch
            {
                "second" or "seconds" => value,
                "minute" or "minutes" => value * 60,
                "hour" or "hours" => value * 3600,
                "days" or "day" => value * (24*3600),
                _ => 0
            };
        }

        /// <summary>
        /// Only common image extensions get a specific MIME type. Anything else is attached as
        /// application/octet-stream.
        /// </summary>
        private string GetMimeType(string filePath)
        {
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            return extension switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".svg" => "image/svg+xml",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// Converts a route mapping into a DatabaseEvent. Setting EVERY makes it scheduled, and any
        /// of SUBJECT, RECIPIENT, TEMPLATE_PATH or embedded resources gives it an EmailConfig that
        /// overrides QUERY.
        /// </summary>
        internal static DatabaseEvent BuildEvent(RouteMapping mapping)
        {
            var settings = mapping.Settings ?? new Dictionary<string, string>();
            var embedded = new List<string>();

            // Block resources take precedence, and the EMBED_RESOURCES setting is read only when
            // no such block exists.
            if (mapping.Blocks is not null && mapping.Blocks.TryGetValue("EMBED_RESOURCES", out var blockResources))
            {
                embedded.AddRange(blockResources);
            }
            else if (settings.TryGetValue("EMBED_RESOURCES", out var embedRaw) && !string.IsNullOrWhiteSpace(embedRaw))
            {
                try
                {
                    // A JSON list such as ["a.png","b.png"] yields two paths, and the text null
                    // yields none. The text logo.png or "logo.png" is no list, so it throws and
                    // becomes one path with its quotes trimmed.
                    embedded.AddRange(JsonConvert.DeserializeObject<List<string>>(embedRaw) ?? new List<string>());
                }
                catch (JsonException)
                {
                    embedded.Add(embedRaw.Trim('"'));
                }
            }

            var scheduleRaw = RouteHandler.GetResolvedSetting(settings, "EVERY");
            // Embedded resources alone are enough to build an EmailConfig, which means QUERY is
            // then never parsed for this event.
            var hasEmailConfig = settings.ContainsKey("SUBJECT") || settings.ContainsKey("RECIPIENT") || settings.ContainsKey("TEMPLATE_PATH") || embedded.Count > 0;

            return new DatabaseEvent
            {
                Name = mapping.Name,
                Query = RouteHandler.GetResolvedSetting(settings, "QUERY", "{}")!,
                SourceTopic = RouteHandler.GetResolvedSetting(settings, "SOURCE_TOPIC"),
                DestinationTopic = RouteHandler.GetResolvedSetting(settings, "DESTINATION_TOPIC"),
                Type = string.IsNullOrWhiteSpace(scheduleRaw) ? EventType.Triggered : EventType.Scheduled,
                Schedule = string.IsNullOrWhiteSpace(scheduleRaw) ? null : scheduleRaw!.Trim().Trim('"'),
                Parameters = new Dictionary<string, string>(settings),
                EmailConfig = hasEmailConfig
                    ? new EmailEventConfig
                    {
                        TemplatePath = RouteHandler.GetResolvedSetting(settings, "TEMPLATE_PATH"),
                        Subject = RouteHandler.GetResolvedSetting(settings, "SUBJECT", "")!,
                        Recipient = RouteHandler.GetResolvedSetting(settings, "RECIPIENT", "")!,
                        EmbeddedResources = embedded
                    }
                    : null
            };
        }

        /// <summary>
        /// Builds the connection data from the first SMTP_CONFIG block. A missing HOST, USERNAME or
        /// PASSWORD key throws KeyNotFoundException, and a non-numeric PORT or a non-boolean
        /// USE_TLS throws a FormatException.
        /// </summary>
        public static EmailConfig GetEmailConfig(RouteProvider route)
        {
            var cfg = route.Configs.FirstOrDefault(c => c.ConfigType == "SMTP_CONFIG")
                ?? throw new Exception($"SMTP_CONFIG not found in route {route.Name}");

            return new EmailConfig
            {
                Host = RouteHandler.ResolveConfigValue(cfg.Settings["HOST"])!,
                Port = int.Parse(RouteHandler.GetResolvedSetting(cfg.Settings, "PORT", "587")!),
                Username = RouteHandler.ResolveConfigValue(cfg.Settings["USERNAME"])!,
                Password = RouteHandler.ResolveConfigValue(cfg.Settings["PASSWORD"])!,
                UseTls = bool.Parse(RouteHandler.GetResolvedSetting(cfg.Settings, "USE_TLS", "true")!),
            };
        }
    }
}
