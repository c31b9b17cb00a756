using System.Globalization;
using System.Text.Json;
using TalroTix.Agents.Runtime;
using TalroTix.Agents.Skills;
using TalroTix.Commands;

namespace TalroTix.Agents;

/// <summary>
/// The brokered operations behind the <c>-addSkill</c> command and its companions.
/// </summary>
/// <remarks>
/// Commands and administrative tools both return a <see cref="CommandResult"/>, so one
/// implementation serves the operator through the console and administrative tools
/// through the broker. Each operation reports failure through the result rather than by
/// throwing.
/// </remarks>
public static class AgentStoreCommands
{
    /// <summary>
    /// The skill store the operations read and write, resolved from the live broker.
    /// </summary>
    internal static Func<BrokerSkillStore> Skills { get; set; } =
        () => BrokerSkillStore.Shared;

    /// <summary>
    /// The long-term memory the store operations read, resolved from the live broker.
    /// </summary>
    internal static Func<AgentLongTermMemory> Memory { get; set; } =
        () => AgentLongTermMemory.Shared;

    /// <summary>
    /// Stores a skill supplied inline. The argument is the name followed by the body:
    /// <c>-addSkill demarrer_produit ---</c> then the markdown.
    /// </summary>
    public static CommandResult AddSkill(string argument)
    {
        (string? name, string body) = SplitNameAndBody(argument);

        // A null name goes through to the store, which decides how a body with no name is handled.
        return ToCommandResult(Skills().Add(name, body));
    }

    /// <summary>
    /// Removes a skill by name. A referenced skill is refused with its referrers.
    /// </summary>
    public static CommandResult RemoveSkill(string name)
    {
        SkillStoreResult outcome = Skills().Remove(Unquote(name));
        CommandResult result = ToCommandResult(outcome);

        // The referrer list is only added on failure; a failed remove with no referrers keeps just
        // the message.
        if (!outcome.Success && outcome.Agents.Count > 0)
        {
            result.Errors.AddRange(outcome.Agents.Select(agent =>
                $"Referenced by agent '{agent}'"));
        }

        return result;
    }

    /// <summary>
    /// Lists the stored skills.
    /// </summary>
    public static CommandResult ListSkills()
    {
        BrokerSkillStore skills = Skills();
        skills.EnsureLoaded();

        return Ok(skills.ListJson());
    }

    /// <summary>
    /// Shows a skill's latest version, or one named by an optional version number.
    /// </summary>
    public static CommandResult ShowSkill(string argument)
    {
        string[] parts = Words(argument);
        if (parts.Length == 0)
        {
            return Failed("Usage: -showSkill <name> [version]");
        }

        int? version = null;
        if (parts.Length > 1)
        {
            // NumberStyles.None refuses signs, spaces and separators, so "-1" or "+2" is rejected
            // here rather than passed on as a version.
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int number))
            {
                return Failed($"'{parts[1]}' is not a version number.");
            }

