using TalroTix.Users;

namespace TalroTix.MQTT.Auth;

/// <summary>
/// Outcome of an OIDC access-token validation: the projected user and the
/// token's expiry on success, the refusal reason otherwise.
/// </summary>
public readonly struct OidcValidationResult
{
    /// <summary>
    /// Success carries a user and an expiry; failure carries only a reason.
    /// </summary>
    private OidcValidationResult(bool success, MQTTUser? user, string? reason, DateTimeOffset? expiresAt)
    {
        Success = success;
        User = user;
        Reason = reason;
        ExpiresAt = expiresAt;
    }

    public bool Success { get; }

    public MQTTUser? User { get; }

    public string? Reason { get; }

    public DateTimeOffset? ExpiresAt { get; }

    /// <summary>
    /// The expiry is the token's exp and becomes the deadline used for the disconnect.
    /// </summary>
    public static OidcValidationResult Ok(MQTTUser user, DateTimeOffset expiresAt) =>
        new(true, user, null, expiresAt);

    public static OidcValidationResult Fail(string reason) =>
        new(false, null, reason, null);
}
