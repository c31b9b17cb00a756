using System.Globalization;
using TalroTix.LOT;
using TalroTix.Routes.OT;
using Newtonsoft.Json.Linq;
using Opc.Ua;

namespace TalroTix.Routes.Discovery;

/// <summary>
/// Setup-time discovery for OPC UA servers (OPC UA connectors): probes a server by opening a
/// session and browses its address space one page of children at a time. An id returned to the
/// client is the node id, optionally followed by <see cref="PathSeparator"/> and the browse path,
/// and is parsed back with <see cref="TryParseId"/>.
/// </summary>
internal sealed class OpcUaConnectorBrowser : IConnectorBrowser, IConnectorProber
{
    /// <summary>
    /// The separator between a node id and its browse path in an id returned to the client:
    /// the ASCII unit separator.
    /// </summary>
    internal const char PathSeparator = '\u001F';

    /// <summary>A cap on the number of children a client may ask to skip.</summary>
    internal const int MaxOffset = 10_000;

    /// <summary>A cap on any one value: an OPC UA variable may hold gigabytes.</summary>
    internal const int MaxValueLength = 1024;

    /// <summary>A cap on array elements echoed.</summary>
    internal const int MaxArrayElements = 64;

    public OpcUaConnectorBrowser() { }

    public IReadOnlyCollection<string> RouteTypes { get; } = ["OPCUA", "OPC_UA"];

