/*
 * Turns three kinds of indented LOT blocks into model objects: TAG definitions become OTTag
 * entries on a RouteMapping, EVENT blocks become RouteMapping settings on a RouteProvider, and
 * DEFINE RULE blocks become RuleProvider nodes. All the methods share one token cursor through
 * CurrentToken, PeekToken, ExpectToken and ConsumeToken. ExpectToken checks and returns the
 * current token, and a separate ConsumeToken moves past it, so each recognised value is paired
 * with its own ConsumeToken. Each block has the same shape: a header, an INDENT, a loop of entries
 * until DEDENT, then the DEDENT is checked and consumed. The small string-to-enum helpers fall
 * back to a default on unknown text, except WRITE_LIMIT, which throws. Rule parsing sets
 * _currentEntityName and _ruleBodyOperation, which other parser code reads while the rule is being
 * handled.
 */
using Newtonsoft.Json;
using TalroTix.Rules;
using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.LOT.Validation;
using TalroTix.Routes.OT;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// Reads the tag name, then loops over "TO &lt;attribute&gt; &lt;value&gt;" lines until
        /// DEDENT, with one branch per attribute writing one OTTag property. Nothing rejects a
        /// repeated attribute, so the last occurrence wins. The tag reaches mapping.Tags only after
        /// the whole block has parsed and passed the MIN/MAX check, so an exception part way
        /// through adds nothing.
        /// </summary>
        private void ParseTagDefinition(RouteMapping mapping)
        {
            // Consumed without a type check, so the caller must already be positioned on the TAG
            // keyword.
            ConsumeToken(); // TAG token
            // Kept so the LOT1001 error raised after the block points at the tag header and not at
            // wherever the cursor ends up.
            var definitionToken = CurrentToken;
            string tagName = ParseTagNameToken();

            var tag = new OTTag() { Name = tagName };

            ExpectToken(TokenType.INDENT);
            ConsumeToken(); // INDENT

            // The loop ends on the closing DEDENT or when the tokens run out.
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                // Every attribute line must start with TO; a line without it fails here before any
                // attribute is looked at.
                ExpectToken(TokenType.TO);
                ConsumeToken(); // TO

                // Attribute keywords are tried in this order and the first matching branch handles
                // the line.
                if (CurrentToken.Type == TokenType.ADDRESS)
                {
                    ConsumeToken(); // ADDRESS
                    // Trim('"') removes every leading and trailing double quote, so a token
                    // "\"DB1.DBW0\"" becomes DB1.DBW0; the log line below records the length so
                    // characters hidden inside the address can be spotted.
                    var addr = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.Address = addr;
                    Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                        "Parser", nameof(ParseTagDefinition),
                        $"TAG '{tagName}' ADDRESS parsed as: '{addr}' (length: {addr.Length})");
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.ADDRESS_TYPE)
                {
                    ConsumeToken(); // ADDRESS_TYPE
                    tag.AddressType = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.MEMORY_TYPE)
                {
                    ConsumeToken(); // MEMORY_TYPE
                    // MEMORY_TYPE writes the same AddressType property as ADDRESS_TYPE, so when
                    // both appear the later line decides the value.
                    tag.AddressType = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.DATA_TYPE || CurrentToken.Type == TokenType.TYPE)
                {
                    ConsumeToken(); // DATA_TYPE / TYPE
                    var typeStr = ExpectToken(TokenType.STRING).Value.Trim('"');
                    // DataType takes the mapped enum while DeclaredDataType keeps the raw text;
                    // because ParseDataType maps unknown names to INT16, "Foo" gives DataType
                    // INT16, and only DeclaredDataType "Foo" still shows what was written.
                    tag.DataType = ParseDataType(typeStr);
                    tag.DeclaredDataType = typeStr;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.SCALING)
                {
                    ConsumeToken();
                    // InvariantCulture makes "0.1" parse with a dot as the separator on every
                    // machine; a NUMBER token that is not a valid double throws FormatException
                    // from double.Parse and not a Syntax error.
                    tag.Scaling = double.Parse(ExpectToken(TokenType.NUMBER).Value, System.Globalization.CultureInfo.InvariantCulture);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.OFFSET)
                {
                    ConsumeToken();
                    // This branch has no ConsumeToken of its own (nor do MIN_VALUE and MAX_VALUE),
                    // so moving past the value is left to ParseSignedTagNumber.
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
                    // int.Parse throws on a fraction such as "2.5" and on values outside the Int32
                    // range.
                    tag.DecimalPlaces = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.DEADBAND)
                {
                    ConsumeToken();
                    tag.Deadband = double.Parse(ExpectToken(TokenType.NUMBER).Value, System.Globalization.CultureInfo.InvariantCulture);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.STRING_SIZE)
                {
                    ConsumeToken();
                    // STRING_SIZE and LENGTH both write tag.Length, so the later of the two lines
                    // wins.
                    tag.Length = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.BIT_ADDRESS)
                {
                    ConsumeToken(); // BIT_ADDRESS
                    tag.BitAddress = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                    ConsumeToken(); // Number
                }
                else if (CurrentToken.Type == TokenType.ENABLE_JOIN_ATTRIBUTE)
                {
                    ConsumeToken(); // ENABLE_JOIN_ATTRIBUTE
                    // Only "true" or "1", in any letter case, give true; any other string, such as
                    // "yes", gives false without an error. Unlike WRITABLE, this attribute accepts
                    // only a STRING token.
                    var bJ = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                    tag.EnableJoinAttribute = (bJ == "true" || bJ == "1");
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.JOIN_CLASS_ID)
                {
                    ConsumeToken(); // JOIN_CLASS_ID
                    tag.JoinClassId = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                    // The Specified flag records that the id was written, so an explicit 0 can be
                    // told apart from the default; JOIN_INDEX sets no such flag.
                    tag.JoinClassIdSpecified = true;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.JOIN_INSTANCE_ID)
                {
                    ConsumeToken(); // JOIN_INSTANCE_ID
                    tag.JoinInstanceId = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                    tag.JoinInstanceIdSpecified = true;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.JOIN_ATTRIBUTE_ID)
                {
                    ConsumeToken(); // JOIN_ATTRIBUTE_ID
                    tag.JoinAttributeId = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                    tag.JoinAttributeIdSpecified = true;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.JOIN_INDEX)
                {
                    ConsumeToken(); // JOIN_INDEX
                    tag.JoinIndex = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.JOIN_LENGTH)
                {
                    ConsumeToken(); // JOIN_LENGTH
                    tag.JoinLength = int.Parse(ExpectToken(TokenType.NUMBER).Value);
                    tag.JoinLengthSpecified = true;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.MIN_VALUE)
                {
                    ConsumeToken(); // MIN_VALUE
                    tag.MinValue = ParseSignedTagNumber();
                }
                else if (CurrentToken.Type == TokenType.MAX_VALUE)
                {
                    ConsumeToken(); // MAX_VALUE
                    tag.MaxValue = ParseSignedTagNumber();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER &&
                         CurrentToken.Value.ToUpperInvariant() == "WRITE_LIMIT")
                {
                    ConsumeToken();
                    // Unlike the byte order, word order and publish mode helpers, ParseWriteLimit
                    // throws on an unknown value instead of using a default.
                    tag.WriteLimit = ParseWriteLimit(ExpectToken(TokenType.STRING).Value.Trim('"'));
                    ConsumeToken();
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
                    var publishOnChange = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                    tag.PublishOnChange = publishOnChange == "true" || publishOnChange == "1";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.INCLUDE_QUALITY)
                {
                    ConsumeToken();
                    var includeQuality = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                    tag.IncludeQuality = includeQuality == "true" || includeQuality == "1";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.BYTE_ORDER)
                {
                    ConsumeToken();
                    var byteOrder = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.ByteOrder = ParseByteOrder(byteOrder);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.WORD_ORDER)
                {
                    ConsumeToken();
                    var wordOrder = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.WordOrder = ParseWordOrder(wordOrder);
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
                    var publishMode = ExpectToken(TokenType.STRING).Value.Trim('"');
                    tag.PublishMode = ParsePublishMode(publishMode);
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.WRITABLE)
                {
                    ConsumeToken();
                    // WRITABLE, PERSISTENCE, COV, COV_CONFIRMED and ALARM go through
                    // ParseTagBooleanValue, which accepts a string, identifier or number and
                    // consumes the value itself, so no ConsumeToken follows here.
                    tag.Writable = ParseTagBooleanValue();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER &&
                         CurrentToken.Value.ToUpper() == "PERSISTENCE")
                {
                    // Explicit per-TAG persistence override.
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
                    // uint.Parse throws on a negative lifetime such as "-1" and on a fraction.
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
                else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "IS_ARRAY")
                {
                    ConsumeToken();
                    var isArrayStr = ExpectToken(TokenType.STRING).Value.Trim('"').ToLower();
                    tag.IsArray = isArrayStr == "true" || isArrayStr == "1";
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "ARRAY_ELEMENT_TYPE")
                {
                    ConsumeToken();
                    var elemTypeStr = ExpectToken(TokenType.STRING).Value.Trim('"');
                    // Uses the same INT16 fallback as DATA_TYPE, but here no raw type text is kept
                    // next to the enum.
                    tag.ArrayElementType = ParseDataType(elemTypeStr);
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
                else if (CurrentToken.Type == TokenType.IDENTIFIER && CurrentToken.Value.ToUpper() == "STRUCT_FIELD_DEFINITIONS")
                {
                    ConsumeToken();
                    // Kept as raw text; these field definitions are not parsed here.
                    tag.StructFieldDefinitions = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();
                }
                else
                {
                    // ExpectToken checks that the token is an IDENTIFIER before the
                    // unknown-attribute error is raised with its text.
                    var attr = ExpectToken(TokenType.IDENTIFIER).Value;
                    throw Syntax("Unknown TAG attribute: " + attr);
                }
            }
            ExpectToken(TokenType.DEDENT);
            ConsumeToken(); // DEDENT
            // Checked only when both bounds are set; MIN_VALUE 10 with MAX_VALUE 5 raises LOT1001,
            // while equal bounds pass.
            if (tag.MinValue is double minV && tag.MaxValue is double maxV && minV > maxV)
            {
                throw Syntax(
                    $"TAG '{tagName}': MIN_VALUE {minV.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                    $"is above MAX_VALUE {maxV.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                    definitionToken, "LOT1001");
            }
            // Tags are appended in source order; duplicate tag names are not checked here.
            mapping.Tags.Add(tag);
        }

        /// <summary>
        /// Upper-cases the name so matching ignores letter case, and maps several spellings onto
        /// one type: "INT" and "SHORT" give INT16, "UINT" gives UINT16, "LONG" gives INT64. Any
        /// name not listed returns INT16 rather than failing, so a misspelt type still parses.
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
                _ => OTDataType.INT16  // Default fallback
            };
        }

        /// <summary>
        /// "le" or "Little_Endian" give LittleEndian; anything unrecognised, including an empty
        /// string, gives BigEndian.
        /// </summary>
        private ByteOrder ParseByteOrder(string byteOrderStr)
        {
            return byteOrderStr.ToUpper() switch
            {
                "BIGENDIAN" or "BIG_ENDIAN" or "BE" => ByteOrder.BigEndian,
                "LITTLEENDIAN" or "LITTLE_ENDIAN" or "LE" => ByteOrder.LittleEndian,
                _ => ByteOrder.BigEndian  // Default fallback
            };
        }

        /// <summary>
        /// Same spellings and the same BigEndian fallback as ParseByteOrder, but for the order of
        /// words within a multi-word value.
        /// </summary>
        private WordOrder ParseWordOrder(string wordOrderStr)
        {
            return wordOrderStr.ToUpper() switch
            {
                "BIGENDIAN" or "BIG_ENDIAN" or "BE" => WordOrder.BigEndian,
                "LITTLEENDIAN" or "LITTLE_ENDIAN" or "LE" => WordOrder.LittleEndian,
                _ => WordOrder.BigEndian  // Default fallback
            };
        }

        /// <summary>
        /// "full" or "metadata" select JSON; any other unrecognised text gives VALUE_ONLY.
        /// </summary>
        private OTPublishMode ParsePublishMode(string publishModeStr)
        {
            return publishModeStr.ToUpper() switch
            {
                "VALUE_ONLY" or "VALUE" or "SIMPLE" => OTPublishMode.VALUE_ONLY,
                "JSON" or "FULL" or "METADATA" => OTPublishMode.JSON,
                _ => OTPublishMode.VALUE_ONLY  // Default fallback
            };
        }

        /// <summary>
        /// Accepts only REJECT or CLAMP in any letter case; the discard arm throws a Syntax error
        /// through a throw expression, so no fallback value exists.
        /// </summary>
        private OTWriteLimit ParseWriteLimit(string writeLimitStr)
        {
            return writeLimitStr.ToUpperInvariant() switch
            {
                "REJECT" => OTWriteLimit.REJECT,
                "CLAMP" => OTWriteLimit.CLAMP,
                _ => throw Syntax(
                    $"Invalid WRITE_LIMIT '{writeLimitStr}': use \"REJECT\" or \"CLAMP\"")
            };
        }

        /// <summary>
        /// Reads one boolean value and consumes it. A string or identifier is true only for "true"
        /// or "1" in any case; a number is true only when its text is exactly "1", so "2" and "1.0"
        /// are false.
        /// </summary>
        private bool ParseTagBooleanValue()
        {
            if (CurrentToken.Type == TokenType.STRING || CurrentToken.Type == TokenType.IDENTIFIER)
            {
                // ExpectToken is given the token's own type, so the check always passes here; it
                // only serves to fetch the token.
                var val = ExpectToken(CurrentToken.Type).Value.Trim('"').ToLower();
                ConsumeToken();
                return val == "true" || val == "1";
            }

            if (CurrentToken.Type == TokenType.NUMBER)
            {
                bool val = ExpectToken(TokenType.NUMBER).Value == "1";
                ConsumeToken();
                return val;
            }

            // Listing all three accepted types makes the failure report what was allowed; the
            // false return is reached only if ExpectToken returns instead of throwing.
            ExpectToken(TokenType.STRING, TokenType.IDENTIFIER, TokenType.NUMBER);
            return false;
        }

        /// <summary>
        /// Reads EVENT and its identifier name, then fills a new RouteMapping from the indented
        /// entries. The mapping is added to route.Mappings only after all its entries have parsed.
        /// A missing INDENT raises a Syntax error naming the event.
        /// </summary>
        private void ParseRouteEvent(RouteProvider route)
        {
            ExpectToken(TokenType.EVENT);
            ConsumeToken();
            var eventName = ExpectToken(TokenType.IDENTIFIER).Value;
            ConsumeToken();
            var eventMapping = new RouteMapping { Name = eventName };

            // Expect INDENT
            if (CurrentToken.Type == TokenType.INDENT)
            {
                ConsumeToken();
                ParseEventEntries(eventMapping);
                route.Mappings.Add(eventMapping);
            }
            else
            {
                throw Syntax($"Expected an indented block after EVENT {eventName}.");
            }
        }

        /// <summary>
        /// Reads event entries until DEDENT and consumes that DEDENT itself. Every value ends up as
        /// a string in eventMapping.Settings keyed by the key token's text, and a repeated key
        /// overwrites the earlier one. Nested blocks are stored as JSON text: a JSON object for
        /// HEADERS and a JSON array for any other key.
        /// </summary>
        private void ParseEventEntries(RouteMapping eventMapping)
        {
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
            {
                // PeekToken looks one token ahead, so only ON followed by ERROR starts an error
                // handler; a second such clause in the same event is rejected.
                if (CurrentToken.Type == TokenType.ON && PeekToken() != null && PeekToken().Type == TokenType.ERROR)
                {
                    if (eventMapping.ErrorHandler != null)
                    {
                        throw Syntax("Event '" + eventMapping.Name + "' already has an ON ERROR handler; at most one ON ERROR is allowed");
                    }
                    // ParseOnErrorClause consumes the whole clause, and continue skips the TO
                    // handling below.
                    eventMapping.ErrorHandler = ParseOnErrorClause();
                    continue;
                }

                // Wherever TO is followed by an identifier/keyword, we assign it to Key = Value.
                // If it is INDENT, we parse a sub-block.

                ExpectToken(TokenType.TO);
                ConsumeToken(); // TO

                // TO EVERY joins the number and unit tokens with one space, so tokens 5 and
                // seconds store Settings["EVERY"] = "5 seconds".
                if (CurrentToken.Type == TokenType.EVERY)
                {
                    ConsumeToken(); // EVERY
                    var val = ExpectToken(TokenType.NUMBER).Value;
                    ConsumeToken();
                    var unit = ExpectToken(TokenType.IDENTIFIER).Value;
                    ConsumeToken();
                    eventMapping.Settings["EVERY"] = val + " " + unit;
                    continue;
                }

                Token keyToken;
                // These keywords have their own token types and would fail the IDENTIFIER check
                // below, so they are accepted here to let them serve as setting keys.
                if (CurrentToken.Type == TokenType.METHOD || CurrentToken.Type == TokenType.ENDPOINT ||
                    CurrentToken.Type == TokenType.HEADERS || CurrentToken.Type == TokenType.BODY ||
                    CurrentToken.Type == TokenType.SOURCE_TOPIC || CurrentToken.Type == TokenType.DESTINATION_TOPIC ||
                    CurrentToken.Type == TokenType.REPLY_TOPIC || CurrentToken.Type == TokenType.REPLY_TIMEOUT ||
                    CurrentToken.Type == TokenType.RESPONSE_ACTION)
                {
                    keyToken = CurrentToken;
                    ConsumeToken();
                }
                else
                {
                    keyToken = ExpectToken(TokenType.IDENTIFIER);
                    ConsumeToken();
                }

                var key = keyToken.Value;

                // The value's token type decides how it is stored; every form is converted to a
                // string.
                if (CurrentToken.Type == TokenType.STRING)
                {
                    var valToken = ExpectToken(TokenType.STRING);
                    var value = UnquoteLotString(valToken.Value);
                    ConsumeToken();
                    eventMapping.Settings[key] = value;
                }
                else if (CurrentToken.Type == TokenType.GET)
                {
                    // ParseGetEnvSecretConfigValue reads a GET value and consumes its own tokens,
                    // so no ConsumeToken follows.
                    eventMapping.Settings[key] = ParseGetEnvSecretConfigValue();
                }
                else if (CurrentToken.Type == TokenType.NUMBER)
                {
                    // A number is stored as its raw token text and is not parsed, so "05" stays
                    // "05".
                    var value = CurrentToken.Value;
                    ConsumeToken();
                    eventMapping.Settings[key] = value;
                }
                else if (CurrentToken.Type == TokenType.IDENTIFIER)
                {
                    var valToken = ExpectToken(TokenType.IDENTIFIER);
                    var value = valToken.Value;
                    ConsumeToken();
                    eventMapping.Settings[key] = value;
                }
                else if (CurrentToken.Type == TokenType.INDENT)
                {
                    ConsumeToken(); // INDENT
                    // The key is compared by exact text, so only a key whose token text is HEADERS
                    // takes the name/value form; any other key with a block takes the list form.
                    if (key == "HEADERS")
                    {
                        // Each line must be ADD "name" "value"; a repeated name overwrites the
                        // earlier one, and ADD "Accept" "application/json" ends up as
                        // {"Accept":"application/json"}.
                        var headers = new Dictionary<string, string>();
                        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                        {
                            if (CurrentToken.Type == TokenType.ADD)
                            {
                                ConsumeToken();
                                if (CurrentToken.Type == TokenType.STRING)
                                {
                                    var hName = UnquoteLotString(CurrentToken.Value);
                                    ConsumeToken();
                                    if (CurrentToken.Type == TokenType.STRING)
                                    {
                                        var hVal = UnquoteLotString(CurrentToken.Value);
                                        ConsumeToken();
                                        headers[hName] = hVal;
                                        continue;
                                    }
                                    throw Syntax($"Expected header value after header name '{hName}' in HEADERS block: {CurrentToken.Type} {CurrentToken.Value}");
                                }
                                throw Syntax($"Expected header name in HEADERS block: {CurrentToken.Type} {CurrentToken.Value}");
                            }
                            throw Syntax($"Expected ADD in HEADERS block, got: {CurrentToken.Type} {CurrentToken.Value}");
                        }
                        ExpectToken(TokenType.DEDENT);
                        ConsumeToken(); // DEDENT
                        eventMapping.Settings[key] = JsonConvert.SerializeObject(headers);
                    }
                    else
                    {
                        // Each line must be ADD followed by a string or an identifier; two lines
                        // ADD "a" and ADD b are stored as ["a","b"].
                        var list = new List<string>();
                        while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                        {
                            if (CurrentToken.Type == TokenType.ADD)
                            {
                                ConsumeToken(); // ADD
                                if (CurrentToken.Type == TokenType.STRING)
                                {
                                    var item = UnquoteLotString(CurrentToken.Value);
                                    ConsumeToken();
                                    list.Add(item);
                                    continue;
                                }
                                if (CurrentToken.Type == TokenType.IDENTIFIER)
                                {
                                    var item = CurrentToken.Value;
                                    ConsumeToken();
                                    list.Add(item);
                                    continue;
                                }
                                throw Syntax($"Unexpected token after ADD in {key} block: {CurrentToken.Type} {CurrentToken.Value}");
                            }
                            throw Syntax($"Expected ADD in {key} block, got: {CurrentToken.Type} {CurrentToken.Value}");
                        }
                        ExpectToken(TokenType.DEDENT);
                        ConsumeToken();
                        eventMapping.Settings[key] = JsonConvert.SerializeObject(list);
                    }
                }
                else
                {
                    throw Syntax($"Unexpected token after key '{key}': {CurrentToken.Type} {CurrentToken.Value}");
                }
            }

            // The event block's closing DEDENT is consumed here, so ParseRouteEvent does not
            // consume it again.
            ExpectToken(TokenType.DEDENT);
            ConsumeToken();
        }

        /// <summary>
        /// Expects DEFINE RULE &lt;name&gt;, PRIORITY &lt;number&gt;, FOR &lt;operation&gt;, an
        /// optional TO TOPIC "path", then an indented body of statements. Afterwards a
        /// PublishPayload rule gets its payload details filled in, and any other rule is checked
        /// for payload predicates it may not use. originalCode is stored on the rule unchanged.
        /// </summary>
        private ASTNode ParseRuleDefinition(string originalCode)
        {
            ExpectToken(TokenType.DEFINE);
            ConsumeToken(); // DEFINE
            ExpectToken(TokenType.RULE);
            ConsumeToken(); // RULE
            var ruleName = ExpectToken(TokenType.IDENTIFIER).Value;
            // Set before parsing the body so diagnostics can be tied to this rule;
            // FinalizePublishPayloadRule filters validation errors by this name.
            _currentEntityName = ruleName;
            ConsumeToken();

            var rule = new RuleProvider { Name = ruleName, OriginalCode = originalCode };
            // Moves past the token after the rule name without checking its type, so PRIORITY must
            // come right after that token.
            ConsumeToken();

            // Parse PRIORITY
            ExpectToken(TokenType.PRIORITY);
            ConsumeToken();
            // int.Parse throws on a fraction or an out-of-range priority, and not a Syntax error.
            rule.Priority = int.Parse(ExpectToken(TokenType.NUMBER).Value);
            ConsumeToken();

            ExpectToken(TokenType.FOR);
            ConsumeToken();

            rule.Operation = ParseRuleOperation();

            // Topic-bearing operations carry their topic on the FOR line: TO TOPIC "path".
            if (rule.Operation == OperationType.Subscribe ||
                rule.Operation == OperationType.Publish ||
                rule.Operation == OperationType.SubscribeSys ||
                rule.Operation == OperationType.PublishSys ||
                rule.Operation == OperationType.PublishPayload)
            {
                ExpectToken(TokenType.TO);
                ConsumeToken();
                ExpectToken(TokenType.TOPIC);
                ConsumeToken();
                // The topic keeps its surrounding quotes, which is why the $SYS error message
                // trims them before showing it.
                rule.Topic = ExpectToken(TokenType.STRING).Value;
                ConsumeToken();
            }

            // Expect an indented block for the rule's body statements
            ExpectToken(TokenType.INDENT);
            ConsumeToken();

            var statements = new List<ASTNode>();
            // The body parser sees the rule's operation only while this body is parsed; finally
            // resets it to null even when parsing throws, so later code never sees a stale value.
            _ruleBodyOperation = rule.Operation;
            try { statements = ParseRuleStatementsBlock(); }
            finally { _ruleBodyOperation = null; }
            rule.Statements = statements;

            // Exactly one of the two payload checks runs, chosen by the operation.
            if (rule.Operation == OperationType.PublishPayload)
            {
                FinalizePublishPayloadRule(rule);
            }
            else
            {
                RejectPayloadPredicatesOutsidePublishPayload(rule);
            }

            // Expect DEDENT
            if (CurrentToken != null)
            {
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }

            return rule;
        }

        /// <summary>
        /// Rejects $SYS topic filters, then walks the body to collect payload model names, deny
        /// side effects and whether the payload is read anywhere, and stores them on the rule. It
        /// ends by warning with LOT4009 when the payload is never read.
        /// </summary>
        private void FinalizePublishPayloadRule(RuleProvider rule)
        {
            // $SYS topic filters are not allowed for FOR PublishPayload.
            if (PublishPayloadGate.TopicFilterTouchesSys(rule.Topic))
            {
                throw Syntax(
                    "FOR PublishPayload rejects $SYS topic filters (got '" + rule.Topic.Trim('"') +
                    "').");
            }

            // Collect payload model names, deny side effects and whether the payload is read
            var payloadModels = new List<string>();
            List<PublishStatement> denySideEffects = null;
            bool hasPayloadPredicate = false;
            // A rule without statements is walked as an empty list; the walk fills payloadModels
            // directly and the other two results through ref.
            WalkPublishPayloadBlock(rule.Statements ?? new List<ASTNode>(),
                                    payloadModels, ref denySideEffects, ref hasPayloadPredicate);
            rule.PayloadModelNames = payloadModels;
            // The first collected model name is also kept on its own, and it is null when there is
            // none.
            rule.PayloadModelName = payloadModels.Count > 0 ? payloadModels[0] : null;
            // Normalised so callers always get a list, empty when the walk found no deny side
            // effects.
            rule.DenySideEffects = denySideEffects ?? new List<PublishStatement>();
            rule.HasPayloadPredicate = hasPayloadPredicate;

            // Counts only error-severity diagnostics whose EntityName matches this rule exactly
            // (ordinal), and only in ValidationMode; outside it this is always false.
            bool anyValidationErrors = ValidationMode && ValidationDiagnostics.Any(d =>
                d.Severity == "error" && string.Equals(d.EntityName, _currentEntityName, StringComparison.Ordinal));

            // LOT4009: warn when the rule never reads the payload, unless validation already
            // found errors in this rule.
            if (!hasPayloadPredicate && !anyValidationErrors)
            {
                // A warning and not an error: the rule is still produced, and the message says it
                // runs on every matching publish.
                EmitRuleWarning("LOT4009",
                    "PublishPayload rule '" + rule.Name + "' never reads the payload (no PAYLOAD IS " +
                    "<Model> or GET JSON … IN PAYLOAD). It still runs on every matching publish; " +
                    "a FOR Publish rule is the right tool for a condition on USER or CLIENTID only.");
            }
        }
    }
}
