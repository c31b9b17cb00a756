/*
 * Holds a REST route's settings for server, client, CORS, inbound auth and outbound auth;
 * GlobalRestApiRoute.GetRestApiConfig fills it from route settings, and these initializers apply
 * only when it is built another way.
 */
using System.Collections.Generic;
using TalroTix.Routes.Auth;

namespace TalroTix.Routes.Structural
{
    public class RestApiConfig
    {
        public string BaseAddress { get; set; }
        public int ServerPort { get; set; } = 8080;
        /// <summary>
        /// Defaults to true here, whereas GetRestApiConfig defaults ENABLE_SERVER to false when the
        /// setting is absent.
        /// </summary>
        public bool EnableServer { get; set; } = true;
        public bool EnableClient { get; set; } = true;
        public bool UseSsl { get; set; } = false;
        public string ClientCertificatePath { get; set; }
        public string ClientCertificatePassword { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Starts non-null because request building copies it with the Dictionary constructor; keys
        /// compare case-sensitively.
        /// </summary>
        public Dictionary<string, string> DefaultHeaders { get; set; } = new();
        public string DefaultContentType { get; set; } = "application/json";
        public bool EnableCors { get; set; } = true;
        public string CorsOrigins { get; set; } = "*";
        public int RequestTimeout { get; set; } = 30;
        public int MaxRequestBodySize { get; set; } = 1048576; // 1MB

        // Inbound authentication
        public string AuthMode { get; set; } = "NONE";
        public string AuthSecret { get; set; }                     // API key value
        public string AuthHeader { get; set; } = "X-API-Key";     // header name for API key
        public string JwtSecret { get; set; }
        public string JwtIssuer { get; set; }
        public string JwtAudience { get; set; }
        public int JwtExpiry { get; set; } = 3600;
        public string JwksUrl { get; set; }
        public bool EnableOAuth { get; set; } = false;
        public string OAuthClients { get; set; }

        // Outbound authentication
        public OutboundAuthOptions OutboundAuth { get; set; }
    }
}
