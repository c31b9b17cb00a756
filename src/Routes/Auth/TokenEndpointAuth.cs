namespace TalroTix.Routes.Auth;

/// <summary>
/// How the client authenticates to the OAuth token endpoint.
/// </summary>
public enum TokenEndpointAuth
{
    ClientSecretBasic,                // Basic header: client_id:secret (S2.3.1)
    ClientSecretPost,                 // fields in body
    PrivateKeyJwt                     // client_assertion with JWT-bearer
}
