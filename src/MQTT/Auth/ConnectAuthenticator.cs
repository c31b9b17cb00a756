using System;
using System.Text.Json;
using System.Threading.Tasks;
using static TalroTix.Station.Logger;
using TalroTix.Users;
using MQTTnet.Protocol;

namespace TalroTix.MQTT.Auth
{
    /// <summary>
    /// Credential and token verification outcome for an incoming CONNECT.
    /// </summary>
    internal readonly record struct ConnectAuthOutcome(MqttConnectReasonCode ReasonCode, MQTTUser User, DateTimeOffset? OidcExpiresAt, string Error = null, bool LocalFallbackAfterOidcFailure = false)
    {
        /// <summary>Success is the value, not an argument: 0 means connected, anything else is the rejection.</summary>
        public bool Success => ReasonCode == MqttConnectReasonCode.Success;
    }

    /// <summary>
    /// Log entry Decide hands back: level, outcome, description, and a structured template with its
    /// arguments.
    /// </summary>
    internal readonly record struct ConnectAuthLog(Level Level, Outcome Outcome, string Description, string MessageTemplate, object[] Args);

    /// <summary>
    /// RejectWith is null on success; Log is null when nothing needs to be written.
    /// </summary>
    internal readonly record struct ConnectAuthDecision(MqttConnectReasonCode? RejectWith, ConnectAuthLog? Log);

    internal static class ConnectAuthenticator
    {
        /// <summary>
        /// Verifies the credentials a client sent: an OIDC bearer JWT in the
        /// password first, then the local user store.
        ///
        /// oidcValidate is null when OIDC is not configured. findLocalUser
        /// returns null when there is no such user.
        /// </summary>
        internal static async Task<ConnectAuthOutcome> AuthenticateAsync(
            string userName,
            string password,
            Func<string, Task<OidcValidationResult>> oidcValidate,
            Func<string, MQTTUser> findLocalUser,
            bool anonymousLogin)
        {
            // The OIDC path is tried only when OIDC is configured and the password is shaped like
            // a JWT; every other password goes straight to the local store.
            if (oidcValidate != null && TryGetBearerJwt(password, out var bearerToken))
            {
                OidcValidationResult oidc;
                try
                {
                    oidc = await oidcValidate(bearerToken).ConfigureAwait(false);
                }
                catch (Exception oe)
                {
                    // An exception from the validator means the provider could not be asked, so it
                    // maps to ServerUnavailable rather than bad credentials.
                    return new ConnectAuthOutcome(MqttConnectReasonCode.ServerUnavailable, null, null, oe.Message);
                }

                if (oidc.Success)
                {
                    return new ConnectAuthOutcome(MqttConnectReasonCode.Success, oidc.User, oidc.ExpiresAt);
                }

                // The token is not valid OIDC. If the credentials nevertheless
                // match a configured local user, fall through to local
                // authentication instead of rejecting.
                var localAfterOidc = findLocalUser(userName);
                // Both the user name and the whole password, including any "Bearer " prefix, must
                // equal the stored values.
                if (localAfterOidc != null && LocalPasswordMatches(localAfterOidc, userName, password))
                {
                    // The OIDC refusal reason travels in Error so Decide can log why the local
                    // store accepted a JWT-shaped password.
                    return new ConnectAuthOutcome(MqttConnectReasonCode.Success, localAfterOidc, null, oidc.Reason, LocalFallbackAfterOidcFailure: true);
                }

                return new ConnectAuthOutcome(MqttConnectReasonCode.BadUserNameOrPassword, null, null, oidc.Reason);
            }

            var mqttUser = findLocalUser(userName);

            // A CONNECT with no matching user is let in only when anonymous login is allowed.
            if (mqttUser == null)
            {
                // A user name matching no local user is accepted only under anonymous login, with
                // no user attached.
                return anonymousLogin
                    ? new ConnectAuthOutcome(MqttConnectReasonCode.Success, null, null)
                    : new ConnectAuthOutcome(MqttConnectReasonCode.BadUserNameOrPassword, null, null);
            }

            return LocalPasswordMatches(mqttUser, userName, password)
                ? new ConnectAuthOutcome(MqttConnectReasonCode.Success, mqttUser, null)
                : new ConnectAuthOutcome(MqttConnectReasonCode.BadUserNameOrPassword, null, null);
        }

