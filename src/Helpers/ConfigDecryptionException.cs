using System.Security.Cryptography;

namespace TalroTix.Helpers
{
    /// <summary>
    /// A sealed configuration (or its key file) cannot be read: empty, malformed, truncated, not
    /// decryptable with the key at hand, or the key file itself is unusable. Derives from
    /// <see cref="CryptographicException"/> so readers that catch that also catch this.
    /// </summary>
    public class ConfigDecryptionException : CryptographicException
    {
        public ConfigDecryptionException(string message)
            : base(message)
        {
        }

        public ConfigDecryptionException(string message, Exception? innerException)
            : base(message, innerException)
        {
        }
    }
}
