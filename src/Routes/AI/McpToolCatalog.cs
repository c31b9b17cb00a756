using TalroTix.Routes.Base;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// One MCP tool as a connection offers it: the <see cref="Name"/> is the MCP
    /// <c>name</c>, the <see cref="Description"/> the MCP <c>description</c>, the
    /// <see cref="InputSchema"/> an MCP <c>inputSchema</c> object, and
    /// <see cref="ReadOnly"/> the read-only hint.
    /// </summary>
    public sealed record McpToolDescriptor(string Name, string Description,
        System.Text.Json.JsonElement InputSchema, bool ReadOnly)
    {
        /// <summary>The <see cref="Name"/> as one safe MQTT topic level.</summary>
        public string TopicSegment => McpToolNames.EscapeTopicSegment(Name);
    }

    /// <summary>
    /// The result of a direct tool call: whether it succeeded and the tool's response
    /// as JSON.
    /// </summary>
    public sealed record McpToolCallResult(bool Success, string Json);

    /// <summary>
    /// Lookup of the connection's route as an MCP tool source through the route registry.
    /// </summary>
    public static class McpToolCatalog
    {
        /// <summary>The connection's MCP tool source, or <c>null</c> when the connection
        /// does not exist or its route carries no tools.</summary>
        public static IMcpToolSource Find(string connection) =>
            RouteHandler.TryGetStorableRoute(connection, out var route)
                ? route as IMcpToolSource
                : null;

        /// <summary>
        /// Read and written only through Interlocked, so a 64-bit counter stays atomic even where
        /// plain long access would not be.
        /// </summary>
        private static long _version;

        /// <summary>Increments on every structural change reported through
        /// <see cref="NotifyChanged"/>. Process-local.</summary>
        public static long Version => System.Threading.Interlocked.Read(ref _version);

        /// <summary>Publishes a structural change of the MCP tool surface.</summary>
        public static void NotifyChanged() => System.Threading.Interlocked.Increment(ref _version);
    }
}
