namespace TalroTix.Routes.Auth;

/// <summary>Closed route-auth vocabulary.</summary>
public enum ClientAuthKind
{
    None,
    ApiKey,
    Bearer,
    Basic,
    AwsSigV4,
    Oauth2ClientCredentials,
    /// <summary>
    /// The only kind here that must persist a grant between runs, namely the refresh token.
    /// </summary>
    Oauth2RefreshToken,   // first grant needing persistence
    Oauth2JwtBearer,
    GoogleMetadata,
    // LOGIN TOKEN family (DS5: three additions, no fourth kind). One login handshake feeds
    // any number of routes; the token travels the existing header/query placement.
    LoginToken,           // POST creds -> TOKEN (header/query placement)
    Oauth2Password,       // RFC 6749 S4.3 Resource Owner Password Credentials
    Oauth2SamlBearer,     // RFC 7521 bearer assertion grant
}
