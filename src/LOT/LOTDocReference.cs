/*
 * Holds a fixed, in-memory table of LOT language help entries keyed by upper-case token names, and
 * turns those entries into short help text for an editor. Get, GetOrDefault, GetAll and
 * GetByCategory all read one static dictionary. That dictionary is built once, when the class is
 * first used, and no method here changes it afterwards. FormatSuggestion and
 * FormatInlineSuggestion take an entry produced by those lookups and join some of its fields,
 * either into a multi-line block or into one pipe-separated line. No method writes shared state,
 * so the calls need no particular order. An unknown key comes back as null, and a null entry
 * formats as an empty string.
 */
using System;
using System.Collections.Generic;

namespace TalroTix.LOT;

/// <summary>
/// Maps parser internal error token names to human-readable keyword names,
/// syntax hints, categories, and links to the online documentation.
/// </summary>
public static class LOTDocReference
{
    /// <summary>
    /// Every DocUrl in the table is this prefix followed by a path and an optional anchor. Changing
    /// it moves all 69 links at once. Because it is a const, its value is fixed at compile time and
    /// is ready before the dictionary initializer runs. If it were turned into a static readonly
    /// field, it would have to stay above _entries, because static initializers run in textual
    /// order. Otherwise the interpolations would see null, and every link would begin with the bare
    /// path. The fallback entries made by GetOrDefault do not use this prefix; the caller passes a
    /// complete URL.
    /// </summary>
    private const string DocsBase = "https://docs.lot-broker.example";

    /// <summary>
    /// Gets a reference entry by rule token name (e.g., "SET", "GET_TOPIC", "IF_THEN_ELSE").
    /// Returns null if no entry exists for that token.
    /// </summary>
    public static DocEntry? Get(string key) => _entries.GetValueOrDefault(key);

    /// <summary>
    /// Gets a reference entry by rule token name, or returns a fallback entry with just the doc link.
    /// </summary>
    public static DocEntry? GetOrDefault(string key, string? fallbackUrl = null)
    {
        // The lookup uses the dictionary's default comparer, which is ordinal and case-sensitive.
        // So "SET" finds the entry but "set" or "Set" does not, and falls through to the fallback
        // logic. A null key is not treated as a miss: Dictionary.TryGetValue throws
        // ArgumentNullException for it, the same as Get. A hit returns the shared record instance
        // held in the table, not a copy. Because DocEntry is a record with init-only properties,
        // callers cannot alter the stored values through it.
        if (_entries.TryGetValue(key, out var entry))
            return entry;

        // A fresh DocEntry is built on every call and is never added to the table, so later calls
        // to Get with the same key still return null. The key as the caller spelled it becomes the
        // Keyword. Category is "Unknown", which no table entry uses. All text fields are empty, so
        // FormatSuggestion prints only the docs line and FormatInlineSuggestion prints only "Docs:
        // …". For example, GetOrDefault("FOO", u) formats as "Docs: u". An empty fallbackUrl still
        // yields an entry, but both formatters then return an empty string.
        if (fallbackUrl != null)
            return new DocEntry(key, "Unknown", "", "", "", "", fallbackUrl);

        // No table entry and no fallback URL gives null. The Format methods map null to an empty
        // string, so a caller can chain lookup and formatting without a null check.
        return null;
    }

    /// <summary>
    /// Returns all reference entries keyed by rule token name.
    /// </summary>
    public static IReadOnlyDictionary<string, DocEntry> GetAll() => _entries;

    /// <summary>
    /// Gets entries filtered by category (e.g., "Actions", "Models", "Connectors", "Rules", "Expressions").
    /// </summary>
    public static IEnumerable<DocEntry> GetByCategory(string category)
    {
        // This is an iterator method, so nothing runs until the caller enumerates the result. Each
        // new enumeration scans all 69 entries again in the dictionary's enumeration order, and
        // that order is not a documented order. Results are not cached. A caller that needs the
        // list more than once, or a stable order, should materialise or sort it. The filter looks
        // only at the Category string, not at the section banners in the initializer. So the
        // Agents and Things entries placed under the Connectors banner are not returned for
        // "Connectors".
        foreach (var kv in _entries)
        {
            // Plain string equality is ordinal and case-sensitive. Seven category strings are in
            // use: Actions (41 entries, spread over three banner sections), Expressions (8),
            // Models (7), Connectors (5), Rules (5), Agents (2) and Things (1). "actions", any
            // other spelling, or a null category matches nothing and yields an empty sequence.
            // "Unknown" also yields nothing, because fallback entries never enter the table.
            if (kv.Value.Category == category)
                yield return kv.Value;
        }
    }

