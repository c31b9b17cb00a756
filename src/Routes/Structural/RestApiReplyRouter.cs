using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalroTix.Routes.Structural
{
    /// <summary>
    /// Correlates outbound MQTT requests with inbound MQTT replies for
    /// <see cref="RestApiInteractionMode.ClientPublishesHandlesReply"/> transactions.
    /// Pending replies are keyed by reply topic and resolved through
    /// <see cref="TryDeliverReply"/> when a message arrives on that topic.
    /// </summary>
    public static class RestApiReplyRouter
    {
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pending
            = new ConcurrentDictionary<string, TaskCompletionSource<string>>();

        public static bool HasPendingReplies => !_pending.IsEmpty;

        /// <summary>
        /// Registers a TaskCompletionSource for an outbound request whose reply is
        /// expected over MQTT on the given reply topic.
        /// </summary>
        public static void RegisterPendingReply(string replyTopic, string requestId, TaskCompletionSource<string> tcs)
        {
            // Only one pending request per reply topic: a second registration on the same topic
            // replaces the first, which then waits until its timeout.
            _pending[replyTopic] = tcs;
        }

        /// <summary>
        /// Removes a pending reply without delivering. Safe to call multiple times.
        /// </summary>
        public static void RemovePendingReply(string replyTopic)
        {
            _pending.TryRemove(replyTopic, out _);
        }

        /// <summary>
        /// Removes a pending reply only if it is still registered with the given
        /// TaskCompletionSource.
        /// </summary>
        public static void RemovePendingReply(string replyTopic, TaskCompletionSource<string> tcs)
        {
            // Removes the entry only if it still maps to this tcs, so a newer request that reused
            // the topic keeps its registration.
            _pending.TryRemove(new KeyValuePair<string, TaskCompletionSource<string>>(replyTopic, tcs));
        }

        /// <summary>
        /// Called when an MQTT message arrives on a topic that matches a registered
        /// reply topic. Resolves the pending TaskCompletionSource with the payload
        /// and unregisters it.
        /// </summary>
        public static bool TryDeliverReply(string topic, string payload)
        {
            // Removing the entry before completing it means a reply is delivered at most once;
            // later messages on the topic return false.
            if (_pending.TryRemove(topic, out var tcs))
            {
                tcs.TrySetResult(payload);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Awaits a registered pending reply with a timeout.
        /// </summary>
        internal static async Task<string> AwaitReplyAsync(string replyTopic, string requestId, TimeSpan timeout, Func<Task> dispatch)
        {
            // Asynchronous continuations stop the awaiting code from running inline on the thread
            // that delivers the MQTT message.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registration happens before dispatch so that a reply arriving very quickly is not
            // lost.
            RegisterPendingReply(replyTopic, requestId, tcs);
            try
            {
                await dispatch().ConfigureAwait(false);

                // The timeout clock starts after dispatch finishes, so time spent sending is not
                // counted against it.
                using var cts = new System.Threading.CancellationTokenSource(timeout);
                using var reg = cts.Token.Register(() => tcs.TrySetCanceled());

                return await tcs.Task.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                // A timeout gives null instead of throwing; callers must treat null as "no reply".
                return null;
            }
            finally
            {
                // Passing tcs here avoids removing a registration that a later request made on the
                // same topic.
                RemovePendingReply(replyTopic, tcs);
            }
        }
    }
}
