using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime;

/// <summary>
/// A chat client that builds its inner client from a recipe on first use and again after
/// <see cref="Invalidate"/>, so a rotated API key or a restarted connector is picked up without
/// rebuilding whoever holds this client. A call in flight keeps the client it started with.
/// </summary>
public sealed class ReloadableChatClient : IChatClient
{
    private readonly Func<IChatClient> _factory;
    private readonly object _gate = new();
    private IChatClient? _current;

    public ReloadableChatClient(Func<IChatClient> factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>Drops the current inner client; the next call builds a new one. The dropped
    /// client is not disposed, since a call may still be streaming from it.</summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            _current = null;
        }
    }

    private IChatClient Current()
    {
        lock (_gate)
        {
            // A factory that throws (for example a missing key) leaves nothing cached, so the next
            // call tries again.
            return _current ??= _factory();
        }
    }

    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        => Current().GetResponseAsync(messages, options, cancellationToken);

    public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        => Current().GetStreamingResponseAsync(messages, options, cancellationToken);

    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        ArgumentNullException.ThrowIfNull(serviceType);
        if (serviceKey is null && serviceType.IsInstanceOfType(this))
        {
            return this;
        }

        return Current().GetService(serviceType, serviceKey);
    }

    public void Dispose()
    {
        IChatClient? old;
        lock (_gate)
        {
            old = _current;
            _current = null;
        }

        old?.Dispose();
    }
}
