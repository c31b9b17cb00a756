namespace TalroTix.Routes.Streaming
{
    /// <summary>
    /// The call shape of a gRPC method (RPC_TYPE): one request and one reply, a reply stream,
    /// a request stream, or both streams at once.
    /// </summary>
    public enum GrpcRpcType
    {
        Unary,
        ServerStream,
        ClientStream,
        Bidi
    }

    /// <summary>
    /// What one open streaming call is shared by (SESSION_SCOPE): each source topic of an event
    /// gets its own call, or the whole event shares one.
    /// </summary>
    public enum GrpcSessionScope
    {
        Topic,
        Event
    }
}