        /// <summary>
        /// Maps the verification outcome to what the connection does about it:
        /// the reason code to reject with, if any, and the log entry to write.
        /// </summary>
        internal static ConnectAuthDecision Decide(ConnectAuthOutcome outcome, string userName)
        {
            ConnectAuthLog? log = null;
            if (outcome.ReasonCode == MqttConnectReasonCode.ServerUnavailable)
            {
                // Error is null when there was no message, so it is replaced with an empty string
                // for the log argument.
                log = new ConnectAuthLog(Level.Error, Outcome.Fail, "OIDC token validation error", "Message: {Message}", new object[] { outcome.Error ?? "" });
            }
            else if (outcome.Success && outcome.LocalFallbackAfterOidcFailure)
            {
                // Explains why a password that looked like a JWT was accepted by the local store.
                log = new ConnectAuthLog(Level.Warning, Outcome.Success, "Password looked like a JWT but OIDC refused it; authenticated against the local user store", "UserName: {UserName} , Reason: {Reason}", new object[] { userName ?? "", outcome.Error ?? "" });
            }

            // The reason code is passed on only on failure; success leaves RejectWith null.
            var rejectWith = outcome.Success ? null : (MqttConnectReasonCode?)outcome.ReasonCode;
            return new ConnectAuthDecision(rejectWith, log);
        }

        private static bool LocalPasswordMatches(MQTTUser user, string userName, string password)
        {
            // Match both the username *and* password.
            return userName == user.UserName && password == user.Password;
        }

        /// <summary>
        /// Recognises a bearer JWT a client has put in its password field.
        ///
        /// An optional "Bearer " prefix is stripped. The rest must be three
        /// non-empty base64url segments (no padding, no segment of length
        /// ≡ 1 mod 4), and the first segment must decode to a JSON object with
        /// a non-empty "alg" and, if "typ" is present, a typ naming JWT.
        ///
        /// Everything else stays on the local path, so a valid local user can still
        /// log in.
        /// </summary>
        internal static bool TryGetBearerJwt(string password, out string token)
        {
            token = string.Empty;

            if (string.IsNullOrEmpty(password)) return false;

            // The prefix is matched ignoring case, so "bearer " also counts; the token returned
            // never includes it.
            var candidate = password.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? password.Substring("Bearer ".Length)
                : password;

            var parts = candidate.Split('.');
            if (parts.Length != 3) return false;

            foreach (var part in parts)
            {
                // Empty segments fail here, so "a..b" splits into three parts yet is still
                // rejected.
                if (part.Length == 0 || !IsBase64Url(part)) return false;
            }

            if (!HasJoseHeader(parts[0])) return false;

            token = candidate;
            return true;
        }

        private static bool IsBase64Url(string segment)
        {
            foreach (var c in segment)
            {
                var ok = (c >= 'A' && c <= 'Z')
                    || (c >= 'a' && c <= 'z')
                    || (c >= '0' && c <= '9')
                    || c == '-' || c == '_';
                if (!ok) return false;
            }

            // Base64url without padding can never leave one character over: a length of 5 mod 4 is
            // 1 and can't encode whole bytes, while 6 (2 over) and 7 (3 over) can.
            return segment.Length % 4 != 1;
        }

        private static bool HasJoseHeader(string segment)
        {
            byte[] bytes;
            try
            {
                var s = segment.Replace('-', '+').Replace('_', '/');
                // Padding up to a multiple of four for Convert.FromBase64String: a length of 6
                // gets two '=', a length of 7 gets one, and 8 gets none.
                s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
                bytes = Convert.FromBase64String(s);
            }
            catch (FormatException)
            {
                return false;
            }

            try
            {
                using var json = JsonDocument.Parse(bytes);
                if (json.RootElement.ValueKind != JsonValueKind.Object) return false;

                if (!json.RootElement.TryGetProperty("alg", out var alg)
                    || alg.ValueKind != JsonValueKind.String
                    || string.IsNullOrEmpty(alg.GetString()))
                {
                    return false;
                }

                // A missing typ passes; a non-string typ, or one without "jwt" in any case, sends
                // the password down the local path.
                if (json.RootElement.TryGetProperty("typ", out var typ)
                    && (typ.ValueKind != JsonValueKind.String
                        || typ.GetString()?.IndexOf("jwt", StringComparison.OrdinalIgnoreCase) < 0))
                {
                    return false;
                }

                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
