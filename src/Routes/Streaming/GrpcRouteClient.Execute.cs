/*
 * Runs one named event of the gRPC route and records the outcome in the route's Status. Every
 * failure is recorded and logged once and then rethrown to the caller. An UNAUTHENTICATED refusal
 * gets exactly one retry, after the failed token and that event's session state have been cleared.
 * ReplayFailedException wraps the failure of a streaming call that could not be replayed on a
 * fresh call.
 */
using Grpc.Core;
using TalroTix.Routes.Base;
using TalroTix.Station;

namespace TalroTix.Routes.Streaming;

public sealed partial class GrpcRouteClient
{
    /// <summary>
    /// Runs one event's call. A call refused as UNAUTHENTICATED drops the token it used and that
    /// event's open session, and is tried once more with a fresh token.
    /// </summary>
    public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
    {
        if (!_events.TryGetValue(eventName, out var dbEvent))
            throw new Exception($"Event '{eventName}' not found in gRPC route '{Name}'.");

        var payload = GetPayloadBytes(parameters!);
        // The source topic is taken in this order: the "source_topic" parameter, then "topic",
        // then the event's SourceTopic, then "". For example, { topic: "a/b" } with no
        // source_topic gives "a/b".
        var sourceTopic = parameters?.GetValueOrDefault("source_topic")?.ToString()
            ?? parameters?.GetValueOrDefault("topic")?.ToString()
            ?? dbEvent.SourceTopic ?? "";

        // The attempt's Token is read back after a refusal and handed to InvalidateIfCurrent, so
        // the token the failed call actually used is the one passed on.
        var attempt = new RpcAttempt();
        try
        {
            // Success is recorded only when ExecuteRpcAsync returns true; false records nothing
            // and does not throw.
            if (await ExecuteRpcAsync(dbEvent, payload, sourceTopic, attempt).ConfigureAwait(false))
                Status.RecordSuccess();
        }
        catch (RpcException ex) when (IsUnauthenticated(ex))
        {
            _tokenProvider?.InvalidateIfCurrent(attempt.Token);
            await DropSessionAsync(dbEvent.Name, sourceTopic).ConfigureAwait(false);
            // The _deadSessions entry for the same event and topic key is also removed, so the
            // retry starts with no entry left for this session.
            _deadSessions.TryRemove(SessionKey(dbEvent.Name, sourceTopic), out _);
            try
            {
                // The retry runs with a new RpcAttempt. A second UNAUTHENTICATED is not retried;
                // it lands in the catch below.
                if (await ExecuteRpcAsync(dbEvent, payload, sourceTopic, new RpcAttempt()).ConfigureAwait(false))
                    Status.RecordSuccess();
            }
            catch (Exception retryEx)
            {
                Status.RecordError(retryEx);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(GrpcRouteClient), nameof(ExecuteEventAsync),
                    $"gRPC UNAUTHENTICATED retry failed for '{eventName}' on route '{Name}': {retryEx.Message}").ConfigureAwait(false);
                // An exception rethrown here is not caught by the sibling catch (Exception)
                // clause, so the retry failure is recorded and logged only once.
                throw;
            }
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(GrpcRouteClient), nameof(ExecuteEventAsync),
                $"gRPC call failed for event '{eventName}' on route '{Name}': {ex.Message}").ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// A refused streaming call that could not be replayed on a fresh call; its session is dropped.
    /// </summary>
    private sealed class ReplayFailedException : Exception
    {
        public ReplayFailedException(Exception inner)
            : base("Replaying the streaming call on a fresh call failed: " + inner.Message, inner)
        {
        }
    }
}
