// Stand-in for the OPC UA .NET Standard SDK (namespaces Opc.Ua, Opc.Ua.Client, Opc.Ua.Configuration,
// Opc.Ua.Server), which no registry here serves. Only the types and members the program calls
// (OpcUaAdapter, OpcUaServerEngine, CalrorelOpcUaServer, OpcUaNodeManager, OpcUaPkiPath,
// OpcUaConnectorBrowser); numeric values (status codes, attribute ids, node classes, built-in types,
// security policy URIs) are the ones the OPC UA specification assigns. There is no OPC UA stack
// behind it: endpoint discovery, session creation, certificate creation and server start fail with
// a clear error, so no client connects and no server listens.
using System.Collections;
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua
{
    internal static class StandIn
    {
        public const string Message = "the OPC UA SDK is not available in this build (stand-in)";
    }

    public enum ApplicationType { Server = 0, Client = 1, ClientAndServer = 2, DiscoveryServer = 3 }

    public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }

    public enum UserTokenType { Anonymous = 0, UserName = 1, Certificate = 2, IssuedToken = 3 }

    public enum BrowseDirection { Forward = 0, Inverse = 1, Both = 2 }

    public enum TimestampsToReturn { Source = 0, Server = 1, Both = 2, Neither = 3 }

    [Flags]
    public enum NodeClass
    {
        Unspecified = 0, Object = 1, Variable = 2, Method = 4, ObjectType = 8,
        VariableType = 16, ReferenceType = 32, DataType = 64, View = 128
    }

    [Flags]
    public enum BrowseResultMask
    {
        None = 0, ReferenceTypeId = 1, IsForward = 2, NodeClass = 4, BrowseName = 8,
        DisplayName = 16, TypeDefinition = 32, All = 63
    }

    public enum BuiltInType
    {
        Null = 0, Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7,
        Int64 = 8, UInt64 = 9, Float = 10, Double = 11, String = 12, DateTime = 13, Guid = 14,
        ByteString = 15, XmlElement = 16, NodeId = 17, ExpandedNodeId = 18, StatusCode = 19,
        QualifiedName = 20, LocalizedText = 21, ExtensionObject = 22, DataValue = 23, Variant = 24,
        DiagnosticInfo = 25, Number = 26, Integer = 27, UInteger = 28, Enumeration = 29
    }

    public static class Attributes
    {
        public const uint Value = 13;
        public const uint DataType = 14;
        public const uint ValueRank = 15;
    }

    public static class SecurityPolicies
    {
        public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None";
        public const string Basic128Rsa15 = "http://opcfoundation.org/UA/SecurityPolicy#Basic128Rsa15";
        public const string Basic256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256";
        public const string Basic256Sha256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
        public const string Aes128_Sha256_RsaOaep = "http://opcfoundation.org/UA/SecurityPolicy#Aes128_Sha256_RsaOaep";
        public const string Aes256_Sha256_RsaPss = "http://opcfoundation.org/UA/SecurityPolicy#Aes256_Sha256_RsaPss";
    }

    public static class StatusCodes
    {
        public const uint Good = 0;
        public const uint BadUnexpectedError = 0x80010000;
        public const uint BadCommunicationError = 0x80050000;
        public const uint BadNotConnected = 0x808A0000;
        public const uint BadCertificateUntrusted = 0x801A0000;
        public const uint BadUserAccessDenied = 0x801F0000;
        public const uint BadIdentityTokenRejected = 0x80210000;
        public const uint BadSecurityPolicyRejected = 0x80550000;
        public const uint BadCertificateChainIncomplete = 0x810D0000;

        /// <summary>
        /// Only these nine codes have names here, while the SDK's StatusCodes names every code the
        /// specification defines. Any other code therefore gives an empty name, so
        /// ServiceResultException(uint) gets an empty message and StatusCode.ToString falls back to
        /// hex, such as 0x80330000.
        /// </summary>
        private static readonly Dictionary<uint, string> Names = new()
        {
            [Good] = "Good",
            [BadUnexpectedError] = "BadUnexpectedError",
            [BadCommunicationError] = "BadCommunicationError",
            [BadNotConnected] = "BadNotConnected",
            [BadCertificateUntrusted] = "BadCertificateUntrusted",
            [BadUserAccessDenied] = "BadUserAccessDenied",
            [BadIdentityTokenRejected] = "BadIdentityTokenRejected",
            [BadSecurityPolicyRejected] = "BadSecurityPolicyRejected",
            [BadCertificateChainIncomplete] = "BadCertificateChainIncomplete",
        };

        /// <summary>The symbolic name of a code (its severity and sub-code bits), or empty when unknown.</summary>
        public static string GetBrowseName(uint code) =>
            Names.TryGetValue(code & 0xFFFF0000, out var name) ? name : string.Empty;
    }

    public readonly struct StatusCode : IEquatable<StatusCode>
    {
        public StatusCode(uint code) { Code = code; }

        public uint Code { get; }
        public uint CodeBits => Code & 0xFFFF0000;

        public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;
        public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;

        public static implicit operator StatusCode(uint code) => new StatusCode(code);
        public static bool operator ==(StatusCode a, StatusCode b) => a.Code == b.Code;
        public static bool operator !=(StatusCode a, StatusCode b) => a.Code != b.Code;
        public bool Equals(StatusCode other) => Code == other.Code;
        public override bool Equals(object? obj) => obj is StatusCode other && Equals(other);
        public override int GetHashCode() => Code.GetHashCode();

        public override string ToString()
        {
            var name = StatusCodes.GetBrowseName(Code);
            return string.IsNullOrEmpty(name) ? $"0x{Code:X8}" : name;
        }
    }

    public class ServiceResult
    {
        public ServiceResult(StatusCode code, string? localizedText = null, ServiceResult? innerResult = null)
        {
            StatusCode = code;
            LocalizedText = localizedText;
            InnerResult = innerResult;
        }

        public StatusCode StatusCode { get; }
        public string? LocalizedText { get; }
        public ServiceResult? InnerResult { get; }

        public static bool IsBad(ServiceResult? result) => result != null && StatusCode.IsBad(result.StatusCode);

        public static implicit operator ServiceResult(uint code) => new ServiceResult(code);

        public string ToLongString() =>
            InnerResult == null ? ToString() : ToString() + " <- " + InnerResult.ToLongString();

        public override string ToString() =>
            string.IsNullOrEmpty(LocalizedText) ? StatusCode.ToString() : $"{StatusCode}: {LocalizedText}";
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(uint statusCode) : this(statusCode, StatusCodes.GetBrowseName(statusCode)) { }

        public ServiceResultException(StatusCode statusCode) : this(statusCode.Code) { }

        public ServiceResultException(uint statusCode, string message) : this(statusCode, message, null) { }

        public ServiceResultException(uint statusCode, string message, Exception? innerException) : base(message, innerException)
        {
            Result = new ServiceResult(statusCode, message);
        }

        public ServiceResult Result { get; }
        public uint StatusCode => Result.StatusCode.Code;

        public static ServiceResultException Create(uint code, string format, params object[] args) =>
            new ServiceResultException(code, args.Length == 0 ? format : string.Format(format, args));

        public static ServiceResultException Create(uint code, Exception e, string format, params object[] args) =>
            new ServiceResultException(code, args.Length == 0 ? format : string.Format(format, args), e);
    }

    public class NodeId : IEquatable<NodeId>
    {
        public static readonly NodeId Null = new NodeId(0u, 0);

        private readonly object _identifier;

        public NodeId(uint value, ushort namespaceIndex = 0)
        {
            _identifier = value;
            NamespaceIndex = namespaceIndex;
        }

        public NodeId(string value, ushort namespaceIndex)
        {
            _identifier = value ?? string.Empty;
            NamespaceIndex = namespaceIndex;
        }

        public ushort NamespaceIndex { get; }
        public object Identifier => _identifier;

        public static bool IsNull(NodeId? nodeId) =>
            nodeId is null || (nodeId.NamespaceIndex == 0 && nodeId._identifier is uint n && n == 0)
            || (nodeId._identifier is string s && s.Length == 0);

        /// <summary>Parses the standard text form: optional "ns=N;" then "i=", "s=", "g=" or "b=".</summary>
        public static NodeId Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Null;
            ushort ns = 0;
            var rest = text.Trim();
            if (rest.StartsWith("ns=", StringComparison.Ordinal))
            {
                var semi = rest.IndexOf(';');
                if (semi < 0 || !ushort.TryParse(rest.AsSpan(3, semi - 3), out ns))
                    throw new ServiceResultException(0x80330000, $"Invalid NodeId '{text}'.");
                rest = rest[(semi + 1)..];
            }
            if (rest.StartsWith("i=", StringComparison.Ordinal) && uint.TryParse(rest.AsSpan(2), out var numeric))
                return new NodeId(numeric, ns);
            // Here "g=" and "b=" bodies are kept as string identifiers, so ToString prints them
            // back with "s=". The SDK parses them into a Guid and a ByteString identifier and
            // prints them with their own prefixes.
            if (rest.StartsWith("s=", StringComparison.Ordinal) || rest.StartsWith("g=", StringComparison.Ordinal)
                || rest.StartsWith("b=", StringComparison.Ordinal))
                return new NodeId(rest[2..], ns);
            throw new ServiceResultException(0x80330000, $"Invalid NodeId '{text}'.");
        }

        public bool Equals(NodeId? other) =>
            other is not null && NamespaceIndex == other.NamespaceIndex && Equals(_identifier, other._identifier);

        public override bool Equals(object? obj) => obj is NodeId other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(NamespaceIndex, _identifier);

        public override string ToString()
        {
            var id = _identifier is uint n ? $"i={n}" : $"s={_identifier}";
            return NamespaceIndex == 0 ? id : $"ns={NamespaceIndex};{id}";
        }
    }

    public class ExpandedNodeId
    {
        public ExpandedNodeId(NodeId nodeId) { InnerNodeId = nodeId; }

        public NodeId InnerNodeId { get; }

        /// <summary>
        /// The namespace table is ignored and the inner NodeId is returned as stored. The SDK uses
        /// the table to map an expanded id's namespace URI to an index.
        /// </summary>
        public static NodeId? ToNodeId(ExpandedNodeId? nodeId, NamespaceTable? namespaceTable) => nodeId?.InnerNodeId;

        public override string ToString() => InnerNodeId?.ToString() ?? string.Empty;
    }

    public class NamespaceTable
    {
        private readonly List<string> _uris = new() { "http://opcfoundation.org/UA/" };
        public int Count => _uris.Count;
    }

    public static class ObjectIds
    {
        public static readonly NodeId ObjectsFolder = new NodeId(85u);
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId HierarchicalReferences = new NodeId(33u);
        public static readonly NodeId HasSubtype = new NodeId(45u);
    }

    public class QualifiedName
    {
        public QualifiedName(string name, ushort namespaceIndex = 0)
        {
            Name = name;
            NamespaceIndex = namespaceIndex;
        }

        public string Name { get; }
        public ushort NamespaceIndex { get; }
    }

    public class LocalizedText
    {
        public LocalizedText(string text) { Text = text; }
        public string Text { get; }
    }

    public readonly struct Variant
    {
        public Variant(object? value) { Value = value; }
        public object? Value { get; }
    }

    public class DataValue
    {
        public DataValue() { }
        public DataValue(Variant value) { Value = value.Value; }
        public object? Value { get; set; }
        public StatusCode StatusCode { get; set; }
    }

    public class TypeInfo
    {
        private TypeInfo(BuiltInType builtInType) { BuiltInType = builtInType; }

        public BuiltInType BuiltInType { get; }

        /// <summary>The built-in type a data type node stands for (namespace 0, ids 1 to 29), else Null.</summary>
        public static BuiltInType GetBuiltInType(NodeId? dataTypeId) =>
            dataTypeId is { NamespaceIndex: 0, Identifier: uint id } && id is >= 1 and <= 29
                ? (BuiltInType)id
                : BuiltInType.Null;

        /// <summary>The built-in type of a .NET value (arrays by their element type).</summary>
        public static TypeInfo Construct(object? value)
        {
            var type = value?.GetType();
            if (type is { IsArray: true } && type != typeof(byte[])) type = type.GetElementType();
            return new TypeInfo(type switch
            {
                null => BuiltInType.Null,
                _ when type == typeof(bool) => BuiltInType.Boolean,
                _ when type == typeof(sbyte) => BuiltInType.SByte,
                _ when type == typeof(byte) => BuiltInType.Byte,
                _ when type == typeof(short) => BuiltInType.Int16,
                _ when type == typeof(ushort) => BuiltInType.UInt16,
                _ when type == typeof(int) => BuiltInType.Int32,
                _ when type == typeof(uint) => BuiltInType.UInt32,
                _ when type == typeof(long) => BuiltInType.Int64,
                _ when type == typeof(ulong) => BuiltInType.UInt64,
                _ when type == typeof(float) => BuiltInType.Float,
                _ when type == typeof(double) => BuiltInType.Double,
                _ when type == typeof(string) => BuiltInType.String,
                _ when type == typeof(DateTime) => BuiltInType.DateTime,
                _ when type == typeof(Guid) => BuiltInType.Guid,
                _ when type == typeof(byte[]) => BuiltInType.ByteString,
                _ when type == typeof(System.Xml.XmlElement) => BuiltInType.XmlElement,
                _ when type == typeof(NodeId) => BuiltInType.NodeId,
                _ when type == typeof(ExpandedNodeId) => BuiltInType.ExpandedNodeId,
                _ when type == typeof(StatusCode) => BuiltInType.StatusCode,
                _ when type == typeof(QualifiedName) => BuiltInType.QualifiedName,
                _ when type == typeof(LocalizedText) => BuiltInType.LocalizedText,
                _ when type == typeof(ExtensionObject) => BuiltInType.ExtensionObject,
                _ when type == typeof(DataValue) => BuiltInType.DataValue,
                _ => BuiltInType.Variant
            });
        }
    }

    // ---- service parameter types -------------------------------------------------------------

    public class RequestHeader { }
    public class ResponseHeader { }
    public class ViewDescription { }
    public class DiagnosticInfoCollection : List<object> { }
    public class StringCollection : List<string> { }
    public class ByteStringCollection : List<byte[]> { }
    public class StatusCodeCollection : List<StatusCode> { }

    public class DataValueCollection : List<DataValue>
    {
        public DataValueCollection() { }
        public DataValueCollection(int capacity) : base(capacity) { }
    }

    public class ReadValueId
    {
        public NodeId? NodeId { get; set; }
        public uint AttributeId { get; set; }
    }

    public class ReadValueIdCollection : List<ReadValueId>
    {
        public ReadValueIdCollection() { }
        public ReadValueIdCollection(int capacity) : base(capacity) { }
        public ReadValueIdCollection(IEnumerable<ReadValueId> items) : base(items) { }
    }

    public class ReadResponse { public DataValueCollection? Results { get; set; } }

    public class WriteValue
    {
        public NodeId? NodeId { get; set; }
        public uint AttributeId { get; set; }
        public DataValue? Value { get; set; }
    }

    public class WriteValueCollection : List<WriteValue> { }
    public class WriteResponse { public StatusCodeCollection Results { get; set; } = new(); }

    public class BrowseDescription
    {
        public NodeId? NodeId { get; set; }
        public BrowseDirection BrowseDirection { get; set; }
        public NodeId? ReferenceTypeId { get; set; }
        public bool IncludeSubtypes { get; set; }
        public uint NodeClassMask { get; set; }
        public uint ResultMask { get; set; }
    }

    public class BrowseDescriptionCollection : List<BrowseDescription> { }

    public class ReferenceDescription
    {
        public ExpandedNodeId? NodeId { get; set; }
        public QualifiedName? BrowseName { get; set; }
        public LocalizedText? DisplayName { get; set; }
        public NodeClass NodeClass { get; set; }
    }

    public class ReferenceDescriptionCollection : List<ReferenceDescription> { }

    public class BrowseResult
    {
        public StatusCode StatusCode { get; set; }
        public byte[]? ContinuationPoint { get; set; }
        public ReferenceDescriptionCollection References { get; set; } = new();
    }

    public class BrowseResultCollection : List<BrowseResult> { }
    public class BrowseResponse { public BrowseResultCollection? Results { get; set; } }
    public class BrowseNextResponse { public BrowseResultCollection? Results { get; set; } }

    public class RelativePathElement
    {
        public NodeId? ReferenceTypeId { get; set; }
        public bool IsInverse { get; set; }
        public bool IncludeSubtypes { get; set; }
        public QualifiedName? TargetName { get; set; }
    }

    public class RelativePath { public List<RelativePathElement> Elements { get; } = new(); }

    public class BrowsePath
    {
        public NodeId? StartingNode { get; set; }
        public RelativePath RelativePath { get; set; } = new();
    }

    public class BrowsePathCollection : List<BrowsePath> { }
    public class BrowsePathTarget { public ExpandedNodeId? TargetId { get; set; } }
    public class BrowsePathResult { public List<BrowsePathTarget> Targets { get; } = new(); }
    public class BrowsePathResultCollection : List<BrowsePathResult> { }

    // ---- endpoints and identities ------------------------------------------------------------

    public class ApplicationDescription
    {
        public string? ApplicationUri { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public StringCollection DiscoveryUrls { get; set; } = new();
    }

    public class UserTokenPolicy
    {
        public UserTokenPolicy(UserTokenType tokenType) { TokenType = tokenType; }
        public UserTokenType TokenType { get; }
    }

    public class UserTokenPolicyCollection : List<UserTokenPolicy>
    {
        public UserTokenPolicyCollection() { }
        public UserTokenPolicyCollection(IEnumerable<UserTokenPolicy> items) : base(items) { }
    }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; } = string.Empty;
        public MessageSecurityMode SecurityMode { get; set; }
        public string? SecurityPolicyUri { get; set; }
        public ApplicationDescription? Server { get; set; }
        public UserTokenPolicyCollection UserIdentityTokens { get; set; } = new();
        public byte[]? ServerCertificate { get; set; }
    }

    public class EndpointDescriptionCollection : List<EndpointDescription> { }

    public class EndpointConfiguration
    {
        public int OperationTimeout { get; set; } = 120000;

        public static EndpointConfiguration Create() => new EndpointConfiguration();

        /// <summary>
        /// Only OperationTimeout is copied from the transport quotas. The SDK's Create also copies
        /// the other quotas, such as the message, string and array size limits and the channel and
        /// token lifetimes.
        /// </summary>
        public static EndpointConfiguration Create(ApplicationConfiguration applicationConfiguration) =>
            new EndpointConfiguration { OperationTimeout = applicationConfiguration.TransportQuotas?.OperationTimeout ?? 120000 };
    }

    public class ConfiguredEndpoint
    {
        public ConfiguredEndpoint(object? collection, EndpointDescription description, EndpointConfiguration? configuration)
        {
            Description = description;
            Configuration = configuration;
        }

        public EndpointDescription Description { get; }
        public EndpointConfiguration? Configuration { get; }
    }

    /// <summary>Endpoint discovery (GetEndpoints); there is no transport, so creating one fails.</summary>
    public sealed class DiscoveryClient : IDisposable
    {
        private DiscoveryClient() { }

        public static DiscoveryClient Create(Uri discoveryUrl, EndpointConfiguration? configuration) =>
            throw new ServiceResultException(StatusCodes.BadCommunicationError,
                $"Cannot discover endpoints at {discoveryUrl}: {StandIn.Message}.");

        public Task<EndpointDescriptionCollection> GetEndpointsAsync(StringCollection? profileUris) =>
            throw new ServiceResultException(StatusCodes.BadNotConnected, StandIn.Message);

        public void Dispose() { }
    }

    public class UserIdentityToken { }
    public class AnonymousIdentityToken : UserIdentityToken { }

    public class UserNameIdentityToken : UserIdentityToken
    {
        public string UserName { get; set; } = string.Empty;
        public string DecryptedPassword { get; set; } = string.Empty;
    }

    public class X509IdentityToken : UserIdentityToken
    {
        public X509Certificate2? Certificate { get; set; }
    }

    public class UserIdentity
    {
        public UserIdentity(AnonymousIdentityToken token) { Token = token; }
        public UserIdentity(string userName, string password) { Token = new UserNameIdentityToken { UserName = userName, DecryptedPassword = password }; }
        public UserIdentity(X509Certificate2? certificate) { Token = new X509IdentityToken { Certificate = certificate }; }
        public UserIdentity(UserNameIdentityToken token) { Token = token; }
        public UserIdentity(X509IdentityToken token) { Token = token; }

        public UserIdentityToken Token { get; }
    }

    // ---- configuration and certificates ------------------------------------------------------

    public class CertificateStoreIdentifier
    {
        public string? StoreType { get; set; }
        public string? StorePath { get; set; }
    }

    public class CertificateTrustList : CertificateStoreIdentifier { }

    public interface ICertificateStore : IDisposable
    {
        Task<X509Certificate2Collection> FindByThumbprintAsync(string thumbprint);
        Task AddAsync(X509Certificate2 certificate);
    }

    public class CertificateIdentifier : CertificateStoreIdentifier
    {
        public string? SubjectName { get; set; }
        public X509Certificate2? Certificate { get; set; }

        /// <summary>A "Directory" store: certificates under certs/, with private keys (PFX) under private/.</summary>
        public ICertificateStore OpenStore() => new DirectoryCertificateStore(Utils.ReplaceSpecialFolderNames(StorePath ?? string.Empty));

        private sealed class DirectoryCertificateStore : ICertificateStore
        {
            private readonly string _root;

            public DirectoryCertificateStore(string root) { _root = root; }

            public Task<X509Certificate2Collection> FindByThumbprintAsync(string thumbprint)
            {
                var found = new X509Certificate2Collection();
                foreach (var dir in new[] { Path.Combine(_root, "certs"), Path.Combine(_root, "private") })
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (var file in Directory.EnumerateFiles(dir))
                    {
                        try
                        {
                            var cert = Path.GetExtension(file).Equals(".pfx", StringComparison.OrdinalIgnoreCase)
                                ? X509CertificateLoader.LoadPkcs12FromFile(file, null)
                                : X509CertificateLoader.LoadCertificateFromFile(file);
                            if (string.Equals(cert.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)) found.Add(cert);
                            else cert.Dispose();
                        }
                        catch (System.Security.Cryptography.CryptographicException) { }
                    }
                }
                return Task.FromResult(found);
            }

            public Task AddAsync(X509Certificate2 certificate)
            {
                var certs = Path.Combine(_root, "certs");
                Directory.CreateDirectory(certs);
                File.WriteAllBytes(Path.Combine(certs, certificate.Thumbprint + ".der"), certificate.RawData);
                if (certificate.HasPrivateKey)
                {
                    var keys = Path.Combine(_root, "private");
                    Directory.CreateDirectory(keys);
                    File.WriteAllBytes(Path.Combine(keys, certificate.Thumbprint + ".pfx"), certificate.Export(X509ContentType.Pfx));
                }
                return Task.CompletedTask;
            }

            public void Dispose() { }
        }
    }

    public class SecurityConfiguration
    {
        public CertificateIdentifier ApplicationCertificate { get; set; } = new();
        public CertificateTrustList? TrustedIssuerCertificates { get; set; }
        public CertificateTrustList? TrustedPeerCertificates { get; set; }
        public CertificateTrustList? RejectedCertificateStore { get; set; }
        public bool AutoAcceptUntrustedCertificates { get; set; }
        public bool SuppressNonceValidationErrors { get; set; }
    }

    public class TransportConfiguration { }
    public class TransportConfigurationCollection : List<TransportConfiguration> { }

    public class TransportQuotas { public int OperationTimeout { get; set; } = 120000; }

    public class ClientConfiguration { public int DefaultSessionTimeout { get; set; } = 60000; }

    public class TraceConfiguration { }

    public class ServerSecurityPolicy
    {
        public MessageSecurityMode SecurityMode { get; set; }
        public string? SecurityPolicyUri { get; set; }
    }

    public class ServerSecurityPolicyCollection : List<ServerSecurityPolicy> { }

    public class ServerConfiguration
    {
        public StringCollection BaseAddresses { get; set; } = new();
        public ServerSecurityPolicyCollection SecurityPolicies { get; set; } = new();
        public UserTokenPolicyCollection UserTokenPolicies { get; set; } = new();
        public bool DiagnosticsEnabled { get; set; }
        public int MaxSessionCount { get; set; }
        public int MinSessionTimeout { get; set; }
        public int MaxSessionTimeout { get; set; }
        public int MaxRequestAge { get; set; }
        public int MinPublishingInterval { get; set; }
        public int MaxPublishingInterval { get; set; }
        public int PublishingResolution { get; set; }
        public int MaxSubscriptionLifetime { get; set; }
        public int MaxMessageQueueSize { get; set; }
        public int MaxNotificationQueueSize { get; set; }
        public int MaxNotificationsPerPublish { get; set; }
        public int MaxPublishRequestCount { get; set; }
        public int MaxSubscriptionCount { get; set; }
        public int MinSubscriptionLifetime { get; set; }
    }

    public class CertificateValidationEventArgs : EventArgs
    {
        public CertificateValidationEventArgs(ServiceResult? error, X509Certificate2? certificate)
        {
            Error = error;
            Certificate = certificate;
        }

        public ServiceResult? Error { get; }
        public X509Certificate2? Certificate { get; }
        public bool Accept { get; set; }
    }

    public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

    public class CertificateValidator
    {
        public event CertificateValidationEventHandler? CertificateValidation;

        /// <summary>Without the SDK's trust lists nothing can be validated; a handler may still accept.</summary>
        public void Validate(X509Certificate2? certificate)
        {
            var args = new CertificateValidationEventArgs(new ServiceResult(StatusCodes.BadCertificateUntrusted, StandIn.Message), certificate);
            CertificateValidation?.Invoke(this, args);
            if (!args.Accept)
                throw new ServiceResultException(StatusCodes.BadCertificateUntrusted, $"Certificate not trusted: {StandIn.Message}.");
        }
    }

    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; } = string.Empty;
        public string ApplicationUri { get; set; } = string.Empty;
        public ApplicationType ApplicationType { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; } = new();
        public TransportConfigurationCollection TransportConfigurations { get; set; } = new();
        public TransportQuotas? TransportQuotas { get; set; }
        public ClientConfiguration? ClientConfiguration { get; set; }
        public ServerConfiguration? ServerConfiguration { get; set; }
        public TraceConfiguration? TraceConfiguration { get; set; }
        public CertificateValidator CertificateValidator { get; } = new();

        /// <summary>Checks what can be checked without the SDK: the pieces the application type needs.</summary>
        public Task ValidateAsync(ApplicationType applicationType)
        {
            // Only these three checks run here. The SDK's ValidateAsync also opens the certificate
            // stores and loads the application certificate. ApplicationCertificate defaults to a
            // new instance, so that check fails only when it is set to null.
            if (string.IsNullOrEmpty(ApplicationName))
                throw new ServiceResultException(StatusCodes.BadUnexpectedError, "ApplicationName must be specified.");
            if (SecurityConfiguration?.ApplicationCertificate == null)
                throw new ServiceResultException(StatusCodes.BadUnexpectedError, "ApplicationCertificate must be specified.");
            if (applicationType == ApplicationType.Server && ServerConfiguration == null)
                throw new ServiceResultException(StatusCodes.BadUnexpectedError, "ServerConfiguration must be specified.");
            return Task.CompletedTask;
        }
    }

    public interface IServiceMessageContext { }

    public class ServiceMessageContext : IServiceMessageContext
    {
        public static IServiceMessageContext GlobalContext { get; } = new ServiceMessageContext();
    }

    public interface IEncodeable { }

    public class ExtensionObject
    {
        public ExpandedNodeId? TypeId { get; set; }
        public object? Body { get; set; }

        public static bool IsNull(ExtensionObject? extension) => extension == null || (extension.TypeId == null && extension.Body == null);

        public static IEncodeable? ToEncodeable(ExtensionObject? extension) => extension?.Body as IEncodeable;
    }

    public sealed class BinaryEncoder : IDisposable
    {
        public BinaryEncoder(IServiceMessageContext context) { }

        public void WriteEncodeable(string? fieldName, IEncodeable value, Type systemType) =>
            throw new NotSupportedException($"OPC UA binary encoding of {systemType.Name}: {StandIn.Message}.");

        /// <summary>
        /// This always returns an empty buffer, and WriteEncodeable throws before anything is
        /// written. The SDK's encoder returns the bytes written to it.
        /// </summary>
        public byte[] CloseAndReturnBuffer() => Array.Empty<byte>();

        public void Dispose() { }
    }

    public static class Utils
    {
        /// <summary>Expands %SpecialFolder% names (e.g. %LocalApplicationData%) to the OS folder.</summary>
        public static string ReplaceSpecialFolderNames(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            var start = input.IndexOf('%');
            if (start < 0) return input;
            var end = input.IndexOf('%', start + 1);
            if (end < 0) return input;
            var name = input.Substring(start + 1, end - start - 1);
            if (!Enum.TryParse<Environment.SpecialFolder>(name, true, out var folder)) return input;
            return input.Substring(0, start) + Environment.GetFolderPath(folder) + input.Substring(end + 1);
        }
    }

    public static class X509Utils
    {
        /// <summary>The first URI in the certificate's subject alternative names, or empty.</summary>
        public static string GetApplicationUriFromCertificate(X509Certificate2 certificate)
        {
            var extension = certificate.Extensions["2.5.29.17"];
            if (extension == null) return string.Empty;
            try
            {
                var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
                var uriTag = new Asn1Tag(TagClass.ContextSpecific, 6);
                while (reader.HasData)
                {
                    var tag = reader.PeekTag();
                    if (tag.HasSameClassAndValue(uriTag))
                        return reader.ReadCharacterString(UniversalTagNumber.IA5String, uriTag);
                    reader.ReadEncodedValue();
                }
            }
            catch (AsnContentException) { }
            return string.Empty;
        }
    }
}

