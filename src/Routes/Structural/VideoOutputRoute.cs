/*
 * Buffers frame payloads published on configured source topics and serves them to HTTP clients as
 * a multipart MJPEG stream. Named events drive it: a START query first tears down existing
 * streams, then for each config resets the topic's queue, registers a topic handler under a
 * realtime overload policy, and opens a listener whose serving loop drains that queue. A STOP
 * query only tears down. The topic handlers and the serving loops share the frame queues under a
 * lock, and they share the cancellation token source that teardown cancels and then replaces.
 * StartAsync must run first, or START only logs a warning.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.LOT;
using System.IO;

namespace TalroTix.Routes.Structural
{
    // Emits HTTP MJPEG streams from video frames
    public class VideoOutputRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
    {
        public string Name { get; }
        public RouteStatus Status { get; } = new RouteStatus(20);
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        private readonly List<VideoOutputConfig> _configs;
        private readonly RouteProvider _route;
        /// <summary>
        /// One queue per source topic, keyed by topic. The topic handler fills it and the serving
        /// loop drains it, always under a lock on this dictionary.
        /// </summary>
        private readonly Dictionary<string, Queue<byte[]>> _frameBuffers = new();
        private readonly List<HttpListener> _httpListeners = new();
        private bool _isRunning;
        private CancellationTokenSource _cancellationTokenSource;

        public VideoOutputRoute(List<VideoOutputConfig> configs, string name, RouteProvider route = null)
        {
            _configs = configs;
            _route = route;
            Name = name;
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public Task StartAsync()
        {
            // A second start is a no-op, so status and the token source are not reset while
            // streams are live.
            if (_isRunning) return Task.CompletedTask;
            _isRunning = true;

            Status.RecordConnected();
            // A fresh source ensures that a token cancelled by an earlier teardown does not cancel
            // the streams started next.
            _cancellationTokenSource = new CancellationTokenSource();

            // Topic subscriptions are made per event in StartHttpStreamAsync
            
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "VideoOutput", "Start", $"Video output route '{Name}' is ready for events.").Wait();
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            if (!_isRunning) return;
            _isRunning = false;

            Status.RecordDisconnected();
            // Stop all active streams
            await StopAllStreamsAsync();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "VideoOutput", "Stop", $"Stopped video output route '{Name}'");
        }

        private async Task StopAllStreamsAsync()
        {
            // Cancelling first makes pending writes and delays in serving loops throw, so those
            // loops leave their client promptly.
            _cancellationTokenSource.Cancel();

            // Stop all HTTP listeners
            foreach (var listener in _httpListeners)
            {
                try
                {
                    listener.Stop();
                    listener.Close();
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "VideoOutput", "Stop Listener", $"Error stopping HTTP listener: {ex.Message}");
                }
            }
            _httpListeners.Clear();

            // Unregister topic handlers
            foreach (var config in _configs)
            {
                // Only the config topics are unregistered. A topic taken from an event's own
                // SourceTopic is not listed here.
                RouteHandler.UnregisterTopicHandler(config.SourceTopic);
            }

            // The cancelled source is replaced so that a later START hands new streams an
            // uncancelled token.
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            if (!_events.TryGetValue(eventName, out var dbEvent))
            {
                throw new ArgumentException($"Event '{eventName}' not found in video output route '{Name}'");
            }

            // Matching is case-insensitive. A null query becomes empty and falls to the default
            // branch, logging an empty action name.
            var query = dbEvent.Query?.ToUpperInvariant() ?? string.Empty;

            switch (query)
            {
                case "START":
                    // Existing listeners and handlers are torn down before rebinding, so a
                    // repeated START does not find its port already in use.
                    await StopAllStreamsAsync();
                    await StartHttpStreamAsync(dbEvent);
                    break;
                case "STOP":
                    await StopAllStreamsAsync();
                    break;
                default:
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "VideoOutput", $"ExecuteEvent {eventName}", $"Unknown action '{query}'");
                    break;
            }
        }

        public async Task TriggerAsync(string topic, string payload, string eventName)
        {
            // The payload and topic become the standard parameters. ExecuteEventAsync does not
            // read them; it only uses the event's query.
            var parameters = ParameterReplacer.CreateStandardParameters(payload, topic, null);
            await ExecuteEventAsync(eventName, parameters);
        }

        private async Task StartHttpStreamAsync(DatabaseEvent dbEvent)
        {
            if (!_isRunning)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "VideoOutput", "StartHttpStream", $"Route '{Name}' is not running.");
                return;
            }

            foreach (var config in _configs)
            {
                // The event's own source topic overrides the route config.
                var sourceTopic = string.IsNullOrEmpty(dbEvent.SourceTopic) ? config.SourceTopic : dbEvent.SourceTopic;

                if (string.IsNullOrEmpty(sourceTopic)) continue;
                // Replacing the queue drops any frames left over from an earlier start.
                lock (_frameBuffers) _frameBuffers[sourceTopic] = new Queue<byte[]>();

                // Frame output is realtime — stale video frames are worthless.
                var policy = OverloadPolicy.Create("realtime", null, null, Name, out _);
                // Route-level settings may adjust the realtime default. An error is only logged,
                // and registration still goes ahead with the returned policy.
                var framePolicy = OverloadPolicy.FromRoute(_route, policy, out var policyError);
                if (policyError != null) await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "VideoOutput", "OverloadPolicy", policyError);
                RouteHandler.RegisterTopicHandler(sourceTopic, (topic, payload) =>
                {
                    lock (_frameBuffers)
                    if (_frameBuffers.TryGetValue(topic, out var buffer))
                    {
                        buffer.Enqueue(payload);
                        // The queue is capped at 100 frames. When a client reads slower than
                        // frames arrive, the oldest frame is dropped, so the queue holds the most
                        // recent frames.
                        if (buffer.Count > 100)
                        {
                            buffer.Dequeue();
                        }
                    }
                }, framePolicy, LotPlacement.EveryNode);

                // Start appropriate streaming protocol
                if (config.OutputProtocol.ToLower() == "http")
                {
                    var listener = new HttpListener();
                    var prefix = $"http://*:{config.OutputPath}/";
                    listener.Prefixes.Add(prefix);
                    try
                    {
                        listener.Start();
                    }
                    catch (Exception ex)
                    {
                        RouteListeners.RecordFailed(Name, "VIDEO_OUTPUT", prefix, ex.Message);
                        // Rethrowing aborts the remaining configs and fails the event. Listeners
                        // started by earlier configs stay in the list until the next teardown.
                        throw;
                    }
                    RouteListeners.RecordListening(Name, "VIDEO_OUTPUT", prefix, null);
                    _httpListeners.Add(listener);

                    // The serving loop runs in the background and is not awaited, so START returns
                    // once every listener is bound.
                    _ = Task.Run(() => ServeHttpStream(listener, sourceTopic), _cancellationTokenSource.Token);
                }
            }
        }


        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        public void AddEvent(DatabaseEvent videoEvent)
        {
            if (string.IsNullOrEmpty(videoEvent.Name))
                throw new ArgumentException("Event name cannot be null or empty");
            _events[videoEvent.Name] = videoEvent;
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "VideoOutput", "AddEvent", $"Added event '{videoEvent.Name}' to video output route '{Name}'").Wait();
        }

        public void RemoveEvent(string eventName)
        {
            if (string.IsNullOrEmpty(eventName))
                throw new ArgumentException("Event name cannot be null or empty");
            if (!_events.ContainsKey(eventName))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "VideoOutput", "RemoveEvent", $"Event '{eventName}' not found in video output route '{Name}'").Wait();
                return;
            }
            _events.Remove(eventName);
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "VideoOutput", "RemoveEvent", $"Removed event '{eventName}' from video output route '{Name}'").Wait();
        }

        /// <summary>
        /// Accepts one client at a time and streams to it until it disconnects or the route stops,
        /// then waits for the next client. Dequeuing removes frames, so a frame reaches only one
        /// client.
        /// </summary>
        private async Task ServeHttpStream(HttpListener listener, string topic)
        {
            // After teardown, a pending GetContextAsync throws; the catch swallows it, and
            // IsListening is then false, which ends the loop.
            while (listener.IsListening && _isRunning)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    context.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";

                    var response = context.Response.OutputStream;
                    while (context.Response.IsClientConnected() && _isRunning)
                    {
                        byte[] frame = null;
                        lock (_frameBuffers)
                        {
                            if (_frameBuffers.TryGetValue(topic, out var frames) && frames.Count > 0)
                                frame = frames.Dequeue();
                        }
                        if (frame != null)
                        {
                            // Each part carries the "frame" boundary declared in the content type,
                            // followed by a JPEG header and a blank line.
                            var header = Encoding.ASCII.GetBytes("--frame\r\nContent-Type: image/jpeg\r\n\r\n");

                            await response.WriteAsync(header, 0, header.Length, _cancellationTokenSource.Token);
                            await response.WriteAsync(frame, 0, frame.Length, _cancellationTokenSource.Token);
                            await response.WriteAsync(Encoding.ASCII.GetBytes("\r\n"), 0, 2, _cancellationTokenSource.Token);
                            await response.FlushAsync(_cancellationTokenSource.Token);
                            // Count only frames actually delivered; an idle listener is not a failure.
                            Status.RecordSuccess();
                        }

                        // The 50 ms pause limits each client to about 20 frames per second, and it
                        // also polls an empty queue without spinning.
                        await Task.Delay(50, _cancellationTokenSource.Token);
                    }

                    // Closing the output stream ends the multipart response for this client.
                    response.Close();
                }
                catch (Exception ex)
                {
                    // Exceptions raised after the route stops come from shutdown, so they are
                    // neither counted as errors nor logged.
                    if (_isRunning)
                    {
                        Status.RecordError(ex);
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "VideoOutput", "HTTP Stream", $"Error serving HTTP stream: {ex.Message}");
                    }
                }
            }
        }
    }

    // Helper extension for the listener response
    public static class HttpListenerResponseExtensions
    {
        public static bool IsClientConnected(this HttpListenerResponse response)
        {
            try
            {
                // This will throw if the response is closed
                return response.OutputStream.CanWrite;
            }
            catch
            {
                return false;
            }
        }
    }
}
