/*
 * Parses the TAG, EVENT and rule blocks of the LOT language into model objects, as part of the
 * partial ASTParser class. ParseTagDefinition reads an indented block of "TO attribute value"
 * lines into an OTTag and adds it to a RouteMapping. ParseRouteEvent and ParseEventEntries fill a
 * RouteMapping's string Settings, turning nested ADD blocks into JSON text. ParseRuleDefinition
 * reads a rule header, then its statement block, into a RuleProvider. Every method moves the one
 * shared CurrentToken cursor, usually checking a token with ExpectToken, reading its Value, then
 * calling ConsumeToken, so the order of calls must follow the source order exactly.
 */
using TalroTix.Connectors;
using TalroTix.Data;
using TalroTix.Models;
using TalroTix.Station;

namespace TalroTix.LOT;

using TalroTix.Rules;
using TalroTix.Routes.OT;
using TalroTix.Routes.ODBC;
using Routes.SysClock;
using Assets.MQTTGateway;
using System;
using System.Collections.Generic;
using System.Globalization;
using TalroTix.Routes.HTTP;
using TalroTix.Routes.HTTPListener;
using TalroTix.Routes.Kafka;
using TalroTix.Routes.MQTT;
using TalroTix.Routes.RouteTable;
using TalroTix.Routes.Serial;
using TalroTix.Routes.SQLite;
using TalroTix.Routes.Storage;

