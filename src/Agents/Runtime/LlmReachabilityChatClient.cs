using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Agents.Runtime.Ollama;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime
{
    /// <summary>
    /// Turns an LLM server that cannot be reached into a recorded, named refusal
    /// instead of an ordinary HTTP failure.
    /// </summary>
    /// <remarks>
    /// A connect fault costs an OS timeout on every request. After such a failure this
    /// client throws the recorded failure at once until the backoff passes, and the first
    /// exception is still the real one, so nothing is hidden.
    /// </remarks>
    internal sealed class LlmReachabilityChatClient : DelegatingChatClient
    {
        public static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);

        private readonly object _gate = new();
        private readonly string _server;
        private readonly TimeProvider _time;

        private int _failures;
        private DateTimeOffset _retryAt;
        private string _lastFailure;

        public LlmReachabilityChatClient(IChatClient inner, string server, TimeProvider time = null)
            : base(inner)
        {
            _server = server;
            _time = time ?? TimeProvider.System;
        }

        internal int ConsecutiveFailures
        {
            get
            {
                lock (_gate)
                {
                    return _failures;
                }
            }
        }

        public override async Task<ChatResponse> GetResponseAsync(
            IEnumerable<ChatMessage> messages, ChatOptions options = null, CancellationToken cancellationToken = default)
        {
            // This throws before any inner call, so no network time is spent while backing off; a
            // refusal here is not passed to Failed and so does not lengthen the wait.
            ThrowIfBackingOff();
            try
            {
                var response = await base.GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);
                Succeeded();
                return response;
            }
            catch (Exception exception) when (Named(exception, cancellationToken) is { } named)
            {
                Failed(named);
                // An exception that was already a provider failure is rethrown as itself to keep
                // its stack; only wrapped failures are replaced by the named one.
                throw ReferenceEquals(named, exception) ? exception : named;
            }
        }

        public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
            IEnumerable<ChatMessage> messages, ChatOptions options = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Because this is an iterator, the check runs on the first MoveNextAsync and not when
            // the method is called.
            ThrowIfBackingOff();
            var enumerator = base.GetStreamingResponseAsync(messages, options, cancellationToken)
                .GetAsyncEnumerator(cancellationToken);
            try
            {
                // Failures surface while the inner enumeration is advanced; the first
                // update, or an empty completion, counts as a success.
                var first = true;
                while (true)
                {
                    bool advanced;
                    try
                    {
                        advanced = await enumerator.MoveNextAsync().ConfigureAwait(false);
                    }
                    catch (Exception exception) when (Named(exception, cancellationToken) is { } named)
                    {
                        Failed(named);
                        throw ReferenceEquals(named, exception) ? exception : named;
                    }

                    if (!advanced)
                    {
                        if (first)
                        {
                            Succeeded();
                        }

                        break;
                    }

                    if (first)
                    {
                        first = false;
                        // Success is recorded before the first update is yielded, so a failure
                        // later in the same stream is still counted and its backoff starts again
                        // from one second.
                        Succeeded();
                    }

                    // A yield cannot sit inside a try that has a catch, so only the MoveNextAsync
                    // call is wrapped and each failure is classified when the enumeration
                    // advances.
                    yield return enumerator.Current;
                }
            }
            finally
            {
                // Disposal also runs when the consumer stops early or after a failure, which
                // releases the inner stream and its connection.
                await enumerator.DisposeAsync().ConfigureAwait(false);
            }
        }

        private LlmProviderException? Named(Exception exception, CancellationToken cancellationToken) =>
            LlmFailureClassifier.Classify(exception, _server, cancellationToken);

        private void ThrowIfBackingOff()
        {
            lock (_gate)
            {
                if (_failures == 0)
                {
                    return;
                }

                // Once the backoff has passed, _failures stays as it is, so the next failure grows
                // the wait further instead of starting again at one second.
                var remaining = _retryAt - _time.GetUtcNow();
                if (remaining <= TimeSpan.Zero)
                {
                    return;
                }

                // The message names the remaining wait, not the time it started.
                throw new LlmUnreachableException(
                    $"{_lastFailure} Not retrying for {Math.Ceiling(remaining.TotalSeconds):0} s after {_failures} failed attempt(s).",
                    null);
            }
        }

        private void Succeeded()
        {
            lock (_gate)
            {
                _failures = 0;
                _lastFailure = null;
            }
        }

        private void Failed(LlmProviderException named)
        {
            // Timeouts and other named failures leave the backoff alone: a slow server is still
            // there, and refusing calls to it would hide that.
            if (named is not LlmUnreachableException)
            {
                return;
            }

            lock (_gate)
            {
                _failures++;
                _lastFailure = named.Message;
                // Exponential, capped: a restarted server comes back in seconds, a dead
                // network should not be hammered once a second.
                var backoff = TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, FirstBackoff.Ticks * (1L << Math.Min(_failures - 1, 16))));
                _retryAt = _time.GetUtcNow() + backoff;
            }
        }
    }
}
