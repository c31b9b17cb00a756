using System.Globalization;
using System.Text.Json;
using ModelContextProtocol.Protocol;

namespace TalroTix.MCP;

public sealed partial class McpSurfaceValuesRateLimiter
{
    /// <summary>
    /// The tool result a denied call gets: an error naming when to retry, with the code RATE_LIMITED
    /// and the delay in whole seconds in the structured content.
    /// </summary>
    public CallToolResult Refusal(TimeSpan retryAfter)
    {
        var seconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
        var message = string.Format(CultureInfo.InvariantCulture,
            "Too many get_surface_values calls; retry in {0} s.", seconds);
        return new CallToolResult
        {
            IsError = true,
            Content = [new TextContentBlock { Text = message }],
            StructuredContent = JsonSerializer.SerializeToElement(new
            {
                error = new { code = "RATE_LIMITED", message, retry_after_seconds = seconds },
            }),
        };
    }
}
