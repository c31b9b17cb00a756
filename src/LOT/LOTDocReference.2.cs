/*
 * Maps fixed lookup keys such as GET_TOPIC, SET or DEFINE_RULE to documentation records for LoT
 * language constructs, each with a summary, syntax, example, common mistake and link. The static
 * initializer builds the table once, and nothing in the class changes it afterwards. Get and
 * GetOrDefault look up one record; GetOrDefault can also build a placeholder record that carries
 * only a link the caller supplies. GetAll and GetByCategory expose the whole table. The two
 * formatters turn a record, or null, into popup text: FormatSuggestion gives syntax, the first
 * example line and the link on separate lines, and FormatInlineSuggestion gives the common mistake
 * and the link joined by a bar.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.LOT;

/// <summary>
/// Static map of keyword → doc entry for LoT language constructs.
/// Used by the IntelliSense engine to provide rich hover and completion info.
/// </summary>
public static class LOTDocReference
{
    /// <summary>
    /// Prefix that every DocUrl in the table below is built from by string interpolation. Changing
    /// it moves all table links at once, but it does not touch the link a caller passes to
    /// GetOrDefault, because that link is used exactly as given. Several entries share one page
    /// anchor: the ENV, SECRET and DELETE entries all point at the #set anchor.
    /// </summary>
    private const string DocsBase = "https://docs.broker.example";

    /// <summary>
    /// One documentation record. The table builds every entry with named arguments, so the field
    /// order does not matter there. GetOrDefault, however, calls the positional constructor as
    /// (key, "Unknown", "", "", "", "", fallbackUrl), so inserting or reordering fields would
    /// silently shift which value lands in DocUrl. Because it is a record, two instances with equal
    /// strings compare equal. A missing piece is shown as an empty string, and both formatters skip
    /// empty fields.
    /// </summary>
    public record DocEntry(
        string Keyword,
        string Category,
        string Summary,
        string Syntax,
        string Example,
        string CommonMistake,
        string DocUrl);

    /// <summary>
    /// Lookup key to record. The dictionary is created without a comparer, so lookups are ordinal
    /// and case-sensitive: "SET" is found, "set" is not. The lookup key is not the display Keyword.
    /// GET_TOPIC holds the Keyword "GET TOPIC", ON_DAY holds "ON EVERY &lt;DAY&gt;", and
    /// TYPE_CASTING holds "AS (Type Casting)", so callers must look up with the key form. The
    /// initializer uses indexer assignment, so a repeated key would overwrite the earlier entry
    /// instead of throwing. The banner comments only group the source: the trigger and misc entries
    /// carry the Category "Actions", and GetByCategory filters on that field.
    /// </summary>
    private static readonly Dictionary<string, DocEntry> _entries = new()
    {
        // ═══════════════════════════════════════════
        //  ACTIONS
        // ═══════════════════════════════════════════
        ["SET"] = new(
            Keyword: "SET",
            Category: "Actions",
            Summary: "Assigns a value to a variable for use within the action. Optional AS type (like GET TOPIC … AS) fixes the C# type for hoisted variables in REPEAT/IF.",
            Syntax: "SET \"<variable>\" WITH <expression> [AS <type>]",
            Example: "SET \"myTemp\" WITH GET TOPIC \"sensor/temp\" AS DOUBLE",
            CommonMistake: "Missing WITH keyword between variable name and value (TO is an accepted alias).",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["GET_TOPIC"] = new(
            Keyword: "GET TOPIC",
            Category: "Actions",
            Summary: "Reads the current value of an MQTT topic. Supports type casting with AS.",
            Syntax: "GET TOPIC \"<topic>\" [AS <type>]",
            Example: "SET \"temp\" WITH GET TOPIC \"sensor/temperature\" AS DOUBLE",
            CommonMistake: "Missing quotes around the topic string.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#get-topic"),

        ["GET_JSON"] = new(
            Keyword: "GET JSON",
            Category: "Actions",
            Summary: "Extracts a value from a JSON payload using a dot-notation path.",
            Syntax: "GET JSON \"<path>\" IN <source> [AS <type>]",
            Example: "SET \"temp\" WITH GET JSON \"data.temperature\" IN PAYLOAD AS DOUBLE",
            CommonMistake: "Missing IN keyword or source (PAYLOAD, GET TOPIC, or {variable}).",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#get-json"),

        ["GET_ENV"] = new(
            Keyword: "GET ENV",
            Category: "Actions",
            Summary: "Reads the value of an environment variable.",
            Syntax: "GET ENV \"<variable_name>\"",
            Example: "SET \"dbHost\" WITH GET ENV \"DB_HOST\"",
            CommonMistake: "Missing quotes around the environment variable name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["GET_SECRET"] = new(
            Keyword: "GET SECRET",
            Category: "Actions",
            Summary: "Reads the decrypted value of an encrypted secret.",
            Syntax: "GET SECRET \"<secret_name>\"",
            Example: "SET dbPass TO GET SECRET \"DB_PASSWORD\"",
            CommonMistake: "Missing quotes around the secret name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["GET_MODEL"] = new(
            Keyword: "GET MODEL",
            Category: "Actions",
            Summary: "Fetches a model instance from a database connector with optional filtering.",
            Syntax: "GET MODEL \"<model>\" FROM \"<connector>\" [WHERE <field> <op> <value>]",
            Example: "SET data TO GET MODEL \"SensorData\" FROM \"MyDB\" WHERE id EQUALS \"sensor1\"",
            CommonMistake: "Missing FROM keyword or connector name.",
            DocUrl: $"{DocsBase}/lot-language/models/overview"),

        ["KEEP_ENV"] = new(
            Keyword: "KEEP ENV",
            Category: "Actions",
            Summary: "Persists an environment variable to the .env file.",
            Syntax: "KEEP ENV \"<variable_name>\" WITH <expression>",
            Example: "KEEP ENV \"COUNTER\" WITH {counter} + 1",
            CommonMistake: "Missing WITH keyword before the value expression.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["KEEP_SECRET"] = new(
            Keyword: "KEEP SECRET",
            Category: "Actions",
            Summary: "Persists an encrypted secret value.",
            Syntax: "KEEP SECRET \"<secret_name>\" WITH <expression>",
            Example: "KEEP SECRET \"API_KEY\" WITH \"sk-abc123\"",
            CommonMistake: "Missing WITH keyword before the value expression.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["DELETE_ENV"] = new(
            Keyword: "DELETE ENV",
            Category: "Actions",
            Summary: "Removes an environment variable from the .env file.",
            Syntax: "DELETE ENV \"<variable_name>\"",
            Example: "DELETE ENV \"OLD_CONFIG\"",
            CommonMistake: "Missing quotes around the variable name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["DELETE_SECRET"] = new(
            Keyword: "DELETE SECRET",
            Category: "Actions",
            Summary: "Removes an encrypted secret.",
            Syntax: "DELETE SECRET \"<secret_name>\"",
            Example: "DELETE SECRET \"OLD_API_KEY\"",
            CommonMistake: "Missing quotes around the secret name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),

        ["PUBLISH_TOPIC"] = new(
            Keyword: "PUBLISH TOPIC",
            Category: "Actions",
            Summary: "Publishes a message to an MQTT topic. Optional RETAIN sets the MQTT retain flag (same keyword as DEFINE MODEL). Optional QOS0/QOS1/QOS2. Without RETAIN the publish is non-retained. Use WITH PAYLOAD AS BYTES for binary passthrough. Distinct from KEEP TOPIC (broker-internal cache, never MQTT retain).",
            Syntax: "PUBLISH TOPIC \"<topic>\" WITH <expression> [RETAIN] [QOS0|QOS1|QOS2]",
            Example: "PUBLISH TOPIC \"sensor/status\" WITH \"online\"\nPUBLISH TOPIC \"status/last\" WITH \"online\" RETAIN\nPUBLISH TOPIC \"status/last\" WITH \"online\" RETAIN QOS1\nPUBLISH TOPIC \"binary/out\" WITH PAYLOAD AS BYTES",
            CommonMistake: "Missing WITH keyword after the topic. String transforms (TRIM, FILTER, etc.) are not supported with PAYLOAD AS BYTES.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#publish-topic"),

        ["KEEP_TOPIC"] = new(
            Keyword: "KEEP TOPIC",
            Category: "Actions",
            Summary: "Stores a value in the broker topic cache for GET TOPIC without MQTT delivery and without setting the MQTT retain flag. Use PUBLISH TOPIC ... RETAIN for MQTT retained publishes. Use WITH PAYLOAD AS BYTES for raw binary payloads.",
            Syntax: "KEEP TOPIC \"<topic>\" WITH <expression>",
            Example: "KEEP TOPIC \"device/config\" WITH \"active\"\nKEEP TOPIC \"state/raw\" WITH PAYLOAD AS BYTES",
            CommonMistake: "Missing WITH keyword after the topic. String transforms are not supported with PAYLOAD AS BYTES. KEEP does not accept RETAIN (use PUBLISH TOPIC ... RETAIN).",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#keep-topic"),

        ["IF_THEN_ELSE"] = new(
            Keyword: "IF/THEN/ELSE",
            Category: "Actions",
            Summary: "Conditional execution based on a boolean expression.",
            Syntax: "IF <condition> THEN\n    <statements>\nELSE\n    <statements>",
            Example: "IF {temp} > 30 THEN\n    PUBLISH TOPIC \"alert\" WITH \"Hot!\"\nELSE\n    PUBLISH TOPIC \"status\" WITH \"Normal\"",
            CommonMistake: "Missing THEN keyword after the condition expression.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#control-flow"),

        ["LOOP_UNTIL"] = new(
            Keyword: "LOOP/UNTIL",
            Category: "Actions",
            Summary: "Repeats a block of statements until a condition is true.",
            Syntax: "LOOP\n    <statements>\nUNTIL <condition>",
            Example: "SET i TO 0\nLOOP\n    SET i TO {i} + 1\nUNTIL {i} == 10",
            CommonMistake: "Missing UNTIL keyword or condition after the loop body.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#control-flow"),

        ["SWITCH_CASE"] = new(
            Keyword: "SWITCH/CASE",
            Category: "Actions",
            Summary: "Not supported: SWITCH is a reserved keyword but the parser does not accept SWITCH/CASE as a statement. Use IF / ELSE IF / ELSE.",
            Syntax: "IF <condition> THEN\n    <statements>\nELSE IF <condition> THEN\n    <statements>\nELSE\n    <statements>",
            Example: "IF {status} == \"on\" THEN\n    PUBLISH TOPIC \"led\" WITH \"1\"\nELSE IF {status} == \"off\" THEN\n    PUBLISH TOPIC \"led\" WITH \"0\"\nELSE\n    PUBLISH TOPIC \"led\" WITH \"unknown\"",
            CommonMistake: "SWITCH/CASE is not a LoT statement: write IF {x} == \"a\" THEN ... ELSE IF {x} == \"b\" THEN ... ELSE ... instead.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#control-flow"),

        ["FILTER"] = new(
            Keyword: "FILTER",
            Category: "Actions",
            Summary: "Extracts matching content from a string using a regular expression.",
            Syntax: "FILTER <source> USING REGEX \"<pattern>\"",
            Example: "SET digits TO FILTER PAYLOAD USING REGEX \"[0-9]+\"",
            CommonMistake: "Missing USING REGEX keywords or pattern string.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#filter"),

        ["REPLACE"] = new(
            Keyword: "REPLACE",
            Category: "Actions",
            Summary: "Replaces occurrences of a substring in a string.",
            Syntax: "REPLACE \"<find>\" WITH \"<replacement>\" IN <source>",
            Example: "SET clean TO REPLACE \"\\n\" WITH \" \" IN PAYLOAD",
            CommonMistake: "Missing WITH keyword between find and replacement strings. IN RESULT is only valid after AND THEN in a transformation chain.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#replace"),

        ["TRIM"] = new(
            Keyword: "TRIM",
            Category: "Actions",
            Summary: "Removes leading and trailing whitespace from a string.",
            Syntax: "TRIM",
            Example: "SET text TO PAYLOAD TRIM",
            CommonMistake: "TRIM takes no arguments; it follows the value (PAYLOAD TRIM) or another transformation after AND THEN.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#replace"),

        ["SPLIT_CSV"] = new(
            Keyword: "SPLIT CSV",
            Category: "Actions",
            Summary: "Parses CSV data and publishes individual cells to subtopics.",
            Syntax: "SET \"<variable>\" WITH SPLIT [PAYLOAD] TO CSV [SEPARATOR \"<sep>\"] [HEADERS PRESENT|NONE]",
            Example: "SET rows TO SPLIT PAYLOAD TO CSV SEPARATOR \",\" HEADERS PRESENT",
            CommonMistake: "SPLIT is a value for SET, not a statement on its own. Missing TO CSV keywords or incorrect HEADERS value (use PRESENT or NONE).",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#split-csv"),

        ["CALL_ACTION"] = new(
            Keyword: "CALL ACTION",
            Category: "Actions",
            Summary: "Invokes another action by name, passing arguments and receiving outputs.",
            Syntax: "CALL ACTION \"<name>\" WITH <arg>=<val>[, ...] RETURN <var>[, ...]",
            Example: "CALL ACTION \"CalcAvg\" WITH value1 = {a}, value2 = {b} RETURN avg",
            CommonMistake: "Target action must be defined with INPUT parameters. Missing WITH or RETURN keyword.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#callable-actions"),

        ["CALL_MCP"] = new(
            Keyword: "CALL MCP",
            Category: "Actions",
            Summary: "Calls a tool on an MCP (Model Context Protocol) connector.",
            Syntax: "CALL MCP \"<connector>.<tool>\"\n    WITH (<arg> = <val>[, ...])\n    RETURN AS {result}",
            Example: "CALL MCP \"MyMcp.search\"\n    WITH (query = \"test\")\n    RETURN AS {result}",
            CommonMistake: "Use the dotted \"Connector.tool\" form (there is no TOOL keyword), with WITH and RETURN on indented lines. MCP connector must exist and be connected.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#call-mcp"),

        ["CALL_LLM"] = new(
            Keyword: "CALL LLM",
            Category: "Actions",
            Summary: "Calls a method on an LLM connector (generate, chat, clear_history).",
            Syntax: "CALL LLM \"<connector>.<method>\"\n    WITH (<arg> = <val>[, ...])\n    RETURN AS {result}",
            Example: "CALL LLM \"MyLlm.generate\"\n    WITH (prompt = \"Hello\")\n    RETURN AS {answer}",
            CommonMistake: "Use the dotted \"Connector.method\" form (there is no METHOD keyword), with WITH and RETURN on indented lines. LLM connector must exist. Supported methods: generate, chat, clear_history.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#call-mcp"),

        ["CALL_AGENT"] = new(
            Keyword: "CALL AGENT",
            Category: "Actions",
            Summary: "Runs a task on a DEFINE AGENT agent (execute) or clears one session's memory (clear_history), as the agent's DEFAULT_USER.",
            Syntax: "CALL AGENT \"<agent>.<method>\"\n    WITH (task = <expr>[, session_id = <expr>])\n    RETURN AS {result}",
            Example: "CALL AGENT \"Planner.execute\"\n    WITH (task = PAYLOAD)\n    RETURN AS {result}",
            CommonMistake: "Use the dotted \"Agent.method\" form; there is no METHOD keyword. The agent must be defined and online, or the result is an unknown_agent failure.",
            DocUrl: $"{DocsBase}/lot-language/routes/ai-routes#pattern-2-call-agent-in-lot-actions"),

        ["CALL_PYTHON"] = new(
            Keyword: "CALL PYTHON",
            Category: "Actions",
            Summary: "Calls a Python function from a deployed script.",
            Syntax: "CALL PYTHON \"<script>.<function>\"\n    WITH (<args>)\n    RETURN AS {result}",
            Example: "CALL PYTHON \"utils.calculate\"\n    WITH ({value})\n    RETURN AS {result}",
            CommonMistake: "Script must be deployed. Use \"script.function\" format with dot separator, with WITH and RETURN on indented lines (not on the CALL line).",
            DocUrl: $"{DocsBase}/lot-language/actions/python-integration#call-python-syntax"),

        ["TRIGGER"] = new(
            Keyword: "TRIGGER",
            Category: "Actions",
            Summary: "Triggers a connector event/mapping by name, passing data.",
            Syntax: "TRIGGER \"<connector_name>\" TO <data> FOR \"<event>\"",
            Example: "TRIGGER \"MyDB\" TO PAYLOAD FOR \"ReadSensors\"",
            CommonMistake: "The connector name comes first, then TO the data, then FOR the event/mapping name. WITH is accepted in place of TO, but the data still comes before FOR. Missing FOR keyword.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#trigger-statement"),

        // ═══════════════════════════════════════════
        //  EXPRESSIONS
        // ═══════════════════════════════════════════
        ["RANDOM"] = new(
            Keyword: "RANDOM",
            Category: "Expressions",
            Summary: "Generates random values: integers, doubles, UUIDs, GUIDs, or ULIDs.",
            Syntax: "RANDOM [INT|DOUBLE] BETWEEN <min> AND <max>\nRANDOM UUID | RANDOM GUID | RANDOM ULID",
            Example: "SET id TO RANDOM UUID\nSET roll TO RANDOM INT BETWEEN 1 AND 6",
            CommonMistake: "Missing BETWEEN keyword for numeric ranges, or invalid type.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#random-function"),

        ["TIMESTAMP"] = new(
            Keyword: "TIMESTAMP",
            Category: "Expressions",
            Summary: "Gets the current timestamp in a specified format.",
            Syntax: "TIMESTAMP \"<format>\"",
            Example: "SET now TO TIMESTAMP \"ISO\"\nSET unix TO TIMESTAMP \"UNIX\"",
            CommonMistake: "Invalid format string. Supported: ISO, UTC, UNIX, UNIX-MS, or custom format.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#timestamps"),

        ["PAYLOAD"] = new(
            Keyword: "PAYLOAD",
            Category: "Expressions",
            Summary: "Accesses the payload of the triggering MQTT message. Supports type casting, including AS BYTES for raw binary data.",
            Syntax: "PAYLOAD [AS <type>]",
            Example: "SET temp TO PAYLOAD AS DOUBLE\nPUBLISH TOPIC \"binary/out\" WITH PAYLOAD AS BYTES",
            CommonMistake: "Untyped PAYLOAD uses the string path. Use AS BYTES for bit-for-bit binary publish/keep; do not chain string transforms after AS BYTES.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#entities"),

        ["TOPIC_POSITION"] = new(
            Keyword: "TOPIC POSITION",
            Category: "Expressions",
            Summary: "Extracts a segment from the triggering MQTT topic by position (1-based).",
            Syntax: "TOPIC POSITION <number>",
            Example: "SET deviceId TO TOPIC POSITION 2  // from \"devices/sensor1/data\" -> \"sensor1\"",
            CommonMistake: "Position is 1-based, not 0-based. Only available in topic-triggered actions.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#entities"),

        ["TYPE_CASTING"] = new(
            Keyword: "AS (Type Casting)",
            Category: "Expressions",
            Summary: "Converts a value to a specified type. BYTES preserves the raw MQTT payload for binary-safe publish/keep.",
            Syntax: "<expression> AS <type>",
            Example: "GET TOPIC \"sensor/temp\" AS DOUBLE\nPAYLOAD AS BYTES",
            CommonMistake: "Invalid type. Supported: INT, DOUBLE, BOOL, STRING, TIMESTAMP, ARRAY, OBJECT, BYTES.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#type-casting"),

        ["ARITHMETIC"] = new(
            Keyword: "Arithmetic Operators",
            Category: "Expressions",
            Summary: "Performs mathematical operations on numeric values.",
            Syntax: "<expr> + <expr>  |  <expr> - <expr>  |  <expr> * <expr>  |  <expr> / <expr>  |  <expr> % <expr>",
            Example: "SET result TO {a} + {b} * 2",
            CommonMistake: "Operands must be numeric or convertible to numeric types.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#arithmetic-operators"),

        ["STRING_CONCAT"] = new(
            Keyword: "String Concatenation",
            Category: "Expressions",
            Summary: "Joins strings together using the + operator.",
            Syntax: "\"<string>\" + <expression> + \"<string>\"",
            Example: "SET msg TO \"Temperature: \" + {temp} + \"°C\"",
            CommonMistake: "Non-string values are automatically converted to strings.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#string-concatenation"),

        // ═══════════════════════════════════════════
        //  EVENT TRIGGERS
        // ═══════════════════════════════════════════
        ["ON_EVERY"] = new(
            Keyword: "ON EVERY",
            Category: "Actions",
            Summary: "Triggers an action on a recurring time interval, or on a specific day of the week.",
            Syntax: "ON EVERY <number> <unit> DO\nON EVERY <DAY> AT \"HH:mm:ss\" DO",
            Example: "ON EVERY 5 SECONDS DO\n    PUBLISH TOPIC \"heartbeat\" WITH TIMESTAMP \"ISO\"\n\nON EVERY WEEKDAY AT \"07:30:00\" DO\n    PUBLISH TOPIC \"shift/status\" WITH \"active\"",
            CommonMistake: "Missing time unit. Interval units: MILLISECOND(S), SECOND(S), MINUTE(S), HOUR(S), DAY(S), WEEK(S). Day keywords: MONDAY TUESDAY WEDNESDAY THURSDAY FRIDAY SATURDAY SUNDAY WEEKDAY WEEKEND.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#time-based-triggers"),

        ["ON_DAY"] = new(
            Keyword: "ON EVERY <DAY>",
            Category: "Actions",
            Summary: "Triggers an action on a specific day of the week or group (WEEKDAY, WEEKEND) at a given local time. Fires weekly on each matching day.",
            Syntax: "ON EVERY <DAY> AT \"HH:mm:ss\" DO",
            Example: "ON EVERY MONDAY AT \"08:00:00\" DO\n    PUBLISH TOPIC \"shift/start\" WITH \"open\"\n\nON EVERY WEEKDAY AT \"07:30:00\" DO\n    PUBLISH TOPIC \"status\" WITH \"active\"\n\nON EVERY WEEKEND AT \"10:00:00\" DO\n    PUBLISH TOPIC \"maintenance\" WITH \"scheduled\"",
            CommonMistake: "Supported day keywords: MONDAY TUESDAY WEDNESDAY THURSDAY FRIDAY SATURDAY SUNDAY WEEKDAY WEEKEND. Time format: HH:mm:ss or HH:mm.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#time-based-triggers"),

        ["ON_TOPIC"] = new(
            Keyword: "ON TOPIC",
            Category: "Actions",
            Summary: "Triggers an action when a message is published to a matching MQTT topic.",
            Syntax: "ON TOPIC \"<pattern>\" DO",
            Example: "ON TOPIC \"sensor/+/data\" DO\n    SET deviceId TO TOPIC POSITION 2",
            CommonMistake: "Missing DO keyword. Use + for a single-level wildcard and # for a multi-level wildcard.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#topic-based-triggers"),

        ["ON_START"] = new(
            Keyword: "ON START",
            Category: "Actions",
            Summary: "Triggers an action once when the broker starts, and when first deployed on a live broker.",
            Syntax: "ON START DO",
            Example: "ON START DO\n    PUBLISH TOPIC \"status\" WITH \"online\"",
            CommonMistake: "ON START runs at broker startup and when the action is first deployed (or redeployed) while the broker is already up.",
            DocUrl: $"{DocsBase}/lot-language/actions/events#time-based-triggers"),

        // ═══════════════════════════════════════════
        //  MODELS
        // ═══════════════════════════════════════════
        ["DEFINE_MODEL"] = new(
            Keyword: "DEFINE MODEL",
            Category: "Models",
            Summary: "Defines a data model that maps MQTT topics to a structured schema.",
            Syntax: "DEFINE MODEL <name> [COLLAPSED] [FROM <parent>] WITH TOPIC \"<base_topic>\" [RETAIN] [QOS0|QOS1|QOS2]",
            Example: "DEFINE MODEL SensorData WITH TOPIC \"sensors/data\"\n    ADD DOUBLE \"temperature\" WITH TOPIC \"sensors/temp\" AS TRIGGER\n    ADD STRING \"status\" WITH \"ok\"",
            CommonMistake: "Missing WITH TOPIC for the model's base topic. Each field needs a type and name. Model names are unquoted (DEFINE MODEL SensorData, not DEFINE MODEL \"SensorData\").",
            DocUrl: $"{DocsBase}/lot-language/models/overview#what-are-models"),

        ["MODEL_FIELD"] = new(
            Keyword: "ADD (Model Field)",
            Category: "Models",
            Summary: "Adds a typed field to a model definition.",
            Syntax: "ADD <type> \"<fieldName>\" [WITH TOPIC \"<topic>\" [AS TRIGGER]] [WITH <expr>]",
            Example: "ADD DOUBLE \"temperature\" WITH TOPIC \"sensors/temp\" AS TRIGGER\nADD STRING \"id\" WITH RANDOM UUID",
            CommonMistake: "Missing field type (STRING, INT, DOUBLE, BOOL, ARRAY, OBJECT, or a defined model) or field name. Defaults use WITH <expr>; WITH VALUE only accepts a literal.",
            DocUrl: $"{DocsBase}/lot-language/models/schema-definition#field-types"),

        ["PUBLISH_MODEL"] = new(
            Keyword: "PUBLISH MODEL",
            Category: "Models",
            Summary: "Publishes a model instance with field assignments to MQTT topics.",
            Syntax: "PUBLISH MODEL <name> [TO \"<topic>\"] WITH\n    <field> = <expression>[, ...]",
            Example: "PUBLISH MODEL SensorData TO \"output/data\" WITH\n    temperature = {temp}\n    status = \"active\"",
            CommonMistake: "Model must be defined. Missing WITH keyword or field assignments.",
            DocUrl: $"{DocsBase}/lot-language/models/publish-model#step-by-step-guide"),

        ["MODEL_COLLAPSED"] = new(
            Keyword: "COLLAPSED (Model)",
            Category: "Models",
            Summary: "Creates a template model that publishes as a single JSON payload instead of individual field topics.",
            Syntax: "DEFINE MODEL <name> COLLAPSED WITH TOPIC \"<topic>\"",
            Example: "DEFINE MODEL MachineEvent COLLAPSED WITH TOPIC \"events/data\"\n    ADD STRING \"id\" WITH RANDOM UUID\n    ADD STRING \"timestamp\" WITH TIMESTAMP \"ISO\"",
            CommonMistake: "COLLAPSED models publish all fields as one JSON object, not individual subtopics.",
            DocUrl: $"{DocsBase}/lot-language/models/overview#template-models-collapsed"),

        ["MODEL_FROM"] = new(
            Keyword: "FROM (Model Inheritance)",
            Category: "Models",
            Summary: "Creates a model that inherits fields from a parent model.",
            Syntax: "DEFINE MODEL <child> FROM <parent> WITH TOPIC \"<topic>\"",
            Example: "DEFINE MODEL AdvancedSensor FROM SensorData WITH TOPIC \"sensors/advanced\"\n    ADD STRING \"firmware\" WITH \"v2.0\"",
            CommonMistake: "Parent model must be defined before the child model.",
            DocUrl: $"{DocsBase}/lot-language/models/overview#model-inheritance-from"),

        ["STORE"] = new(
            Keyword: "STORE IN",
            Category: "Models",
            Summary: "Persists model data to a database connector when triggered.",
            Syntax: "STORE IN \"<connector>\" [WITH TABLE \"<table>\"] [WHEN <condition>]",
            Example: "STORE IN \"MyDB\" WITH TABLE \"sensor_readings\" WHEN {temperature} > 0",
            CommonMistake: "Connector must exist and support storage. Missing IN keyword or connector name.",
            DocUrl: $"{DocsBase}/lot-language/models/schema-definition#data-sources"),

        ["FETCH"] = new(
            Keyword: "FETCH FROM",
            Category: "Models",
            Summary: "Queries model data from a database connector.",
            Syntax: "FETCH FROM \"<connector>\" [WITH TABLE \"<table>\"] [WHEN <condition>] [GET <columns>] [LIMIT <n>]",
            Example: "FETCH FROM \"MyDB\" WITH TABLE \"sensors\" WHEN id EQUALS \"sensor1\" LIMIT 10",
            CommonMistake: "Accepted but not run yet: the model publishes without querying the connector (ENG-417). Missing FROM keyword or connector name.",
            DocUrl: $"{DocsBase}/lot-language/models/schema-definition#data-sources"),

        // ═══════════════════════════════════════════
        //  CONNECTORS (Routes)
        // ═══════════════════════════════════════════
        ["DEFINE_ROUTE"] = new(
            Keyword: "DEFINE ROUTE",
            Category: "Connectors",
            Summary: "Defines a connector linking the broker to external systems. DEFINE CONNECTOR is a synonym of DEFINE ROUTE; both are stored as typed.",
            Syntax: "DEFINE ROUTE <name> WITH TYPE <type>",
            Example: "DEFINE ROUTE MyDB WITH TYPE POSTGRESQL\n    ADD SQL_CONFIG\n        WITH SERVER \"localhost\"\n        WITH PORT 5432",
            CommonMistake: "Missing WITH TYPE. Types: POSTGRESQL, MYSQL, MONGODB, OPENSEARCH, MQTT_BRIDGE, REST_API, MCP, LLM, MODBUS_TCP, SIEMENS_S7, OPCUA, etc. Agents are not a connector type: use DEFINE AGENT.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#basic-syntax"),

        ["DEFINE_AGENT"] = new(
            Keyword: "DEFINE AGENT",
            Category: "Agents",
            Summary: "Defines a tool-using agent that runs on a TYPE LLM connector. Deny by default: it can only use what ADD TOOL grants. Added with -addAgent.",
            Syntax: "DEFINE AGENT <name>\n    USES LLM ROUTE <llmRoute>\n    WITH DEFAULT_USER \"<user>\"\n    [WITH <clause> \"<value>\" ...]\n    [ADD TOOL \"<tool>\" ...]",
            Example: "DEFINE AGENT Planner\n    USES LLM ROUTE GPT55\n    WITH DEFAULT_USER \"agent_svc\"\n    ADD TOOL \"read_mqtt\"\n        WITH TOPICS \"lines/#\"",
            CommonMistake: "USES LLM CONNECTOR (or ROUTE) must be the first body line, and DEFAULT_USER is required. Agents are not connectors: DEFINE ROUTE ... WITH TYPE AGENT was removed.",
            DocUrl: $"{DocsBase}/lot-language/routes/ai-routes"),

        ["ADD_TOOL"] = new(
            Keyword: "ADD TOOL (Agent)",
            Category: "Agents",
            Summary: "Grants an agent one broker tool, scoped to topics or targets: read_mqtt, write_mqtt, read_lot, create_lot, execute_routes, execute_actions.",
            Syntax: "ADD TOOL \"<tool>\"\n    WITH TOPICS \"<filter>[, ...]\" | WITH TARGET \"<name>\"\n    [WITH LEVEL \"write\"]",
            Example: "ADD TOOL \"write_mqtt\"\n    WITH TOPICS \"reports/line/#\"\n    WITH LEVEL \"write\"",
            CommonMistake: "The MQTT tools need WITH TOPICS; create_lot, execute_routes and execute_actions need WITH TARGET (optional for read_lot). Writing tools default to LEVEL \"write_confirm\", which is not available yet: set LEVEL \"write\".",
            DocUrl: $"{DocsBase}/lot-language/routes/ai-routes"),

        ["DEFINE_THING"] = new(
            Keyword: "DEFINE THING",
            Category: "Things",
            Summary: "Groups the connectors, models, agents, actions, rules and panels of one asset; a TEMPLATE is stored, a root expands into owned children. Added with -addThing.",
            Syntax: "DEFINE THING TEMPLATE <name>\nDEFINE THING <name>\nDEFINE THING <name> OF <template>\n    WITH PARAM <name> [\"<value>\"]\n    WITH THING <child> OF <template>\n    WITH MODEL|ACTION|ROUTE|CONNECTOR|RULE|AGENT|PANEL <clause> ...",
            Example: "DEFINE THING TEMPLATE TempSensor\n    WITH PARAM limit 80\n    WITH ACTION Overheat\n    ON TOPIC \"{{path}}/temp\" DO\n        SET \"temp\" WITH PAYLOAD AS DOUBLE\n        IF {temp} > {{limit}} THEN\n            PUBLISH TOPIC \"{{path}}/alarm\" WITH \"overheat \" + {temp}\n\nDEFINE THING Oven\n    WITH THING inlet OF TempSensor\n    WITH THING outlet OF TempSensor\n        WITH PARAM limit 120",
            CommonMistake: "OF must name a DEFINE THING TEMPLATE, not a root. Params are {{name}} (expansion time); single-brace {x} is runtime and never substituted. Children are owned: edit the Thing, not the child. Deploy with -addThing, not -addAction/-addRoute.",
            DocUrl: $"{DocsBase}/lot-language/things"),

        ["ADD_CONFIG"] = new(
            Keyword: "ADD CONFIG (Connector)",
            Category: "Connectors",
            Summary: "Adds a configuration block to a connector definition.",
            Syntax: "ADD <config_type>\n    WITH <setting> <value>",
            Example: "ADD SQL_CONFIG\n    WITH SERVER \"localhost\"\n    WITH PORT 5432\n    WITH DATABASE \"mydb\"",
            CommonMistake: "Config type must match connector type. Each setting uses WITH keyword.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#common-configuration-patterns"),

        ["ADD_EVENT"] = new(
            Keyword: "ADD EVENT (Connector)",
            Category: "Connectors",
            Summary: "Adds an event to a connector for topic-triggered data operations.",
            Syntax: "ADD EVENT <name>\n    WITH SOURCE_TOPIC \"<topic>\"\n    WITH DESTINATION_TOPIC \"<topic>\"\n    WITH QUERY \"<query>\"",
            Example: "ADD EVENT ReadSensor\n    WITH SOURCE_TOPIC \"sensors/+/read\"\n    WITH DESTINATION_TOPIC \"sensors/{topic.2}/result\"\n    WITH QUERY \"SELECT * FROM sensors WHERE id = '{payload}'\"",
            CommonMistake: "Missing SOURCE_TOPIC or DESTINATION_TOPIC. Use {payload}, {topic.N} for dynamic values.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#basic-syntax"),

        ["ADD_MAPPING"] = new(
            Keyword: "ADD MAPPING (Connector)",
            Category: "Connectors",
            Summary: "Adds a scheduled mapping to a connector for periodic data transfer.",
            Syntax: "ADD MAPPING <name>\n    WITH SOURCE_TOPIC \"<topic>\"\n    WITH DESTINATION_TOPIC \"<topic>\"\n    WITH EVERY <number> <unit>",
            Example: "ADD MAPPING PollTemp\n    WITH SOURCE_TOPIC \"modbus/temp\"\n    WITH DESTINATION_TOPIC \"sensors/temperature\"\n    WITH EVERY 5 SECONDS",
            CommonMistake: "Missing EVERY clause for polling interval.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#topic-mappings"),

        ["ADD_TAG"] = new(
            Keyword: "ADD TAG (OT Connector)",
            Category: "Connectors",
            Summary: "Adds an OT (Operational Technology) tag to a connector mapping for PLC/device communication.",
            Syntax: "ADD TAG \"<name>\"\n    WITH ADDRESS \"<address>\"\n    WITH DATA_TYPE \"<type>\"",
            Example: "ADD TAG \"Temperature\"\n    WITH ADDRESS \"40001\"\n    WITH DATA_TYPE \"INT16\"\n    WITH SCALING 0.1",
            CommonMistake: "Missing ADDRESS or DATA_TYPE. TAG is used in MODBUS, S7, OPCUA, and other OT connectors.",
            DocUrl: $"{DocsBase}/lot-language/routes/overview#basic-syntax"),

        // ═══════════════════════════════════════════
        //  RULES
        // ═══════════════════════════════════════════
        ["DEFINE_RULE"] = new(
            Keyword: "DEFINE RULE",
            Category: "Rules",
            Summary: "Defines an access control rule. Lower priority number wins; deny-wins on ties; default-deny.",
            Syntax: "DEFINE RULE <name> WITH PRIORITY <number> FOR <scope> [TO TOPIC \"<pattern>\"]",
            Example: "DEFINE RULE AdminOnly WITH PRIORITY 100 FOR Subscribe TO TOPIC \"admin/#\"\n    IF USER IS \"admin\" THEN\n        ALLOW\n    ELSE\n        DENY",
            CommonMistake: "Missing WITH PRIORITY or FOR scope. Lower priority numbers win (100 beats 1000); 0-99 is reserved for system rules.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#rule-structure"),

        ["ALLOW_DENY"] = new(
            Keyword: "ALLOW / DENY",
            Category: "Rules",
            Summary: "Grants or denies permission in a rule's conditional block.",
            Syntax: "IF <condition> THEN\n    ALLOW\nELSE\n    DENY",
            Example: "IF USER IS \"admin\" OR USER IS \"operator\" THEN\n    ALLOW\nELSE\n    DENY",
            CommonMistake: "ALLOW/DENY must be inside a rule's IF block. Each rule needs at least one.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#conditions"),

        ["RULE_SCOPE"] = new(
            Keyword: "FOR (Rule Scope)",
            Category: "Rules",
            Summary: "Specifies which operation a rule applies to.",
            Syntax: "FOR <scope>",
            Example: "FOR Subscribe\nFOR Publish\nFOR ActionManagementCreation\nFOR SystemConfiguration",
            CommonMistake: "Invalid scope. Common scopes: Subscribe, Publish, SubscribeSys, PublishSys, ActionManagementCreation, ModelManagementCreation, ConnectorManagementCreation (or RouteManagementCreation), RuleManagementCreation, UserManagementCreation, SystemConfiguration, CommandCall.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#operation-scopes"),

        ["RULE_CONDITION"] = new(
            Keyword: "IF USER IS / HAS (Rule Condition)",
            Category: "Rules",
            Summary: "Checks user identity or permissions in a rule.",
            Syntax: "IF USER IS \"<username>\" THEN\nIF USER HAS \"<permission>\" THEN",
            Example: "IF USER IS \"admin\" OR USER HAS \"AllowedSystemConfiguration\" THEN\n    ALLOW",
            CommonMistake: "Use IS for username check, HAS for a user flag (AllowedSystemConfiguration, AllowedUserManagement, AllowedLogManagement; any other name is always false). Combine with AND/OR.",
            DocUrl: $"{DocsBase}/lot-language/rules/syntax#user-identity-checks"),

        ["DEFINE_ACTION"] = new(
            Keyword: "DEFINE ACTION",
            Category: "Actions",
            Summary: "Defines an action with optional trigger, input parameters, and a body of statements.",
            Syntax: "DEFINE ACTION <name>\n[INPUT <param> AS <type>]\nON EVERY|TOPIC|START ... DO   (or a bare DO for a callable action)\n    <statements>\n[RETURN\n    OUTPUT <param>]",
            Example: "DEFINE ACTION Monitor\nON EVERY 10 SECONDS DO\n    SET temp TO GET TOPIC \"sensor/temp\" AS DOUBLE\n    IF {temp} > 30 THEN\n        PUBLISH TOPIC \"alert\" WITH \"High temp!\"",
            CommonMistake: "Missing DO keyword after trigger. The action name is unquoted, the ON trigger sits at the same column as DEFINE ACTION, and the body is indented 4 spaces.",
            DocUrl: $"{DocsBase}/lot-language/actions/syntax#basic-syntax"),

        // ═══════════════════════════════════════════
        //  MISC KEYWORDS
        // ═══════════════════════════════════════════
        ["AND_THEN"] = new(
            Keyword: "AND_THEN",
            Category: "Actions",
            Summary: "Chains multiple transformations together. The output of the previous step becomes the input of the next.",
            Syntax: "<transformation> AND THEN <transformation> [AND THEN <transformation>]",
            Example: "SET clean TO FILTER PAYLOAD USING REGEX \"[0-9]+\" AND THEN TRIM",
            CommonMistake: "Written as two words, AND THEN (AND_THEN is not recognised), between two transformations. Available: FILTER, REPLACE, TRIM, SPLIT CSV.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#filter"),

        ["CALL"] = new(
            Keyword: "CALL / INVOKE",
            Category: "Actions",
            Summary: "Calls an external function or service. Must be followed by a target type.",
            Syntax: "CALL ACTION|MCP|LLM|AGENT|PYTHON \"<target>\" ...",
            Example: "CALL ACTION \"MyAction\" WITH x = 10 RETURN result\nCALL MCP \"MyRoute.search\"\n    WITH (q = \"test\")\n    RETURN AS {r}",
            CommonMistake: "Missing target type after CALL. Must be one of: ACTION, MCP, LLM, AGENT, PYTHON.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#callable-actions"),

        ["DELETE"] = new(
            Keyword: "DELETE",
            Category: "Actions",
            Summary: "Deletes an environment variable or secret.",
            Syntax: "DELETE ENV \"<name>\" | DELETE SECRET \"<name>\"",
            Example: "DELETE ENV \"OLD_VAR\"\nDELETE SECRET \"OLD_KEY\"",
            CommonMistake: "Must be followed by ENV or SECRET keyword, then a quoted name.",
            DocUrl: $"{DocsBase}/lot-language/actions/operations#set"),
    };

    /// <summary>Get a doc entry by keyword name.</summary>
    public static DocEntry? Get(string key)
        => _entries.TryGetValue(key, out var entry) ? entry : null;

    /// <summary>Get a doc entry, or build one that only carries the fallback URL.</summary>
    public static DocEntry? GetOrDefault(string key, string? fallbackUrl = null)
    {
        // A hit returns the shared table instance, so repeated calls for the same key give the
        // same object. A null key makes Dictionary.TryGetValue throw ArgumentNullException before
        // any fallback is considered.
        if (_entries.TryGetValue(key, out var entry))
            return entry;

        // Only a null fallbackUrl skips this branch. An empty string still builds a record, and
        // both formatters then return "" for it, because every text field in it is empty. The
        // record uses the key exactly as passed as its Keyword, with Category "Unknown". It is a
        // new object on each call and is never added to the table, so later Get calls for the same
        // key still return null.
        if (fallbackUrl != null)
            return new DocEntry(key, "Unknown", "", "", "", "", fallbackUrl);

        // Neither a table entry nor a fallback link exists. The result is the same as Get(key),
        // and the formatters turn this null into an empty string.
        return null;
    }

    /// <summary>Get all doc entries.</summary>
    public static IReadOnlyDictionary<string, DocEntry> GetAll() => _entries;

    /// <summary>Get doc entries filtered by category.</summary>
    public static IEnumerable<DocEntry> GetByCategory(string category)
        => _entries.Values.Where(e => e.Category == category);

    /// <summary>
    /// Build a formatted documentation string for intellisense suggestion popups.
    /// Includes syntax, the first example line, and doc link.
    /// </summary>
    public static string FormatSuggestion(DocEntry? entry)
    {
        // Returning "" for null lets callers pass the result of Get or GetOrDefault straight in,
        // without a separate null check.
        if (entry == null) return "";

        // Parts are added in a fixed order: syntax, then example, then link. A field that is null
        // or empty is skipped entirely instead of producing a blank line, so a GetOrDefault
        // placeholder formats as just "Docs: " followed by its fallback link. Summary and
        // CommonMistake are not used here.
        var parts = new List<string>();

        // Syntax
        if (!string.IsNullOrEmpty(entry.Syntax))
            parts.Add($"Syntax: {entry.Syntax}");

        // Example (first line only for compactness in popup)
        if (!string.IsNullOrEmpty(entry.Example))
        {
            // Split always returns at least one element, so index 0 is safe. An example with no
            // newline comes back whole. A multi-line example such as the RANDOM entry keeps only
            // "SET id TO RANDOM UUID" and drops "SET roll TO RANDOM INT BETWEEN 1 AND 6".
            var exLine = entry.Example.Split('\n')[0];
            // Only the example is cut to one line. Syntax is added unchanged above, so entries
            // whose syntax holds line breaks, such as IF/THEN/ELSE or CALL MCP, still produce a
            // popup that spans several lines.
            parts.Add($"Example: {exLine}");
        }

        // Doc URL
        if (!string.IsNullOrEmpty(entry.DocUrl))
            parts.Add($"Docs: {entry.DocUrl}");

        // For example, the GET_ENV entry gives three lines: Syntax: GET ENV "<variable_name>",
        // then Example: SET "dbHost" WITH GET ENV "DB_HOST", then Docs: followed by its DocUrl. A
        // record with no syntax, example or link gives "".
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Build a compact single-line suggestion for inline intellisense overlays.
    /// </summary>
    public static string FormatInlineSuggestion(DocEntry? entry)
    {
        // A null record gives "", the same convention as FormatSuggestion, so both formatters
        // accept a failed lookup directly.
        if (entry == null) return "";

        // This overlay uses a different pair of fields than the popup: CommonMistake and DocUrl,
        // never Syntax, Example or Summary. Summary is used by neither formatter.
        var parts = new List<string>();

        // The common mistake goes first, so the hint about typical errors leads the overlay and
        // the link trails it. An empty mistake, as in a GetOrDefault placeholder, is dropped
        // rather than leaving a leading separator.
        if (!string.IsNullOrEmpty(entry.CommonMistake))
            parts.Add(entry.CommonMistake);

        // The link is added only when present, so a record with neither field yields "".
        if (!string.IsNullOrEmpty(entry.DocUrl))
            parts.Add($"Docs: {entry.DocUrl}");

        // Parts are joined with " | ", and a separator appears only when both parts exist. For
        // example, the TRIM entry yields its mistake text ("TRIM takes no arguments; ...")
        // followed by " | Docs: " and its DocUrl. The line breaks "\n" inserts in FormatSuggestion
        // are never added here, so the result keeps any line breaks only if the mistake text or
        // link itself contains them.
        return string.Join(" | ", parts);
    }
}
