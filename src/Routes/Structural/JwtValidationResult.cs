using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.Structural
{
    /// <summary>
    /// Outcome of <see cref="JwtAuthProvider.ValidateToken"/>: the token's claims when it is valid,
    /// else the reason it was refused.
    /// </summary>
    public class JwtValidationResult
    {
        public bool Valid { get; set; }
        public string Error { get; set; }
        public JObject Claims { get; set; }
    }
}