    /// <summary>
    /// The route types of the OPC UA connectors whose PKI_DIR a browse may use.
    /// </summary>
    private static readonly HashSet<string> InstalledOpcUaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "OPCUA", "OPC_UA", "OPCUA_SERVER", "OPC_UA_SERVER"
    };

    /// <summary>
    /// A hook that may allow further PKI directories, given as absolute paths, besides this
    /// broker's own store and those of installed OPC UA connectors.
    /// </summary>
    internal static Func<string, bool>? PkiDirAllowedOverride { get; set; }

    public bool Supports(RouteProvider draft) => true;

    public Task<BrowseOutcome> ProbeAsync(RouteProvider draft, BrowseRequest request, CancellationToken cancellationToken) =>
        OpcUaConnectorBrowser.WithSessionAsync(draft, request, cancellationToken,
            (_, endpoint, _) => Task.FromResult(new BrowseOutcome { Stage = "done", Reachable = true, Endpoint = endpoint, Message = "OPC UA session created." }));

    public Task<BrowseOutcome> BrowseAsync(RouteProvider draft, BrowseRequest request, CancellationToken cancellationToken)
    {
        // The offset is checked before any session opens, so an oversized cursor costs no
        // connection.
        if (request.Offset > OpcUaConnectorBrowser.MaxOffset)
        {
            return Task.FromResult(BrowseOutcome.Failed("request",
                $"'cursor' may be at most {OpcUaConnectorBrowser.MaxOffset} for OPC UA. Browse a narrower node instead.", null));
        }
        return OpcUaConnectorBrowser.WithSessionAsync(draft, request, cancellationToken, async (adapter, endpoint, config) =>
        {
            if (!OpcUaConnectorBrowser.TryParseId(request.Path, out var id, out var browsePath))
            {
                return BrowseOutcome.Failed("browse",
                    "'" + request.Path + "' is not an OPC UA node id from an earlier reply.", endpoint, reachable: true);
            }
            var (children, hasMore) = await adapter.BrowseChildrenAsync(id, request.Offset, request.Limit, request.ReadValues, cancellationToken).ConfigureAwait(false);
            var nodes = new List<BrowseNode>();
            foreach (var child in children)
            {
                // When the connector addresses tags by browse path, the path travels in the id
                // and becomes the tag's address.
                var path = config.UseBrowsePath && browsePath != null ? browsePath + "/" + child.BrowseName : null;
                var isVariable = child.NodeClass == NodeClass.Variable;
                var truncated = false;
                var value = request.ReadValues && isVariable ? OpcUaConnectorBrowser.ToJson(child.Value, out truncated) : null;
                nodes.Add(new BrowseNode
                {
                    Id = path == null ? child.NodeId : child.NodeId + OpcUaConnectorBrowser.PathSeparator + path,
                    Name = child.DisplayName,
                    Kind = isVariable ? "item" : "container",
                    HasChildren = !isVariable,
                    DataType = child.DataType,
                    Value = value,
                    ValueTruncated = truncated,
                    // Each row's own read status, so one inaccessible variable on the page cannot look
                    // like the whole page failed.
                    Status = request.ReadValues && isVariable ? child.Status : null,
                    Address = isVariable ? OpcUaConnectorBrowser.TagFields(path ?? child.NodeId, child.BuiltIn, child.ValueRank) : null,
                });
            }
            // A variable whose built-in type has no data-type mapping gets no DATA_TYPE, and would
            // silently read as INT16 once deployed, so its name is collected for a warning.
            var warnings = nodes.Where(n => n.Kind == "item" && n.Address is { } a && !a.ContainsKey("DATA_TYPE"))
                .Select(n => n.Name).ToList();
            return new BrowseOutcome
            {
                Warnings = warnings.Count == 0 ? [] : [OpcUaConnectorBrowser.UntypedWarning(warnings)],
                Stage = "done",
                Reachable = true,
                Endpoint = endpoint,
                Nodes = nodes,
                Truncated = hasMore,
                Next = hasMore ? (request.Offset + nodes.Count).ToString(CultureInfo.InvariantCulture) : null,
                Message = $"{nodes.Count} node{(nodes.Count == 1 ? "" : "s")} under {id}.",
            };
        });
    }

    /// <summary>
    /// At most ten names are listed; with 13 untyped tags the text ends "and 3 more".
    /// </summary>
    internal static string UntypedWarning(IReadOnlyCollection<string> names) =>
        "DATA_TYPE must be set by hand for " +
        string.Join(", ", names.Take(10)) +
        (names.Count > 10 ? $" and {names.Count - 10} more" : "") +
        ": the server gives no type the connector can read (without DATA_TYPE a tag reads as INT16).";

    /// <summary>
    /// A starter tag from what the server said the variable is: the data type for a variable of
    /// a built-in type with a known mapping, and <c>IS_ARRAY</c> for a value with dimensions.
    /// </summary>
    internal static Dictionary<string, string> TagFields(string address, BuiltInType builtIn, int valueRank)
    {
        var fields = new Dictionary<string, string> { ["ADDRESS"] = address };
        if (OpcUaConnectorBrowser.LotDataType(builtIn) is { } type)
        {
            fields["DATA_TYPE"] = type;
        }
        // A value rank of 0 or more means one or more dimensions, so it is an array; scalar and
        // "any rank" ranks are negative and give no IS_ARRAY.
        if (valueRank >= 0)
        {
            fields["IS_ARRAY"] = "true";
        }
        return fields;
    }

    /// <summary>
    /// The LOT data type string for an OPC UA built-in type, or null where none fits.
    /// </summary>
    internal static string? LotDataType(BuiltInType builtIn) => builtIn switch
    {
        BuiltInType.Boolean => "BOOL",
        BuiltInType.SByte => "INT8",
        BuiltInType.Byte => "UINT8",
        BuiltInType.Int16 => "INT16",
        BuiltInType.UInt16 => "UINT16",
        BuiltInType.Int32 or BuiltInType.Enumeration => "INT32",
        BuiltInType.UInt32 => "UINT32",
        BuiltInType.Int64 => "INT64",
        BuiltInType.UInt64 => "UINT64",
        BuiltInType.Float => "FLOAT",
        BuiltInType.Double => "DOUBLE",
        BuiltInType.ExtensionObject => "STRUCT",
        BuiltInType.String or BuiltInType.LocalizedText or BuiltInType.QualifiedName or BuiltInType.XmlElement or
        BuiltInType.Guid or BuiltInType.ByteString or BuiltInType.NodeId or BuiltInType.ExpandedNodeId or
        BuiltInType.StatusCode or BuiltInType.DateTime => "STRING",
        _ => null,
    };

    /// <summary>
    /// Parses an id this connector returned earlier, which is the NodeId first, then optionally
    /// <see cref="PathSeparator"/> and the browse path. A missing id is the Objects folder; an
    /// id that does not parse, or parses to the null node, fails.
    /// </summary>
    internal static bool TryParseId(string? id, out NodeId nodeId, out string? browsePath)
    {
        browsePath = null;
        if (string.IsNullOrEmpty(id))
        {
            nodeId = ObjectIds.ObjectsFolder;
            // The root path is "Objects", so children of the default root get paths such as
            // "Objects/Server".
            browsePath = "Objects";
            return true;
        }
        // Only the first separator splits, so anything after it, including further separators,
        // stays in the browse path.
        var split = id.IndexOf(OpcUaConnectorBrowser.PathSeparator);
        var plain = split < 0 ? id : id[..split];
        if (split >= 0)
        {
            browsePath = id[(split + 1)..];
        }
        try
        {
            nodeId = NodeId.Parse(plain);
            // A text that parses to the null node is refused as well, so it can never stand in for
            // the Objects folder, which only a missing id selects.
            return !NodeId.IsNull(nodeId);
        }
        catch (Exception)
        {
            nodeId = NodeId.Null;
            return false;
        }
    }

    /// <summary>
    /// Converts a value for the wire, capped in length and in array elements. A value this
    /// cannot show as a number or a string is shown as its text, so no value is ever hidden.
    /// <paramref name="truncated"/> is set when the shown value is not the whole of it.
    /// </summary>
    internal static JToken ToJson(object? value, out bool truncated)
    {
        truncated = false;
        if (value == null)
        {
            return JValue.CreateNull();
        }
        try
        {
            if (value is string text)
            {
                return new JValue(OpcUaConnectorBrowser.Cut(text, ref truncated));
            }
            if (value is bool or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal)
            {
                return new JValue(value);
            }
            // Byte is widened to long on its own because a byte array is handled below as base64,
            // while a single byte is shown as a number.
            if (value is byte b)
            {
                return new JValue((long)b);
            }
            if (value is DateTime stamp)
            {
                return new JValue(stamp.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            }
            if (value is byte[] bytes)
            {
                // The base64 text encodes at most the first 1024 bytes, so it runs longer than
                // MaxValueLength characters; the cap is on bytes, not on the text shown.
                if (bytes.Length > OpcUaConnectorBrowser.MaxValueLength)
                {
                    truncated = true;
                }
                return new JValue(Convert.ToBase64String(bytes, 0, Math.Min(bytes.Length, OpcUaConnectorBrowser.MaxValueLength)));
            }
            // Multi-dimensional arrays skip this branch and are shown as their text.
            if (value is Array array && array.Rank == 1)
            {
                var list = new JArray();
                foreach (var element in array.Cast<object?>().Take(OpcUaConnectorBrowser.MaxArrayElements))
                {
                    // Each element is converted by the same rules, so a nested value or long
                    // string within an array is also capped and marks the whole value truncated.
                    list.Add(OpcUaConnectorBrowser.ToJson(element, out var elementTruncated));
                    truncated |= elementTruncated;
                }
                // A 100-element array yields 64 entries with the flag set.
                if (array.Length > OpcUaConnectorBrowser.MaxArrayElements)
                {
                    truncated = true;
                }
                return list;
            }
            return new JValue(OpcUaConnectorBrowser.Cut(value.ToString() ?? "", ref truncated));
        }
        catch (Exception)
        {
            // Any failure while converting still yields the value's text, capped, rather than an
            // error for the whole page.
            return new JValue(OpcUaConnectorBrowser.Cut(value.ToString() ?? "", ref truncated));
        }
    }

    private static string Cut(string text, ref bool truncated)
    {
        if (text.Length <= OpcUaConnectorBrowser.MaxValueLength)
        {
            return text;
        }
        truncated = true;
        return text[..OpcUaConnectorBrowser.MaxValueLength];
    }

    /// <summary>
    /// Whether <i>pkiDir</i> is usable as a client-certificate directory. Empty means this
    /// broker's own store, which the connector routes already use. Any other directory must
    /// belong to an OPC UA connector that this broker actually has installed: that directory
    /// becomes an OPC UA client identity. Paths are compared after the same resolution the
    /// route uses.
    /// </summary>
    internal static bool PkiDirAllowed(string? pkiDir)
    {
        if (string.IsNullOrWhiteSpace(pkiDir))
        {
            return true;
        }
        // Both sides are resolved the same way before comparison, so a relative setting and its
        // absolute form match.
        var url = OpcUaPkiPath.AbsoluteFor(pkiDir);
        if (OpcUaConnectorBrowser.SamePath(url, OpcUaPkiPath.AbsoluteFor(null)))
        {
            return true;
        }
        foreach (var route in RouteHandler.SnapshotRoutes())
        {
            // Only routes of an OPC UA type count, so a PKI_DIR setting on an unrelated connector
            // cannot make a directory usable as a client identity.
            if (route?.Type == null || !OpcUaConnectorBrowser.InstalledOpcUaTypes.Contains(route.Type) || route.Configs == null)
            {
                continue;
            }
            foreach (var cfg in route.Configs)
            {
                if (cfg.Settings != null
                    && cfg.Settings.TryGetValue("PKI_DIR", out var pki)
                    && !string.IsNullOrWhiteSpace(pki)
                    && OpcUaConnectorBrowser.SamePath(url, OpcUaPkiPath.AbsoluteFor(RouteHandler.ResolveConfigValue(pki))))
                {
                    return true;
                }
            }
        }
        // The override sees the resolved absolute path, not the raw setting, and is consulted only
        // after the broker's store and every installed connector's PKI_DIR have failed to match;
        // with no hook set the answer is no.
        var widen = OpcUaConnectorBrowser.PkiDirAllowedOverride;
        return widen != null && widen(url);
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(a.TrimEnd('/', '\\'), b.TrimEnd('/', '\\'), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Builds the draft's adapter, opens a session, runs <paramref name="work"/>
    /// and always disconnects.
    /// </summary>
    private static async Task<BrowseOutcome> WithSessionAsync(
        RouteProvider draft,
        BrowseRequest request,
        CancellationToken cancellationToken,
        Func<OpcUaAdapter, string, OpcUaConfig, Task<BrowseOutcome>> work)
    {
        var config = OpcUaClient.GetOpcUaConfig(draft);
        var endpoint = DiscoveryEndpoint.DescribeUrlSetting(draft, "ENDPOINT_URL", "OPCUA_CONFIG", "OPC_UA_CONFIG");
        // The PKI_DIR check runs before the adapter is built, so a disallowed directory is never
        // read or used as a client identity.
        if (!OpcUaConnectorBrowser.PkiDirAllowed(config.PkiDir))
        {
            return BrowseOutcome.Failed("request",
                "PKI_DIR must be this broker's OPC UA PKI store or one an installed OPC UA connector uses. " +
                "Leave PKI_DIR out to use the broker's store.", endpoint);
        }
        var adapter = new OpcUaAdapter(config, draft.Name)
        {
            IsDiscovery = true,
            // A server certificate thumbprint the caller accepts for this one browse.
            AcceptServerCertificateThumbprint = request.AcceptCertificate
        };
        try
        {
            // Both the result and IsConnected must hold; either one false is treated as a failed
            // connect.
            if (!await adapter.ConnectAsync(cancellationToken).ConfigureAwait(false) || !adapter.IsConnected)
            {
                // The rejected-certificate case comes first because it alone can be fixed by
                // resending with acceptCertificate, and it reports the certificate's details for
                // the operator to check.
                if (adapter.RejectedServerCertificate is { } certificate)
                {
                    return new BrowseOutcome
                    {
                        Stage = "trust",
                        Reachable = true,
                        Endpoint = endpoint,
                        Message = "The server certificate is not in this connector's trust store. " +
                            "Check the thumbprint, then send it as 'acceptCertificate' to browse once; " +
                            "after deploying, trust it with -routeCertificates.",
                        Trust = new UntrustedCertificate(certificate.Thumbprint, certificate.Subject, certificate.NotBefore, certificate.NotAfter),
                    };
                }
                // The server does not offer the security the connector asked for: say so rather
                // than fall back to another endpoint.
                if (adapter.RequestedSecurityNotOffered is { } refused)
                {
                    return BrowseOutcome.Failed("connect",
                        "The server does not offer the requested security (" + refused + "). " +
                        "Discovery does not fall back to another endpoint: check SECURITY_POLICY and MESSAGE_SECURITY " +
                        "against the server's endpoints.", endpoint, reachable: true);
                }
                if (adapter.ServerCertificateProblem is { } refusal)
                {
                    return BrowseOutcome.Failed("trust",
                        "The server certificate was refused (" + refusal + "). Accepting it once cannot fix that: " +
                        "the server needs a valid certificate.", endpoint, reachable: true);
                }
                // A cancelled token here is reported as a timeout, and the server as unreachable.
                return BrowseOutcome.Failed("connect",
                    cancellationToken.IsCancellationRequested
                        ? "The OPC UA server did not answer in time."
                        : "Could not create an OPC UA session.", endpoint, reachable: false);
            }
            var outcome = await work(adapter, endpoint, config).ConfigureAwait(false);
            // Which security the session actually negotiated.
            if (adapter.ActiveSecurity() is { } security)
            {
                // Extra is added to, not replaced, so anything the work already put there
                // survives.
                outcome.Extra ??= new JObject();
                outcome.Extra["security"] = new JObject { ["policy"] = security.Item1, ["mode"] = security.Item2 };
            }
            return outcome;
        }
        // The server answered but refused the request, for example a login it wants or a node
        // the session may not read.
        catch (ServiceResultException e)
        {
            return BrowseOutcome.Failed("browse", "The server refused the browse: " + e.Message, endpoint, reachable: true);
        }
        finally
        {
            try
            {
                // Disconnect runs on every path, including the early refusals, and its own failure
                // is swallowed so it cannot replace the outcome already chosen.
                await adapter.DisconnectAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }
}
