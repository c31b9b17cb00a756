using System.Linq;
using System.Reflection;

namespace TalroTix.Commands;

/// <summary>
/// Turns <c>CLICommands</c>' <c>[Option]</c> properties carrying <see
/// cref="BrokerCommandAttribute"/> into <see cref="BrokerCommandDescriptor"/>
/// rows, and indexes them so each surface can ask "which commands reach me?"
///
/// <para>The registry reads attributes already present on
/// <c>McMaster.Extensions.CommandLineUtils.OptionAttribute</c>; it declares no
/// attribute of its own, so projecting a surface from it cannot drift from
/// what the parser recognizes.</para>
/// </summary>
public static class BrokerCommandRegistry
{
    /// <summary>
    /// Each index is built once on first access and then shared; the token and spelling indexes
    /// both read All, so all three reflect the same scan of CLICommands.
    /// </summary>
    private static readonly System.Lazy<System.Collections.Immutable.ImmutableArray<BrokerCommandDescriptor>> LazyAll =
        new(() => [.. ScanType(typeof(CLICommands))]);

    private static readonly System.Lazy<System.Collections.Immutable.ImmutableDictionary<string, BrokerCommandDescriptor>> LazyByToken =
        new(BuildTokenIndex);

    private static readonly System.Lazy<System.Collections.Immutable.ImmutableDictionary<string, string>> LazyParserSpelling =
        new(BuildParserSpellingIndex);

    /// <summary>All generated descriptors, in declaration order.</summary>
    public static System.Collections.Generic.IReadOnlyList<BrokerCommandDescriptor> All => LazyAll.Value;

    /// <summary>
    /// Read index from command token to descriptor, across every generated
    /// descriptor.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, BrokerCommandDescriptor> ByToken => LazyByToken.Value;

    /// <summary>
    /// Maps a command's textual (MQTT/REST) token back to the spelling the
    /// command-line parser registered that command under. Returns the token
    /// unchanged when it is unknown.
    /// </summary>
    public static string ParserSpelling(string token)
    {
        // A null token skips the lookup and comes back as null rather than throwing.
        return token is not null && LazyParserSpelling.Value.TryGetValue(token, out var spelling)
            ? spelling
            : token;
    }

    /// <summary>Descriptors projected onto the given surface.</summary>
    public static System.Collections.Generic.IEnumerable<BrokerCommandDescriptor> ForSurface(CommandSurfaces surface) =>
        All.Where(d => d.Surfaces.HasFlag(surface));

    /// <summary>
    /// Scans a type for <c>[Option]</c> + <see cref="BrokerCommandAttribute"/>
    /// properties, in declaration order. The seam for unit-testing the
    /// projection rule against a synthetic type.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<BrokerCommandDescriptor> ScanType(System.Type optionsType)
    {
        System.ArgumentNullException.ThrowIfNull(optionsType);

        var rows = new System.Collections.Generic.List<BrokerCommandDescriptor>();

        // Non-public properties are included, so an annotated option stays a command whatever its
        // accessibility; inherited and static properties are not scanned.
        foreach (var property in optionsType.GetProperties(
                     System.Reflection.BindingFlags.Public
                     | System.Reflection.BindingFlags.NonPublic
                     | System.Reflection.BindingFlags.Instance))
        {
            var option = property.GetCustomAttribute<McMaster.Extensions.CommandLineUtils.OptionAttribute>();
            var annotation = property.GetCustomAttribute<BrokerCommandAttribute>();
            if (option is null || annotation is null)
                continue;  // only annotated [Option]s are commands.

            // A template such as "-v|--verbose" yields ["-v", "--verbose"]; a template with no
            // dash-prefixed part is a declaration error, so this throws rather than producing a
            // command nobody can type.
            var tokens = ParseTemplate(option.Template);
            if (tokens.Count == 0)
                throw new System.InvalidOperationException(
                    $"[Option] on {optionsType.Name}.{property.Name} declares no usable token.");

            // The first short form wins; for "-v|--verbose" the primary is "-v", and for
            // "--verbose" alone it falls back to "--verbose".
            var primary = tokens.FirstOrDefault(t => !t.StartsWith("--", System.StringComparison.Ordinal)) ?? tokens[0];

            rows.Add(new BrokerCommandDescriptor(
                PrimaryToken: primary,
                Tokens: tokens,
                CommandName: annotation.CommandName,
                RequiredPermission: annotation.RequiredPermission,
                Handler: annotation.Handler,
                Method: annotation.Method,
                Surfaces: annotation.Surfaces,
                ExclusionReason: annotation.ExclusionReason,
                MutatesState: annotation.MutatesState,
                Dispatched: annotation.Dispatched,
                Description: option.Description ?? string.Empty));
        }

        return rows;
    }

