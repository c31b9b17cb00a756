/*
 * Parses the JSON-member, JSON-delete, inline object-literal, transformation-chain and publish
 * parts of the LOT language by walking `_tokens` through `_position`, `CurrentToken`,
 * `ConsumeToken` and `ExpectToken`. A source from ParseJsonSourcePrimary is extended either by the
 * `.JSON` path loop or by the short-form path loop. Each loop adds path segments with optional
 * `[n]` indices, then an optional `.KEYS`, `.KEYS.LENGTH` or `.HAS("k")` suffix, and finally an
 * optional `TO <type>` cast through TryAttachAsType. The `...At(pos)` helpers only look ahead
 * without consuming, so a branch is chosen before any token is taken. Short-form sources also
 * depend on `_actionLocals`, which DeclareLocal fills. Publish parsing splits into a topic form,
 * which parses a message, a transformation chain and retain/QoS flags, and a model form, which
 * parses field assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        /// <summary>
        /// .JSON source: PAYLOAD / RESULT keywords, bare identifier, {var}, or a parenthesised expression.
        /// </summary>
        private ASTNode ParseJsonSourcePrimary()
        {
            // A PAYLOAD keyword becomes a PayloadExpression whose Topic is left null, so the node
            // carries no topic of its own.
            if (CurrentToken?.Type == TokenType.PAYLOAD)
            {
                ConsumeToken();
                return new PayloadExpression { Topic = null };
            }

            if (CurrentToken?.Type == TokenType.RESULT)
            {
                ConsumeToken();
                // RESULT is turned into an ordinary variable reference named "RESULT", so later
                // stages resolve it like any other variable.
                return new VariableExpression { Name = "RESULT" };
            }

            if (CurrentToken?.Type == TokenType.LEFT_CURLY_BRACKET)
            {
                ConsumeToken();
                // Runs before the IDENTIFIER check, so ExpectToken sees the token as it stands
                // after normalising; `{name}` needs exactly one identifier between the braces.
                NormalizeBracedVariableName();
                ExpectToken(TokenType.IDENTIFIER);
                var variableName = CurrentToken!.Value;
                ConsumeToken();
                ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
                ConsumeToken();
                return new VariableExpression { Name = variableName };
            }

            if (CurrentToken?.Type == TokenType.IDENTIFIER)
            {
                var name = CurrentToken.Value;
                ConsumeToken();
                // Bare identifiers spelled PAYLOAD or RESULT in any case map to the same nodes as
                // the keywords. For example, `payload` gives a PayloadExpression, while any other
                // name becomes a plain variable reference.
                if (name.Equals("PAYLOAD", StringComparison.OrdinalIgnoreCase))
                    return new PayloadExpression { Topic = null };
                if (name.Equals("RESULT", StringComparison.OrdinalIgnoreCase))
                    return new VariableExpression { Name = "RESULT" };
                return new VariableExpression { Name = name };
            }

            if (CurrentToken?.Type == TokenType.LEFT_PAREN)
            {
                ConsumeToken();
                // The parentheses are not kept in the tree; the inner expression node is returned
                // as the source itself.
                var inner = ParseExpression();
                ExpectToken(TokenType.RIGHT_PAREN);
                ConsumeToken();
                return inner;
            }

            // Any other token fails here. At end of input the token type interpolates as empty
            // text.
            throw Syntax($"Expected JSON source (variable, {{variable}}, PAYLOAD, RESULT, or parenthesised expression), got {CurrentToken?.Type}");
        }

        private JsonMemberExpression FinishJsonMemberExpression(ASTNode source, bool requirePath)
        {
            // The caller leaves the parser on the dot that precedes JSON, so `src.JSON` must be
            // present before any path is read.
            ExpectToken(TokenType.DOT);
            ConsumeToken();
            // IsJsonMemberKeywordAt already accepts a JSON_KEY token or an identifier spelled JSON
            // in any case, so ExpectToken runs only when neither matches.
            if (!IsJsonMemberKeywordAt(_position))
                ExpectToken(TokenType.JSON_KEY);
            ConsumeToken();

            var member = new JsonMemberExpression { Source = source };
            // A `.KEYS` directly after `.JSON` applies to the whole document; the two ConsumeToken
            // calls drop the dot and KEYS. KEYS must be exact upper case, because IsKeysKeywordAt
            // compares ordinally.
            if (CurrentToken?.Type == TokenType.DOT &&
                IsKeysKeywordAt(_position + 1))
            {
                ConsumeToken();
                ConsumeToken();
                member.KeysKind = JsonMemberExpression.JsonKeysKind.Keys;
                member.Acumulator.Type = ExpressionVarHolder.KeywordType.ARRAY;
                // LENGTH may arrive as a LENGTH token or an identifier, but its text must be
                // exactly "LENGTH". For example, `x.JSON.KEYS.LENGTH` yields KeysLength with type
                // INT instead of Keys with type ARRAY.
                if (CurrentToken?.Type == TokenType.DOT &&
                    _position + 1 < _tokens!.Count &&
                    (_tokens[_position + 1].Type == TokenType.LENGTH || _tokens[_position + 1].Type == TokenType.IDENTIFIER) &&
                    string.Equals(_tokens[_position + 1].Value, "LENGTH", StringComparison.Ordinal))
                {
                    ConsumeToken();
                    ConsumeToken();
                    member.KeysKind = JsonMemberExpression.JsonKeysKind.KeysLength;
                    member.Acumulator.Type = ExpressionVarHolder.KeywordType.INT;
                }
                // KEYS ends the member: no path segments may follow, only an optional type cast.
                return TryAttachAsType(member);
            }

            // HAS is treated as a key test only when a left parenthesis sits two tokens ahead; the
            // argument must be a quoted string, and the result type is BOOL.
            if (CurrentToken?.Type == TokenType.DOT &&
                IsHasKeywordAt(_position + 1) &&
                _position + 2 < _tokens!.Count &&
                _tokens[_position + 2].Type == TokenType.LEFT_PAREN)
            {
                ConsumeToken();
                ConsumeToken();
                ExpectToken(TokenType.LEFT_PAREN);
                ConsumeToken();
                ExpectToken(TokenType.STRING);
                member.HasKey = UnescapeLotQuotedKey(CurrentToken!.Value);
                ConsumeToken();
                ExpectToken(TokenType.RIGHT_PAREN);
                ConsumeToken();
                member.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                return TryAttachAsType(member);
            }

            // With no dot after `.JSON`, the member has an empty path and refers to the whole
            // source. That is allowed only when the caller does not require a path.
            if (CurrentToken?.Type != TokenType.DOT)
            {
                if (requirePath) throw Syntax("Expected .JSON path segment after .JSON");
                return TryAttachAsType(member);
            }

            // Each pass looks one token past the dot to decide. KEYS and HAS end the member as a
            // suffix, a DELETE may stop the loop with the dot still unconsumed, and anything else
            // is parsed as a path segment.
            while (CurrentToken?.Type == TokenType.DOT)
            {
                if (IsKeysKeywordAt(_position + 1))
                {
                    ConsumeToken();
                    ConsumeToken();
                    member.KeysKind = JsonMemberExpression.JsonKeysKind.Keys;
                    member.Acumulator.Type = ExpressionVarHolder.KeywordType.ARRAY;
                    if (CurrentToken?.Type == TokenType.DOT &&
                        _position + 1 < _tokens!.Count &&
                        (_tokens[_position + 1].Type == TokenType.LENGTH || _tokens[_position + 1].Type == TokenType.IDENTIFIER) &&
                        string.Equals(_tokens![_position + 1].Value, "LENGTH", StringComparison.Ordinal))
                    {
                        ConsumeToken();
                        ConsumeToken();
                        member.KeysKind = JsonMemberExpression.JsonKeysKind.KeysLength;
                        member.Acumulator.Type = ExpressionVarHolder.KeywordType.INT;
                    }
                    break;
                }
                if (IsHasKeywordAt(_position + 1) &&
                    _position + 2 < _tokens!.Count &&
                    _tokens[_position + 2].Type == TokenType.LEFT_PAREN)
                {
                    ConsumeToken();
                    ConsumeToken();
                    ExpectToken(TokenType.LEFT_PAREN);
                    ConsumeToken();
                    ExpectToken(TokenType.STRING);
                    member.HasKey = UnescapeLotQuotedKey(CurrentToken!.Value);
                    ConsumeToken();
                    ExpectToken(TokenType.RIGHT_PAREN);
                    ConsumeToken();
                    member.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    break;
                }
                // `.DELETE` is a key named DELETE only when TO, `=` or another dot follows it.
                // Otherwise the loop stops before the dot, so ParseJsonDeleteStatement can consume
                // `.DELETE`. For example, `x.JSON.a.DELETE` ends with path [a].
                if (IsDeleteKeywordAt(_position + 1))
                {
                    var p = _position + 2;
                    bool deleteIsKey = p < _tokens!.Count &&
                                       (_tokens[p].Type == TokenType.TO ||
                                        _tokens[p].Type == TokenType.EQUALS ||
                                        _tokens[p].Type == TokenType.DOT);
                    if (!deleteIsKey)
                        break;
                }
                ConsumeToken();
                member.Path.Add(ParseJsonPathSegment());
            }

            // This check can fire when the loop stops at a DELETE before any segment is read. For
            // example, `x.JSON.DELETE` with requirePath true throws here.
            if (requirePath && member.Path.Count == 0 && member.HasKey == null && member.KeysKind == JsonMemberExpression.JsonKeysKind.None)
                throw Syntax("Expected at least one .JSON path segment");

            return TryAttachAsType(member);
        }

        private JsonMemberExpression TryAttachAsType(JsonMemberExpression expr)
        {
            // TO is consumed only when a type keyword follows it, so a TO that introduces a value
            // or anything else is left for the caller.
            if (CurrentToken?.Type == TokenType.TO && PeekToken() != null && IsSetterAsTypeKeywordToken(PeekToken()!.Type))
            {
                ConsumeToken();
                if (!TryParseSetterAsTypeKeyword(out var scalarType))
                    throw Syntax($"Expected type name after AS on .JSON. member, got {CurrentToken?.Type}");
                // The cast overrides any type set earlier, so `.KEYS TO STRING` ends up typed
                // STRING rather than ARRAY.
                expr.SpecificType = scalarType;
                expr.Acumulator.Type = scalarType;
            }

            return expr;
        }

        private JsonPathSegment ParseJsonPathSegment()
        {
            var proc = new JsonPathSegment();

            // A quoted key is unescaped and flagged IsQuoted. A bare key keeps the raw token text.
            if (CurrentToken?.Type == TokenType.STRING)
            {
                proc.Key = UnescapeLotQuotedKey(CurrentToken.Value);
                proc.IsQuoted = true;
                ConsumeToken();
            }
            else if (CurrentToken != null && IsBareJsonPathKeyToken(CurrentToken))
            {
                proc.Key = CurrentToken.Value;
                ConsumeToken();
            }
            else
                ExpectToken(TokenType.IDENTIFIER, TokenType.STRING);

            // Zero or more `[n]` suffixes follow the key. For example, `items[0][2]` gives Key
            // "items" with Indices [0, 2].
            while (CurrentToken?.Type == TokenType.LEFT_SQUARE_BRACKET)
            {
                ConsumeToken();
                // A minus sign after `[` is rejected up front with a message specific to negative
                // indices.
                if (CurrentToken?.Type == TokenType.MINUS)
                    throw Syntax("Negative JSON array index is a parse error; indices must be non-negative integers.");
                ExpectToken(TokenType.NUMBER);
                var indexToken = CurrentToken!.Value;
                ConsumeToken();
                // A NUMBER token such as "1.5" contains a dot and is rejected as a non-integer
                // index.
                if (indexToken.IndexOf('.') >= 0)
                    throw Syntax($"Non-integer JSON array index '{indexToken}' is a parse error; indices must be non-negative integers.");
                // NumberStyles.None allows digits only, with no sign, whitespace or separators. A
                // value above int.MaxValue, such as "3000000000", fails TryParse and is reported
                // as invalid.
                if (!int.TryParse(indexToken, NumberStyles.None, CultureInfo.InvariantCulture, out var idx) || idx < 0)
                    throw Syntax($"Invalid JSON array index '{indexToken}'; indices must be non-negative integers.");
                ExpectToken(TokenType.RIGHT_SQUARE_BRACKET);
                ConsumeToken();
                proc.Indices.Add(idx);
            }

            return proc;
        }

        /// <summary>
        /// Identifier-shaped tokens (letters, digits, underscore) are accepted as bare
        /// JSON-path keys even when the lexer tags them as a reserved keyword
        /// (TOPIC, ...). Structural punctuation tokens / string literals / numbers are not.
        /// </summary>
        private static bool IsBareJsonPathKeyToken(Token t)
        {
            // An IDENTIFIER token is accepted whatever its text; other token types must also have
            // identifier-shaped text.
            if (t.Type == TokenType.IDENTIFIER)
                return true;
            // A keyword token such as TOPIC with text "TOPIC" passes this check and is then
            // accepted by the switch below, because only punctuation, operator, layout and literal
            // token types are excluded.
            if (string.IsNullOrEmpty(t.Value) || !IsIdentifierShapedKey(t.Value))
                return false;
            return t.Type switch
            {
                TokenType.WHITESPACE or
                TokenType.INDENT or
                TokenType.DEDENT or
                TokenType.COLON or
                TokenType.EQUALS or
                TokenType.GREATER_THAN_OR_EQUAL or
                TokenType.LOWER_THAN_OR_EQUAL or
                TokenType.EQUALS_EQUALS or
                TokenType.NOT_EQUALS or
                TokenType.GREATER_THAN or
                TokenType.LOWER_THAN or
                TokenType.STRING or
                TokenType.NUMBER or
                TokenType.COMMA or
                TokenType.PLUS or
                TokenType.MINUS or
                TokenType.MULTIPLY or
                TokenType.DIVIDE or
                TokenType.LEFT_PAREN or
                TokenType.RIGHT_PAREN or
                TokenType.LEFT_SQUARE_BRACKET or
                TokenType.RIGHT_SQUARE_BRACKET or
                TokenType.LEFT_CURLY_BRACKET or
                TokenType.RIGHT_CURLY_BRACKET or
                TokenType.DOT or
                TokenType.PERCENTAGE => false,
                _ => true
            };
        }

        /// <summary>
        /// char.IsLetter and char.IsLetterOrDigit are Unicode-aware, so non-ASCII letters are
        /// allowed. For example, "_a1" passes, while "1a" and "a-b" fail.
        /// </summary>
        private static bool IsIdentifierShapedKey(string value)
        {
            if (value.Length == 0)
                return false;
            if (!char.IsLetter(value[0]) && value[0] != '_')
                return false;
            for (var i = 1; i < value.Length; i++)
            {
                var c = value[i];
                if (!char.IsLetterOrDigit(c) && c != '_')
                    return false;
            }
            return true;
        }

        private bool IsJsonMemberKeywordAt(int pos)
        {
            // Past the end of the token list this returns false instead of indexing out of range;
            // the other `...At` helpers guard the same way.
            return pos < _tokens!.Count
                && (_tokens[pos].Type == TokenType.JSON_KEY
                    || (_tokens[pos].Type == TokenType.IDENTIFIER && _tokens[pos].Value.Equals("JSON", StringComparison.OrdinalIgnoreCase)));
        }

        private bool IsHasKeywordAt(int pos)
        {
            // A CONTAINS token counts as HAS here, as does an identifier spelled HAS in any case.
            return pos < _tokens!.Count
                && (_tokens[pos].Type == TokenType.CONTAINS
                    || (_tokens[pos].Type == TokenType.IDENTIFIER && _tokens[pos].Value.Equals("HAS", StringComparison.OrdinalIgnoreCase)));
        }

        private bool IsDeleteKeywordAt(int pos)
        {
            return pos < _tokens!.Count
                && (_tokens[pos].Type == TokenType.DELETE
                    || (_tokens[pos].Type == TokenType.IDENTIFIER && _tokens[pos].Value.Equals("DELETE", StringComparison.OrdinalIgnoreCase)));
        }

        private bool IsKeysKeywordAt(int pos)
        {
            // Only an IDENTIFIER spelled exactly "KEYS" matches, so `.keys` in lower case stays an
            // ordinary path key.
            return pos < _tokens!.Count
                && (_tokens[pos].Type == TokenType.IDENTIFIER
                    && _tokens[pos].Value.Equals("KEYS", StringComparison.Ordinal));
        }

        private void DeclareLocal(string? name)
        {
            // Surrounding double quotes are stripped, so `"name"` and `name` register the same
            // local; null and empty names are ignored.
            if (!string.IsNullOrEmpty(name)) _actionLocals.Add(name.Trim('"'));
        }

        /// <summary>
        /// Unlike IsHasKeywordAt, this checks only the text, which must be exactly "HAS", on a
        /// token of any type. The short form therefore treats `has` in lower case as a key.
        /// </summary>
        private bool IsHasWordAt(int pos)
            => pos < _tokens!.Count && string.Equals(_tokens[pos].Value, "HAS", StringComparison.Ordinal);

        /// <summary>
        /// PAYLOAD and RESULT match only in upper case here. Any other head must already have been
        /// registered through DeclareLocal.
        /// </summary>
        private bool IsShortMemberHead(string name)
            => name.Equals("PAYLOAD", StringComparison.Ordinal)
               || name.Equals("RESULT", StringComparison.Ordinal)
               || _actionLocals.Contains(name);

        private static bool IsReservedMemberMethodToken(Token t)
        {
            var v = t.Value;
            // Quoted strings are never reserved, because a quoted member name is always a key.
            if (string.IsNullOrEmpty(v) || t.Type == TokenType.STRING) return false;
            // Reserved words are all upper-case; lower / mixed case stays a plain identifier.
            if (!v.Equals(v.ToUpperInvariant(), StringComparison.Ordinal)) return false;
            if (t.Type == TokenType.IDENTIFIER)
            {
                return v == "JSON" || v == "KEYS" || v == "HAS" || v == "LENGTH" || v == "DELETE" || v == "TO"
                       || StringMethodNames.Contains(v) || MathMethodNames.Contains(v)
                       || ArrayOnlyMethodNames.Contains(v) || DatetimeMethodNames.Contains(v)
                       || ConnectorStatusFieldNames.Contains(v);
            }
            // A non-identifier token with an all-upper-case spelling counts as reserved. For
            // example, `.TIMESTAMP` is not taken as a short-form path step.
            return true; // keyword-typed tokens with an upper-case spelling (TIMESTAMP, ...)
        }

        private bool IsShortMemberStepAt(int pos)
        {
            // A short step needs a dot at pos and at least one token after it.
            if (pos + 1 >= _tokens!.Count || _tokens[pos].Type != TokenType.DOT) return false;
            var t = _tokens[pos + 1];
            if (t.Type == TokenType.STRING) return true;
            if (IsKeysKeywordAt(pos + 1)) return true;
            if (IsHasWordAt(pos + 1) && pos + 2 < _tokens.Count && _tokens[pos + 2].Type == TokenType.LEFT_PAREN) return true;
            // A bare key counts as a step unless it is a reserved word. For example, `report.unit`
            // steps into "unit", while `report.LENGTH` or `report.TRIM` does not, which leaves
            // them for method parsing.
            return IsBareJsonPathKeyToken(t) && !IsReservedMemberMethodToken(t);
        }

        private bool LooksLikeShortMemberSourceAt(int pos, out int afterSource)
        {
            // afterSource is set before the checks and may already point past the head even when
            // the method returns false.
            afterSource = pos;
            if (pos >= _tokens!.Count) return false;
            var t = _tokens[pos];
            if (t.Type == TokenType.LEFT_CURLY_BRACKET)
            {
                // The braced form must be exactly `{`, one identifier, `}`, three tokens in all,
                // so afterSource becomes pos + 3.
                if (pos + 2 >= _tokens.Count || _tokens[pos + 1].Type != TokenType.IDENTIFIER
                    || _tokens[pos + 2].Type != TokenType.RIGHT_CURLY_BRACKET)
                    return false;
                afterSource = pos + 3;
            }
            else if (t.Type is TokenType.PAYLOAD or TokenType.RESULT
                     || (t.Type == TokenType.IDENTIFIER && IsShortMemberHead(t.Value)))
            {
                afterSource = pos + 1;
            }
            else
                return false;
            // The source must be followed by a short step whose key is not JSON, so
            // `PAYLOAD.JSON...` is left for the `.JSON` form.
            return IsShortMemberStepAt(afterSource)
                   && !IsJsonMemberKeywordAt(afterSource + 1);
        }

        /// <summary>
        /// Member path after a short-form JSON statement source (PAYLOAD, RESULT, locals):
        /// any number of dot steps with optional indices (connector.channels[1].name), then
        /// optional trailing .KEYS / .HAS("k"). Differs from the .JSON-form path loop: no
        /// nested .JSON and no DELETE-after-dot.
        /// </summary>
        private JsonMemberExpression FinishShortMemberExpression(ASTNode source, bool requirePath)
        {
            var member = new JsonMemberExpression { Source = source, IsShortForm = true };
            while (CurrentToken?.Type == TokenType.DOT)
            {
                if (IsKeysKeywordAt(_position + 1))
                {
                    ConsumeToken();
                    ConsumeToken();
                    member.KeysKind = JsonMemberExpression.JsonKeysKind.Keys;
                    member.Acumulator.Type = ExpressionVarHolder.KeywordType.ARRAY;
                    // Here LENGTH is matched on its text alone, whatever the token type.
                    if (CurrentToken?.Type == TokenType.DOT && _position + 1 < _tokens!.Count
                        && string.Equals(_tokens[_position + 1].Value, "LENGTH", StringComparison.Ordinal))
                    {
                        ConsumeToken();
                        ConsumeToken();
                        member.KeysKind = JsonMemberExpression.JsonKeysKind.KeysLength;
                        member.Acumulator.Type = ExpressionVarHolder.KeywordType.INT;
                    }
                    break;
                }
                if (IsHasWordAt(_position + 1) && _position + 2 < _tokens!.Count
                    && _tokens[_position + 2].Type == TokenType.LEFT_PAREN)
                {
                    ConsumeToken();
                    ConsumeToken();
                    ExpectToken(TokenType.LEFT_PAREN);
                    ConsumeToken();
                    ExpectToken(TokenType.STRING);
                    member.HasKey = UnescapeLotQuotedKey(CurrentToken!.Value);
                    ConsumeToken();
                    ExpectToken(TokenType.RIGHT_PAREN);
                    ConsumeToken();
                    member.Acumulator.Type = ExpressionVarHolder.KeywordType.BOOL;
                    break;
                }
                // The loop stops at the first dot that is not a short step and leaves that dot
                // unconsumed. For example, `report.unit.TRIM` ends with path [unit] and the parser
                // sitting on `.TRIM`.
                if (!IsShortMemberStepAt(_position)) break;
                ConsumeToken();
                member.Path.Add(ParseJsonPathSegment());
            }
            // Only Path is counted, so with requirePath true, `report.KEYS` or `report.HAS("k")`
            // with no segment before the suffix still throws.
            if (requirePath && member.Path.Count == 0)
                throw Syntax("Expected a member after '.' (for example report.unit)");
            return TryAttachAsType(member);
        }

        private JsonDeleteStatement ParseShortDeleteStatement()
        {
            ConsumeToken(); // DELETE
            // The source comes from ParseJsonSourcePrimary, so braced variables, bare names and
            // parenthesised expressions are all accepted before the member path.
            var member = FinishShortMemberExpression(ParseJsonSourcePrimary(), true);
            RejectPayloadOrResultMutation(member, "DELETE");
            // A KEYS or HAS suffix gives a computed value rather than a location, so it cannot be
            // a DELETE target.
            if (member.HasKey != null || member.KeysKind != JsonMemberExpression.JsonKeysKind.None)
                throw Syntax("DELETE takes a member: DELETE report.key");
            return new JsonDeleteStatement { Target = member };
        }

        private JsonDeleteStatement ParseJsonDeleteStatement()
        {
            // The path loop in FinishJsonMemberExpression stops before a `.DELETE` that is not
            // followed by TO, `=` or a dot, which leaves `.DELETE` here for the checks below to
            // consume.
            var expr = ParseJsonMemberExpression(requirePath: true);
            RejectPayloadOrResultMutation(expr, "DELETE");
            if (expr.HasKey != null)
                throw Syntax("HAS cannot be combined with .DELETE.");
            if (expr.KeysKind != JsonMemberExpression.JsonKeysKind.None)
                throw Syntax("KEYS cannot be combined with .DELETE.");
            ExpectToken(TokenType.DOT);
            ConsumeToken();
            // DELETE is accepted either as the DELETE token or as an identifier spelled DELETE in
            // any case.
            if (!IsDeleteKeywordAt(_position))
                ExpectToken(TokenType.DELETE);
            ConsumeToken();
            return new JsonDeleteStatement { Target = expr };
        }

        private JsonObjectLiteralExpression ParseInlineJsonObjectLiteral()
        {
            ExpectToken(TokenType.LEFT_CURLY_BRACKET);
            ConsumeToken();
            var lit = new JsonObjectLiteralExpression();
            // `{}` returns an empty object literal at once, typed OBJECT.
            if (CurrentToken?.Type == TokenType.RIGHT_CURLY_BRACKET)
            {
                ConsumeToken();
                lit.Acumulator.Type = ExpressionVarHolder.KeywordType.OBJECT;
                return lit;
            }

            while (true)
            {
                string key;
                if (CurrentToken?.Type == TokenType.STRING)
                {
                    // String keys are only stripped of quotes, not unescaped as in
                    // UnescapeLotQuotedKey, so escape sequences stay as written.
                    key = CurrentToken!.Value.Trim('"');
                    ConsumeToken();
                }
                else if (CurrentToken?.Type == TokenType.IDENTIFIER)
                {
                    key = CurrentToken!.Value;
                    ConsumeToken();
                }
                else
                {
                    ExpectToken(TokenType.STRING, TokenType.IDENTIFIER);
                    key = string.Empty;
                }

                ExpectToken(TokenType.COLON);
                ConsumeToken();
                var valueNode = ParseJsonLiteralValue();
                // Fields are kept in the order they appear in the source.
                lit.Fields.Add((key, valueNode));
                // Entries are separated by commas. After a comma another key is required, so a
                // trailing comma, as in `{a: 1,}`, fails at the key check.
                if (CurrentToken?.Type != TokenType.COMMA)
                    break;
                ConsumeToken();
            }

            ExpectToken(TokenType.RIGHT_CURLY_BRACKET);
            ConsumeToken();
            lit.Acumulator.Type = ExpressionVarHolder.KeywordType.OBJECT;
            return lit;
        }

        private ASTNode ParseJsonLiteralValue()
        {
            // A nested `{` recurses into another object literal.
            if (CurrentToken?.Type == TokenType.LEFT_CURLY_BRACKET)
                return ParseInlineJsonObjectLiteral();
            // STRING, NUMBER, TRUE, FALSE and NULL tokens are wrapped directly as literals, and
            // isNull marks the NULL case.
            if (CurrentToken?.Type is TokenType.STRING or TokenType.NUMBER
                || CurrentToken?.Type is TokenType.TRUE or TokenType.FALSE || CurrentToken?.Type == TokenType.NULL)
            {
                var tok = CurrentToken!;
                ConsumeToken();
                return new LiteralExpression
                {
                    Value = tok,
                    isNull = tok.Type == TokenType.NULL
                };
            }

            if (CurrentToken?.Type == TokenType.LEFT_SQUARE_BRACKET)
                return ParseArrayDefinition();

            // Anything else, such as a variable or an arithmetic expression, is parsed as a full
            // expression.
            return ParseExpression();
        }

        /// <summary>
        /// This set matches the cases that TryParseSetterAsTypeKeyword handles, so the lookahead in
        /// TryAttachAsType agrees with what can actually be parsed.
        /// </summary>
        private static bool IsSetterAsTypeKeywordToken(TokenType t) => t is
            TokenType.TIMESTAMP or TokenType.BYTES or
            TokenType.INT_TYPE or TokenType.BOOL_TYPE or TokenType.DOUBLE_TYPE or TokenType.FLOAT_TYPE or TokenType.STRING_TYPE or
            TokenType.ARRAY_TYPE or TokenType.OBJECT_TYPE;

        /// <summary>
        /// Lot JSON object keys are double-quoted LOT strings with <c>\\</c> and <c>\"</c> escapes
        /// (same rules as double-quoted LOT string literals).
        /// </summary>
        private static string UnescapeLotQuotedKey(string token)
        {
            // One pair of enclosing quotes is removed. Otherwise all leading and trailing quote
            // characters are trimmed.
            var body = token;
            if (body.Length >= 2 && body[0] == '"' && body[^1] == '"')
                body = body[1..^1];
            else
                body = body.Trim('"');

            var sb = new System.Text.StringBuilder(body.Length);
            for (var i = 0; i < body.Length; i++)
            {
                // A backslash that is the last character has nothing to escape and is copied
                // through as is.
                if (body[i] == '\\' && i + 1 < body.Length)
                {
                    var n = body[i + 1];
                    switch (n)
                    {
                        case '\\':
                            sb.Append('\\');
                            i++;
                            continue;
                        case '"':
                            sb.Append('"');
                            i++;
                            continue;
                        case 'n':
                            sb.Append('\n');
                            i++;
                            continue;
                        case 't':
                            sb.Append('\t');
                            i++;
                            continue;
                        case 'r':
                            sb.Append('\r');
                            i++;
                            continue;
                        default:
                            sb.Append('\\');
                            sb.Append(n);
                            i++;
                            continue;
                    }
                }

                sb.Append(body[i]);
            }

            return sb.ToString();
        }

        /// <returns><see langword="false"/> if <see cref="CurrentToken"/> is not a setter <c>AS</c> type keyword</returns>
        private bool TryParseSetterAsTypeKeyword(out ExpressionVarHolder.KeywordType type)
        {
            // type stays None whenever the method returns false, and a token is consumed only when
            // it returns true.
            type = ExpressionVarHolder.KeywordType.None;
            if (CurrentToken == null) return false;
            switch (CurrentToken.Type)
            {
                case TokenType.INT_TYPE:
                    ConsumeToken();
                    type = ExpressionVarHolder.KeywordType.INT;
                    return true;
                case TokenType.DOUBLE_TYPE:
                // FLOAT and DOUBLE both map to DOUBLE.
                case TokenType.FLOAT_TYPE:
                    ConsumeToken();
                    type = ExpressionVarHolder.KeywordType.DOUBLE;
                    return true;
                case TokenType.BOOL_TYPE:
                    ConsumeToken();
                    type = ExpressionVarHolder.KeywordType.BOOL;
                    return true;
                case TokenType.STRING_TYPE:
                    ConsumeToken();
                    type = ExpressionVarHolder.KeywordType.STRING;
                    return true;
                case TokenType.BYTES:
                    ConsumeToken();
                    type = ExpressionVarHolder.KeywordType.BYTES;
                    return true;
                case TokenType.OBJECT_TYPE:
                    ConsumeToken();
                    type = ExpressionVarHolder.KeywordType.OBJECT;
                    return true;
                case TokenType.ARRAY_TYPE:
                    ConsumeToken();
                    type = ExpressionVarHolder.KeywordType.ARRAY;
                    return true;
                case TokenType.TIMESTAMP:
                    // ExpectToken returns the TIMESTAMP token itself. The resulting type comes
                    // from MapTokenToExpressionType rather than a fixed value.
                    var timestampToken = ExpectToken(TokenType.TIMESTAMP);
                    ConsumeToken();
                    type = MapTokenToExpressionType(timestampToken, false);
                    return true;
                default:
                    return false;
            }
        }

        // Parses transformation chain steps after an optional primary expression.
        // AND THEN binds transformation steps (it is not parsed here as boolean AND).
        private (ASTNode? Expression, List<TransformationNode> Transformations) ParseTransformations(ASTNode? initialExpression)
        {
            ASTNode? currentExpression = initialExpression;
            var transformations = new List<TransformationNode>();

            // With no initial expression, one is parsed only if the current token can start an
            // expression. A chain that begins directly with FILTER and no expression keeps the
            // expression null.
            if (currentExpression == null)
            {
                // End of input is treated like a DEDENT, so no expression is started.
                var t = CurrentToken?.Type ?? TokenType.DEDENT;
                if (CanStartExpression(t))
                    currentExpression = ParseExpression();
            }

            while (CurrentToken != null)
            {
                TransformationNode transformation;
                switch (CurrentToken.Type)
                {
                    case TokenType.FILTER:
                        // Each step receives the current expression and returns the updated one
                        // through out, so later steps operate on the previous step's result.
                        transformation = ParseFilterTransformation(currentExpression, out currentExpression);
                        break;
                    case TokenType.TRIM:
                        transformation = ParseTrimTransformation(currentExpression, out currentExpression);
                        break;
                    case TokenType.REPLACE:
                        transformation = ParseReplaceTransformation(currentExpression, out currentExpression);
                        break;
                    case TokenType.SPLIT:
                        transformation = ParseSplitCsvTransformation(currentExpression, out currentExpression);
                        break;
                    // The first token that is not a transformation ends the chain without
                    // consuming it.
                    default:
                        return (currentExpression, transformations);
                }

                transformations.Add(transformation);

                // Steps are joined by AND_THEN. For example, `PAYLOAD TRIM AND THEN SPLIT ...`
                // gives two steps; without AND_THEN the chain ends after one step.
                if (CurrentToken != null && CurrentToken.Type == TokenType.AND_THEN)
                    ConsumeToken();
                else
                    break;
            }

            return (currentExpression, transformations);
        }

        // Publish statements (PUBLISH / OVERPUBLISH):
        //   PUBLISH|OVERPUBLISH TOPIC <expr> TO <message> <transformations> [AND <qos|retain flags>]
        //   PUBLISH|OVERPUBLISH MODEL <name> … TO …
        public PublishStatement ParsePublishStatement(bool toPublish)
        {
            // Consumes the PUBLISH or OVERPUBLISH keyword; toPublish is passed through unchanged
            // to both forms.
            ConsumeToken();
            if (CurrentToken!.Type == TokenType.MODEL)
                return ParsePublishWithModel(toPublish);
            return ParsePublishWithTopic(toPublish);
        }

        // Topic-form publish:
        //   PUBLISH|OVERPUBLISH TOPIC <expr> TO <message> <transformations> [AND <qos|retain flags>]
        //   'TO GET MODEL <...>' publishes the model read as the message.
        private PublishStatement ParsePublishWithTopic(bool toPublish)
        {
            ExpectToken(TokenType.TOPIC);
            ConsumeToken();

            // The topic may be any expression, which must be followed by TO.
            var topic = ParseExpression();
            ExpectToken(TokenType.TO);
            ConsumeToken();

            ASTNode? leftOperand = null;
            ASTNode message;
            List<TransformationNode> clonedTransformations = new();
            // GET is taken as a model read only when MODEL follows it. That branch attaches no
            // transformations.
            if (CurrentToken?.Type == TokenType.GET && _position + 1 < _tokens!.Count && _tokens[_position + 1].Type == TokenType.MODEL)
            {
                ConsumeToken();
                message = ParseGetModelExpression();
            }
            else
            {
                var parsed = ParseTransformations(leftOperand);
                message = parsed.Expression!;
                clonedTransformations = parsed.Transformations;
            }

            // A PAYLOAD typed BYTES cannot go through string transformations, so this combination
            // is rejected with a hint toward raw passthrough.
            if (clonedTransformations.Count > 0 && message is PayloadExpression payloadExprImplicit)
            {
                if (payloadExprImplicit.SpecificType == ExpressionVarHolder.KeywordType.BYTES)
                    throw Syntax("PAYLOAD AS BYTES cannot be combined with string transformations (FILTER, TRIM, REPLACE, SPLIT). Use PUBLISH TOPIC \"...\" WITH PAYLOAD AS BYTES for raw binary passthrough.");
            }

            var publish = new PublishStatement
            {
                Topic = topic,
                Message = message,
                toPublish = toPublish
            };

            // Transformations is assigned only when at least one step was parsed; otherwise the
            // property keeps its initial value.
            if (clonedTransformations.Count > 0)
                publish.Transformations = clonedTransformations;

            // Retain and QoS flags are read only when toPublish is true; otherwise any such tokens
            // are left for the caller.
            if (toPublish)
            {
                var (retain, qos) = ParsePublishTopicRetainAndQos();
                publish.Retain = retain;
                // QOS is set only when a QoS flag appeared; otherwise it keeps its default.
                if (qos.HasValue)
                    publish.QOS = qos.Value;
            }

            return publish;
        }

        // Consumes retain / QoS flags, each optionally preceded by AND or TO.
        private (bool Retain, int? Qos) ParsePublishTopicRetainAndQos()
        {
            var retain = false;
            int? qos = null;
            while (CurrentToken != null)
            {
                switch (CurrentToken.Type)
                {
                    // AND is not consumed here. The lookahead below consumes it only when a flag
                    // follows, and otherwise returns with AND still current.
                    case TokenType.AND:
                        break;
                    case TokenType.RETAIN:
                        ConsumeToken();
                        retain = true;
                        continue;
                    case TokenType.QOS0:
                        // Repeated QoS flags overwrite each other, so `QOS0 AND QOS2` ends with
                        // qos = 2.
                        ConsumeToken();
                        qos = 0;
                        continue;
                    case TokenType.QOS1:
                        ConsumeToken();
                        qos = 1;
                        continue;
                    case TokenType.QOS2:
                        ConsumeToken();
                        qos = 2;
                        continue;
                    // TO counts as a flag separator only when a RETAIN or QOS token follows it;
                    // any other TO ends the flag list.
                    case TokenType.TO
                        when _position + 1 < _tokens!.Count
                             && (_tokens[_position + 1].Type == TokenType.RETAIN
                                 || _tokens[_position + 1].Type == TokenType.QOS0
                                 || _tokens[_position + 1].Type == TokenType.QOS1
                                 || _tokens[_position + 1].Type == TokenType.QOS2):
                        break;
                    default:
                        return (retain, qos);
                }

                // For example, `AND RETAIN AND QOS1` gives retain = true and qos = 1, with each
                // AND consumed only after checking the token after it.
                if (_position + 1 >= _tokens!.Count) return (retain, qos);
                var next = _tokens[_position + 1].Type;
                if (next == TokenType.RETAIN || next == TokenType.QOS0 || next == TokenType.QOS1 ||
                    next == TokenType.QOS2)
                    ConsumeToken();
                else
                    return (retain, qos);
            }

            return (retain, qos);
        }

        // True when the tokens after TO open field assignments: an indented block, or 'field[.sub] = ...'.
        private bool PublishModelWithStartsAssignments()
        {
            // The current token is TO, so the peeked token is the first one after it.
            var n = PeekToken();
            if (n == null) return false;
            if (n.Type == TokenType.INDENT) return true;
            // 'field[.sub] = ...': the field path must be followed by '='
            var i = _position + 1;
            // Only IDENTIFIER segments are accepted here. For example, `TO temp.value = 3` counts
            // as assignments, while `TO "a/b" TO ...` is read as a destination topic.
            if (i >= _tokens!.Count || _tokens[i].Type != TokenType.IDENTIFIER) return false;
            ++i;
            while (i < _tokens.Count && _tokens[i].Type == TokenType.DOT)
            {
                ++i;
                if (i >= _tokens.Count || _tokens[i].Type != TokenType.IDENTIFIER) return false; // keep consuming field.subfield until the equals
                ++i;
            }

            return i < _tokens.Count && _tokens[i].Type == TokenType.EQUALS;
        }

        // Model-form publish:
        //   PUBLISH|OVERPUBLISH MODEL <name> [REPLACE] TO [<destTopic> TO] <field assignments>
        //   Field assignments are an indented block of <field> = <expr> lines,
        //   or inline <field> = <expr> / <field> TO <expr> items.
        private PublishStatement ParsePublishWithModel(bool toPublish)
        {
            // Consumes MODEL; the model name must be an identifier.
            ConsumeToken();

            var modelName = ExpectToken(TokenType.IDENTIFIER).Value;
            ConsumeToken();

            var publish = new PublishStatement
            {
                IsModelPublish = true,
                ModelName = modelName,
                toPublish = toPublish
            };

            // An optional REPLACE before TO sets Replace on the statement.
            if (CurrentToken != null && CurrentToken.Type == TokenType.REPLACE)
            {
                ConsumeToken();
                publish.Replace = true;
            }

            if (CurrentToken != null && CurrentToken.Type == TokenType.TO)
            {
                // When assignments start right after TO, no topic is given. Otherwise the
                // expression after TO is the destination topic, and a second TO must follow it.
                if (PublishModelWithStartsAssignments())
                    ConsumeToken();
                else
                {
                    ConsumeToken();
                    publish.Topic = ParseExpression();
                    ExpectToken(TokenType.TO);
                    ConsumeToken();
                }
            }
            else
            {
                // With no TO, ExpectToken reports that one is required.
                ExpectToken(TokenType.TO);
                ConsumeToken();
            }

            if (CurrentToken!.Type == TokenType.INDENT)
            {
                ConsumeToken();
                // In the indented form each IDENTIFIER starts an assignment and any other token is
                // skipped, until DEDENT or end of input.
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    if (CurrentToken.Type == TokenType.IDENTIFIER)
                        publish.FieldAssignments.Add(ParseModelFieldAssignment());
                    else
                    {
                        ConsumeToken();
                    }
                }

                if (CurrentToken?.Type == TokenType.DEDENT)
                    ConsumeToken();
            }
            else
            {
                // In the inline form each identifier is first scanned over dotted segments, which
                // may be identifiers or numbers, to check that `=` or TO follows. The first
                // identifier that fails this check ends the list and is left unconsumed.
                while (CurrentToken != null && CurrentToken.Type == TokenType.IDENTIFIER)
                {
                    var i = _position + 1;
                    var hasEqOrTo = false;
                    while (i < _tokens!.Count)
                    {
                        var pt = _tokens[i];
                        if (pt.Type == TokenType.DOT)
                        {
                            ++i;
                            // A dot followed by something other than an identifier or number stops
                            // the scan with hasEqOrTo still false, which ends the inline list.
                            if (i >= _tokens.Count || (_tokens[i].Type != TokenType.IDENTIFIER && _tokens[i].Type != TokenType.NUMBER)) break;
                            ++i;
                        }
                        else
                        {
                            if (pt.Type == TokenType.EQUALS || pt.Type == TokenType.TO) hasEqOrTo = true;

                            break;
                        }
                    }

                    if (!hasEqOrTo) break;
                    publish.FieldAssignments.Add(ParseModelFieldAssignment());
                }
            }

            return publish;
        }
    }
}
