/*
 * When the current run has deferred calls waiting, both entry points skip the inner client and
 * answer with one synthetic assistant message built from those calls. Otherwise the request passes
 * straight through. The replay is fetched through AgentRunScope.Approvals at the start of each
 * request, so whether a given request is replayed depends only on that run state and not on the
 * messages or options sent.
 */
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>
/// Replays the calls deferred for approval as the model's prior response, so a resumed run re-issues
/// them without asking the model again. Without a pending replay, requests go to the inner client.
/// </summary>
internal sealed class ApprovalReplayClient : Microsoft.Extensions.AI.DelegatingChatClient
{
    public ApprovalReplayClient(Microsoft.Extensions.AI.IChatClient inner) : base(inner) { }

    public override Task<Microsoft.Extensions.AI.ChatResponse> GetResponseAsync(System.Collections.Generic.IEnumerable<Microsoft.Extensions.AI.ChatMessage> messages,
        Microsoft.Extensions.AI.ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Checked before the inner client is touched; when a replay exists the incoming messages
        // and options are ignored.
        var replay = TakeReplay();
        return replay is null
            ? base.GetResponseAsync(messages, options, cancellationToken)
            : Task.FromResult(new Microsoft.Extensions.AI.ChatResponse(replay));
    }

    public override async IAsyncEnumerable<Microsoft.Extensions.AI.ChatResponseUpdate> GetStreamingResponseAsync(
        System.Collections.Generic.IEnumerable<Microsoft.Extensions.AI.ChatMessage> messages,
        Microsoft.Extensions.AI.ChatOptions? options = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var replay = TakeReplay();
        if (replay is not null)
        {
            // Streaming callers get the same synthetic message split into updates, so both paths
            // report identical calls.
            foreach (var update in new Microsoft.Extensions.AI.ChatResponse(replay).ToChatResponseUpdates())
                yield return update;
            yield break;
        }
        await foreach (var update in base.GetStreamingResponseAsync(messages, options, cancellationToken).ConfigureAwait(false))
            yield return update;
    }

    private static Microsoft.Extensions.AI.ChatMessage? TakeReplay()
    {
        // Null when no run scope or approvals object is active; an empty list counts as no replay.
        var deferred = AgentRunScope.Approvals?.TakeReplay();
        if (deferred is null || deferred.Count == 0)
            return null;
        var role = Microsoft.Extensions.AI.ChatRole.Assistant;
        var contents = new List<Microsoft.Extensions.AI.AIContent>();
        // Each call keeps its original CallId, so ApprovalGate's TryTakeDecision(callId) can match
        // it to the stored decision. Arguments are copied into a fresh ordinal dictionary.
        contents.AddRange(deferred.Select(call => (Microsoft.Extensions.AI.AIContent)new Microsoft.Extensions.AI.FunctionCallContent(
            call.CallId, call.ToolName, new Dictionary<string, object?>(call.Arguments, StringComparer.Ordinal))));
        return new Microsoft.Extensions.AI.ChatMessage(role, contents);
    }
}
