/*
 * Turns LOT script text into a list of tokens with line and column positions, plus INDENT and
 * DEDENT tokens derived from leading whitespace. Tokenize first removes disabled lines and
 * comments, then repeatedly tries every pattern in a static table of keywords, literals and
 * operators against the front of the remaining text and keeps the longest match, dropping
 * characters no pattern accepts. A whitespace run that crosses a newline is measured against an
 * instance stack of indentation levels, which Tokenize seeds with zero and drains at the end of
 * input. A final pass splits dotted identifiers into name and DOT tokens, giving the first part
 * its keyword kind back when that whole part is a keyword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TalroTix.LOT {
    /// <summary>
    /// Tokenizer for LOT scripts.
    /// </summary>
    public class Lexer
    {
        /// <summary>
        /// One indentation level is four spaces or one tab. HandleIndentation divides the space
        /// count by this with integer division, so 6 spaces count as 1 level and 3 spaces as 0.
        /// </summary>
        private const int SpacesPerIndentLevel = 4;

        /// <summary>
        /// Case-sensitive pattern. A keyword built with this helper matches only as written in
        /// upper case, so on lexes as an IDENTIFIER, not as ON.
        /// </summary>
        private static Regex Compiled(string pattern)
        {
            return new Regex(pattern, RegexOptions.Compiled);
        }

        /// <summary>
        /// Case-insensitive variant. Keywords built with it, such as CHANGE, ROUTE and SQL_CONFIG,
        /// match in any letter case, while SMTP_CONFIG and MQTT_CONFIG use Compiled and stay
        /// upper-case only.
        /// </summary>
        private static Regex CompiledIC(string pattern)
        {
            return new Regex(pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }

        // Dictionary of token types and their corresponding regex patterns
        private static readonly Dictionary<TokenType, List<Regex>> _tokenDefinitions = BuildTokenDefinitions();

        /// <summary>
        /// Builds the table once, for the static field. Each token type maps to one or more
        /// alternative spellings, and every pattern starts with ^, so it can only match at the
        /// front of the text it is given. Keyword patterns end in \b, so a longer word that merely
        /// begins with a keyword, such as ONLINE or SUBSCRIBETOPIC, does not match ON or SUBSCRIBE.
        /// Underscore counts as a word character, so ON_X is not ON either.
        /// </summary>
        private static Dictionary<TokenType, List<Regex>> BuildTokenDefinitions()
        {
            // Entry order matters only for ties: Tokenize and KeywordTypeOf keep the first entry
            // that reaches a given length, and otherwise the longest match wins. Multi-word forms
            // such as NOT EQUAL TO or AND THEN need exactly one space between words; with two
            // spaces they lex as separate keywords. NUMBER accepts a dot or a comma as decimal
            // separator, so 1,5 is one NUMBER while 1, 5 is NUMBER COMMA NUMBER. STRING stops at
            // the first unescaped quote and cannot span a line.
            var defs = new Dictionary<TokenType, List<Regex>>
            {
                // Single-word rule keywords
                { TokenType.ON, new List<Regex>{ Compiled(@"^ON\b") } },
                { TokenType.CHANGE, new List<Regex>{ CompiledIC(@"^CHANGE\b") } },
                { TokenType.START, new List<Regex>{ Compiled(@"^START\b"), } },
                { TokenType.SMTP_CONFIG, new List<Regex>{ Compiled(@"^SMTP_CONFIG\b"), } },
                { TokenType.MQTT_CONFIG, new List<Regex>{ Compiled(@"^MQTT_CONFIG\b"), } },
                { TokenType.MQTT_TOPIC, new List<Regex>{ Compiled(@"^MQTT_TOPIC\b"), } },
                { TokenType.POSITION, new List<Regex>{ Compiled(@"^POSITION\b"), } },
                { TokenType.SET, new List<Regex>{ Compiled(@"^SET\b"), Compiled(@"^ASSIGN\b") } },
                { TokenType.TO, new List<Regex>{ Compiled(@"^TO\b"), Compiled(@"^AS\b"), Compiled(@"^USING\b"), Compiled(@"^IN\b"), Compiled(@"^WITH\b") } },
                { TokenType.PYTHON, new List<Regex>{ Compiled(@"^PYTHON\b"), } },

                // NEW: Intelligence & Agent Keywords
                { TokenType.MCP, new List<Regex>{ Compiled(@"^MCP\b"), } },
                { TokenType.LLM, new List<Regex>{ Compiled(@"^LLM\b"), } },
                { TokenType.AGENT, new List<Regex>{ Compiled(@"^AGENT\b") } },
                { TokenType.INPUT, new List<Regex>{ Compiled(@"^INPUT\b") } },
                { TokenType.OUTPUT, new List<Regex>{ Compiled(@"^OUTPUT\b") } },
                { TokenType.RETURN, new List<Regex>{ Compiled(@"^RETURN\b") } },

                { TokenType.CALL, new List<Regex>{ Compiled(@"^CALL\b"), } },
                { TokenType.INVOKE, new List<Regex>{ Compiled(@"^INVOKE\b"), } },

                { TokenType.TRIGGER, new List<Regex>{ Compiled(@"^TRIGGER\b"), } },
                { TokenType.FROM, new List<Regex>{ Compiled(@"^FROM\b"), } },
                { TokenType.MESSAGE, new List<Regex>{ Compiled(@"^MESSAGE\b"), Compiled(@"^MSG\b"), } },
                { TokenType.BOTH, new List<Regex>{ Compiled(@"^BOTH\b"), } },

                { TokenType.AND_THEN, new List<Regex>{ CompiledIC(@"^AND THEN\b"), } },
                { TokenType.AND, new List<Regex>{ Compiled(@"^AND\b"), } },
                { TokenType.OR, new List<Regex>{ Compiled(@"^OR\b"), } },
                { TokenType.USER, new List<Regex>{ Compiled(@"^USER\b"), } },
                { TokenType.CLIENT, new List<Regex>{ Compiled(@"^CLIENT\b"), } },
                { TokenType.CLIENTID, new List<Regex>{ Compiled(@"^CLIENTID\b"), } },
                { TokenType.CONNECT, new List<Regex>{ Compiled(@"^CONNECT\b"), } },
                { TokenType.DISCONNECT, new List<Regex>{ Compiled(@"^DISCONNECT\b"), } },
                { TokenType.SUBSCRIBE, new List<Regex>{ Compiled(@"^SUBSCRIBE\b"), } },
                { TokenType.CLEANSESSION, new List<Regex>{ Compiled(@"^CLEANSESSION\b"), } },
                { TokenType.DISCONNECTREASON, new List<Regex>{ Compiled(@"^DISCONNECTREASON\b"), } },
                { TokenType.SUBSCRIBETOPIC, new List<Regex>{ Compiled(@"^SUBSCRIBETOPIC\b"), } },
                { TokenType.SUBSCRIBEQOS, new List<Regex>{ Compiled(@"^SUBSCRIBEQOS\b"), } },

                { TokenType.RECEIVED, new List<Regex>{ Compiled(@"^RECEIVED\b"), Compiled(@"^GOT\b"), Compiled(@"^FETCHED\b") } },
                { TokenType.COLLAPSED, new List<Regex>{ Compiled(@"^COLLAPSED\b"), } },
                { TokenType.COMBINE, new List<Regex>{ Compiled(@"^COMBINE\b"), Compiled(@"^JOIN\b"), Compiled(@"^MERGE\b") } },
                { TokenType.RESULT, new List<Regex>{ Compiled(@"^RESULT\b"), } },
                { TokenType.INTO, new List<Regex>{ Compiled(@"^INTO\b"), } },
                { TokenType.PUBLISH, new List<Regex>{ Compiled(@"^PUBLISH\b"), Compiled(@"^SEND\b"), Compiled(@"^BROADCAST\b") } },
                { TokenType.DESCRIPTION, new List<Regex>{ Compiled(@"^DESCRIPTION\b"), Compiled(@"^EXPLAIN\b"), Compiled(@"^DESCRIBE\b") } },
                { TokenType.INSTALL_ASSET, new List<Regex>{ Compiled(@"^INSTALL_ASSET\b"), Compiled(@"^ADD_ASSET\b"), Compiled(@"^REGISTER_ASSET\b") } },
                { TokenType.AS, new List<Regex>{ Compiled(@"^AS\b"), } },

                // === LOOP/ITERATION KEYWORDS ===
                { TokenType.LOOP, new List<Regex>{ Compiled(@"^LOOP\b"), Compiled(@"^REPEAT\b"), Compiled(@"^ITERATE\b") } },
                { TokenType.UNTIL, new List<Regex>{ Compiled(@"^UNTIL\b"), } },

                // === COMPARISON KEYWORDS ===
                { TokenType.IF, new List<Regex>{ Compiled(@"^IF\b"), } },
                { TokenType.NOT, new List<Regex>{ Compiled(@"^NOT\b"), Compiled(@"^ISN'T\b"), Compiled(@"^AIN'T\b") } },
                { TokenType.GREATER_THAN_OR_EQUAL, new List<Regex>{ Compiled(@"^>="), Compiled(@"^GREATER THAN OR EQUAL TO\b") } },
                { TokenType.LOWER_THAN_OR_EQUAL, new List<Regex>{ Compiled(@"^<="), Compiled(@"^LESS THAN OR EQUAL TO\b") } },
                { TokenType.EQUALS_EQUALS, new List<Regex>{ Compiled(@"^=="), Compiled(@"^EQUAL\b"), Compiled("^EQUALS\\b"), Compiled("^EQUALS TO\\b"), Compiled(@"^IS\b"), Compiled("^MATCHES\\b"), } },

                { TokenType.NOT_EQUALS, new List<Regex>{ Compiled(@"^!="), Compiled(@"^NOT EQUALS\b"), Compiled(@"^NOT EQUAL\b"), Compiled(@"^NOT EQUAL TO\b"), Compiled(@"^DOESN'T EQUAL\b"), Compiled(@"^ISN'T EQUAL TO\b"),
                 Compiled(@"^NOT MATCHES\b"), Compiled(@"^DOESN'T MATCH\b") } },
                { TokenType.GREATER_THAN, new List<Regex>{ Compiled(@"^>"), Compiled(@"^GREATER THAN\b"), Compiled(@"^HIGHER THAN\b"), Compiled(@"^MORE THAN\b"), Compiled(@"^ABOVE\b") } },
                { TokenType.LOWER_THAN, new List<Regex>{ Compiled(@"^<"), Compiled(@"^LOWER THAN\b"), Compiled(@"^LESS THAN\b"), Compiled(@"^BELOW\b"), Compiled(@"^UNDER\b") } },
                // Assignment (the longer == match wins over it)
                { TokenType.EQUALS, new List<Regex>{ Compiled(@"^=") } },
                { TokenType.KEEP, new List<Regex>{ Compiled(@"^KEEP\b"), } },
                { TokenType.ENV, new List<Regex>{ Compiled(@"^ENV\b"), } },
                { TokenType.SECRET, new List<Regex>{ Compiled(@"^SECRET\b"), } },
                { TokenType.DELETE, new List<Regex>{ Compiled(@"^DELETE\b"), } },
                { TokenType.THEN, new List<Regex>{ Compiled(@"^THEN\b"), } },
                { TokenType.ELSE, new List<Regex>{ Compiled(@"^ELSE\b"), } },
                { TokenType.ELSE_IF, new List<Regex>{ Compiled(@"^ELSE IF\b"), Compiled(@"^ELIF\b") } },
                { TokenType.FIND, new List<Regex>{ Compiled(@"^FIND\b"), } },
                { TokenType.SPLIT, new List<Regex>{ Compiled(@"^SPLIT\b"), } },
                { TokenType.SEPARATOR, new List<Regex>{ Compiled(@"^SEPARATOR\b"), } },
                { TokenType.NONE, new List<Regex>{ Compiled(@"^NONE\b"), } },
                { TokenType.HEADERS, new List<Regex>{ Compiled(@"^HEADERS\b"), } },
                { TokenType.PRESENT, new List<Regex>{ Compiled(@"^PRESENT\b"), } },
                { TokenType.CSV, new List<Regex>{ Compiled(@"^CSV\b"), } },
                { TokenType.REPLACE, new List<Regex>{ Compiled(@"^REPLACE\b"), } },
                { TokenType.TRIM, new List<Regex>{ Compiled(@"^TRIM\b"), } },
                { TokenType.REGEX, new List<Regex>{ Compiled(@"^REGEX\b"), } },
                { TokenType.EXISTS, new List<Regex>{ Compiled(@"^EXISTS\b"), } },
                { TokenType.FILTER, new List<Regex>{ Compiled(@"^FILTER\b"), } },
                { TokenType.FIRST, new List<Regex>{ Compiled(@"^FIRST\b"), } },
                { TokenType.MATCH, new List<Regex>{ Compiled(@"^MATCH\b"), } },
                { TokenType.SWITCH, new List<Regex>{ Compiled(@"^SWITCH\b"), Compiled(@"^SELECT\b"), } },
                { TokenType.CASE, new List<Regex>{ Compiled(@"^CASE\b"), } },
                { TokenType.DEFAULT, new List<Regex>{ Compiled(@"^DEFAULT\b"), } },
                { TokenType.CONTAINS, new List<Regex>{ Compiled(@"^CONTAINS\b"), Compiled(@"^HAS\b") } },
                { TokenType.TRUE, new List<Regex>{ Compiled(@"^TRUE\b"), } },
                { TokenType.FALSE, new List<Regex>{ Compiled(@"^FALSE\b"), } },
                { TokenType.VALUE, new List<Regex>{ Compiled(@"^VALUE\b"), } },
                { TokenType.RETAIN, new List<Regex>{ Compiled(@"^RETAIN\b"), } },
                { TokenType.QOS0, new List<Regex>{ Compiled(@"^QOS0\b"), } },
                { TokenType.QOS1, new List<Regex>{ Compiled(@"^QOS1\b"), } },
                { TokenType.QOS2, new List<Regex>{ Compiled(@"^QOS2\b"), } },
                { TokenType.FOREACH, new List<Regex>{ Compiled(@"^FOR EACH\b") } },
                { TokenType.NULL, new List<Regex>{ Compiled(@"^NULL\b") } },
                { TokenType.EMPTY, new List<Regex>{ Compiled(@"^EMPTY\b") } },
                // Comma
                { TokenType.COMMA, new List<Regex>{ Compiled(@"^,") } },

                // Single-word keywords.
                { TokenType.DEFINE, new List<Regex>{Compiled(@"^DEFINE\b")}},
                { TokenType.PRIORITY, new List<Regex>{ Compiled(@"^PRIORITY\b"), } },
                { TokenType.TRY, new List<Regex>{ Compiled(@"^TRY\b"), } },
                { TokenType.CATCH, new List<Regex>{ Compiled(@"^CATCH\b"), } },
                { TokenType.WHILE, new List<Regex>{ Compiled(@"^WHILE\b"), } },
                { TokenType.BREAK, new List<Regex>{ Compiled(@"^BREAK\b"), } },
                { TokenType.CONTINUE, new List<Regex>{ Compiled(@"^CONTINUE\b"), } },
                { TokenType.ERROR, new List<Regex>{ Compiled(@"^ERROR\b"), } },
                { TokenType.CRON, new List<Regex>{ Compiled(@"^CRON\b"), } },
                { TokenType.TIMEZONE, new List<Regex>{ Compiled(@"^TIMEZONE\b"), } },
                { TokenType.RISING, new List<Regex>{ Compiled(@"^RISING\b"), } },
                { TokenType.FALLING, new List<Regex>{ Compiled(@"^FALLING\b"), } },
                { TokenType.TIMER, new List<Regex>{ Compiled(@"^TIMER\b"), } },
                { TokenType.FOR, new List<Regex>{ Compiled(@"^FOR\b"), } },
                { TokenType.THE, new List<Regex>{ Compiled(@"^THE\b"), } },
                { TokenType.TIMESTAMP, new List<Regex>{ Compiled(@"^TIMESTAMP\b"), } },
                { TokenType.DAYOFMONDAY, new List<Regex>{ Compiled(@"^MONDAY\b"), } },
                { TokenType.DAYOFTUESDAY, new List<Regex>{ Compiled(@"^TUESDAY\b"), } },
                { TokenType.DAYOFWEDNESDAY, new List<Regex>{ Compiled(@"^WEDNESDAY\b"), } },
                { TokenType.DAYOFTHURSDAY, new List<Regex>{ Compiled(@"^THURSDAY\b"), } },
                { TokenType.DAYOFFRIDAY, new List<Regex>{ Compiled(@"^FRIDAY\b"), } },
                { TokenType.DAYOFSATURDAY, new List<Regex>{ Compiled(@"^SATURDAY\b"), } },
                { TokenType.DAYOFSUNDAY, new List<Regex>{ Compiled(@"^SUNDAY\b"), } },
                { TokenType.WEEKDAY, new List<Regex>{ Compiled(@"^WEEKDAY\b"), } },
                { TokenType.WEEKEND, new List<Regex>{ Compiled(@"^WEEKEND\b"), } },
                { TokenType.AT, new List<Regex>{ Compiled(@"^AT\b"), } },
                { TokenType.TOPIC, new List<Regex>{ Compiled(@"^TOPIC\b"), } },
                { TokenType.INT_TYPE, new List<Regex>{ Compiled(@"^INT\b"), } },
                { TokenType.DOUBLE_TYPE, new List<Regex>{ Compiled(@"^DOUBLE\b"), } },
                { TokenType.FLOAT_TYPE, new List<Regex>{ Compiled(@"^FLOAT\b"), Compiled(@"^SINGLE\b") } },
                { TokenType.BOOL_TYPE, new List<Regex>{ Compiled(@"^BOOL\b"), } },
                { TokenType.STRING_TYPE, new List<Regex>{ Compiled(@"^STRING\b"), } },
                { TokenType.JSON_KEY, new List<Regex>{ Compiled(@"^JSON\b"), } },
                { TokenType.PROTO_KEY, new List<Regex>{ Compiled(@"^PROTOBUF\b"), Compiled(@"^PROTO\b") } },
                { TokenType.FORMAT, new List<Regex>{ Compiled(@"^FORMAT\b"), } },
                { TokenType.PROTO_TAG, new List<Regex>{ Compiled(@"^PROTO_TAG\b"), } },
                { TokenType.ARRAY_TYPE, new List<Regex>{ Compiled(@"^ARRAY\b"), Compiled(@"^LIST\b") } },
                { TokenType.OBJECT_TYPE, new List<Regex>{ Compiled(@"^OBJECT\b"), Compiled(@"^MAP\b"), Compiled(@"^DICTIONARY\b") } },
                { TokenType.ALLOW, new List<Regex>{ Compiled(@"^ALLOW\b"), } },
                { TokenType.DENY, new List<Regex>{ Compiled(@"^DENY\b"), } },
                { TokenType.MODEL, new List<Regex>{ Compiled(@"^MODEL\b"), } },
                { TokenType.ACTION, new List<Regex>{ Compiled(@"^ACTION\b"), } },
                { TokenType.GROUP, new List<Regex>{ Compiled(@"^GROUP\b"), } },
                { TokenType.EXECUTE, new List<Regex>{ Compiled(@"^EXECUTE\b"), } },
                { TokenType.RULE, new List<Regex>{ Compiled(@"^RULE\b"), } },
                { TokenType.DO, new List<Regex>{ Compiled(@"^DO\b"), } },
                { TokenType.BETWEEN, new List<Regex>{ Compiled(@"^BETWEEN\b"), } },
                { TokenType.RANDOM, new List<Regex>{ Compiled(@"^RANDOM\b"), } },
                { TokenType.PAYLOAD, new List<Regex>{ Compiled(@"^PAYLOAD\b"), } },
                { TokenType.COLLECTION, new List<Regex>{ Compiled(@"^COLLECTION\b"), } },
                { TokenType.EVERY, new List<Regex>{ Compiled(@"^EVERY\b"), } },
                { TokenType.BYTES, new List<Regex>{ Compiled(@"^BYTES\b"), } },
                { TokenType.BASE64, new List<Regex>{ Compiled(@"^BASE64\b"), } },
                { TokenType.ENCODE, new List<Regex>{ Compiled(@"^ENCODE\b"), } },
                { TokenType.GET, new List<Regex>{ Compiled(@"^GET\b"), } },
                { TokenType.ROUTE, new List<Regex>{ CompiledIC(@"^ROUTE\b"), CompiledIC(@"^CONNECTOR\b") } },
                { TokenType.TYPE, new List<Regex>{ CompiledIC(@"^TYPE\b") } },
                { TokenType.WHEN, new List<Regex>{ CompiledIC(@"^WHEN\b") } },
                { TokenType.WHERE, new List<Regex>{ CompiledIC(@"^WHERE\b") } },
                { TokenType.STORE, new List<Regex>{ CompiledIC(@"^STORE\b") } },
                { TokenType.FETCH, new List<Regex>{ CompiledIC(@"^FETCH\b") } },
                { TokenType.LIMIT, new List<Regex>{ CompiledIC(@"^LIMIT\b") } },
                { TokenType.TABLE, new List<Regex>{ CompiledIC(@"^TABLE\b") } },
                { TokenType.SQL_CONFIG,           new List<Regex> { CompiledIC(@"^SQL_CONFIG\b") } },
                // === INDUSTRIAL IOT KEYWORDS (START) ===
                // NEW: Connectors
                { TokenType.BARCODE_CONFIG, new List<Regex> { CompiledIC(@"^BARCODE_CONFIG\b") } },
                { TokenType.VIDEO_INPUT_CONFIG, new List<Regex> { CompiledIC(@"^VIDEO_INPUT_CONFIG\b") } },
                { TokenType.AUDIO_INPUT_CONFIG, new List<Regex> { CompiledIC(@"^AUDIO_INPUT_CONFIG\b") } },
                { TokenType.VIDEO_OUTPUT_CONFIG, new List<Regex> { CompiledIC(@"^VIDEO_OUTPUT_CONFIG\b") } },
                { TokenType.FILE_STORAGE_CONFIG, new List<Regex> { CompiledIC(@"^FILE_STORAGE_CONFIG\b") } },
                { TokenType.MONGODB_CONFIG, new List<Regex> { CompiledIC(@"^MONGODB_CONFIG\b") } },
                { TokenType.MCP_CONFIG, new List<Regex> { CompiledIC(@"^MCP_CONFIG\b") } },
                { TokenType.LLM_CONFIG, new List<Regex> { CompiledIC(@"^LLM_CONFIG\b") } },
                { TokenType.MODBUS_CONFIG, new List<Regex> { CompiledIC(@"^MODBUS_CONFIG\b") } },
                { TokenType.MODBUS_SERVER_CONFIG, new List<Regex> { CompiledIC(@"^MODBUS_SERVER_CONFIG\b") } },
                { TokenType.S7_CONFIG, new List<Regex> { CompiledIC(@"^S7_CONFIG\b") } },
                { TokenType.ETHERNETIP_CONFIG, new List<Regex> { CompiledIC(@"^ETHERNETIP_CONFIG\b"), CompiledIC(@"^EIP_CONFIG\b") } },
                { TokenType.OPCUA_CONFIG, new List<Regex> { CompiledIC(@"^OPCUA_CONFIG\b"), CompiledIC(@"^OPC_UA_CONFIG\b") } },
                { TokenType.OPCUA_SERVER_CONFIG, new List<Regex> { CompiledIC(@"^OPCUA_SERVER_CONFIG\b"), CompiledIC(@"^OPC_UA_SERVER_CONFIG\b") } },
                { TokenType.ALLEN_BRADLEY_CONFIG, new List<Regex> { CompiledIC(@"^ALLEN_BRADLEY_CONFIG\b"), CompiledIC(@"^AB_CONFIG\b") } },
                { TokenType.ADS_CONFIG, new List<Regex> { CompiledIC(@"^ADS_CONFIG\b"), CompiledIC(@"^BECKHOFF_CONFIG\b"), CompiledIC(@"^TWINCAT_CONFIG\b") } },
                { TokenType.FINS_CONFIG, new List<Regex> { CompiledIC(@"^FINS_CONFIG\b"), CompiledIC(@"^OMRON_CONFIG\b") } },
                { TokenType.BACNET_CONFIG, new List<Regex> { CompiledIC(@"^BACNET_CONFIG\b") } },


                { TokenType.CRATEDB_CONFIG, new List<Regex> { CompiledIC(@"^CRATEDB_CONFIG\b") } },

                { TokenType.SNOWFLAKE_CONFIG, new List<Regex> { CompiledIC(@"^SNOWFLAKE_CONFIG\b") } },
                { TokenType.SNOWPIPE_CONFIG, new List<Regex> { CompiledIC(@"^SNOWPIPE_CONFIG\b") } },
                // NEW: Protocol Keywords for Data Mapping
                { TokenType.TAG, new List<Regex> { CompiledIC(@"^TAG\b") } },
                { TokenType.ADDRESS, new List<Regex> { CompiledIC(@"^ADDRESS\b") } },
                { TokenType.ADDRESS_TYPE, new List<Regex> { CompiledIC(@"^ADDRESS_TYPE\b") } },
                { TokenType.MEMORY_TYPE, new List<Regex> { CompiledIC(@"^MEMORY_TYPE\b") } },
                { TokenType.BIT_ADDRESS, new List<Regex> { CompiledIC(@"^BIT_ADDRESS\b"), CompiledIC(@"^BIT\b") } },
                { TokenType.STRING_SIZE, new List<Regex> { CompiledIC(@"^STRING_SIZE\b") } },
                { TokenType.DATA_TYPE, new List<Regex> { CompiledIC(@"^DATA_TYPE\b") } },
                { TokenType.SCALING, new List<Regex> { CompiledIC(@"^SCALING_FACTOR\b"), CompiledIC(@"^SCALING\b") } },
                { TokenType.OFFSET, new List<Regex> { CompiledIC(@"^OFFSET\b") } },
                { TokenType.UNIT, new List<Regex> { CompiledIC(@"^UNIT\b") } },
                { TokenType.DECIMAL_PLACES, new List<Regex> { CompiledIC(@"^DECIMAL_PLACES\b") } },
                { TokenType.DEADBAND, new List<Regex> { CompiledIC(@"^DEADBAND\b") } },
                { TokenType.MIN_VALUE, new List<Regex> { CompiledIC(@"^MIN_VALUE\b") } },
                { TokenType.MAX_VALUE, new List<Regex> { CompiledIC(@"^MAX_VALUE\b") } },
                { TokenType.LENGTH, new List<Regex> { CompiledIC(@"^LENGTH\b") } },
                { TokenType.SOURCE_TOPIC, new List<Regex> { CompiledIC(@"^SOURCE_TOPIC\b") } },
                { TokenType.DESTINATION_TOPIC, new List<Regex> { CompiledIC(@"^DESTINATION_TOPIC\b") } },
                { TokenType.REPLY_TOPIC, new List<Regex> { CompiledIC(@"^REPLY_TOPIC\b") } },
                { TokenType.REPLY_TIMEOUT, new List<Regex> { CompiledIC(@"^REPLY_TIMEOUT\b") } },
                { TokenType.RESPONSE_ACTION, new List<Regex> { CompiledIC(@"^RESPONSE_ACTION\b") } },
                { TokenType.PUBLISH_ON_CHANGE, new List<Regex> { CompiledIC(@"^PUBLISH_ON_CHANGE\b") } },
                { TokenType.INCLUDE_QUALITY, new List<Regex> { CompiledIC(@"^INCLUDE_QUALITY\b") } },
                { TokenType.BYTE_ORDER, new List<Regex> { CompiledIC(@"^BYTE_ORDER\b") } },
                { TokenType.WORD_ORDER, new List<Regex> { CompiledIC(@"^WORD_ORDER\b") } },
                { TokenType.PUBLISH_MODE, new List<Regex> { CompiledIC(@"^PUBLISH_MODE\b") } },
                { TokenType.WRITABLE, new List<Regex> { CompiledIC(@"^WRITABLE\b") } },
                { TokenType.DEVICE, new List<Regex> { CompiledIC(@"^DEVICE\b") } },
                { TokenType.METRIC, new List<Regex> { CompiledIC(@"^METRIC\b") } },
                { TokenType.WRITE_TOPIC, new List<Regex> { CompiledIC(@"^WRITE_TOPIC\b") } },
                { TokenType.COMMAND_TOPIC, new List<Regex> { CompiledIC(@"^COMMAND_TOPIC\b") } },
                { TokenType.ENABLE_JOIN_ATTRIBUTE, new List<Regex> { CompiledIC(@"^ENABLE_JOIN_ATTRIBUTE\b") } },
                { TokenType.JOIN_CLASS_ID, new List<Regex> { CompiledIC(@"^JOIN_CLASS_ID\b") } },
                { TokenType.JOIN_INSTANCE_ID, new List<Regex> { CompiledIC(@"^JOIN_INSTANCE_ID\b") } },
                { TokenType.JOIN_ATTRIBUTE_ID, new List<Regex> { CompiledIC(@"^JOIN_ATTRIBUTE_ID\b") } },
                { TokenType.JOIN_INDEX, new List<Regex> { CompiledIC(@"^JOIN_INDEX\b") } },
                { TokenType.JOIN_LENGTH, new List<Regex> { CompiledIC(@"^JOIN_LENGTH\b") } },
                { TokenType.COV, new List<Regex> { CompiledIC(@"^COV\b") } },
                { TokenType.COV_LIFETIME, new List<Regex> { CompiledIC(@"^COV_LIFETIME\b") } },
                { TokenType.COV_CONFIRMED, new List<Regex> { CompiledIC(@"^COV_CONFIRMED\b") } },
                { TokenType.ALARM, new List<Regex> { CompiledIC(@"^ALARM\b") } },
                { TokenType.ALARMS_TOPIC, new List<Regex> { CompiledIC(@"^ALARMS_TOPIC\b") } },
                { TokenType.ALARM_TOPIC, new List<Regex> { CompiledIC(@"^ALARM_TOPIC\b") } },
                // === INDUSTRIAL IOT KEYWORDS (END) ===
                { TokenType.EVENT, new List<Regex> { CompiledIC(@"^EVENT\b") } },
                { TokenType.CLUSTER_CONFIG, new List<Regex> { CompiledIC(@"^CLUSTER_CONFIG\b") } },
                { TokenType.FEDERATION_CONFIG, new List<Regex> { CompiledIC(@"^FEDERATION_CONFIG\b") } },
                { TokenType.OPENSEARCH_CONFIG, new List<Regex> { CompiledIC(@"^OPENSEARCH_CONFIG\b") } },
                { TokenType.SOURCE_CONFIG, new List<Regex> { CompiledIC(@"^SOURCE_CONFIG\b") } },
                { TokenType.DESTINATION_CONFIG, new List<Regex> { CompiledIC(@"^DESTINATION_CONFIG\b") } },
                { TokenType.ROUTE_CONFIG, new List<Regex> { CompiledIC(@"^ROUTE_CONFIG\b"), CompiledIC(@"^CONNECTOR_CONFIG\b") } },
                { TokenType.KAFKA_CONFIG, new List<Regex> { CompiledIC(@"^KAFKA_CONFIG\b") } },
                { TokenType.GRPC_CONFIG, new List<Regex> { CompiledIC(@"^GRPC_CONFIG\b") } },
                { TokenType.SPARKPLUG_HOST_CONFIG, new List<Regex> { CompiledIC(@"^SPARKPLUG_HOST_CONFIG\b") } },
                { TokenType.SPARKPLUG_CONFIG, new List<Regex> { CompiledIC(@"^SPARKPLUG_CONFIG\b") } },
                { TokenType.REST_API_CONFIG, new List<Regex> { CompiledIC(@"^REST_API_CONFIG\b") } },
                { TokenType.METHOD, new List<Regex> { CompiledIC(@"^METHOD\b") } },
                { TokenType.BODY, new List<Regex> { CompiledIC(@"^BODY\b") } },
                { TokenType.ENDPOINT, new List<Regex> { CompiledIC(@"^ENDPOINT\b") } },
                { TokenType.MAPPING, new List<Regex> { CompiledIC(@"^MAPPING\b") } },

                // String.
                { TokenType.STRING, new List<Regex>{ Compiled(@"^""([^""\\\r\n]|\\.)*""") } },
                { TokenType.NUMBER, new List<Regex>{ Compiled(@"^\d+(?:[.,]\d+)?") } },
                { TokenType.ADD, new List<Regex>{ Compiled(@"^ADD\b") } },

                // Operators
                { TokenType.PLUS, new List<Regex> { Compiled(@"^\+") } },
                { TokenType.MINUS, new List<Regex> { Compiled(@"^\-") } },
                { TokenType.PERCENTAGE, new List<Regex> { Compiled(@"^\%") } },
                { TokenType.MULTIPLY, new List<Regex> { Compiled(@"^\*") } },
                { TokenType.DIVIDE, new List<Regex> { Compiled(@"^/") } },
                { TokenType.LEFT_PAREN, new List<Regex> { Compiled(@"^\(") } },
                { TokenType.RIGHT_PAREN, new List<Regex> { Compiled(@"^\)") } },

                // Generic IDENTIFIER
                { TokenType.IDENTIFIER, new List<Regex>{ Compiled(@"^[a-zA-Z_][a-zA-Z0-9_.]*") } }, // made to include dot

                // Whitespace (ignored)
                { TokenType.WHITESPACE, new List<Regex> { Compiled(@"^\s+") } },

                // Delimiters
                { TokenType.LEFT_SQUARE_BRACKET, new List<Regex> { Compiled(@"^\[") } },
                { TokenType.RIGHT_SQUARE_BRACKET, new List<Regex> { Compiled(@"^\]") } },
                { TokenType.LEFT_CURLY_BRACKET, new List<Regex> { Compiled(@"^\{") } },
                { TokenType.RIGHT_CURLY_BRACKET, new List<Regex> { Compiled(@"^\}") } },
                { TokenType.DOT, new List<Regex> { Compiled(@"^\.") } },
                { TokenType.COLON, new List<Regex> { Compiled(@"^:") } }
            };

            return defs;
        }

        /// <summary>
        /// Returns the text with comments removed but with one output line for each input line, so
        /// the line numbers Tokenize counts still match the source. Null or empty input is returned
        /// unchanged.
        /// </summary>
        private string RemoveComments(string sourceCode)
        {
            if (string.IsNullOrEmpty(sourceCode)) return sourceCode;
            StringBuilder result = new StringBuilder();
            // Splitting on '\n' leaves a trailing '\r' on each line of CRLF text.
            // ProcessLineForComments removes it with TrimEnd.
            string[] lines = sourceCode.Split('\n');
            // Block-comment state has to survive from one line to the next, so it is kept here and
            // passed by reference into each line's scan.
            bool inBlockComment = false;

            foreach (string line in lines)
            {
                string processedLine = ProcessLineForComments(line, ref inBlockComment);
                if (!string.IsNullOrWhiteSpace(processedLine))
                {
                    // AppendLine writes Environment.NewLine, so the output may use "\r\n". That is
                    // harmless, because the whitespace pattern absorbs the '\r' and the line and
                    // column code only counts '\n'.
                    result.AppendLine(processedLine);
                }
                else
                {
                    // Preserve empty lines for correct indentation handling later
                    result.AppendLine();
                }
            }
            // Every line, the last one included, is followed by a line break, so non-empty input
            // always reaches Tokenize ending in a newline.
            return result.ToString();
        }

        // An open block comment is carried from one line to the next.
        private string ProcessLineForComments(string line, ref bool inBlockComment)
        {
            // Scans one line from left to right, copying code and string contents and dropping
            // comment text, then trims the end. String state starts fresh on every line. An empty
            // line returns at once and leaves inBlockComment as it was, so a block comment open
            // across a blank line stays open.
            if (string.IsNullOrEmpty(line)) return line;

            StringBuilder result = new StringBuilder();
            // Quote state is local to the line, so an unclosed quote affects only the rest of this
            // line.
            bool inString = false;
            int i = 0;

            while (i < line.Length)
            {
                if (!inBlockComment && line[i] == '"' && (i == 0 || line[i - 1] != '\\'))
                {
                    inString = !inString;
                    result.Append(line[i]);
                    i++;
                    continue;
                }

                // Inside a string, comment markers are ordinary text: "a//b" and "x -- y" keep
                // their slashes and dashes.
                if (inString)
                {
                    result.Append(line[i]);
                    i++;
                    continue;
                }

                // Handle /* comments */
                if (i < line.Length - 1 && line[i] == '/' && line[i + 1] == '*')
                {
                    inBlockComment = true;
                    i += 2;
                    continue;
                }

                if (i < line.Length - 1 && line[i] == '*' && line[i + 1] == '/' && inBlockComment)
                {
                    inBlockComment = false;
                    i += 2;
                    continue;
                }

                if (inBlockComment)
                {
                    i++;
                    continue;
                }

                // Handle // and -- single-line comments
                if ((i < line.Length - 1 && line[i] == '/' && line[i + 1] == '/') ||
                    (i < line.Length - 1 && line[i] == '-' && line[i + 1] == '-'))
                {
                    // Both // and -- end the code on the line. Two adjacent minus signs outside a
                    // string, as in x--1, therefore cut the expression at that point, while a
                    // single - still lexes as MINUS.
                    break; // Ignore rest of line
                }

                result.Append(line[i]);
                i++;
            }

            // TrimEnd removes trailing blanks and the '\r' left by CRLF input. A line that held
            // only a comment or spaces therefore comes back empty, and RemoveComments writes it as
            // a bare line break.
            return result.ToString().TrimEnd();
        }

        /// <summary>
        /// Refines the token stream by splitting identifiers that contain dots into separate tokens.
        /// </summary>
        public List<Token> RefineTokens(List<Token> tokens)
        {
            // This is the last step of Tokenize, and it also works on any token list. Tokens other
            // than dotted identifiers pass through in order. A dotted name exists only because the
            // identifier pattern allows dots and outlasts keywords: in ERROR.MESSAGE the
            // identifier match is 13 characters long against 5 for ERROR, so Tokenize emits one
            // IDENTIFIER, which is split up here.
            var refinedTokens = new List<Token>();
            foreach (var token in tokens)
            {
                // Type is tested first, so Value is read only for IDENTIFIER tokens.
                if (token.Type == TokenType.IDENTIFIER && token.Value.Contains('.'))
                {
                    // The identifier pattern allows repeated or trailing dots, so parts can be
                    // empty: a..b splits into a, an empty part, and b.
                    var parts = token.Value.Split('.');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // An empty part emits nothing, but the DOT after it is still added, so
                        // a..b yields a DOT DOT b and a. yields a DOT.
                        if (!string.IsNullOrEmpty(parts[i]))
                        {
                            // Every part copies the line and column of the whole dotted name, not
                            // its own offset.
                            // The leading part keeps its keyword kind (ERROR.MESSAGE, TIMESTAMP.NOW.UNIX).
                            var partType = i == 0 ? KeywordTypeOf(parts[i]) : TokenType.IDENTIFIER;
                            // Parts after the first always stay IDENTIFIER, so in ERROR.MESSAGE
                            // the second part remains a name even though MESSAGE is also a
                            // keyword.
                            refinedTokens.Add(new Token(partType, parts[i]) { Line = token.Line, Column = token.Column });
                        }
                        // A DOT goes only between consecutive parts, never after the last part.
                        if (i < parts.Length - 1)
                        {
                            refinedTokens.Add(new Token(TokenType.DOT, ".") { Line = token.Line, Column = token.Column });
                        }
                    }
                }
                else
                {
                    refinedTokens.Add(token);
                }
            }
            return refinedTokens;
        }

        /// <summary>
        /// The keyword kind a whole word lexes as on its own, or IDENTIFIER when no keyword
        /// matches all of it. The first matching entry wins, as in Tokenize.
        /// </summary>
        private static TokenType KeywordTypeOf(string word)
        {
            // Tries every entry except IDENTIFIER and WHITESPACE against the word and accepts only
            // a match that covers all of it. Letter case follows each pattern's own option, so
            // error stays IDENTIFIER while change becomes CHANGE.
            foreach (var tokenDefinition in _tokenDefinitions)
            {
                // Skipping IDENTIFIER matters because the identifier pattern matches any part in
                // full. Without this skip it could win the lookup before a keyword is reached.
                if (tokenDefinition.Key == TokenType.IDENTIFIER || tokenDefinition.Key == TokenType.WHITESPACE)
                    continue;
                foreach (var regex in tokenDefinition.Value)
                {
                    var m = regex.Match(word);
                    // A match shorter than the word does not count, so only an exact keyword
                    // spelling changes the kind of the part.
                    if (m.Success && m.Index == 0 && m.Length == word.Length)
                        return tokenDefinition.Key;
                }
            }
            // No keyword spells the whole word, so the part keeps its plain identifier kind.
            return TokenType.IDENTIFIER;
        }

        /// <summary>
        /// Stack of open indentation levels, with 0 at the bottom. It is an instance field: each
        /// Tokenize call pushes another 0, and the end-of-input loop pops only levels above zero,
        /// so a reused Lexer keeps its zero entries between calls.
        /// </summary>
        private Stack<int> _indentationLevels = new Stack<int>();

        // Main tokenizer function
        public List<Token> Tokenize(string sourceCode)
        {
            // Produces the token list for a whole script. WHITESPACE is never emitted; INDENT and
            // DEDENT stand in for changes in line-start indentation. line and column are 1-based
            // and always give the position where the next token starts.
            List<Token> tokens = new List<Token>();
            int line = 1;
            int column = 1;

            // Strip lines marked as disabled before tokenizing
            sourceCode = LotDisableDirective.Strip(sourceCode);
            // Comments (// -- /* */) never reach the token table.
            sourceCode = RemoveComments(sourceCode);

            // The base level 0 means Peek always has a value, and an unindented line closes every
            // open level.
            _indentationLevels.Push(0);
            // Each pass consumes at least one character, either the matched token or one skipped
            // character, so the loop always ends.
            while (!string.IsNullOrEmpty(sourceCode))
            {
                Token match = null;
                // Starting at 0 means an empty match can never be chosen.
                int maxMatchLength = 0;

                // Find the longest matching token using compiled regexes
                foreach (var tokenDefinition in _tokenDefinitions)
                {
                    // Every pattern of every entry is tried, even after a hit, because a later one
                    // may match more text. For example, GREATER THAN OR EQUAL TO (24 characters)
                    // beats GREATER THAN (12) and the identifier GREATER (7).
                    foreach (var regex in tokenDefinition.Value)
                    {
                        var m = regex.Match(sourceCode);
                        // With no Multiline option, ^ anchors at the start of the remaining text.
                        // Because the test is strictly greater, a tie keeps the entry met first,
                        // which settles a keyword against an identifier of the same length.
                        if (m.Success && m.Index == 0 && m.Length > maxMatchLength)
                        {
                            maxMatchLength = m.Length;
                            match = new Token
                            {
                                Type = tokenDefinition.Key,
                                Value = m.Value,
                                Line = line,
                                Column = column,
                            };
                        }
                    }
                }

                if (match == null)
                {
                    // Characters that no pattern accepts, such as # or ;, are dropped silently and
                    // only the column moves. A quote with no closing quote on its line is dropped
                    // the same way, and the rest of that line is then lexed as ordinary words.
                    sourceCode = sourceCode.Substring(1); // Skip current character to avoid infinite loop
                    column++;

                    continue;
                }

                // Whitespace is consumed but never added to the token list.
                if (match.Type == TokenType.WHITESPACE)
                {
                    // Handle indentation
                    if (match.Value.Contains('\n'))
                    {
                        // Blank lines merge with the indentation that follows them into a single
                        // whitespace run, so they never emit INDENT or DEDENT on their own.
                        HandleIndentation(match, tokens, ref line, ref column);
                    }
                    else
                    {
                        // Spaces within a line, and indentation at the very start of the text,
                        // only advance the column. With no newline before it, the first line's
                        // leading indentation is never measured as a level.
                        column += match.Value.Length;
                    }
                    // maxMatchLength equals the length of the whitespace just matched, so exactly
                    // that run is removed.
                    sourceCode = sourceCode.Substring(maxMatchLength);
                    continue;
                }

                tokens.Add(match);
                // The token is added before its length is counted, so Line and Column mark where
                // each token begins.
                UpdateLineAndColumn(match, ref line, ref column);
                sourceCode = sourceCode.Substring(maxMatchLength);
            }

            // Flush any remaining DEDENTs at the end of the file
            while (_indentationLevels.Peek() > 0)
            {
                // Closing DEDENTs carry an empty value and the position just after the last
                // consumed text.
                tokens.Add(new Token { Type = TokenType.DEDENT, Value = "", Line = line, Column = column });
                _indentationLevels.Pop();
            }

            // Dotted identifiers are split only after indentation has been worked out, on the
            // finished list.
            return RefineTokens(tokens);
        }

        /// <summary>
        /// Moves the position past a token's text. If the text contains newlines, line grows by
        /// their count and column is recomputed from the characters after the last one. For "\n
        /// " (length 5, last newline at index 0) column becomes 5, the first column after four
        /// spaces; "\r\n    " gives 6 - 1 = 5 as well. Without newlines, column simply grows by the
        /// length.
        /// </summary>
        private void UpdateLineAndColumn(Token token, ref int line, ref int column)
        {
            var span = token.Value.AsSpan();
            // last holds the index of the final '\n', or -1 when there is none.
            int newlines = 0, last = -1;

            for (int i = 0; i < span.Length; i++)
            {
                if (span[i] == '\n')
                {
                    newlines++;
                    last = i;
                }
            }

            line += newlines;

            if (newlines > 0)
                column = span.Length - last;
            else
                column += span.Length;
        }

        /// <summary>
        /// Compares the indentation after the run's last newline with the top of the stack and
        /// emits either at most one INDENT or a series of DEDENTs, then moves the position past the
        /// run. These tokens carry the position where the run began, which is the end of the
        /// previous line, because the position is updated only afterwards.
        /// </summary>
        private void HandleIndentation(Token token, List<Token> tokens, ref int line, ref int column)
        {
            string whitespace = token.Value;
            int spaceCount = 0;
            int tabCount = 0;

            int lastNewlineIndex = whitespace.LastIndexOf('\n');
            if (lastNewlineIndex == -1)
            {
                // No indentation change, just update column and return
                UpdateLineAndColumn(token, ref line, ref column);
                return;
            }

            //preceding lines should be counted elsewhere so we only consider whitespaces after the last newline
            for (int i = lastNewlineIndex + 1; i < whitespace.Length; i++)
            {
                // Spaces and tabs are counted separately, in any order. Other whitespace, such as
                // a form feed, adds nothing to the level.
                if (whitespace[i] == ' ')
                {
                    spaceCount++;
                    continue;
                }
                if (whitespace[i] == '\t')
                {
                    tabCount++;
                    continue;
                }
            }


            // Each tab is one level and spaces count in groups of four, rounded down: a tab plus 4
            // spaces is level 2, 7 spaces is level 1, and 3 spaces is level 0.
            int currentLevel = tabCount + spaceCount / SpacesPerIndentLevel;
            int previousLevel = _indentationLevels.Peek();

            if (currentLevel > previousLevel)
            {
                // A deeper line gets a single INDENT however many levels it jumps. Going from 0 to
                // 2 pushes 2 and emits one INDENT, and one DEDENT later closes it.
                tokens.Add(new Token { Type = TokenType.INDENT, Line = line, Column = column });
                _indentationLevels.Push(currentLevel);
            }
            else if (currentLevel < previousLevel)
            {
                // Pops every level deeper than the new line, emitting one DEDENT for each. The new
                // level itself is not pushed: from stack 0,1,3 a line at level 2 pops 3, emits one
                // DEDENT and leaves 1 on top, so the next line at level 2 then emits an INDENT.
                // The bottom 0 never pops, because currentLevel cannot be negative.
                while (_indentationLevels.Count > 0 && currentLevel < _indentationLevels.Peek())
                {
                    tokens.Add(new Token { Type = TokenType.DEDENT, Line = line, Column = column });
                    _indentationLevels.Pop();
                }
            }

            // The position moves past the whole run and counts every newline in it, so blank lines
            // still advance line even though only the last line's indentation is measured.
            UpdateLineAndColumn(token, ref line, ref column);
        }
    }
}