            version = number;
        }

        BrokerSkillStore skills = Skills();
        skills.EnsureLoaded();

        return ToCommandResult(skills.Show(parts[0], version));
    }

    /// <summary>
    /// Lists the long-term memory stores with their entry counts.
    /// </summary>
    public static CommandResult ListMemoryStores()
    {
        var stores = Memory().Stores().Select(store => new
        {
            store.Store,
            Entries = store.Count,
            store.Bytes,
            LastUsedUtc = store.LastSavedUtc
        });

        return Ok(JsonSerializer.Serialize(stores));
    }

    /// <summary>
    /// Shows the newest entries of one store in full.
    /// </summary>
    public static CommandResult ShowMemoryStore(string argument)
    {
        string[] parts = Words(argument);
        if (parts.Length == 0)
        {
            return Failed("Usage: -showMemoryStore <store> [n]");
        }

        // Entry count used when the second word is absent.
        int count = 20;
        if (parts.Length > 1)
        {
            // The same parse rules, plus a zero check: "0" parses but is refused.
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out count) || count <= 0)
            {
                return Failed($"'{parts[1]}' is not a positive entry count.");
            }
        }

        AgentLongTermMemory memory = Memory();
        // Checked first so an unknown name gets its own message instead of an empty entry list.
        if (!memory.Exists(parts[0]))
        {
            return Failed($"No memory store is named '{parts[0]}'.");
        }

        return Ok(EntriesJson(memory, parts[0], count));
    }

    /// <summary>
    /// Empties one memory store. The name is the whole argument, so a name containing a
    /// space is still spelled as one.
    /// </summary>
    public static CommandResult ClearMemoryStore(string store)
    {
        // Unquote trims only the outer quotes and spaces; inner spaces stay, so "line 2" stays one
        // name.
        string name = Unquote(store);
        AgentLongTermMemory memory = Memory();

        if (!memory.Exists(name))
        {
            return Failed($"No memory store is named '{name}'.");
        }

        // The count returned is what Clear reports, and it may be 0 for a store that exists but is
        // empty.
        int removed = memory.Clear(name);

        return Ok($"Memory store '{name}' cleared ({removed} entries removed).");
    }

    /// <summary>
    /// Exports one memory store as JSON, every entry in full.
    /// </summary>
    public static CommandResult ExportMemoryStore(string store)
    {
        string name = Unquote(store);
        AgentLongTermMemory memory = Memory();

        if (!memory.Exists(name))
        {
            return Failed($"No memory store is named '{name}'.");
        }

        return Ok(EntriesJson(memory, name));
    }

    // The name, then the body. Text that opens with --- is a body with no name before it.
    internal static (string? Name, string Body) SplitNameAndBody(string argument)
    {
        // Null reads as empty; only leading whitespace goes, so the body's trailing text is kept
        // as written.
        string text = (argument ?? string.Empty).TrimStart();
        if (text.Length == 0 || text.StartsWith("---", StringComparison.Ordinal))
        {
            return (null, text);
        }

        // The first whitespace of any kind ends the name, so a newline straight after the name
        // works as well as a space.
        int separator = text.IndexOfAny([' ', '\t', '\r', '\n']);
        if (separator < 0)
        {
            // A name with no body.
            return (Unquote(text), string.Empty);
        }

        // E.g. "demarrer_produit ---\n# Titre" gives name "demarrer_produit" and body "---\n#
        // Titre".
        return (Unquote(text.Substring(0, separator)), text.Substring(separator + 1).TrimStart());
    }

    /// <summary>
    /// A null count is handed to Entries unchanged, which export relies on to get every entry.
    /// </summary>
    private static string EntriesJson(AgentLongTermMemory memory, string store, int? count = null) =>
        JsonSerializer.Serialize(new
        {
            store,
            entries = memory.Entries(store, count).Select(entry => new
            {
                entry.Subject,
                entry.Text,
                entry.Agent,
                entry.TaskId,
                entry.Principal,
                entry.SavedUtc
            })
        });

    // Words are split on whitespace and each one is unquoted.
    private static string[] Words(string argument) => (argument ?? string.Empty)
        .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(Unquote)
        .ToArray();

    /// <summary>
    /// Trim runs before the quote trim, so spaces inside the quotes survive: "\" a \"" gives " a ".
    /// </summary>
    private static string Unquote(string value) => (value ?? string.Empty).Trim().Trim('"');

    private static CommandResult ToCommandResult(SkillStoreResult result) =>
        result.Success ? Ok(result.Message) : Failed(result.Message);

    private static CommandResult Ok(string message) =>
        new() { Success = true, Message = message };

    /// <summary>
    /// The message is repeated in Errors so callers that read only the error list still see why it
    /// failed.
    /// </summary>
    private static CommandResult Failed(string message) =>
        new() { Success = false, Message = message, Errors = [message] };
}
