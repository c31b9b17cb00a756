using System.Text.RegularExpressions;

namespace TalroTix.Routes.DB
{
    /// <summary>
    /// Masks credentials that a driver's error message may echo from a connection string before
    /// the message is logged or published: the login of a URI (scheme://user:password@host) and
    /// key=value secrets (password, pwd, user id, uid, username).
    /// </summary>
    public static class RouteErrorRedactor
    {
        private static readonly Regex UriLogin = new Regex(@"(?i)\b([a-z][a-z0-9+.\-]*://)[^/@\s]+@", RegexOptions.Compiled);
        private static readonly Regex KeyValueSecrets = new Regex(@"(?i)\b(password|pwd|user id|uid|username)\s*=\s*[^;&\s]*", RegexOptions.Compiled);

        public static string Redact(string message)
        {
            if (string.IsNullOrEmpty(message)) return message ?? string.Empty;
            string redacted = UriLogin.Replace(message, "$1***@");
            return KeyValueSecrets.Replace(redacted, "$1=***");
        }
    }
}
