using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// One node a discovery browse reports, with the address a connector field would use.
/// </summary>
internal sealed class BrowseNode
{
    /// <summary>
    /// Identifier the browse uses to reach this node again, for example as the next Path.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Defaults to "item" when the browser gives no kind.
    /// </summary>
    public string Kind { get; init; } = "item";
    public bool HasChildren { get; init; }
    public string? DataType { get; init; }
    public string? Description { get; init; }
    public Dictionary<string, string>? Address { get; init; }

    /// <summary>Observed value as a JSON token; null when not observed.</summary>
    public JToken? Value { get; set; }
    public bool ValueTruncated { get; set; }
    /// <summary>Readable quality of the observed value; null when there is none.</summary>
    public string? Status { get; set; }

    /// <summary>
    /// Optional fields are left out instead of written as null, so the answer holds only what was
    /// found.
    /// </summary>
    public JObject ToJson()
    {
        var json = new JObject
        {
            ["id"] = Id,
            ["name"] = Name,
            ["kind"] = Kind,
            ["hasChildren"] = HasChildren,
        };
        if (DataType is not null) json["dataType"] = DataType;
        // An empty description is dropped like a missing one.
        if (Description is { Length: > 0 }) json["description"] = Description;
        if (Value is not null) json["value"] = Value;
        if (ValueTruncated) json["valueTruncated"] = true;
        if (Status is not null) json["status"] = Status;
        if (Address is not null) json["address"] = JObject.FromObject(Address);
        return json;
    }
}

/// <summary>
/// Paging and options of one browse call; Limit and Offset are bounded by the constants below.
/// </summary>
internal sealed class BrowseRequest
{
    public const int DefaultLimit = 200;
    public const int MaxLimit = 500;
    /// <summary>
    /// Highest offset a page may start at.
    /// </summary>
    public const int MaxOffset = 1000000;

    public string? Path { get; init; }
    public int Limit { get; init; } = DefaultLimit;
    public int Offset { get; init; }
    public bool ReadValues { get; init; }
    /// <summary>Thumbprint of a refused server certificate the client chose to trust.</summary>
    public string? AcceptCertificate { get; init; }
    /// <summary>Address of an OpenAPI document to browse.</summary>
    public string? SpecUrl { get; init; }
}

/// <summary>A server certificate the client can choose to trust.</summary>
internal sealed record UntrustedCertificate(string Thumbprint, string Subject, DateTime NotBefore, DateTime NotAfter);

/// <summary>
/// Answer of one browse; Stage names the step reached, "done" when it completed.
/// </summary>
internal sealed class BrowseOutcome
{
    public string Stage { get; init; } = "done";
    public string Message { get; init; } = "";
    /// <summary>
    /// Null when the browse never got far enough to tell whether the endpoint answered.
    /// </summary>
    public bool? Reachable { get; init; }
    public string? Endpoint { get; init; }
    public IReadOnlyList<BrowseNode> Nodes { get; init; } = Array.Empty<BrowseNode>();
    public bool Truncated { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    /// <summary>Token to the next page; null when the listing is complete.</summary>
    public string? Next { get; init; }
    /// <summary>The refused server certificate, so the client can offer to trust it.</summary>
    public UntrustedCertificate? Trust { get; init; }
    /// <summary>Extra top-level answer fields. Null adds nothing.</summary>
    public JObject? Extra { get; set; }

    /// <summary>
    /// A failure carries no nodes, warnings or paging token.
    /// </summary>
    public static BrowseOutcome Failed(string stage, string message, string? endpoint, bool? reachable = null) =>
        new() { Stage = stage, Message = message, Endpoint = endpoint, Reachable = reachable };
}
