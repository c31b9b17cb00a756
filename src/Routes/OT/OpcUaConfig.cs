/*
 * Holds OPC UA settings as settable properties with defaults: client endpoint and security,
 * credentials, client certificate files, browse options, and the port, names and folders for
 * hosting a server.
 */
namespace TalroTix.Routes.OT
{
    public class OpcUaConfig
    {
        public bool AutoAcceptUntrustedCertificates { get; set; }
        public bool SuppressNonceValidationErrors { get; set; }

        /// <summary>
        /// The default endpoint uses the opc.tcp scheme on localhost port 4840, the same port as
        /// the ServerPort default.
        /// </summary>
        public string EndpointUrl { get; set; } = "opc.tcp://localhost:4840";
        public OpcUaAuthMode AuthMode { get; set; }

        public OpcUaSecurityPolicy SecurityPolicy { get; set; } = OpcUaSecurityPolicy.Basic256Sha256;
        public OpcUaMessageSecurity MessageSecurity { get; set; } = OpcUaMessageSecurity.SignAndEncrypt;
        /// <summary>
        /// Defaults to false even though the policy and message mode above default to their
        /// strongest listed values.
        /// </summary>
        public bool UseSecurity { get; set; }

        /// <summary>
        /// Credential and path strings default to empty rather than null.
        /// </summary>
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public int Timeout { get; set; } = 90000;
        public int SessionTimeout { get; set; } = 60000;
        public int KeepAliveInterval { get; set; } = 5000;

        public string ClientCertPath { get; set; } = "";
        public string ClientKeyPath { get; set; } = "";
        public string ClientCertPassword { get; set; } = "";

        public string BrowseRootPath { get; set; } = "Objects";
        public bool UseBrowsePath { get; set; }
        /// <summary>
        /// The default of -1 is outside the unsigned range of OPC UA namespace indexes.
        /// </summary>
        public int BrowseNamespaceIndex { get; set; } = -1;
        public bool BrowseOnValueChange { get; set; }

        public int ServerPort { get; set; } = 4840;
        public string EndpointPath { get; set; } = "";
        public string AdvertisedHost { get; set; } = "";
        public string ApplicationName { get; set; } = "";
        public string ApplicationUri { get; set; } = "";
        public string NamespaceUri { get; set; } = "";
        public string RootFolder { get; set; } = "";
        public string PkiDir { get; set; } = "";
        /// <summary>
        /// Anonymous access is on by default and certificate authentication is off.
        /// </summary>
        public bool AllowAnonymous { get; set; } = true;
        public bool AllowCertificateAuth { get; set; }
    }
}