    /// <summary>
    /// Formats a rule reference entry as a human-readable one-liner for the IDE.
    /// </summary>
    public static string FormatSuggestion(DocEntry? entry)
    {
        // A null entry, such as the result of Get for an unknown key, produces an empty string
        // rather than an exception. This lets callers pass lookups straight through.
        if (entry == null) return "";
        // Only the Syntax, Example and DocUrl fields are used. Keyword, Category, Summary and
        // CommonMistake are never shown in this multi-line form. Each part that is present adds
        // one element, and empty fields are skipped.
        var parts = new List<string>();
        // Syntax is added whole, newlines included. For IF_THEN_ELSE the Syntax holds three line
        // breaks, so the result spans more lines than the three labelled parts suggest. Only
        // Example gets cut to one line. A null or empty Syntax leaves out the "Syntax:" label
        // entirely, instead of printing it with nothing after it.
        if (!string.IsNullOrEmpty(entry.Syntax))
            parts.Add($"Syntax: {entry.Syntax}");
        // The emptiness check looks at the whole Example, not at its first line. An example that
        // began with a newline would pass this check and produce "Example: " with nothing after
        // it. None of the current table entries starts that way.
        if (!string.IsNullOrEmpty(entry.Example))
        {
            // Truncate multi-line examples to first line
            var firstLine = entry.Example.Split('\n')[0];
            // Only '\n' is split on, which matches how the table writes every multi-line value. A
            // '\r' before the break would stay at the end of the kept line. For example, for
            // IF_THEN_ELSE the kept line is "IF {temp} > 30 THEN", and the ELSE branch below it is
            // dropped. For TOPIC_POSITION the whole one-line example is kept, including the
            // trailing "// from …" text, because that text is part of the string.
            parts.Add($"Example: {firstLine}");
        }
        // The link goes last. For a fallback entry from GetOrDefault this is the only part
        // present, so the output is a single "Docs: <url>" line.
        if (!string.IsNullOrEmpty(entry.DocUrl))
            parts.Add($"Docs: {entry.DocUrl}");
        // The parts are joined with '\n' and there is no trailing newline. For SET the result is
        // three lines: the Syntax, the Example (which has one line already), and the Docs link.
        // When every field is empty the list is empty, and string.Join returns an empty string,
        // which the caller cannot tell apart from a null entry.
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Formats a single-line inline suggestion.
    /// </summary>
    public static string FormatInlineSuggestion(DocEntry? entry)
    {
        // As in FormatSuggestion, a missing entry becomes an empty string, so the output can be
        // placed beside code without a null check.
        if (entry == null) return "";
        // This form uses only CommonMistake and DocUrl. It never shows Syntax or Example, so it
        // stays short enough for one line next to the cursor.
        var parts = new List<string>();
        // CommonMistake is added whole and is not cut, so entries with several sentences, such as
        // MODEL_FIELD, give a long line. None of the current CommonMistake values contain a
        // newline, so the output stays on one line. A new entry that puts '\n' into this field
        // would break that.
        if (!string.IsNullOrEmpty(entry.CommonMistake))
            parts.Add(entry.CommonMistake);
        // The link follows the hint. For a fallback entry this is the only part, because its
        // CommonMistake is empty.
        if (!string.IsNullOrEmpty(entry.DocUrl))
            parts.Add($"Docs: {entry.DocUrl}");
        // The separator " | " appears only between parts that are present, with none at the start
        // or end. For example, for GET_TOPIC the result is "Missing quotes around the topic
        // string. | Docs: " followed by that entry's link. For an entry with only a DocUrl, the
        // result is just "Docs: …". With neither field, the result is an empty string.
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Index initializers call the dictionary's indexer setter rather than Add. A key repeated
    /// later in this list silently replaces the earlier entry instead of throwing at type
    /// initialization. Each value is built with target-typed new and named arguments, so the
    /// argument order does not matter, but all seven fields must be given. Keys are upper-case
    /// token names with underscores, and the Keyword field holds the display text. Multi-line
    /// values use "\n", which the formatters rely on. Several entries share one link anchor, for
    /// example the ENV and SECRET entries.
    /// </summary>
    private static readonly Dictionary<string, DocEntry> _entries = new()
    {
        // ------------------------------------------------------------------
        // Actions
        // ------------------------------------------------------------------
        ["SET"] = new(
            Keyword: "SET",
            Category: "Actions",
            Summary: "Assigns a value to a variable for use within the action. Optional AS type (like GET TOPIC … AS) fixes the C# type for hoisted variables in REPEAT/IF.",
            Syntax: "SET \"<variable>\" WITH <expression> [AS <type>]",
            Example: "SET \"myTemp\" WITH GET TOPIC \"sensor/temp\" AS DOUBLE",
            CommonMistake: "Missing WITH keyword between variable name and value (TO is an accepted alias).",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"
        ),
        ["GET_TOPIC"] = new(
            Keyword: "GET TOPIC",
            Category: "Actions",
            Summary: "Reads the current value of an MQTT topic. Supports type casting with AS.",
            Syntax: "GET TOPIC \"<topic>\" [AS <type>]",
            Example: "SET \"temp\" WITH GET TOPIC \"sensor/temperature\" AS DOUBLE",
            CommonMistake: "Missing quotes around the topic string.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#get-topic"
        ),
        ["CONNECTOR_STATUS"] = new(
            Keyword: "<connector>.<FIELD>",
            Category: "Actions",
            Summary: "Reads a curated in-memory RouteStatus field for a connector on this node (ENG-614). Postfix-only — CONNECTED/CONNECTION remain usable as variable names. Unknown connectors throw (catchable with ON ERROR); a disabled one throws \"Connector '<name>' is disabled\". Status fields are read-only.",
            Syntax: "<connector>.CONNECTED | .CONNECTION | .HEALTH | .TYPE | .ERRORS_* | .MESSAGES_* | .LAST_* | .UPTIME | .CONNECTED_SINCE | .WARNING | .TIMESTAMP",
            Example: "IF plc_route.CONNECTED THEN\n    PUBLISH TOPIC \"ok\" WITH plc_route.CONNECTION\nSET \"err\" WITH plc_route.LAST_ERROR\nSET CONNECTED WITH TRUE",
            CommonMistake: "Do not SET plc_route.CONNECTED — status fields are read-only. CONNECTION/HEALTH compare case-sensitively (PascalCase). lastError JSON maps to LAST_ERROR_AT; lastErrorMessage to LAST_ERROR.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations"
        ),
        ["GET_JSON"] = new(
            Keyword: "GET JSON",
            Category: "Actions",
            Summary: "Soft-deprecated: prefer member access (PAYLOAD.data.temperature). Extracts a value from JSON using a dot-number path (devices.0.id).",
            Syntax: "GET JSON \"<path>\" IN <source> [AS <type>]",
            Example: "SET \"temp\" WITH GET JSON \"data.temperature\" IN PAYLOAD AS DOUBLE",
            CommonMistake: "Prefer PAYLOAD.temperature AS DOUBLE. Dot-number paths only (no bracket indices).",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#get-json"
        ),
        ["JSON_MEMBER"] = new(
            Keyword: "JSON members (x.k)",
            Category: "Actions",
            Summary: "Reads and writes JSON members with a dot. PAYLOAD.temperature is the preferred short form; the same shape works for report.unit, {report}.unit, (expr).k. Works on PAYLOAD, {x}, a parenthesised expression, or a bare name the action has bound (SET target, INPUT, RETURN name, FOR variable); a dotted name on an unbound head stays a model field path. After a dot, an ALL-CAPS LoT method or keyword (UPPER, ROUND, KEYS, HAS, LENGTH, DELETE, JSON, ...) is a method; anything else (lowercase, ID, PV) is a member. A missing key or JSON null reads as NULL; writes create missing objects. x.JSON.k still works and means the same; use it, or a quoted key, for a key spelled like a method.",
            Syntax: "<source>.<path> [AS <type>]\n<source>.HAS(\"key\")\n<source>.KEYS | .LENGTH\nSET <source>.<path> = <expr>\nDELETE <source>.<path>\n<source>.\"<key>\"  |  <source>.JSON.<path>",
            Example: "SET id TO PAYLOAD.devices[0].id AS STRING\nSET report AS OBJECT = {}\nSET report.device.location = \"line-A\"\nSET report.unit = \"celsius\"\nSET h TO report.HAS(\"device\")\nDELETE report.unit\nSET m TO PAYLOAD.\"MAX\" AS INT",
            CommonMistake: "A key spelled like a method or with characters a name cannot have is quoted (PAYLOAD.\"MAX\", PAYLOAD.\"temp-1\") or uses PAYLOAD.JSON.MAX. PAYLOAD/RESULT are read-only. LENGTH counts an object's keys, an array's entries or a string's characters.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#get-json"
        ),
        ["GET_ENV"] = new(
            Keyword: "GET ENV",
            Category: "Actions",
            Summary: "Reads the value of an environment variable as text, or converted with AS INT, DOUBLE, BOOL or STRING.",
            Syntax: "GET ENV \"<variable_name>\" [AS INT|DOUBLE|BOOL|STRING]",
            Example: "SET \"dbHost\" WITH GET ENV \"DB_HOST\"",
            CommonMistake: "Missing quotes around the environment variable name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"
        ),
        ["GET_SECRET"] = new(
            Keyword: "GET SECRET",
            Category: "Actions",
            Summary: "Reads the decrypted value of an encrypted secret as text, or converted with AS INT, DOUBLE, BOOL or STRING.",
            Syntax: "GET SECRET \"<secret_name>\" [AS INT|DOUBLE|BOOL|STRING]",
            Example: "SET dbPass TO GET SECRET \"DB_PASSWORD\"",
            CommonMistake: "Missing quotes around the secret name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"
        ),
        ["GET_MODEL"] = new(
            Keyword: "GET MODEL",
            Category: "Actions",
            Summary: "Fetches a model instance from a database connector with optional filtering.",
            Syntax: "GET MODEL \"<model>\" FROM \"<connector>\" [WHERE <field> <op> <value>]",
            Example: "SET data TO GET MODEL \"SensorData\" FROM \"MyDB\" WHERE id EQUALS \"sensor1\"",
            CommonMistake: "Missing FROM keyword or connector name.",
            DocUrl: $"{DocsBase}/lot-language/models/overview"
        ),
        ["KEEP_ENV"] = new(
            Keyword: "KEEP ENV",
            Category: "Actions",
            Summary: "Persists an environment variable to the .env file.",
            Syntax: "KEEP ENV \"<variable_name>\" WITH <expression>",
            Example: "KEEP ENV \"COUNTER\" WITH {counter} + 1",
            CommonMistake: "Missing WITH keyword before the value expression.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"
        ),
        ["KEEP_SECRET"] = new(
            Keyword: "KEEP SECRET",
            Category: "Actions",
            Summary: "Persists an encrypted secret value.",
            Syntax: "KEEP SECRET \"<secret_name>\" WITH <expression>",
            Example: "KEEP SECRET \"API_KEY\" WITH \"sk-abc123\"",
            CommonMistake: "Missing WITH keyword before the value expression.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"
        ),
        ["DELETE_ENV"] = new(
            Keyword: "DELETE ENV",
            Category: "Actions",
            Summary: "Removes an environment variable from the .env file.",
            Syntax: "DELETE ENV \"<variable_name>\"",
            Example: "DELETE ENV \"OLD_CONFIG\"",
            CommonMistake: "Missing quotes around the variable name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"
        ),
        ["DELETE_SECRET"] = new(
            Keyword: "DELETE SECRET",
            Category: "Actions",
            Summary: "Removes an encrypted secret.",
            Syntax: "DELETE SECRET \"<secret_name>\"",
            Example: "DELETE SECRET \"OLD_API_KEY\"",
            CommonMistake: "Missing quotes around the secret name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"
        ),
        ["PUBLISH_TOPIC"] = new(
            Keyword: "PUBLISH TOPIC",
            Category: "Actions",
            Summary: "Publishes a message to an MQTT topic. Optional RETAIN sets the MQTT retain flag (same keyword as DEFINE MODEL). Optional QOS0/QOS1/QOS2. Without RETAIN the publish is non-retained. Use WITH PAYLOAD AS BYTES for binary passthrough. Distinct from KEEP TOPIC (broker-internal cache, never MQTT retain).",
            Syntax: "PUBLISH TOPIC \"<topic>\" WITH <expression> [RETAIN] [QOS0|QOS1|QOS2]",
            Example: "PUBLISH TOPIC \"sensor/status\" WITH \"online\"\nPUBLISH TOPIC \"status/last\" WITH \"online\" RETAIN\nPUBLISH TOPIC \"status/last\" WITH \"online\" RETAIN QOS1\nPUBLISH TOPIC \"binary/out\" WITH PAYLOAD AS BYTES",
            CommonMistake: "Missing WITH keyword after the topic. String transforms (TRIM, FILTER, etc.) are not supported with PAYLOAD AS BYTES.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#publish-topic"
        ),
        ["KEEP_TOPIC"] = new(
            Keyword: "KEEP TOPIC",
            Category: "Actions",
            Summary: "Stores a value in the broker topic cache for GET TOPIC without MQTT delivery and without setting the MQTT retain flag. Use PUBLISH TOPIC ... RETAIN for MQTT retained publishes. Use WITH PAYLOAD AS BYTES for raw binary payloads.",
            Syntax: "KEEP TOPIC \"<topic>\" WITH <expression>",
            Example: "KEEP TOPIC \"device/config\" WITH \"active\"\nKEEP TOPIC \"state/raw\" WITH PAYLOAD AS BYTES",
            CommonMistake: "Missing WITH keyword after the topic. String transforms are not supported with PAYLOAD AS BYTES. KEEP does not accept RETAIN (use PUBLISH TOPIC ... RETAIN).",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#keep-topic"
        ),
        ["IF_THEN_ELSE"] = new(
            Keyword: "IF/THEN/ELSE",
            Category: "Actions",
            Summary: "Conditional execution based on a boolean expression.",
            Syntax: "IF <condition> THEN\n    <statements>\nELSE\n    <statements>",
            Example: "IF {temp} > 30 THEN\n    PUBLISH TOPIC \"alert\" WITH \"Hot!\"\nELSE\n    PUBLISH TOPIC \"status\" WITH \"Normal\"",
            CommonMistake: "Missing THEN keyword after the condition expression.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#control-flow"
        ),
        ["LOOP_UNTIL"] = new(
            Keyword: "LOOP/UNTIL",
            Category: "Actions",
            Summary: "Repeats a block of statements until a condition is true. The body runs before the condition is checked. Exceeding the configured per-loop iteration cap (default 1,000,000) raises a catchable runtime error (LOOP exceeded N iterations), as does the per-iteration memory bound (default 64 MB). An action wall-clock timeout (LotRuntime.ActionTimeoutSeconds; default 30 s; 0 turns it off) raises LotActionTimeoutException (ERROR.CODE), also catchable. An operator can disable LOOP with LotRuntime.DisabledConstructs.",
            Syntax: "LOOP\n    <statements>\nUNTIL <condition>",
            Example: "SET i TO 0\nLOOP\n    SET i TO {i} + 1\nUNTIL {i} == 10",
            CommonMistake: "Missing UNTIL keyword or condition after the loop body.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#control-flow"
        ),
        ["FOR_IN"] = new(
            Keyword: "FOR/FOR EACH … IN",
            Category: "Actions",
            Summary: "Runs the body once per element of an array, own key of an object, or character of a string, binding the loop variable to that element. A STRING is always iterated by character, even when its text is a JSON array; FOR over a member path (PAYLOAD.values) iterates the array (or object keys) it selects, and AS ARRAY parses text. BREAK and CONTINUE apply to the innermost loop. Exceeding the configured iteration cap (default 1,000,000) or per-iteration memory bound (default 64 MB) raises a catchable runtime error. An action wall-clock timeout (LotRuntime.ActionTimeoutSeconds; default 30 s; 0 turns it off) raises LotActionTimeoutException (ERROR.CODE). An operator can disable FOR with LotRuntime.DisabledConstructs.",
            Syntax: "FOR <var> IN <iterable>\n    <statements>",
            Example: "SET total TO 0\nFOR n IN PAYLOAD.values\n    SET total TO {total} + {n}",
            CommonMistake: "Missing IN keyword, or an empty loop body.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#control-flow"
        ),
        ["WHILE"] = new(
            Keyword: "WHILE",
            Category: "Actions",
            Summary: "Repeats the body while a condition holds (checked before each iteration). BREAK and CONTINUE apply to the innermost loop. Exceeding the configured iteration cap (default 1,000,000) or per-iteration memory bound (default 64 MB) raises a catchable runtime error. An action wall-clock timeout (LotRuntime.ActionTimeoutSeconds; default 30 s; 0 turns it off) raises LotActionTimeoutException (ERROR.CODE). An operator can disable WHILE with LotRuntime.DisabledConstructs.",
            Syntax: "WHILE <condition>\n    <statements>",
            Example: "SET i TO 0\nWHILE {i} < 10\n    SET i TO {i} + 1",
            CommonMistake: "Missing condition, or an empty loop body.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#control-flow"
        ),
        ["TOPIC_AGGREGATE"] = new(
            Keyword: "SUM/AVG/MIN/MAX/COUNT OF TOPIC",
            Category: "Actions",
            Summary: "Reduces the numeric current values of every topic matching an MQTT filter (exact MQTT matching, case-sensitive; + matches one level including an empty one; $ topics never match). The current value is what GET TOPIC reads: this run's KEEP/PUBLISH, the trigger payload, the topic cache, then the retained store (retained values from before deploy or restart count; an empty value, such as a retained delete, is left out). Non-numeric values are skipped. COUNT is the number of numeric values (INT); SUM/AVG/MIN/MAX are DOUBLE, or NULL when there are none. The filter is one operand (string, {variable}, PAYLOAD, TOPIC or a parenthesised expression), so SUM OF TOPIC \"a/+\" + 1 adds 1 to the sum. LIMIT is a positive integer literal (default 500); more matching topics than LIMIT, or a LIMIT above LotRuntime.AggregateTopicLimitMax (default 10000), raises a catchable error.",
            Syntax: "SUM OF TOPIC <filter> [LIMIT <n>]\nCOUNT OF TOPIC <filter> [LIMIT <n>]",
            Example: "SET \"total\" WITH SUM OF TOPIC \"plant/+/temp\" LIMIT 100\nSET \"line\" WITH AVG OF TOPIC (\"plant/\" + {lineId} + \"/+\")",
            CommonMistake: "A filter that starts with $ or is not a valid MQTT filter, a computed filter without parentheses, or a LIMIT that is not a positive integer literal.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations"
        ),
        ["SWITCH_CASE"] = new(
            Keyword: "SWITCH/CASE",
            Category: "Actions",
            Summary: "Runs the first CASE whose value equals the subject, or DEFAULT when none does. SELECT is an alias. The subject is read once; there is no fall-through.",
            Syntax: "SWITCH <expression> [AS <type>]\n    CASE <value> THEN\n        <statements>\n    DEFAULT THEN\n        <statements>",
            Example: "SWITCH {status}\n    CASE \"on\" THEN\n        PUBLISH TOPIC \"led\" WITH \"1\"\n    CASE \"off\" THEN\n        PUBLISH TOPIC \"led\" WITH \"0\"\n    DEFAULT THEN\n        PUBLISH TOPIC \"led\" WITH \"unknown\"",
            CommonMistake: "CASE or DEFAULT without THEN, a CASE after DEFAULT, or a SWITCH with no CASE.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#control-flow"
        ),
        ["FILTER"] = new(
            Keyword: "FILTER",
            Category: "Actions",
            Summary: "Extracts matching content from a string using a regular expression.",
            Syntax: "FILTER <source> USING REGEX \"<pattern>\"",
            Example: "SET digits TO FILTER PAYLOAD USING REGEX \"[0-9]+\"",
            CommonMistake: "Missing USING REGEX keywords or pattern string.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#filter"
        ),
        ["REPLACE"] = new(
            Keyword: "REPLACE",
            Category: "Actions",
            Summary: "Replaces occurrences of a substring in a string.",
            Syntax: "REPLACE \"<find>\" WITH \"<replacement>\" IN <source>",
            Example: "SET clean TO REPLACE \"\\n\" WITH \" \" IN PAYLOAD",
            CommonMistake: "Missing WITH keyword between find and replacement strings. IN RESULT is only valid after AND THEN in a transformation chain.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#replace"
        ),
        ["TRIM"] = new(
            Keyword: "TRIM",
            Category: "Actions",
            Summary: "Removes leading and trailing whitespace from a string.",
            Syntax: "TRIM",
            Example: "SET text TO PAYLOAD TRIM",
            CommonMistake: "TRIM takes no arguments; it follows the value (PAYLOAD TRIM) or another transformation after AND THEN.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#replace"
        ),
        ["SPLIT_CSV"] = new(
            Keyword: "SPLIT CSV",
            Category: "Actions",
            Summary: "Parses CSV data and publishes individual cells to subtopics.",
            Syntax: "SET \"<variable>\" WITH SPLIT [PAYLOAD] TO CSV [SEPARATOR \"<sep>\"] [HEADERS PRESENT|NONE]",
            Example: "SET rows TO SPLIT PAYLOAD TO CSV SEPARATOR \",\" HEADERS PRESENT",
            CommonMistake: "SPLIT is a value for SET, not a statement on its own. Missing TO CSV keywords or incorrect HEADERS value (use PRESENT or NONE).",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#split-csv"
        ),
        ["CALL_ACTION"] = new(
            Keyword: "CALL ACTION",
            Category: "Actions",
            Summary: "Invokes another action by name, passing arguments and receiving outputs.",
            Syntax: "CALL ACTION \"<name>\" WITH <arg>=<val>[, ...] RETURN <var>[, ...]",
            Example: "CALL ACTION \"CalcAvg\" WITH value1 = {a}, value2 = {b} RETURN avg",
            CommonMistake: "Target action must be defined with INPUT parameters. Missing WITH or RETURN keyword.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#callable-actions"
        ),
        ["CALL_MCP"] = new(
            Keyword: "CALL MCP",
            Category: "Actions",
            Summary: "Calls a tool on an MCP (Model Context Protocol) connector.",
            Syntax: "CALL MCP \"<connector>.<tool>\"\n    WITH (<arg> = <val>[, ...])\n    RETURN AS {result}",
            Example: "CALL MCP \"MyMcp.search\"\n    WITH (query = \"test\")\n    RETURN AS {result}",
            CommonMistake: "Use the dotted \"Connector.tool\" form (there is no TOOL keyword), with WITH and RETURN on indented lines. MCP connector must exist and be connected.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#call-mcp"
        ),
        ["CALL_LLM"] = new(
            Keyword: "CALL LLM",
            Category: "Actions",
            Summary: "Calls a method on an LLM connector (generate, chat, clear_history).",
            Syntax: "CALL LLM \"<connector>.<method>\"\n    WITH (<arg> = <val>[, ...])\n    RETURN AS {result}",
            Example: "CALL LLM \"MyLlm.generate\"\n    WITH (prompt = \"Hello\")\n    RETURN AS {answer}",
            CommonMistake: "Use the dotted \"Connector.method\" form (there is no METHOD keyword), with WITH and RETURN on indented lines. LLM connector must exist. Supported methods: generate, chat, clear_history.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#call-mcp"
        ),
        ["CALL_AGENT"] = new(
            Keyword: "CALL AGENT",
            Category: "Actions",
            Summary: "Runs a task on a DEFINE AGENT agent (execute) or clears one session's memory (clear_history), as the agent's DEFAULT_USER.",
            Syntax: "CALL AGENT \"<agent>.<method>\"\n    WITH (task = <expr>[, session_id = <expr>])\n    RETURN AS {result}",
            Example: "CALL AGENT \"Planner.execute\"\n    WITH (task = PAYLOAD)\n    RETURN AS {result}",
            CommonMistake: "Use the dotted \"Agent.method\" form; there is no METHOD keyword. The agent must be defined and online: an undefined agent is an unknown_agent failure, one whose LLM connector is missing is connector_missing.",
            DocUrl: $"{DocsBase}/lot-language/routes/ai-routes#pattern-2-call-agent-in-lot-actions"
        ),
        ["CALL_PYTHON"] = new(
            Keyword: "CALL PYTHON",
            Category: "Actions",
            Summary: "Calls a Python function from a deployed script. A Python None returns LoT NULL. Inside TRY, or in an action with ON ERROR, a failure raises (CALL PYTHON mod.fn failed: ...) into CATCH or the handler; anywhere else it is logged and the RETURN variable is NULL. A top-level bytes return is plain base64. ARRAY / OBJECT arguments arrive as Python list / dict on both the embedded and the runner path.",
            Syntax: "CALL PYTHON \"<script>.<function>\"\n    WITH (<args>)\n    RETURN AS {result}",
            Example: "CALL PYTHON \"utils.calculate\"\n    WITH ({value})\n    RETURN AS {result}",
            CommonMistake: "Script must be deployed. Use \"script.function\" format with dot separator, with WITH and RETURN on indented lines (not on the CALL line).",
            DocUrl: $"{DocsBase}/lot-language/actions/python-integration#call-python-syntax"
        ),
        ["TRIGGER"] = new(
            Keyword: "TRIGGER",
            Category: "Actions",
            Summary: "Triggers a connector event/mapping by name, passing data.",
            Syntax: "TRIGGER \"<connector_name>\" TO <data> FOR \"<event>\"",
            Example: "TRIGGER \"MyDB\" TO PAYLOAD FOR \"ReadSensors\"",
            CommonMistake: "The connector name comes first, then TO the data, then FOR the event/mapping name. WITH is accepted in place of TO, but the data still comes before FOR. Missing FOR keyword.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#trigger-statement"
        ),

        // ------------------------------------------------------------------
        // Expressions
        // ------------------------------------------------------------------
        ["RANDOM"] = new(
            Keyword: "RANDOM",
            Category: "Expressions",
            Summary: "Generates random values: integers, doubles, UUIDs, GUIDs, or ULIDs.",
            Syntax: "RANDOM [INT|DOUBLE] BETWEEN <min> AND <max>\nRANDOM UUID | RANDOM GUID | RANDOM ULID",
            Example: "SET id TO RANDOM UUID\nSET roll TO RANDOM INT BETWEEN 1 AND 6",
            CommonMistake: "Missing BETWEEN keyword for numeric ranges, or invalid type.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#random-function"
        ),
        ["TIMESTAMP"] = new(
            Keyword: "TIMESTAMP",
            Category: "Expressions",
            Summary: "Gets the current timestamp in a specified format.",
            Syntax: "TIMESTAMP \"<format>\"",
            Example: "SET now TO TIMESTAMP \"ISO\"\nSET unix TO TIMESTAMP \"UNIX\"",
            CommonMistake: "Invalid format string. Supported: ISO, UTC, UNIX, UNIX-MS, or custom format.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#timestamps"
        ),
        ["PAYLOAD"] = new(
            Keyword: "PAYLOAD",
            Category: "Expressions",
            Summary: "Accesses the payload of the triggering MQTT message. Supports type casting, including AS BYTES for raw binary data.",
            Syntax: "PAYLOAD [AS <type>]",
            Example: "SET temp TO PAYLOAD AS DOUBLE\nPUBLISH TOPIC \"binary/out\" WITH PAYLOAD AS BYTES",
            CommonMistake: "Untyped PAYLOAD uses the string path. Use AS BYTES for bit-for-bit binary publish/keep; do not chain string transforms after AS BYTES.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#entities"
        ),
        ["TOPIC_POSITION"] = new(
            Keyword: "TOPIC POSITION",
            Category: "Expressions",
            Summary: "Extracts a segment from the triggering MQTT topic by position (1-based).",
            Syntax: "TOPIC POSITION <number>",
            Example: "SET deviceId TO TOPIC POSITION 2  // from \"devices/sensor1/data\" -> \"sensor1\"",
            CommonMistake: "Position is 1-based, not 0-based. Only available in topic-triggered actions.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#entities"
        ),
        ["TYPE_CASTING"] = new(
            Keyword: "AS (Type Casting)",
            Category: "Expressions",
            Summary: "Converts a value to a specified type. TRY decides how a failed conversion behaves. Inside TRY, or in an action with ON ERROR, INT / DOUBLE raise on NULL, empty text and non-numeric text (\"Cannot convert 'abc' to INT\"), INT is 32-bit and out-of-range values raise, and AS BOOL raises unless the value is true, false, 1 or 0. Anywhere else a missing, blank or non-numeric value is 0 / false, and AS BOOL treats true, yes, on and any non-zero number as true. A fraction truncates toward zero everywhere (\"3.9\" AS INT is 3). BOOL converts TRUE → 1, FALSE → 0. ARRAY parses text holding a JSON array and raises otherwise. BYTES preserves the raw MQTT payload for binary-safe publish/keep.",
            Syntax: "<expression> AS <type>",
            Example: "GET TOPIC \"sensor/temp\" AS DOUBLE\nPAYLOAD AS BYTES",
            CommonMistake: "Invalid type. Supported: INT, DOUBLE, BOOL, STRING, TIMESTAMP, ARRAY, OBJECT, BYTES.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#type-casting"
        ),
        ["ARITHMETIC"] = new(
            Keyword: "Arithmetic Operators",
            Category: "Expressions",
            Summary: "Performs mathematical operations on numeric values. Two integers divide as integers (10 / 4 is 2); make an operand a decimal (10.0 / 4) or read it AS DOUBLE to keep the fraction.",
            Syntax: "<expr> + <expr>  |  <expr> - <expr>  |  <expr> * <expr>  |  <expr> / <expr>  |  <expr> % <expr>",
            Example: "SET result TO {a} + {b} * 2",
            CommonMistake: "Operands must be numeric or convertible to numeric types.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#arithmetic-operators"
        ),
        ["STRING_CONCAT"] = new(
            Keyword: "String Concatenation",
            Category: "Expressions",
            Summary: "Joins strings together using the + operator.",
            Syntax: "\"<string>\" + <expression> + \"<string>\"",
            Example: "SET msg TO \"Temperature: \" + {temp} + \"°C\"",
            CommonMistake: "Non-string values are automatically converted to strings.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#string-concatenation"
        ),
        ["MATH_METHODS"] = new(
            Keyword: "Math methods and functions",
            Category: "Expressions",
            Summary: "Postfix numeric methods: .ABS, .ROUND(n), .CEIL, .FLOOR, .CLAMP(min, max), .SQRT, .POW(n), .LOG, .LOG10. .SIN, .COS and .TAN take radians; .ASIN, .ACOS and .ATAN return radians. The _DEG forms (.SIN_DEG, .COS_DEG, .TAN_DEG, .ASIN_DEG, .ACOS_DEG, .ATAN_DEG) take or return degrees. Functions: MIN(a, b, ...) and MAX(a, b, ...) take two or more arguments and return INT when every argument is INT, else DOUBLE; ATAN2(y, x) returns the angle of (x, y) in radians, ATAN2_DEG(y, x) in degrees.",
            Syntax: "<number>.<METHOD>[(<args>)]\nMIN(<a>, <b>, ...)  |  MAX(<a>, <b>, ...)\nATAN2(<y>, <x>)  |  ATAN2_DEG(<y>, <x>)",
            Example: "SET r TO PAYLOAD.value.ROUND(1)\nSET s TO {angle}.SIN\nSET d TO {deg}.SIN_DEG\nSET hi TO MAX({a}, {b}, 100)\nSET heading TO ATAN2_DEG({dy}, {dx})",
            CommonMistake: "Method names are UPPERCASE. MIN/MAX need two or more arguments and ATAN2 exactly two. MIN OF TOPIC (no parenthesis) is the topic aggregate, not the function.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#arithmetic-operators"
        ),

        // ------------------------------------------------------------------
        // Actions (additional)
        // ------------------------------------------------------------------
        ["ON_EVERY"] = new(
            Keyword: "ON EVERY",
            Category: "Actions",
            Summary: "Triggers an action on a recurring time interval, or on a specific day of the week.",
            Syntax: "ON EVERY <number> <unit> DO\nON EVERY <DAY> AT \"HH:mm:ss\" DO",
            Example: "ON EVERY 5 SECONDS DO\n    PUBLISH TOPIC \"heartbeat\" WITH TIMESTAMP \"ISO\"\n\nON EVERY WEEKDAY AT \"07:30:00\" DO\n    PUBLISH TOPIC \"shift/status\" WITH \"active\"",
            CommonMistake: "Missing time unit. Interval units: MILLISECOND(S), SECOND(S), MINUTE(S), HOUR(S), DAY(S), WEEK(S). Day keywords: MONDAY TUESDAY WEDNESDAY THURSDAY FRIDAY SATURDAY SUNDAY WEEKDAY WEEKEND.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#time-based-triggers"
        ),
        ["ON_DAY"] = new(
            Keyword: "ON EVERY <DAY>",
            Category: "Actions",
            Summary: "Triggers an action on a specific day of the week or group (WEEKDAY, WEEKEND) at a given local time. Fires weekly on each matching day.",
            Syntax: "ON EVERY <DAY> AT \"HH:mm:ss\" DO",
            Example: "ON EVERY MONDAY AT \"08:00:00\" DO\n    PUBLISH TOPIC \"shift/start\" WITH \"open\"\n\nON EVERY WEEKDAY AT \"07:30:00\" DO\n    PUBLISH TOPIC \"status\" WITH \"active\"\n\nON EVERY WEEKEND AT \"10:00:00\" DO\n    PUBLISH TOPIC \"maintenance\" WITH \"scheduled\"",
            CommonMistake: "Supported day keywords: MONDAY TUESDAY WEDNESDAY THURSDAY FRIDAY SATURDAY SUNDAY WEEKDAY WEEKEND. Time format: HH:mm:ss or HH:mm.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#time-based-triggers"
        ),
        ["ON_TOPIC"] = new(
            Keyword: "ON TOPIC",
            Category: "Actions",
            Summary: "Triggers an action when a message is published to a matching MQTT topic.",
            Syntax: "ON TOPIC \"<pattern>\" DO",
            Example: "ON TOPIC \"sensor/+/data\" DO\n    SET deviceId TO TOPIC POSITION 2",
            CommonMistake: "Missing DO keyword. Use + for a single-level wildcard and # for a multi-level wildcard.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#topic-based-triggers"
        ),
        ["ON_TOPIC_EDGE"] = new(
            Keyword: "ON TOPIC … RISING / FALLING",
            Category: "Actions",
            Summary: "Triggers when a topic's payload goes from false to true (RISING) or from true to false (FALLING). The payload is read as a BOOL: true/1 or false/0, any case, surrounding spaces ignored. State is kept per action and concrete topic and starts empty when the action is deployed, so the first value only records it and never fires, even a retained value. A payload that is not a BOOL neither fires nor changes the state.",
            Syntax: "ON TOPIC \"<pattern>\" RISING DO",
            Example: "DEFINE ACTION MachineStarted\nON TOPIC \"line1/+/Running\" RISING DO\n    PUBLISH TOPIC \"line1/events\" WITH \"started \" + TOPIC POSITION 2",
            CommonMistake: "Write RISING or FALLING alone after the topic; RISING EDGE is refused.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#topic-based-triggers"
        ),
        ["ON_START"] = new(
            Keyword: "ON START",
            Category: "Actions",
            Summary: "Triggers an action once when the broker starts, and when first deployed on a live broker.",
            Syntax: "ON START DO",
            Example: "ON START DO\n    PUBLISH TOPIC \"status\" WITH \"online\"",
            CommonMistake: "ON START runs at broker startup and when the action is first deployed (or redeployed) while the broker is already up.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#time-based-triggers"
        ),
        ["TRY_CATCH"] = new(
            Keyword: "TRY / CATCH",
            Category: "Actions",
            Summary: "Logic-level error recovery inside an ACTION DO block. A runtime exception in TRY transfers to CATCH without publishing $SYS/.../Error, running ON ERROR, RecordError, _lastErrors, or FleetMetrics; after a successful CATCH, DO continues. ERROR.* readable in CATCH. Empty TRY/CATCH is a parse error. Not in models, routes, ON ERROR, or nested CATCH. Genuine cancellation (OperationCanceledException) propagates; HttpClient-style TaskCanceledException with inner TimeoutException is catchable. RegexMatchTimeoutException is catchable. Action wall-clock timeout raises LotActionTimeoutException (ERROR.CODE is that exact string) and is catchable. Callee failure without ON ERROR leaves caller RETURN vars NULL after CATCH. No rollback of prior PUBLISH/KEEP.",
            Syntax: "TRY\n    <statements>\nCATCH\n    <statements>",
            Example: "DEFINE ACTION sensorRead\nON TOPIC \"sensors/+/data\" DO\n    TRY\n        PUBLISH TOPIC \"sensors/\" + TOPIC POSITION 1 + \"/processed_data\" WITH PAYLOAD\n    CATCH\n        PUBLISH TOPIC \"error_log\" WITH \"Error: \" + ERROR.MESSAGE",
            CommonMistake: "Only inside ACTION DO (including nested IF/LOOP/SWITCH). Inside the TRY body, casts and CALL PYTHON raise on failure; the CATCH body keeps the lenient rules. Do not use ERROR.* outside ON ERROR or CATCH. DOUBLE/0 yields Infinity and does not enter CATCH. Genuine cancellation propagates (operation timeouts with TimeoutException are catchable). Action wall-clock LotActionTimeoutException is catchable. First-run compile failures are not catchable.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#try-catch"
        ),
        ["ON_ERROR"] = new(
            Keyword: "ON ERROR",
            Category: "Actions",
            Summary: "Catches runtime errors that escape the primary body of an action, model evaluation, or route event. At most one ON ERROR per site; empty handlers are a parse error. ERROR.MESSAGE / ERROR.CODE / ERROR.SOURCE are only valid inside the handler (deploy-time error otherwise). A handled error aborts the rest of DO, does not re-raise to CALL ACTION, and unbound OUTPUTs read as NULL unless the handler SETs them. The broker always publishes $SYS/Calrorel/Actions/<name>/Error. In an action, ON ERROR makes the body behave like a TRY: a failed cast or CALL PYTHON raises and reaches the handler instead of giving 0 / false / NULL.",
            Syntax: "ON ERROR\n    <statements>",
            Example: "DEFINE ACTION SafeDivide\nINPUT a AS INT\nINPUT b AS INT\nDO\n    SET result TO {a} / {b}\nRETURN\n    OUTPUT result\nON ERROR\n    PUBLISH TOPIC \"math/errors\" WITH ERROR.MESSAGE\n    SET result TO 0",
            CommonMistake: "Put RETURN/OUTPUT before ON ERROR on callables. Only statements (PUBLISH/SET/…) inside the handler — not RETURN. Do not use ERROR.* outside ON ERROR or CATCH (TRY/CATCH).",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#on-error"
        ),

        // ------------------------------------------------------------------
        // Models
        // ------------------------------------------------------------------
        ["DEFINE_MODEL"] = new(
            Keyword: "DEFINE MODEL",
            Category: "Models",
            Summary: "Defines a data model that maps MQTT topics to a structured schema.",
            Syntax: "DEFINE MODEL <name> [COLLAPSED] [FROM <parent>] WITH TOPIC \"<base_topic>\" [RETAIN] [QOS0|QOS1|QOS2]",
            Example: "DEFINE MODEL SensorData WITH TOPIC \"sensors/data\"\n    ADD DOUBLE \"temperature\" WITH TOPIC \"sensors/temp\" AS TRIGGER\n    ADD STRING \"status\" WITH \"ok\"",
            CommonMistake: "Missing WITH TOPIC for the model's base topic. Each field needs a type and name. Model names are unquoted (DEFINE MODEL SensorData, not DEFINE MODEL \"SensorData\").",
            DocUrl: $"{DocsBase}/lot-language/models/overview#what-are-models"
        ),
        ["MODEL_FIELD"] = new(
            Keyword: "ADD (Model Field)",
            Category: "Models",
            Summary: "Adds a typed field to a model definition.",
            Syntax: "ADD <type> \"<fieldName>\" [WITH TOPIC \"<topic>\" [AS TRIGGER]] [WITH [DEFAULT] <expr>] [WITH CONSTRAINT <atom> [AND <atom> ...]]",
            Example: "ADD DOUBLE \"temperature\" WITH TOPIC \"sensors/temp\" AS TRIGGER WITH CONSTRAINT BETWEEN -40 AND 120\nADD STRING \"unit\" WITH DEFAULT \"C\" WITH CONSTRAINT IN (\"C\", \"F\")\nADD STRING \"id\" WITH RANDOM UUID",
            CommonMistake: "Missing field type (STRING, INT, DOUBLE, BOOL, ARRAY, OBJECT, or a defined model) or field name. Clauses after the name may come in any order, once each. WITH <value> and WITH DEFAULT <value> are the same clause (the value used when a publish does not assign the field). Any WITH CONSTRAINT makes the model's other top-level fields without a default required in PUBLISH MODEL; a default alone does not. Constraint atoms: MIN, MAX, BETWEEN (INT/DOUBLE), IN (items of the field type), MATCHES, LENGTH BETWEEN (STRING); bounds are constants. WITH VALUE only accepts a literal.",
            DocUrl: $"{DocsBase}/lot-language/models/schema-definition#field-types"
        ),
        ["PUBLISH_MODEL"] = new(
            Keyword: "PUBLISH MODEL",
            Category: "Models",
            Summary: "Publishes a model instance with field assignments to MQTT topics. REPLACE, between the model name and TO or WITH, publishes a fresh protobuf message and does not merge the previous bytes on that topic. Without REPLACE, a protobuf publish still merges. JSON publish merges either way.",
            Syntax: "PUBLISH MODEL <name> [REPLACE] [TO \"<topic>\"] WITH\n    <field> = <expression>[, ...]",
            Example: "PUBLISH MODEL SensorData TO \"output/data\" WITH\n    temperature = {temp}\n    status = \"active\"",
            CommonMistake: "Model must be defined. Missing WITH keyword or field assignments.",
            DocUrl: $"{DocsBase}/lot-language/models/publish-model#step-by-step-guide"
        ),
        ["MODEL_COLLAPSED"] = new(
            Keyword: "COLLAPSED (Model)",
            Category: "Models",
            Summary: "Creates a template model that publishes as a single JSON payload instead of individual field topics.",
            Syntax: "DEFINE MODEL <name> COLLAPSED WITH TOPIC \"<topic>\"",
            Example: "DEFINE MODEL MachineEvent COLLAPSED WITH TOPIC \"events/data\"\n    ADD STRING \"id\" WITH RANDOM UUID\n    ADD STRING \"timestamp\" WITH TIMESTAMP \"ISO\"",
            CommonMistake: "COLLAPSED models publish all fields as one JSON object, not individual subtopics.",
            DocUrl: $"{DocsBase}/lot-language/models/overview#template-models-collapsed"
        ),
        ["MODEL_FROM"] = new(
            Keyword: "FROM (Model Inheritance)",
            Category: "Models",
            Summary: "Creates a model that inherits fields from a parent model.",
            Syntax: "DEFINE MODEL <child> FROM <parent> WITH TOPIC \"<topic>\"",
            Example: "DEFINE MODEL AdvancedSensor FROM SensorData WITH TOPIC \"sensors/advanced\"\n    ADD STRING \"firmware\" WITH \"v2.0\"",
            CommonMistake: "Parent model must be defined before the child model.",
            DocUrl: $"{DocsBase}/lot-language/models/overview#model-inheritance-from"
        ),
        ["STORE"] = new(
            Keyword: "STORE IN",
            Category: "Models",
            Summary: "Persists model data to a database connector when triggered. In a model with ON ERROR (or a PUBLISH MODEL inside TRY / an action with ON ERROR) STORE waits for the write, and a missing, disabled or failing connector raises into the handler; elsewhere it is fire-and-forget and a failure is logged.",
            Syntax: "STORE IN \"<connector>\" [WITH TABLE \"<table>\"] [WHEN <condition>]",
            Example: "STORE IN \"MyDB\" WITH TABLE \"sensor_readings\" WHEN {temperature} > 0",
            CommonMistake: "Connector must exist and support storage. Missing IN keyword or connector name.",
            DocUrl: $"{DocsBase}/lot-language/models/schema-definition#data-sources"
        ),
        ["FETCH"] = new(
            Keyword: "FETCH FROM",
            Category: "Models",
            Summary: "Queries model data from a database connector.",
            Syntax: "FETCH FROM \"<connector>\" [WITH TABLE \"<table>\"] [WHEN <condition>] [GET <columns>] [LIMIT <n>]",
            Example: "FETCH FROM \"MyDB\" WITH TABLE \"sensors\" WHEN id EQUALS \"sensor1\" LIMIT 10",
            CommonMistake: "Not implemented: validation and deploy refuse FETCH FROM with an error naming the connector TYPE when known (ENG-417). Missing FROM keyword or connector name.",
            DocUrl: $"{DocsBase}/lot-language/models/schema-definition#data-sources"
        ),

        // ------------------------------------------------------------------
        // Connectors
        // ------------------------------------------------------------------
        ["DEFINE_ROUTE"] = new(
            Keyword: "DEFINE ROUTE",
            Category: "Connectors",
            Summary: "Defines a connector linking the broker to external systems. Write DEFINE CONNECTOR. DEFINE ROUTE is the earlier spelling; both are stored as typed.",
            Syntax: "DEFINE ROUTE <name> WITH TYPE <type>",
            Example: "DEFINE ROUTE MyDB WITH TYPE POSTGRESQL\n    ADD SQL_CONFIG\n        WITH SERVER \"localhost\"\n        WITH PORT 5432",
            CommonMistake: "Missing WITH TYPE. Types: POSTGRESQL, MYSQL, MONGODB, OPENSEARCH, MQTT_BRIDGE, REST_API, MCP, LLM, MODBUS_TCP, SIEMENS_S7, OPCUA, etc. Agents are not a connector type: use DEFINE AGENT.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#basic-syntax"
        ),
        ["DEFINE_AGENT"] = new(
            Keyword: "DEFINE AGENT",
            Category: "Agents",
            Summary: "Defines a tool-using agent that runs on a TYPE LLM connector. Deny by default: it can only use what ADD TOOL grants. Added with -addAgent.",
            Syntax: "DEFINE AGENT <name>\n    USES LLM ROUTE <llmRoute>\n    WITH DEFAULT_USER \"<user>\"\n    [WITH <clause> \"<value>\" ...]\n    [ADD TOOL \"<tool>\" ...]",
            Example: "DEFINE AGENT Planner\n    USES LLM ROUTE GPT55\n    WITH DEFAULT_USER \"agent_svc\"\n    ADD TOOL \"mqtt_read\"\n        WITH TOPICS \"lines/#\"",
            CommonMistake: "USES LLM CONNECTOR (or ROUTE) must be the first body line, and DEFAULT_USER is required. Agents are not connectors: DEFINE ROUTE ... WITH TYPE AGENT was removed.",
            DocUrl: $"{DocsBase}/lot-language/routes/ai-routes"
        ),
        ["ADD_TOOL"] = new(
            Keyword: "ADD TOOL (Agent)",
            Category: "Agents",
            Summary: "Grants an agent one broker tool, scoped to topics or targets: mqtt_read, mqtt_write, lot_read, lot_write, action_run, connector_run, connector_query, mcp. The earlier names (read_mqtt, write_mqtt, read_lot, create_lot, execute_actions, execute_routes, query_connector) are still accepted.",
            Syntax: "ADD TOOL \"<tool>\"\n    WITH TOPICS \"<filter>[, ...]\" | WITH TARGET \"<name>\"\n    [WITH LEVEL \"write\"]",
            Example: "ADD TOOL \"mqtt_write\"\n    WITH TOPICS \"reports/line/#\"\n    WITH LEVEL \"write\"",
            CommonMistake: "The MQTT tools need WITH TOPICS; lot_write, connector_run, action_run, connector_query and mcp need WITH TARGET (optional for lot_read). Writing tools default to LEVEL \"write_confirm\" (each call waits for an approval); LEVEL \"write\" runs directly. mcp takes TARGET \"<Conn>.<tool>\" or \"<Conn>.*\" and LEVEL \"read\" (read-only tools only), \"write_confirm\" or \"write\"; each call also needs PublishSys on $SYS/Calrorel/Routes/<Conn>/Tools/<tool>/Call.",
            DocUrl: $"{DocsBase}/lot-language/routes/ai-routes"
        ),
        ["DEFINE_THING"] = new(
            Keyword: "DEFINE THING",
            Category: "Things",
            Summary: "Groups the connectors, models, agents, actions, rules and panels of one asset; a TEMPLATE is stored, a root expands into owned children. Added with -addThing.",
            Syntax: "DEFINE THING TEMPLATE <name>\nDEFINE THING <name>\nDEFINE THING <name> OF <template>\n    WITH PARAM <name> [\"<value>\"]\n    WITH THING <child> OF <template>\n    WITH MODEL|ACTION|ROUTE|CONNECTOR|RULE|AGENT|PANEL <clause> ...",
            Example: "DEFINE THING TEMPLATE TempSensor\n    WITH PARAM limit 80\n    WITH ACTION Overheat\n    ON TOPIC \"{{path}}/temp\" DO\n        SET \"temp\" WITH PAYLOAD AS DOUBLE\n        IF {temp} > {{limit}} THEN\n            PUBLISH TOPIC \"{{path}}/alarm\" WITH \"overheat \" + {temp}\n\nDEFINE THING Oven\n    WITH THING inlet OF TempSensor\n    WITH THING outlet OF TempSensor\n        WITH PARAM limit 120",
            CommonMistake: "OF must name a DEFINE THING TEMPLATE, not a root. Params are {{name}} (expansion time); single-brace {x} is runtime and never substituted. Children are owned: edit the Thing, not the child. Deploy with -addThing, not -addAction/-addRoute.",
            DocUrl: $"{DocsBase}/lot-language/things"
        ),
        ["ADD_CONFIG"] = new(
            Keyword: "ADD CONFIG (Connector)",
            Category: "Connectors",
            Summary: "Adds a configuration block to a connector definition.",
            Syntax: "ADD <config_type>\n    WITH <setting> <value>",
            Example: "ADD SQL_CONFIG\n    WITH SERVER \"localhost\"\n    WITH PORT 5432\n    WITH DATABASE \"mydb\"",
            CommonMistake: "Config type must match connector type. Each setting uses WITH keyword.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#common-configuration-patterns"
        ),
        ["ADD_EVENT"] = new(
            Keyword: "ADD EVENT (Connector)",
            Category: "Connectors",
            Summary: "Adds an event to a connector for topic-triggered data operations.",
            Syntax: "ADD EVENT <name>\n    WITH SOURCE_TOPIC \"<topic>\"\n    WITH DESTINATION_TOPIC \"<topic>\"\n    WITH QUERY \"<query>\"",
            Example: "ADD EVENT ReadSensor\n    WITH SOURCE_TOPIC \"sensors/+/read\"\n    WITH DESTINATION_TOPIC \"sensors/{topic.2}/result\"\n    WITH QUERY \"SELECT * FROM sensors WHERE id = '{payload}'\"",
            CommonMistake: "Missing SOURCE_TOPIC or DESTINATION_TOPIC. Use {payload}, {topic.N} for dynamic values.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#basic-syntax"
        ),
        ["ADD_MAPPING"] = new(
            Keyword: "ADD MAPPING (Connector)",
            Category: "Connectors",
            Summary: "Adds a scheduled mapping to a connector for periodic data transfer.",
            Syntax: "ADD MAPPING <name>\n    WITH SOURCE_TOPIC \"<topic>\"\n    WITH DESTINATION_TOPIC \"<topic>\"\n    WITH EVERY <number> <unit>",
            Example: "ADD MAPPING PollTemp\n    WITH SOURCE_TOPIC \"modbus/temp\"\n    WITH DESTINATION_TOPIC \"sensors/temperature\"\n    WITH EVERY 5 SECONDS",
            CommonMistake: "Missing EVERY clause for polling interval.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#topic-mappings"
        ),
        ["ADD_TAG"] = new(
            Keyword: "ADD TAG (OT Connector)",
            Category: "Connectors",
            Summary: "Adds an OT (Operational Technology) tag to a connector mapping for PLC/device communication.",
            Syntax: "ADD TAG \"<name>\"\n    WITH ADDRESS \"<address>\"\n    WITH DATA_TYPE \"<type>\"",
            Example: "ADD TAG \"Temperature\"\n    WITH ADDRESS \"40001\"\n    WITH DATA_TYPE \"INT16\"\n    WITH SCALING 0.1",
            CommonMistake: "Missing ADDRESS or DATA_TYPE. TAG is used in MODBUS, S7, OPCUA, and other OT connectors.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#basic-syntax"
        ),

        // ------------------------------------------------------------------
        // Rules
        // ------------------------------------------------------------------
        ["DEFINE_RULE"] = new(
            Keyword: "DEFINE RULE",
            Category: "Rules",
            Summary: "Defines an access control rule. Lower priority number wins; deny-wins on ties; default-deny.",
            Syntax: "DEFINE RULE <name> WITH PRIORITY <number> FOR <scope> [TO TOPIC \"<pattern>\"]",
            Example: "DEFINE RULE AdminOnly WITH PRIORITY 100 FOR Subscribe TO TOPIC \"admin/#\"\n    IF USER IS \"admin\" THEN\n        ALLOW\n    ELSE\n        DENY",
            CommonMistake: "Missing WITH PRIORITY or FOR scope. Lower priority numbers win (100 beats 1000); 0-99 is reserved for system rules.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#rule-structure"
        ),
        ["PAYLOAD_IS"] = new(
            Keyword: "PAYLOAD IS <Model> (PublishPayload)",
            Category: "Rules",
            Summary: "Deny-only payload validation after MQTT auth: FOR PublishPayload rules check an incoming payload against a DEFINE MODEL. The condition is a full rule expression (USER, CLIENTID, GET JSON ... IN PAYLOAD, NOT/AND/OR). Statements after DENY are its handler (PUBLISH TOPIC / KEEP TOPIC with PAYLOAD, TOPIC POSITION, CLIENTID); nothing may follow ALLOW.",
            Syntax: "DEFINE RULE <name> WITH PRIORITY <number> FOR PublishPayload TO TOPIC \"<filter>\"\n    IF PAYLOAD IS <Model> THEN\n        ALLOW\n    ELSE\n        DENY\n        PUBLISH TOPIC <expr> WITH <expr>",
            Example: "DEFINE RULE GuardTelemetry WITH PRIORITY 100 FOR PublishPayload TO TOPIC \"devices/+/telemetry\"\n    IF PAYLOAD IS Telemetry THEN\n        ALLOW\n    ELSE\n        DENY\n        PUBLISH TOPIC \"quarantine/telemetry/\" + (TOPIC POSITION 2) WITH PAYLOAD",
            CommonMistake: "PAYLOAD IS <Model> is only valid in FOR PublishPayload rules (deploy error elsewhere). It checks every model strictly: required fields, strict INT/DOUBLE/BOOL/STRING casts, then constraints. A model that is not deployed denies every matching publish. Filters starting with $SYS are refused.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax"
        ),
        ["ALLOW_DENY"] = new(
            Keyword: "ALLOW / DENY",
            Category: "Rules",
            Summary: "Grants or denies permission in a rule's conditional block.",
            Syntax: "IF <condition> THEN\n    ALLOW\nELSE\n    DENY",
            Example: "IF USER IS \"admin\" OR USER IS \"operator\" THEN\n    ALLOW\nELSE\n    DENY",
            CommonMistake: "ALLOW/DENY must be inside a rule's IF block. Each rule needs at least one.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#conditions"
        ),
        ["RULE_SCOPE"] = new(
            Keyword: "FOR (Rule Scope)",
            Category: "Rules",
            Summary: "Specifies which operation a rule applies to.",
            Syntax: "FOR <scope>",
            Example: "FOR Subscribe\nFOR Publish\nFOR ActionManagementCreation\nFOR SystemConfiguration",
            CommonMistake: "Invalid scope. Common scopes: Subscribe, Publish, SubscribeSys, PublishSys, ActionManagementCreation, ModelManagementCreation, ConnectorManagementCreation (or RouteManagementCreation), RuleManagementCreation, UserManagementCreation, SystemConfiguration, CommandCall.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#operation-scopes"
        ),
        ["RULE_CONDITION"] = new(
            Keyword: "IF USER IS / HAS (Rule Condition)",
            Category: "Rules",
            Summary: "Checks user identity or permissions in a rule.",
            Syntax: "IF USER IS \"<username>\" THEN\nIF USER HAS \"<permission>\" THEN",
            Example: "IF USER IS \"admin\" OR USER HAS \"AllowedSystemConfiguration\" THEN\n    ALLOW",
            CommonMistake: "Use IS for username check, HAS for a user flag (AllowedSystemConfiguration, AllowedUserManagement, AllowedLogManagement, AllowedAgentRead, AllowedAgentApproval, AllowedAgentManagement; any other name is always false). Combine with AND/OR.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#user-identity-checks"
        ),

        // ------------------------------------------------------------------
        // Actions (continued)
        // ------------------------------------------------------------------
        ["DEFINE_ACTION"] = new(
            Keyword: "DEFINE ACTION",
            Category: "Actions",
            Summary: "Defines an action with optional trigger, input parameters, and a body of statements.",
            Syntax: "DEFINE ACTION <name>\n[INPUT <param> AS <type>]\nON EVERY|TOPIC|START ... DO   (or a bare DO for a callable action)\n    <statements>\n[RETURN\n    OUTPUT <param>]\n[ON ERROR\n    <statements>]",
            Example: "DEFINE ACTION Monitor\nON EVERY 10 SECONDS DO\n    SET temp TO GET TOPIC \"sensor/temp\" AS DOUBLE\n    IF {temp} > 30 THEN\n        PUBLISH TOPIC \"alert\" WITH \"High temp!\"",
            CommonMistake: "Missing DO keyword after trigger. The action name is unquoted, the ON trigger sits at the same column as DEFINE ACTION, and the body is indented 4 spaces.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#basic-syntax"
        ),
        ["AND_THEN"] = new(
            Keyword: "AND_THEN",
            Category: "Actions",
            Summary: "Chains multiple transformations together. The output of the previous step becomes the input of the next.",
            Syntax: "<transformation> AND THEN <transformation> [AND THEN <transformation>]",
            Example: "SET clean TO FILTER PAYLOAD USING REGEX \"[0-9]+\" AND THEN TRIM",
            CommonMistake: "Written as two words, AND THEN (AND_THEN is not recognised), between two transformations. Available: FILTER, REPLACE, TRIM, SPLIT CSV.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#filter"
        ),
        ["CALL"] = new(
            Keyword: "CALL / INVOKE",
            Category: "Actions",
            Summary: "Calls an external function or service. Must be followed by a target type.",
            Syntax: "CALL ACTION|MCP|LLM|AGENT|PYTHON \"<target>\" ...",
            Example: "CALL ACTION \"MyAction\" WITH x = 10 RETURN result\nCALL MCP \"MyRoute.search\"\n    WITH (q = \"test\")\n    RETURN AS {r}",
            CommonMistake: "Missing target type after CALL. Must be one of: ACTION, MCP, LLM, AGENT, PYTHON.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#callable-actions"
        ),
        ["DELETE"] = new(
            Keyword: "DELETE",
            Category: "Actions",
            Summary: "Deletes an environment variable or secret.",
            Syntax: "DELETE ENV \"<name>\" | DELETE SECRET \"<name>\"",
            Example: "DELETE ENV \"OLD_VAR\"\nDELETE SECRET \"OLD_KEY\"",
            CommonMistake: "Must be followed by ENV or SECRET keyword, then a quoted name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"
        ),
    };

    /// <summary>
    /// Represents a LOT language rule entry with metadata for inline rule suggestions.
    /// </summary>
    public record DocEntry(
        string Keyword,
        string Category,
        string Summary,
        string Syntax,
        string Example,
        string CommonMistake,
        string DocUrl);
}