public partial class ASTParser
{
    private void ParseTagDefinition(RouteMapping mapping)
    {
        ConsumeToken(); // Consume 'TAG'

        // The tag name is read before the block opens, and the OTTag is added to the mapping only
        // once its whole block has parsed.
        string tagName = ParseTagNameToken();

        OTTag tag = new OTTag { Name = tagName };

        // The attributes must sit in an indented block; a TAG with no INDENT after its name is
        // rejected here.
        ExpectToken(TokenType.INDENT);
        ConsumeToken();

        // Each pass reads one "TO attribute value" line. The loop stops at the DEDENT that closes
        // the block, or when tokens run out; the DEDENT check after the loop covers both cases.
        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
        {
            ExpectToken(TokenType.TO);
            ConsumeToken();

            if (CurrentToken.Type == TokenType.ADDRESS)
            {
                ConsumeToken();
                // Trim('"') strips every leading and trailing double quote but keeps inner ones,
                // so "\"DB1.DBW0\"" becomes DB1.DBW0.
                string address = ExpectToken(TokenType.STRING).Value.Trim('"');
                tag.Address = address;
                // The address and its length are logged so that stray whitespace or leftover
                // quotes in the parsed address can be seen.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Parser", "ParseTagDefinition", 
                    $"TAG '{tagName}' ADDRESS parsed as: '{address}' (length: {address.Length})");
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.ADDRESS_TYPE)
            {
                ConsumeToken();
                string addressType = ExpectToken(TokenType.STRING).Value.Trim('"');
                tag.AddressType = addressType;
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.MEMORY_TYPE)
            {
                ConsumeToken();
                string memoryType = ExpectToken(TokenType.STRING).Value.Trim('"');
                // MEMORY_TYPE writes the same AddressType field as ADDRESS_TYPE, so whichever of
                // the two comes later in the block wins.
                tag.AddressType = memoryType;
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.DATA_TYPE || CurrentToken.Type == TokenType.TYPE)
            {
                ConsumeToken();
                string dataTypeStr = ExpectToken(TokenType.STRING).Value.Trim('"');
                // The text is mapped through ParseDataType, and DeclaredDataType keeps the raw
                // spelling. For example "Float32" gives FLOAT, while an unknown "Q7" gives INT16
                // with DeclaredDataType "Q7".
                tag.DataType = ParseDataType(dataTypeStr);
                tag.DeclaredDataType = dataTypeStr;
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.SCALING)
            {
                ConsumeToken();
                // double.Parse here uses the invariant culture; it and int.Parse throw FormatException or
                // OverflowException rather than a syntax error on bad or out-of-range text, e.g.
                // "70000" fits int but "3000000000" does not.
                tag.Scaling = double.Parse(ExpectToken(TokenType.NUMBER).Value, CultureInfo.InvariantCulture);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.OFFSET)
            {
                ConsumeToken();
                // Unlike most branches, no ConsumeToken follows here; reading the value tokens is
                // left to ParseSignedTagNumber.
                tag.Offset = ParseSignedTagNumber();
            }
            else if (CurrentToken.Type == TokenType.UNIT)
            {
                ConsumeToken();
                tag.Unit = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.DECIMAL_PLACES)
            {
                ConsumeToken();
                tag.DecimalPlaces = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.DEADBAND)
            {
                ConsumeToken();
                tag.Deadband = double.Parse(ExpectToken(TokenType.NUMBER).Value, CultureInfo.InvariantCulture);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.STRING_SIZE)
            {
                ConsumeToken();
                // STRING_SIZE and LENGTH both set tag.Length, so the later of the two in the block
                // takes effect.
                tag.Length = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.BIT_ADDRESS)
            {
                ConsumeToken();
                tag.BitAddress = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.ENABLE_JOIN_ATTRIBUTE)
            {
                ConsumeToken();
                string val = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                // The value must be a STRING token here, and the match ignores case. "TRUE" and
                // "1" give true, while "yes" or "on" give false without any error.
                tag.EnableJoinAttribute = val == "true" || val == "1";
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.JOIN_CLASS_ID)
            {
                ConsumeToken();
                tag.JoinClassId = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                // The Specified flag records that the attribute was given, so an explicit 0 can be
                // told apart from an absent one. JOIN_INDEX sets no such flag.
                tag.JoinClassIdSpecified = true;
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.JOIN_INSTANCE_ID)
            {
                ConsumeToken();
                tag.JoinInstanceId = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                tag.JoinInstanceIdSpecified = true;
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.JOIN_ATTRIBUTE_ID)
            {
                ConsumeToken();
                tag.JoinAttributeId = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                tag.JoinAttributeIdSpecified = true;
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.JOIN_INDEX)
            {
                ConsumeToken();
                tag.JoinIndex = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.JOIN_LENGTH)
            {
                ConsumeToken();
                tag.JoinLength = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                tag.JoinLengthSpecified = true;
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.MIN_VALUE)
            {
                ConsumeToken();
                tag.MinValue = ParseSignedTagNumber();
            }
            else if (CurrentToken.Type == TokenType.MAX_VALUE)
            {
                ConsumeToken();
                tag.MaxValue = ParseSignedTagNumber();
            }
            else if (CurrentToken.Type == TokenType.LENGTH)
            {
                ConsumeToken();
                tag.Length = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.SOURCE_TOPIC)
            {
                ConsumeToken();
                tag.SourceTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.DESTINATION_TOPIC)
            {
                ConsumeToken();
                tag.DestinationTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.PUBLISH_ON_CHANGE)
            {
                ConsumeToken();
                string val = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                tag.PublishOnChange = val == "true" || val == "1";
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.INCLUDE_QUALITY)
            {
                ConsumeToken();
                string val = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                tag.IncludeQuality = val == "true" || val == "1";
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.BYTE_ORDER)
            {
                ConsumeToken();
                string val = ExpectToken(TokenType.STRING).Value.Trim('"');
                tag.ByteOrder = ParseByteOrder(val);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.WORD_ORDER)
            {
                ConsumeToken();
                string val = ExpectToken(TokenType.STRING).Value.Trim('"');
                tag.WordOrder = ParseWordOrder(val);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.DESCRIPTION)
            {
                ConsumeToken();
                tag.Description = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.PUBLISH_MODE)
            {
                ConsumeToken();
                string modeStr = ExpectToken(TokenType.STRING).Value.Trim('"');
                tag.PublishMode = ParsePublishMode(modeStr);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.WRITABLE)
            {
                ConsumeToken();
                // ParseTagBooleanValue reads and consumes its own value token, so no ConsumeToken
                // follows. It also accepts identifiers and numbers, unlike the string-only flags
                // above.
                tag.Writable = ParseTagBooleanValue();
            }
            else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "PERSISTENCE")
            {
                ConsumeToken();
                tag.PersistOverride = ParseTagBooleanValue();
            }
            else if (CurrentToken.Type == TokenType.COV)
            {
                ConsumeToken();
                tag.EnableCov = ParseTagBooleanValue();
            }
            else if (CurrentToken.Type == TokenType.COV_LIFETIME)
            {
                ConsumeToken();
                // uint.Parse rejects a negative value such as "-1" with an exception, rather than
                // wrapping it.
                tag.CovLifetime = uint.Parse(ExpectToken(TokenType.NUMBER).Value);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.COV_CONFIRMED)
            {
                ConsumeToken();
                tag.CovConfirmed = ParseTagBooleanValue();
            }
            else if (CurrentToken.Type == TokenType.ALARM)
            {
                ConsumeToken();
                tag.EnableAlarm = ParseTagBooleanValue();
            }
            else if (CurrentToken.Type == TokenType.ALARM_TOPIC)
            {
                ConsumeToken();
                tag.AlarmTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }
            // === Array Support ===
            else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "IS_ARRAY")
            {
                ConsumeToken();
                string val = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                tag.IsArray = val == "true" || val == "1";
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "ARRAY_ELEMENT_TYPE")
            {
                ConsumeToken();
                string typeStr = ExpectToken(TokenType.STRING).Value.Trim('"');
                tag.ArrayElementType = ParseDataType(typeStr);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "ARRAY_SIZE")
            {
                ConsumeToken();
                tag.ArraySize = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "ARRAY_ELEMENT_LENGTH")
            {
                ConsumeToken();
                tag.ArrayElementLength = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "ARRAY_START_OFFSET")
            {
                ConsumeToken();
                tag.ArrayStartOffset = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                ConsumeToken();
            }
            else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "ARRAY_ELEMENT_HEADER_SIZE")
            {
                ConsumeToken();
                tag.ArrayElementHeaderSize = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                ConsumeToken();
            }
            // === Struct Support ===
            else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "STRUCT_FIELD_DEFINITIONS")
            {
                ConsumeToken();
                tag.StructFieldDefinitions = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
            }
            else
            {
                // If the token is an identifier, its text names the unknown attribute in the
                // syntax error. Any other token type is left to ExpectToken's own mismatch
                // handling.
                string unknown = ExpectToken(TokenType.IDENTIFIER).Value;
                throw Syntax("Unknown TAG attribute: " + unknown);
            }
        }

        // The closing DEDENT is consumed so the caller resumes at the token after the TAG block.
        ExpectToken(TokenType.DEDENT);
        ConsumeToken();

        mapping.Tags.Add(tag);
    }

    /// <summary>
    /// Maps a type name to OTDataType, ignoring case, through a table of IEC and C-style aliases.
    /// Note that "INT" means INT16 and "UINT" means UINT16, not 32-bit types. Any unlisted name,
    /// including an empty one, falls back to INT16 and raises no error.
    /// </summary>
    internal OTDataType ParseDataType(string dataTypeStr)
    {
        return dataTypeStr.ToUpper() switch
        {
            "BOOL" or "BOOLEAN" => OTDataType.BOOL,
            "INT8" or "SINT" => OTDataType.INT8,
            "BYTE" or "UINT8" or "UBYTE" or "USINT" => OTDataType.UINT8,
            "SHORT" or "INT16" or "INT" => OTDataType.INT16,
            "UINT" or "UINT16" or "USHORT" => OTDataType.UINT16,
            "DINT" or "INT32" => OTDataType.INT32,
            "UDINT" or "UINT32" => OTDataType.UINT32,
            "LONG" or "LINT" or "INT64" => OTDataType.INT64,
            "ULINT" or "ULONG" or "UINT64" => OTDataType.UINT64,
            "WORD" => OTDataType.WORD,
            "DWORD" => OTDataType.DWORD,
            "LWORD" => OTDataType.LWORD,
            "REAL" or "FLOAT32" or "FLOAT" => OTDataType.FLOAT,
            "FLOAT64" or "LREAL" or "DOUBLE" => OTDataType.DOUBLE,
            "STRING" => OTDataType.STRING,
            "CHAR" or "CHARACTER" => OTDataType.CHAR,
            "WCHAR" => OTDataType.WCHAR,
            "ARRAY" => OTDataType.ARRAY,
            "STRUCT" or "STRUCTURE" => OTDataType.STRUCT,
            "BCD" => OTDataType.BCD,
            "TIME" => OTDataType.TIME,
            "DATE" => OTDataType.DATE,
            "TOD" or "TIME_OF_DAY" => OTDataType.TOD,
            "DTL" or "DATETIME" or "DATE_AND_TIME" => OTDataType.DATETIME,
            _ => OTDataType.INT16,
        };
    }

    /// <summary>
    /// Maps a byte-order name, ignoring case. For example "le" gives LittleEndian. Any other text,
    /// such as "middle", gives BigEndian.
    /// </summary>
    private ByteOrder ParseByteOrder(string byteOrderStr)
    {
        return byteOrderStr.ToUpper() switch
        {
            "BIGENDIAN" or "BIG_ENDIAN" or "BE" => ByteOrder.BigEndian,
            "LITTLEENDIAN" or "LITTLE_ENDIAN" or "LE" => ByteOrder.LittleEndian,
            _ => ByteOrder.BigEndian,
        };
    }

    /// <summary>
    /// Uses the same names and the same BigEndian fallback as ParseByteOrder, but returns the
    /// WordOrder enum.
    /// </summary>
    private WordOrder ParseWordOrder(string wordOrderStr)
    {
        return wordOrderStr.ToUpper() switch
        {
            "BIGENDIAN" or "BIG_ENDIAN" or "BE" => WordOrder.BigEndian,
            "LITTLEENDIAN" or "LITTLE_ENDIAN" or "LE" => WordOrder.LittleEndian,
            _ => WordOrder.BigEndian,
        };
    }

    /// <summary>
    /// Maps a publish-mode name, ignoring case. For example "metadata" gives JSON. Unknown text
    /// falls back to VALUE_ONLY.
    /// </summary>
    private OTPublishMode ParsePublishMode(string publishModeStr)
    {
        return publishModeStr.ToUpper() switch
        {
            "VALUE_ONLY" or "VALUE" or "SIMPLE" => OTPublishMode.VALUE_ONLY,
            "JSON" or "FULL" or "METADATA" => OTPublishMode.JSON,
            _ => OTPublishMode.VALUE_ONLY,
        };
    }

    /// <summary>
    /// Reads a flag value and consumes it. STRING and IDENTIFIER values are true only for "true" or
    /// "1", ignoring case. NUMBER values are true only for the exact text "1", so "01" or "1.0"
    /// give false.
    /// </summary>
    private bool ParseTagBooleanValue()
    {
        if (CurrentToken.Type == TokenType.STRING || CurrentToken.Type == TokenType.IDENTIFIER)
        {
            string val = ExpectToken(CurrentToken.Type).Value.Trim('"').ToLower();
            ConsumeToken();
            return val == "true" || val == "1";
        }

        if (CurrentToken.Type == TokenType.NUMBER)
        {
            bool flag = ExpectToken(TokenType.NUMBER).Value == "1";
            ConsumeToken();
            return flag;
        }

        // For any other token type, ExpectToken handles the mismatch against the three allowed
        // types. If that returns, false is returned and no token is consumed.
        ExpectToken(TokenType.STRING, TokenType.IDENTIFIER, TokenType.NUMBER);
        return false;
    }

    /// <summary>
    /// Reads "EVENT name" followed by an indented block of settings. The new RouteMapping is added
    /// to the route only after ParseEventEntries has read the whole block, including its closing
    /// DEDENT.
    /// </summary>
    private void ParseRouteEvent(RouteProvider route)
    {
        ExpectToken(TokenType.EVENT);
        ConsumeToken();

        string mappingName = ExpectToken(TokenType.IDENTIFIER).Value;
        ConsumeToken();

        RouteMapping mapping = new RouteMapping { Name = mappingName };

        if (CurrentToken.Type != TokenType.INDENT)
            throw Syntax("Expected an indented block after EVENT " + mappingName + ".");

        ConsumeToken();
        ParseEventEntries(mapping);
        route.Mappings.Add(mapping);
    }

    /// <summary>
    /// Each line is "TO key value". Values are stored as strings in eventMapping.Settings, and a
    /// repeated key overwrites the earlier value. The method consumes the DEDENT that closes the
    /// block.
    /// </summary>
    private void ParseEventEntries(RouteMapping eventMapping)
    {
        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
        {
            ExpectToken(TokenType.TO);
            ConsumeToken();

            string key;

            if (CurrentToken.Type == TokenType.EVERY)
            {
                // EVERY takes a number and a unit word and stores them joined by a space, so
                // "EVERY 5 seconds" becomes "5 seconds" under the key "EVERY". The continue skips
                // the generic value handling below.
                ConsumeToken();
                string num = ExpectToken(TokenType.NUMBER).Value;
                ConsumeToken();
                string unit = ExpectToken(TokenType.IDENTIFIER).Value;
                ConsumeToken();
                eventMapping.Settings["EVERY"] = num + " " + unit;
                continue;
            }

            // These keywords have their own token types, so they are taken by their Value text
            // instead of being required to be an IDENTIFIER. Any other key must be an identifier.
            if (CurrentToken.Type == TokenType.METHOD || CurrentToken.Type == TokenType.ENDPOINT ||
                CurrentToken.Type == TokenType.HEADERS || CurrentToken.Type == TokenType.BODY ||
                CurrentToken.Type == TokenType.SOURCE_TOPIC || CurrentToken.Type == TokenType.DESTINATION_TOPIC ||
                CurrentToken.Type == TokenType.REPLY_TOPIC || CurrentToken.Type == TokenType.REPLY_TIMEOUT ||
                CurrentToken.Type == TokenType.RESPONSE_ACTION)
            {
                key = CurrentToken.Value;
                ConsumeToken();
            }
            else
            {
                key = ExpectToken(TokenType.IDENTIFIER).Value;
                ConsumeToken();
            }

            if (CurrentToken.Type == TokenType.STRING)
            {
                string value = ExpectToken(TokenType.STRING).Value.Trim('"');
                ConsumeToken();
                eventMapping.Settings[key] = value;
            }
            else if (CurrentToken.Type == TokenType.GET)
            {
                // A GET expression is read and consumed entirely by ParseGetEnvSecretConfigValue,
                // which returns the value to store.
                eventMapping.Settings[key] = ParseGetEnvSecretConfigValue();
            }
            else if (CurrentToken.Type == TokenType.NUMBER)
            {
                // A number is kept as its raw token text; it is not parsed, so "1.50" stays
                // "1.50".
                string value = CurrentToken.Value;
                ConsumeToken();
                eventMapping.Settings[key] = value;
            }
            else if (CurrentToken.Type == TokenType.IDENTIFIER)
            {
                Token rawToken = ExpectToken(TokenType.IDENTIFIER);
                string value = rawToken.Value;
                ConsumeToken();
                eventMapping.Settings[key] = value;
            }
            else if (CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken(); // Consume INDENT

                // The key is compared to "HEADERS" exactly, using the token's Value text. A
                // HEADERS block becomes a JSON object, and any other block becomes a JSON array.
                if (key == "HEADERS")
                {
                    // Each line is ADD "name" "value". For example, ADD "Accept"
                    // "application/json" gives {"Accept":"application/json"}. A repeated name
                    // keeps its last value, and an empty block gives {}.
                    var jsonDict = new Dictionary<string, string>();

                    while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                    {
                        if (CurrentToken.Type == TokenType.ADD)
                        {
                            ConsumeToken(); // Consume ADD

                            if (CurrentToken.Type == TokenType.STRING)
                            {
                                // Header names and values go through UnquoteLotString, not the
                                // Trim('"') used elsewhere in this file.
                                string name = UnquoteLotString(CurrentToken.Value);
                                ConsumeToken();

                                if (CurrentToken.Type == TokenType.STRING)
                                {
                                    string value = UnquoteLotString(CurrentToken.Value);
                                    ConsumeToken();
                                    jsonDict[name] = value;
                                }
                                else
                                {
                                    throw Syntax($"Expected header value after header name '{name}' in HEADERS block: " +
                                        $"{CurrentToken.Type} {CurrentToken.Value}");
                                }
                            }
                            else
                            {
                                throw Syntax($"Expected header name in HEADERS block: {CurrentToken.Type} {CurrentToken.Value}");
                            }
                        }
                        else
                        {
                            throw Syntax($"Expected ADD in HEADERS block, got: {CurrentToken.Type} {CurrentToken.Value}");
                        }
                    }

                    // The DEDENT that closes the HEADERS block is consumed here, so the outer
                    // entry loop resumes at the next TO line.
                    ExpectToken(TokenType.DEDENT);
                    ConsumeToken(); // Consume DEDENT

                    eventMapping.Settings[key] = Newtonsoft.Json.JsonConvert.SerializeObject(jsonDict);
                }
                else
                {
                    // Otherwise, convert to JSON string list
                    var jsonList = new List<string>();

                    // Each item is ADD followed by a string, which is unquoted, or an identifier,
                    // which is kept raw. For example, ADD "a" then ADD b gives ["a","b"], and an
                    // empty block gives [].
                    while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                    {
                        if (CurrentToken.Type == TokenType.ADD)
                        {
                            ConsumeToken(); // Consume ADD

                            if (CurrentToken.Type == TokenType.STRING)
                            {
                                string item = CurrentToken.Value.Trim('"');
                                ConsumeToken();
                                jsonList.Add(item);
                            }
                            else if (CurrentToken.Type == TokenType.IDENTIFIER)
                            {
                                string item = CurrentToken.Value;
                                ConsumeToken();
                                jsonList.Add(item);
                            }
                            else
                            {
                                throw Syntax($"Unexpected token after ADD in {key} block: {CurrentToken.Type} {CurrentToken.Value}");
                            }
                        }
                        else
                        {
                            throw Syntax($"Expected ADD in {key} block, got: {CurrentToken.Type} {CurrentToken.Value}");
                        }
                    }

                    ExpectToken(TokenType.DEDENT);
                    ConsumeToken(); // Consume DEDENT

                    eventMapping.Settings[key] = Newtonsoft.Json.JsonConvert.SerializeObject(jsonList);
                }
            }
            else
            {
                throw Syntax($"Unexpected token after key '{key}': {CurrentToken.Type} {CurrentToken.Value}");
            }
        }

        ExpectToken(TokenType.DEDENT);
        ConsumeToken();
    }

    /// <summary>
    /// Reads "ON_START RULE name", then PRIORITY, then "FOR operation", an optional topic clause,
    /// and finally an indented statement block. The resulting RuleProvider is returned with the
    /// given source text attached as OriginalCode.
    /// </summary>
    private ASTNode ParseRuleDefinition(string? originalCode)
    {
        ExpectToken(TokenType.ON_START);
        ConsumeToken();

        ExpectToken(TokenType.RULE);
        ConsumeToken();

        string ruleName = ExpectToken(TokenType.IDENTIFIER).Value;
        // The rule name is also stored in the parser-wide _currentEntityName field, before the
        // rest of the rule is read.
        _currentEntityName = ruleName;
        ConsumeToken();

        RuleProvider rule = new RuleProvider { Name = ruleName, OriginalCode = originalCode };

        ConsumeToken();

        // Priority
        ExpectToken(TokenType.PRIORITY);
        ConsumeToken();
        // The priority must be an integer; other text makes int.Parse throw instead of raising a
        // syntax error.
        rule.Priority = int.Parse(ExpectToken(TokenType.NUMBER).Value);
        ConsumeToken();

        // Scope
        ExpectToken(TokenType.FOR);
        ConsumeToken();
        rule.Operation = ParseRuleOperation();

        // Topic (Feed or Filter)
        if (rule.Operation == OperationType.Connect || rule.Operation == OperationType.Publish)
        {
            ExpectToken(TokenType.TO);
            ConsumeToken();
            ExpectToken(TokenType.TOPIC);
            ConsumeToken();
            rule.Topic = ExpectToken(TokenType.STRING).Value;
            ConsumeToken();
        }

        // $SYS Topic
        if (rule.Operation == OperationType.SubscribeSys || rule.Operation == OperationType.PublishSys)
        {
            ExpectToken(TokenType.TO);
            ConsumeToken();
            ExpectToken(TokenType.TOPIC);
            ConsumeToken();
            rule.Topic = ExpectToken(TokenType.STRING).Value;
            ConsumeToken();
        }

        // Indented parameter & statements block
        ExpectToken(TokenType.INDENT);
        ConsumeToken();

        List<ASTNode> statements;
        statements = new List<ASTNode>();
        statements = ParseRuleStatementsBlock();
        rule.Statements = statements;

        // If the tokens ran out inside the block, the closing DEDENT check is skipped, so a rule
        // at the very end of the input is accepted without one.
        if (CurrentToken != null)
        {
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();
        }

        return rule;
    }

    /// <summary>
    /// Resolves the scope word after FOR. The word may be an identifier or a CONNECT, SUBSCRIBE or
    /// PUBLISH token. It is first mapped through RuleOperationAliases, then parsed as an
    /// OperationType, ignoring case, so "publish" gives Publish.
    /// </summary>
    private OperationType ParseRuleOperation()
    {
        // A missing token after FOR is reported as a syntax error here, instead of failing later
        // on a null token.
        Token token = CurrentToken ?? throw Syntax("Expected an operation scope after FOR in the rule definition.");

        if (token.Type != TokenType.IDENTIFIER && token.Type != TokenType.CONNECT &&
            token.Type != TokenType.SUBSCRIBE && token.Type != TokenType.PUBLISH)
        {
            ExpectToken(TokenType.IDENTIFIER);
        }

        string operationName = (token.Value ?? string.Empty).Trim();
        if (RuleOperationAliases.TryGetValue(operationName, out var canonical))
            operationName = canonical;

        if (!Enum.TryParse(operationName, true, out OperationType operation))
            throw Syntax("Unknown rule operation scope '" + operationName + "'.");

        // The token is consumed only after the name resolves, so an unknown scope raises its error
        // while the cursor is still on the offending word.
        ConsumeToken();
        return operation;
    }

    /// <summary>
    /// Parses statements until DEDENT
    /// </summary>
    private List<ASTNode> ParseRuleStatementsBlock()
    {
        var statements = new List<ASTNode>();

        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
        {
            var stmt = ParseSingleStatement();
            if (stmt != null)
                statements.Add(stmt);
        }

        return statements;
    }

    /// <summary>
    /// Parses statements until DEDENT
    /// </summary>
    public List<ASTNode> ParseStatementsBlock()
    {
        var statements = new List<ASTNode>();

        // Besides DEDENT, a DESCRIPTION token also ends this block and is left for the caller.
        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT && CurrentToken.Type != TokenType.DESCRIPTION)
        {
            var stmt = ParseSingleStatement();

            // A DEDENT that directly follows a statement is consumed here. For the tokens
            // "statement DEDENT DEDENT", the first DEDENT is consumed and the loop then stops at
            // the second, leaving it for the caller.
            if (CurrentToken?.Type == TokenType.DEDENT)
            {
                ConsumeToken(); // Consume DEDENT
            }

            if (stmt != null)
                statements.Add(stmt);
        }

        return statements;
    }
}