namespace Opc.Ua.Client
{
    public class KeepAliveEventArgs : EventArgs
    {
        public KeepAliveEventArgs(ServiceResult? status) { Status = status; }
        public ServiceResult? Status { get; }
    }

    public delegate void KeepAliveEventHandler(ISession session, KeepAliveEventArgs e);

    public class OperationLimits { public uint MaxNodesPerRead { get; set; } }

    public interface ISession : IDisposable
    {
        bool Connected { get; }
        bool Disposed { get; }
        int KeepAliveInterval { get; set; }
        event KeepAliveEventHandler KeepAlive;
        NamespaceTable NamespaceUris { get; }
        OperationLimits? OperationLimits { get; }
        EndpointDescription? Endpoint { get; }
        ConfiguredEndpoint? ConfiguredEndpoint { get; }

        Task<BrowseResponse> BrowseAsync(RequestHeader? requestHeader, ViewDescription? view, uint requestedMaxReferencesPerNode,
            BrowseDescriptionCollection nodesToBrowse, CancellationToken ct);
        Task<BrowseNextResponse> BrowseNextAsync(RequestHeader? requestHeader, bool releaseContinuationPoints,
            ByteStringCollection continuationPoints, CancellationToken ct);
        ResponseHeader Browse(RequestHeader? requestHeader, ViewDescription? view, uint requestedMaxReferencesPerNode,
            BrowseDescriptionCollection nodesToBrowse, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
        ResponseHeader BrowseNext(RequestHeader? requestHeader, bool releaseContinuationPoints, ByteStringCollection continuationPoints,
            out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
        ResponseHeader TranslateBrowsePathsToNodeIds(RequestHeader? requestHeader, BrowsePathCollection browsePaths,
            out BrowsePathResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
        Task<ReadResponse> ReadAsync(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn,
            ReadValueIdCollection nodesToRead, CancellationToken ct);
        Task<DataValue> ReadValueAsync(NodeId nodeId, CancellationToken ct = default);
        Task<WriteResponse> WriteAsync(RequestHeader? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct);
        Task<StatusCode> CloseAsync(int timeout, CancellationToken ct = default);
    }

    /// <summary>A client session; none is ever created by this stand-in.</summary>
    public abstract class Session : ISession
    {
        public IServiceMessageContext MessageContext { get; } = ServiceMessageContext.GlobalContext;
        public abstract bool Connected { get; }
        public abstract bool Disposed { get; }
        public abstract int KeepAliveInterval { get; set; }
        public abstract event KeepAliveEventHandler KeepAlive;
        public abstract NamespaceTable NamespaceUris { get; }
        public abstract OperationLimits? OperationLimits { get; }
        public abstract EndpointDescription? Endpoint { get; }
        public abstract ConfiguredEndpoint? ConfiguredEndpoint { get; }
        public abstract Task<BrowseResponse> BrowseAsync(RequestHeader? requestHeader, ViewDescription? view, uint requestedMaxReferencesPerNode,
            BrowseDescriptionCollection nodesToBrowse, CancellationToken ct);
        public abstract Task<BrowseNextResponse> BrowseNextAsync(RequestHeader? requestHeader, bool releaseContinuationPoints,
            ByteStringCollection continuationPoints, CancellationToken ct);
        public abstract ResponseHeader Browse(RequestHeader? requestHeader, ViewDescription? view, uint requestedMaxReferencesPerNode,
            BrowseDescriptionCollection nodesToBrowse, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
        public abstract ResponseHeader BrowseNext(RequestHeader? requestHeader, bool releaseContinuationPoints, ByteStringCollection continuationPoints,
            out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
        public abstract ResponseHeader TranslateBrowsePathsToNodeIds(RequestHeader? requestHeader, BrowsePathCollection browsePaths,
            out BrowsePathResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
        public abstract Task<ReadResponse> ReadAsync(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn,
            ReadValueIdCollection nodesToRead, CancellationToken ct);
        public abstract Task<DataValue> ReadValueAsync(NodeId nodeId, CancellationToken ct = default);
        public abstract Task<WriteResponse> WriteAsync(RequestHeader? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct);
        public abstract Task<StatusCode> CloseAsync(int timeout, CancellationToken ct = default);
        public abstract void Dispose();
    }

    public class DefaultSessionFactory
    {
        public static DefaultSessionFactory Instance { get; } = new DefaultSessionFactory();

        public Task<ISession> CreateAsync(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint,
            bool updateBeforeConnect, bool checkDomain, string sessionName, uint sessionTimeout,
            UserIdentity? identity, IList<string>? preferredLocales) =>
            Task.FromException<ISession>(new ServiceResultException(StatusCodes.BadNotConnected,
                $"Cannot open an OPC UA session to {endpoint.Description.EndpointUrl}: {StandIn.Message}."));
    }
}

namespace Opc.Ua.Server
{
    public interface INodeManager { }

    public enum SessionEventReason { Created, Activated, Impersonating, Closing }

    /// <summary>A client session on the server.</summary>
    public interface ISession
    {
        NodeId? Id { get; }
        X509Certificate2? ClientCertificate { get; }
    }

    public class ImpersonateEventArgs : EventArgs
    {
        public ImpersonateEventArgs(UserIdentityToken newIdentity) { NewIdentity = newIdentity; }
        public UserIdentityToken NewIdentity { get; }
        public UserIdentity? Identity { get; set; }
        public ServiceResult? IdentityValidationError { get; set; }
    }

    public delegate void ImpersonateEventHandler(ISession session, ImpersonateEventArgs args);
    public delegate void SessionEventHandler(ISession session, SessionEventReason reason);

    public class SessionManager
    {
        public event ImpersonateEventHandler? ImpersonateUser;
        public event SessionEventHandler? SessionCreated;
        public event SessionEventHandler? SessionClosing;

        /// <summary>
        /// This returns a new empty list on every call, and the three events are never raised, so
        /// no session ever appears. The SDK returns the sessions currently open on the server.
        /// </summary>
        public IList<ISession> GetSessions() => new List<ISession>();
    }

    public interface IServerInternal
    {
        SessionManager SessionManager { get; }
    }

    public class ResourceManager
    {
        public ResourceManager(ApplicationConfiguration configuration) { }
    }

    public class MasterNodeManager
    {
        public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration, string? dynamicNamespaceUri,
            params INodeManager[] additionalManagers)
        {
            // NodeManagers holds only the managers passed in, and the server, configuration and
            // namespace URI are ignored. The SDK's master node manager also adds its own core and
            // diagnostics node managers.
            NodeManagers = additionalManagers;
        }

        public IReadOnlyList<INodeManager> NodeManagers { get; }
    }

    /// <summary>Base of a node manager that owns one namespace of the server's address space.</summary>
    public abstract class CustomNodeManager2 : INodeManager
    {
        protected CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, params string[] namespaceUris)
        {
            Server = server;
            NamespaceUris = namespaceUris;
        }

        protected IServerInternal Server { get; }
        public IReadOnlyList<string> NamespaceUris { get; }
    }

    /// <summary>An OPC UA server; without the SDK it is never started (ApplicationInstance.Start fails).</summary>
    public class StandardServer
    {
        public CertificateValidator CertificateValidator { get; } = new();

        public virtual ResponseHeader GetEndpoints(RequestHeader requestHeader, string endpointUrl, StringCollection localeIds,
            StringCollection profileUris, out EndpointDescriptionCollection endpoints)
        {
            // This always reports no endpoints. The SDK's server answers with the endpoints built
            // from its configured base addresses and security policies.
            endpoints = new EndpointDescriptionCollection();
            return new ResponseHeader();
        }

        public virtual ResponseHeader CreateSession(RequestHeader requestHeader, ApplicationDescription clientDescription, string serverUri,
            string endpointUrl, string sessionName, byte[] clientNonce, byte[] clientCertificate, double requestedSessionTimeout,
            uint maxResponseMessageSize, out NodeId sessionId, out NodeId authenticationToken, out double revisedSessionTimeout,
            out byte[] serverNonce, out byte[] serverCertificate, out EndpointDescriptionCollection serverEndpoints,
            out SignedSoftwareCertificateCollection serverSoftwareCertificates, out SignatureData serverSignature,
            out uint maxRequestMessageSize) =>
            throw new ServiceResultException(StatusCodes.BadNotConnected, StandIn.Message);

        protected virtual ResourceManager CreateResourceManager(IServerInternal server, ApplicationConfiguration configuration) =>
            new ResourceManager(configuration);

        protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) =>
            new MasterNodeManager(server, configuration, null);

        protected virtual void OnServerStarted(IServerInternal server) { }

        public virtual void Stop() { }
    }

    public class SignedSoftwareCertificateCollection : List<object> { }
    public class SignatureData { }
}

namespace Opc.Ua.Configuration
{
    public class ApplicationInstance
    {
        public ApplicationConfiguration? ApplicationConfiguration { get; set; }

        public ValueTask<bool> CheckApplicationInstanceCertificatesAsync(bool silent, ushort lifeTimeInMonths) =>
            ValueTask.FromException<bool>(new ServiceResultException(StatusCodes.BadUnexpectedError,
                $"Cannot create or check the application instance certificate: {StandIn.Message}."));

        public Task Start(Opc.Ua.Server.StandardServer server) =>
            Task.FromException(new ServiceResultException(StatusCodes.BadUnexpectedError,
                $"Cannot start the OPC UA server: {StandIn.Message}."));
    }
}