    /// <summary>
    /// Splits an <c>[Option]</c> template (<c>"-v|--verbose"</c>) into its
    /// tokens, keeping only the parts that start with <c>-</c>.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<string> ParseTemplate(string? template)
    {
        if (string.IsNullOrWhiteSpace(template))
            return System.Array.Empty<string>();

        // Entries are trimmed before the dash test, so "-v | --verbose" still yields both tokens;
        // bare names without a leading dash are dropped.
        return template.Split('|', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Where(t => t.StartsWith('-'))
            .ToArray();
    }

    private static System.Collections.Immutable.ImmutableDictionary<string, BrokerCommandDescriptor> BuildTokenIndex()
    {
        // Tokens are compared ignoring case, so "-V" and "-v" collide and count as duplicates
        // across commands.
        var index = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<string, BrokerCommandDescriptor>(
            System.StringComparer.OrdinalIgnoreCase);

        foreach (var descriptor in All)
        {
            foreach (var token in descriptor.Tokens)
            {
                // A short and long form of one option both belong; anything else
                // sharing a token is a declaration bug and should fail loudly.
                if (index.ContainsKey(token))
                    throw new System.InvalidOperationException(
                        $"Duplicate command token '{token}' — declared by both " +
                        $"'{index[token].CommandName}' and '{descriptor.CommandName}'.");

                index[token] = descriptor;
            }
        }

        return index.ToImmutable();
    }

    private static System.Collections.Immutable.ImmutableDictionary<string, string> BuildParserSpellingIndex()
    {
        // Every token of a command maps onto its last token that is not a
        // "--" long form, or onto its last token when all are long forms.
        var index = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<string, string>(
            System.StringComparer.OrdinalIgnoreCase);

        foreach (var descriptor in All)
        {
            // Unlike the primary token, this picks the last short form: for "-a|-b|--long" every
            // token maps to "-b", and for "--long" alone to "--long".
            var nominalized = descriptor.Tokens.LastOrDefault(
                                  t => !t.StartsWith("--", System.StringComparison.Ordinal))
                              ?? descriptor.Tokens[^1];

            // Plain assignment, so a token shared by two commands silently maps to the later one;
            // the duplicate check lives only in BuildTokenIndex.
            foreach (var token in descriptor.Tokens)
                index[token] = nominalized;
        }

        return index.ToImmutable();
    }

    /// <summary>
    /// Validates a registry: every command must state its stance, and a
    /// command omitted from a surface must say why.
    ///
    /// <para>An omission must be a declared decision rather than the
    /// default. <see cref="P:BrokerCommandAttribute.ExclusionReason"/> is that
    /// statement; a command reaching every surface states none.</para>
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Validate(
        System.Collections.Generic.IReadOnlyList<BrokerCommandDescriptor> descriptors)
    {
        System.ArgumentNullException.ThrowIfNull(descriptors);

        var problems = new System.Collections.Generic.List<string>();

        foreach (var descriptor in descriptors)
        {
            if (descriptor.Surfaces == CommandSurfaces.None)
            {
                problems.Add(
                    $"{descriptor.PrimaryToken}: projected onto no surface — remove the " +
                    $"[BrokerCommand] instead of declaring an unreachable command.");
            }
            else if (descriptor.Surfaces != CommandSurfaces.All
                     && string.IsNullOrWhiteSpace(descriptor.ExclusionReason))
            {
                problems.Add(
                    $"{descriptor.PrimaryToken}: omits a surface ({descriptor.Surfaces}) but states no " +
                    $"ExclusionReason. Say why, so the omission is a decision and not an accident.");
            }

            // The handler method must exist and, when dispatched, be invokable.
            var method = descriptor.Handler.GetMethod(
                descriptor.Method,
                BindingFlags.Public | BindingFlags.Static);

            // The lookup asks for public static methods only, so an existing instance or
            // non-public method is reported as missing too.
            if (method is null)
            {
                problems.Add($"{descriptor.PrimaryToken}: handler {descriptor.Handler.FullName}.{descriptor.Method} is not a public static method.");
            }
            else if (descriptor.Dispatched && !BrokerCommandInvoker.IsInvokable(method))
            {
                problems.Add(
                    $"{descriptor.PrimaryToken}: dispatched handler {descriptor.Handler.Name}.{descriptor.Method} must be " +
                    $"public static with 0 parameters or a single string parameter so the " +
                    $"dispatcher can invoke it. Set Dispatched = false if Commands.cs calls it " +
                    $"directly instead.");
            }

            // The Description becomes the generated tool description, so a
            // blank one would surface an empty tool.
            if (string.IsNullOrWhiteSpace(descriptor.Description))
            {
                problems.Add($"{descriptor.PrimaryToken}: [Option] has no Description. It becomes the generated tool description, so it cannot be blank.");
            }
        }

        // A CommandName must be unique, so two commands sharing one would be
        // ambiguous.
        var duplicateNames = descriptors
            .GroupBy(d => d.CommandName, System.StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1);

        foreach (var group in duplicateNames)
        {
            problems.Add(
                $"CommandName '{group.Key}' declared {group.Count()} times: " +
                string.Join(", ", group.Select(d => d.PrimaryToken)));
        }

        return problems;
    }

    /// <summary>Throws <see cref="System.InvalidOperationException"/> if the live registry is inconsistent.</summary>
    public static void ValidateOrThrow()
    {
        // Validation runs against the lazily built list, so this also forces the scan and surfaces
        // any template error thrown while scanning.
        var problems = Validate(All);
        if (problems.Count > 0)
        {
            throw new System.InvalidOperationException(
                "Broker command registry is invalid:" + System.Environment.NewLine
                + string.Join(System.Environment.NewLine, problems.Select(p => "  - " + p)));
        }
    }
}
