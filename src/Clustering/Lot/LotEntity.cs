using System.Security.Cryptography;
using System.Text;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// One entity as the LoT keeps it: an identifier, its canonical text, and a stable
/// hash of that text.
///
/// The text is stored in canonical form (see <see cref="Canonicalize"/>), so trailing blanks
/// do not change equality while significant interior text always does.
///
/// The kind is a plain string and is not limited to any fixed set of kinds.
/// </summary>
public sealed record LotEntity
{
    public LotEntity(string kind, string name, string source)
    {
        Kind = kind;
        Name = name;
        Source = Canonicalize(source);
        Sha256 = Hash(Source);
    }

    public string Kind { get; }
    public string Name { get; }
    public string Source { get; }
    public string Sha256 { get; }

    public LotEntityKey Key => new(Kind, Name);

    /// <summary>
    /// The text with each line's trailing spaces/tabs removed and trailing blank lines
    /// dropped, so a save that merely ends with a newline does not look like a change.
    /// Interior lines are untouched: indentation and internal blank lines carry meaning.
    /// </summary>
    public static string Canonicalize(string? source)
    {
        if (string.IsNullOrEmpty(source))
            return string.Empty;

        // Both CRLF and lone CR become LF before splitting, so the same text saved on another
        // platform gets the same hash.
        var lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
            lines[i] = lines[i].TrimEnd(' ', '\t');

        // Only trailing newlines are removed; "a \n\n b\t\n\n" becomes "a\n\n b", which keeps the
        // interior blank line.
        return string.Join('\n', lines).TrimEnd('\n');
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 canonical text, always 64 characters, so equal
    /// canonical text gives an equal hash on every node.
    /// </summary>
    private static string Hash(string canonicalSource)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalSource))).ToLowerInvariant();
}
