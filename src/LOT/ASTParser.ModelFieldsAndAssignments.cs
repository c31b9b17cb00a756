/*
 * Parses field declarations inside a model block, the WITH/TO clauses and constraint atoms
 * attached to each field, and the SET statement, plus token lookahead helpers for JSON member
 * paths. ParseModelFields builds one ModelField per ADD/KEEP line and stores it in the container
 * under its path. It then reads an optional PROTO_TAG, a loop of TO-typed clause markers, an
 * optional AS trigger condition and an indented child block, recursing with a larger nestDepth.
 * ParseAssignment looks ahead to pick either a JSON lvalue target or a plain variable target
 * before consuming anything beyond SET. Every method shares the token stream (_tokens, _position,
 * CurrentToken). ExpectToken checks and returns the current token without advancing, so each
 * accepted token needs its own ConsumeToken.
 */
using System;
using System.Collections.Generic;
using static TalroTix.LOT.ModelProvider;
using TalroTix.Models;
using TalroTix.Services;
using TalroTix.Serialization;

namespace TalroTix.LOT
{
    public partial class ASTParser
    {
        // Pulls one `WITH CONSTRAINT <atom>` expression off the stream. Atoms are:
        //   MIN <literal> | MAX <literal> | BETWEEN <l> AND <h> | IN (<lit>, ...)
        //   | MATCHES <pattern> | LENGTH BETWEEN <lo> AND <hi>
        // Chaining between atoms is handled by ParseModelFieldConstraints.
        private FieldConstraint ParseOneModelFieldConstraint(ModelField field)
        {
            // Guards the dereferences of CurrentToken in every branch below; running out of tokens
            // right after WITH CONSTRAINT is reported here.
            if (CurrentToken == null)
                throw Syntax("Expected a constraint atom after WITH CONSTRAINT");

            // IN (v1, v2, ...)
            if (CurrentToken.Type == TokenType.TO
                && string.Equals(CurrentToken.Value, "IN", StringComparison.OrdinalIgnoreCase))
            {
                // IN reaches the parser as a TO-typed token whose text is IN, so the branch
                // matches on both type and text; other TO-typed tokens fall through to the later
                // checks.
                ConsumeToken();   // consume TO (IN)
                ExpectToken(TokenType.LEFT_PAREN); ConsumeToken();

                // An empty list is rejected before any value parsing, with the error pointing at
                // the closing parenthesis.
                if (CurrentToken?.Type == TokenType.RIGHT_PAREN)
                    throw Syntax($"Field '{field.Name}': WITH CONSTRAINT IN () requires at least one value.", CurrentToken, "LOT1001");

                // Values are kept as folded constant objects in source order, e.g. IN ("a", "b")
                // yields a two-item list.
                var values = new List<object>();
                while (true)
                {
                    var valExpr = ParsePrimaryExpression();
                    // Each list item must fold to a non-null constant; a fold that fails or gives
                    // null aborts the whole atom.
                    if (!TryFoldConstraintConstant(valExpr, out var v) || v == null)
                        throw Syntax("WITH CONSTRAINT IN (...) values must be constants", CurrentToken, "LOT1001");
                    values.Add(v);

                    // A comma continues the list; any other token ends it, and the closing
                    // parenthesis is then required.
                    if (CurrentToken?.Type == TokenType.COMMA) { ConsumeToken(); continue; }
                    break;
                }

                ExpectToken(TokenType.RIGHT_PAREN); ConsumeToken();
                return new FieldConstraint { Kind = FieldConstraintKind.In, InValues = values };
            }

            // MATCHES <string-pattern>
            if (CurrentToken.Type == TokenType.EQUALS_EQUALS
                && string.Equals(CurrentToken.Value, "MATCHES", StringComparison.OrdinalIgnoreCase))
            {
                // The type gate runs before MATCHES is consumed, so the error points at the
                // MATCHES token itself; STRING and TIME_STRING are the two accepted types.
                if (field.SpecificType.Type != ExpressionVarHolder.KeywordType.STRING
                    && field.SpecificType.Type != ExpressionVarHolder.KeywordType.TIME_STRING)
                {
                    throw Syntax("MATCHES constraint is only valid on STRING fields", CurrentToken, "LOT1001");
                }
                ConsumeToken();
                var patternTok = ExpectToken(TokenType.STRING);
                // Trim('"') strips every leading and trailing double quote. The pattern is stored
                // as text and is not compiled or checked here.
                var pattern = patternTok.Value.Trim('"');
                ConsumeToken();
                return new FieldConstraint { Kind = FieldConstraintKind.Matches, Pattern = pattern };
            }

            // LENGTH BETWEEN <lo> AND <hi>
            if (CurrentToken.Type == TokenType.LENGTH)
            {
                // Same STRING / TIME_STRING gate as MATCHES, checked while LENGTH is still the
                // current token.
                if (field.SpecificType.Type != ExpressionVarHolder.KeywordType.STRING
                    && field.SpecificType.Type != ExpressionVarHolder.KeywordType.TIME_STRING)
                {
                    throw Syntax("LENGTH BETWEEN constraint is only valid on STRING fields", CurrentToken, "LOT1001");
                }
                ConsumeToken();
                ExpectToken(TokenType.BETWEEN); ConsumeToken();

                // Each bound is a primary expression that must fold to a non-null constant. For
                // example, LENGTH BETWEEN 1 AND 10 gives Low = 1 and High = 10.
                var lowNode  = ParsePrimaryExpression();
                ExpectToken(TokenType.AND);       ConsumeToken();
                var highNode = ParsePrimaryExpression();

                if (!TryFoldConstraintConstant(lowNode,  out var lo) || lo == null
                    || !TryFoldConstraintConstant(highNode, out var hi) || hi == null)
                    throw Syntax("LENGTH BETWEEN bounds must be constants");

                return new FieldConstraint { Kind = FieldConstraintKind.LengthBetween, Low = lo, High = hi };
            }

            // BETWEEN <l> AND <h>
            if (CurrentToken.Type == TokenType.BETWEEN)
            {
                // Unlike MATCHES and LENGTH BETWEEN, plain BETWEEN has no field-type gate in this
                // method.
                ConsumeToken();
                var lowNode  = ParsePrimaryExpression();
                ExpectToken(TokenType.AND); ConsumeToken();
                var highNode = ParsePrimaryExpression();

                if (!TryFoldConstraintConstant(lowNode,  out var lo) || lo == null
                    || !TryFoldConstraintConstant(highNode, out var hi) || hi == null)
                    throw Syntax("BETWEEN bounds must be constants");

                return new FieldConstraint { Kind = FieldConstraintKind.Between, Low = lo, High = hi };
            }

            // MIN / MAX are lexed as IDENTIFIERs. Accept them case-insensitively.
            if (CurrentToken.Type == TokenType.IDENTIFIER)
            {
                // MIN fills only Low and MAX fills only High, so a consumer reads the single bound
                // from the side that matches the kind.
                var kw = CurrentToken.Value;
                if (string.Equals(kw, "MIN", StringComparison.OrdinalIgnoreCase))
                {
                    ConsumeToken();
                    var valExpr = ParsePrimaryExpression();
                    if (!TryFoldConstraintConstant(valExpr, out var v) || v == null)
                        throw Syntax("MIN bound must be a constant");
                    return new FieldConstraint { Kind = FieldConstraintKind.Min, Low = v };
                }
                if (string.Equals(kw, "MAX", StringComparison.OrdinalIgnoreCase))
                {
                    ConsumeToken();
                    var valExpr = ParsePrimaryExpression();
                    if (!TryFoldConstraintConstant(valExpr, out var v) || v == null)
                        throw Syntax("MAX bound must be a constant");
                    return new FieldConstraint { Kind = FieldConstraintKind.Max, High = v };
                }
            }

            // Reached for identifiers other than MIN/MAX and for any other token type; the message
            // lists the accepted atoms.
            throw Syntax(
                $"Expected constraint atom (MIN, MAX, BETWEEN, IN, MATCHES, LENGTH BETWEEN), found {CurrentToken.Type} '{CurrentToken.Value}'",
                CurrentToken, "LOT1001");
        }

        /// <summary>
        /// Reads field lines until DEDENT, STORE, FETCH or an ON that is directly followed by
        /// ERROR. An ON followed by anything else does not end the loop. nestDepth is 0 for a
        /// model's top level and grows by one per indented child block.
        /// </summary>
        private void ParseModelFields(IModelContainer container, int nestDepth = 0)
        {
            while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT &&
                   CurrentToken.Type != TokenType.STORE && CurrentToken.Type != TokenType.FETCH &&
                   !(CurrentToken.Type == TokenType.ON && PeekToken()?.Type == TokenType.ERROR))
            {
                // Only ADD or KEEP can start a field; both take the same path, and the keyword
                // itself is not recorded on the field.
                if (CurrentToken.Type == TokenType.ADD || CurrentToken.Type == TokenType.KEEP)
                {
                    string declaredModelName = "";
                    ConsumeToken(); // consume 'ADD' or 'KEEP'

                    // Starting state for an untyped field: type None, ProtoScalar Unspecified, no
                    // path, not type-scripted. Each declaration shape below overwrites part of it.
                    ExpressionVarHolder specificTypeKind = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.None, "");
                    ProtoScalar protoScalar = ProtoScalar.Unspecified;
                    string fieldPath = null;
                    bool isTypeScripted = false;

                    // Three declaration shapes follow: ADD MODEL Name "path", ADD <type or Name>
                    // "path", and ADD "path" with an optional IS <type>.
                    if (CurrentToken.Type == TokenType.MODEL)
                    {
                        ConsumeToken(); // consume 'MODEL' keyword
                        var modelNameToken = ExpectToken(TokenType.IDENTIFIER);
                        declaredModelName = modelNameToken.Value;
                        specificTypeKind.Type = ExpressionVarHolder.KeywordType.MODEL;
                        isTypeScripted = true;
                        ConsumeToken();
                        // The path may be a STRING or a NUMBER token; quotes are stripped, so
                        // "temp" becomes temp and a numeric path keeps its digits.
                        var pathToken = ExpectToken(TokenType.STRING, TokenType.NUMBER);
                        fieldPath = pathToken.Value.Trim('"');
                        ConsumeToken();
                    }
                    else if (IsTypeToken(CurrentToken) || CurrentToken.Type == TokenType.IDENTIFIER)
                    {
                        // A bare identifier in type position is taken as a model name, the same as
                        // the MODEL form without the keyword.
                        if (CurrentToken.Type == TokenType.IDENTIFIER)
                        {
                            var identifierValue = CurrentToken.Value;
                            declaredModelName = identifierValue;
                            specificTypeKind.Type = ExpressionVarHolder.KeywordType.MODEL;
                            ConsumeToken();
                            isTypeScripted = true;
                        }
                        else
                        {
                            // FLOAT_TYPE is the only type token that sets ProtoScalar; every other
                            // type leaves it Unspecified.
                            if (CurrentToken.Type == TokenType.FLOAT_TYPE) protoScalar = ProtoScalar.Float;
                            specificTypeKind.Type = MapTokenToExpressionType(CurrentToken);
                            ConsumeToken();
                            isTypeScripted = true;

                            // Allow model-name declaration after ARRAY
                            if (CurrentToken.Type == TokenType.IDENTIFIER &&
                                specificTypeKind.Type == ExpressionVarHolder.KeywordType.ARRAY)
                            {
                                var modelNameToken = ExpectToken(TokenType.IDENTIFIER);
                                declaredModelName = modelNameToken.Value;
                                specificTypeKind.Type = ExpressionVarHolder.KeywordType.MODELARRAY;
                                ConsumeToken();
                            }
                        }
                        var pathToken = ExpectToken(TokenType.STRING, TokenType.NUMBER);
                        fieldPath = pathToken.Value.Trim('"');
                        ConsumeToken();
                    }
                    else
                    {
                        var pathToken = ExpectToken(TokenType.STRING, TokenType.NUMBER);
                        fieldPath = pathToken.Value.Trim('"');
                        ConsumeToken();
                        // The path-first form takes IS as an EQUALS_EQUALS token, e.g. ADD "speed"
                        // IS NUMBER. Without IS the field stays untyped and not type-scripted.
                        if (CurrentToken?.Type == TokenType.EQUALS_EQUALS)
                        {
                            ConsumeToken();
                            // After IS, a type token is required; a model name is not accepted in
                            // this form.
                            if (!IsTypeToken(CurrentToken)) throw Syntax($"Expected a type after 'IS', but found {CurrentToken?.Type}");
                            isTypeScripted = true;
                            if (CurrentToken.Type == TokenType.FLOAT_TYPE) protoScalar = ProtoScalar.Float;
                            specificTypeKind.Type = MapTokenToExpressionType(CurrentToken);
                            ConsumeToken();
                        }
                    }

                    // The field is built before its clauses are read. Everything below mutates
                    // this object in place, and it inherits MqttClientID from its container.
                    var field = new ModelField
                    {
                        Name = fieldPath,
                        MqttClientID = container.MqttClientID,
                        SpecificType = specificTypeKind,
                        isTypeScripted = isTypeScripted,
                        ProtoScalar = protoScalar
                    };
                    // An empty declaredModelName means none was given, so DeclaredModelName is
                    // left at its default.
                    if (declaredModelName != "") field.DeclaredModelName = declaredModelName;

                    // The indexer assignment lets a repeated path replace the earlier entry
                    // instead of throwing.
                    container.Fields[fieldPath] = field;

                    // PROTO_TAG <n> — optional custom tag, overrides auto-counter that would
                    // otherwise assign 1-based declaration order. Bindings bound to models
                    // with stable .proto contracts need this so regenerated
                    // blueprints don't silently drift away from the schema they were cut against.
                    if (CurrentToken?.Type == TokenType.PROTO_TAG)
                    {
                        ConsumeToken();
                        var tagToken = ExpectToken(TokenType.NUMBER);
                        // The tag must parse as int and be at least 1; for example 0, -3 or 1.5
                        // are rejected, and 7 is stored.
                        if (!int.TryParse(tagToken.Value, out var tagNumber) || tagNumber < 1)
                        {
                            throw Syntax($"PROTO_TAG must be a positive integer, got '{tagToken.Value}'");
                        }
                        field.ProtoFieldNumber = tagNumber;
                        ConsumeToken();
                    }

                    // Loop over optional `WITH ...` / `TO ...` clauses. Each has its own
                    // "at most once" guard so a typo like `AS TRIGGER AS ...` is rejected, and
                    // so authors can still spell the clauses in natural order
                    // (value -> topic -> trigger) regardless of which keyword they reach for.
                    bool sawConstraint = false;
                    bool sawTopic      = false;
                    bool sawValue      = false;
                    bool sawTrigger    = false;

                    // Every clause marker arrives as a TO-typed token, and the loop ends at the
                    // first token of any other type. Each pass handles exactly one clause.
                    while (CurrentToken != null && CurrentToken.Type == TokenType.TO)
                    {
                        var toTok = CurrentToken;

                        // Disambiguation: `TO` can legitimately follow other segments
                        // (`TO <literal>`, `TO COLLECTION`, `TO TOPIC`). We only treat it as
                        // a clause marker when the second token matches a known clause keyword;
                        // otherwise we fall through to the per-clause dispatch which raises a
                        // normal syntax error if the author mis-spells something.
                        if (string.Equals(toTok.Value, "AS", StringComparison.OrdinalIgnoreCase)
                            && PeekToken()?.Type == TokenType.TRIGGER)
                        {
                            // AS TRIGGER needs a topic clause earlier in the loop, so WITH TOPIC
                            // "t" AS TRIGGER is accepted but AS TRIGGER WITH TOPIC "t" is not.
                            if (!sawTopic)
                                throw Syntax(
                                    $"Field '{field.Name}': AS TRIGGER needs WITH TOPIC (or WITH COLLECTION TO TOPIC) on the same field.",
                                    toTok, "LOT1001");
                            if (sawTrigger)
                                throw Syntax($"Field '{field.Name}': AS TRIGGER appears more than once.", toTok, "LOT1001");

                            // Both tokens are consumed before flags are set; continue skips the
                            // value/topic dispatch for this pass.
                            ConsumeToken(); // TO (AS)
                            ConsumeToken(); // TRIGGER
                            field.isUsedInTrigger = true;
                            sawTrigger = true;
                            continue;
                        }

                        // Consumes the WITH/TO marker; the token after it decides which clause
                        // this is.
                        ConsumeToken(); // TO (of WITH / TO)

                        // `WITH DEFAULT <expr>` is an explicit default value. This is sugar for
                        // the default path; `WITH <expr>` remains accepted and cannot be combined with it.
                        bool explicitDefaultHandled = false;
                        // DEFAULT only marks the clause as a value clause. The value itself is
                        // parsed by the switch below, where sawValue is set.
                        if (CurrentToken?.Type == TokenType.DEFAULT)
                        {
                            if (sawValue)
                                throw Syntax(
                                    $"Field '{field.Name}': only one value clause is allowed (WITH DEFAULT <value> and WITH <value> are the same clause).",
                                    CurrentToken, "LOT1001");

                            ConsumeToken(); // DEFAULT
                            // WITH DEFAULT followed by a topic binding or by end of input is
                            // rejected; toTok is the error location when no token remains.
                            if (CurrentToken == null
                                || CurrentToken.Type == TokenType.TOPIC
                                || CurrentToken.Type == TokenType.COLLECTION)
                            {
                                throw Syntax(
                                    $"Field '{field.Name}': WITH DEFAULT needs a value or expression.",
                                    CurrentToken ?? toTok, "LOT1001");
                            }
                            // Fall through into the normal value parser below.
                            explicitDefaultHandled = true;
                        }

                        // `CONSTRAINT` is matched as an IDENTIFIER because it is not a reserved
                        // lexer keyword; only treat it as a clause when the preceding `TO` was
                        // literal. Every other clause (`TOPIC`, `COLLECTION`, `IF`, etc.) is
                        // unambiguous by token type.
                        if (!explicitDefaultHandled
                            && CurrentToken?.Type == TokenType.IDENTIFIER
                            && string.Equals(CurrentToken.Value, "CONSTRAINT", StringComparison.OrdinalIgnoreCase))
                        {
                            if (sawConstraint)
                                throw Syntax(
                                    $"Field '{field.Name}': WITH CONSTRAINT appears more than once; chain atoms with AND.",
                                    CurrentToken, "LOT1001");
                            sawConstraint = true;

                            ConsumeToken(); // CONSTRAINT

                            // The depth check runs before the type check, so a nested field
                            // reports the nesting error even when it is also a container type.
                            if (nestDepth > 0)
                                throw Syntax(
                                    $"WITH CONSTRAINT is not allowed on nested field '{field.Name}' (children of OBJECT/MODEL); only top-level leaf scalars may use WITH CONSTRAINT.",
                                    CurrentToken, "LOT1001");

                            // Constraints are limited to scalar leaves; object, array and
                            // model-typed fields, and fields already flagged nested, are rejected.
                            if (field.IsNested
                                || field.SpecificType.Type == ExpressionVarHolder.KeywordType.OBJECT
                                || field.SpecificType.Type == ExpressionVarHolder.KeywordType.ARRAY
                                || field.SpecificType.Type == ExpressionVarHolder.KeywordType.MODEL
                                || field.SpecificType.Type == ExpressionVarHolder.KeywordType.MODELARRAY)
                            {
                                throw Syntax(
                                    $"WITH CONSTRAINT applies to leaf scalar fields only (field '{field.Name}').",
                                    CurrentToken, "LOT1001");
                            }

                            // Parsed atoms are appended to field.Constraints, which must already
                            // exist on a new ModelField.
                            var constraints = ParseModelFieldConstraints(field);
                            foreach (var c in constraints) field.Constraints.Add(c);
                            // A constraint clause sets neither sawTopic nor sawValue, so it can
                            // sit anywhere among the other clauses.
                            continue;
                        }

                        // Topic / value binding: exactly one of TOPIC / COLLECTION / IF / STRING /
                        // NUMBER / TRUE / FALSE / OBJECT. Repeated binding of the same kind is an error.
                        bool isTopicClause = CurrentToken.Type == TokenType.TOPIC
                                          || CurrentToken.Type == TokenType.COLLECTION;

                        // After WITH DEFAULT this cannot fire, because the DEFAULT path already
                        // rejected TOPIC and COLLECTION.
                        if (isTopicClause && sawTopic)
                            throw Syntax(
                                $"Field '{field.Name}': only one WITH TOPIC / WITH COLLECTION binding is allowed.",
                                CurrentToken, "LOT1001");
                        if (!isTopicClause && sawValue)
                            throw Syntax(
                                $"Field '{field.Name}': only one value clause is allowed (WITH DEFAULT <value> and WITH <value> are the same clause).",
                                CurrentToken, "LOT1001");

                        if (isTopicClause) sawTopic = true;
                        else sawValue = true;

                        switch (CurrentToken.Type)
                        {
                            case TokenType.COLLECTION:
                                ConsumeToken(); // consume 'COLLECTION'
                                // The collection form must read exactly COLLECTION TO TOPIC
                                // "<topic>"; each step is checked and consumed in turn.
                                ExpectToken(TokenType.TO);
                                ConsumeToken(); // consume 'TO'
                                ExpectToken(TokenType.TOPIC);
                                ConsumeToken(); // consume 'TOPIC'
                                var collectionTopicToken = ExpectToken(TokenType.STRING);
                                var collectionTopic = collectionTopicToken.Value.Trim('"');
                                field.MappedTopic = collectionTopic;
                                // IsCollection is what separates this binding from the plain TOPIC
                                // case, which sets MappedTopic and IsBinding the same way.
                                field.IsCollection = true;
                                field.IsBinding = true;
                                ConsumeToken();
                                // Inline trigger suffix: WITH COLLECTION TO TOPIC "t" TO TRIGGER.
                                // Lets collection bindings express the "write to topic AND fire handler"
                                // idiom in a single clause, replacing manual SAVE + PUBLISH wiring.
                                if (CurrentToken?.Type == TokenType.TO && PeekToken()?.Type == TokenType.TRIGGER)
                                {
                                    ConsumeToken(); // consume 'TO'
                                    ExpectToken(TokenType.TRIGGER);
                                    field.isUsedInTrigger = true;
                                    // Setting sawTrigger here makes a later AS TRIGGER clause on
                                    // the same field fail as a duplicate.
                                    sawTrigger = true;
                                    ConsumeToken();
                                }
                                // An undeclared field gets a fresh None type holder rather than a
                                // type inferred from the topic.
                                if (!field.isTypeScripted) field.SpecificType = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.None, "");
                                break;
                            case TokenType.TOPIC:
                                ConsumeToken(); // consume 'TOPIC'
                                var topicToken = ExpectToken(TokenType.STRING);
                                var topic = topicToken.Value.Trim('"');
                                field.MappedTopic = topic;
                                field.IsBinding = true;
                                ConsumeToken();
                                // Inline trigger suffix: WITH TOPIC "t" TO TRIGGER — same shape as
                                // the collection form so callers don't have to learn two surface forms.
                                if (CurrentToken?.Type == TokenType.TO && PeekToken()?.Type == TokenType.TRIGGER)
                                {
                                    ConsumeToken(); // consume 'TO'
                                    ExpectToken(TokenType.TRIGGER);
                                    field.isUsedInTrigger = true;
                                    sawTrigger = true;
                                    ConsumeToken();
                                }
                                if (!field.isTypeScripted) field.SpecificType = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.None, "");
                                break;
                            case TokenType.IF:
                                field.IsBinding = true;
                                // ParseIfStatement is called with false, and the conditional
                                // expression becomes the field value. Its type is inferred only
                                // when the field was not declared with a type.
                                field.Value = ParseIfStatement(false);
                                if (!field.isTypeScripted) field.SpecificType.Type = DetermineType(field.Value, container);
                                break;
                            // EMPTY and NULL are parsed as primary expressions and flagged as
                            // explicit defaults. Their type is not inferred, and IsBinding is not
                            // set.
                            case TokenType.EMPTY:
                                field.Value = ParsePrimaryExpression();
                                field.HasExplicitDefault = true;
                                break;
                            case TokenType.NULL:
                                field.Value = ParsePrimaryExpression();
                                field.HasExplicitDefault = true;
                                break;
                            case TokenType.VALUE:
                                ConsumeToken(); // consume 'VALUE'
                                // VALUE accepts only a string, number or boolean literal; anything
                                // else is a syntax error naming the found token type.
                                if (CurrentToken.Type == TokenType.STRING || CurrentToken.Type == TokenType.NUMBER || CurrentToken.Type == TokenType.TRUE || CurrentToken.Type == TokenType.FALSE)
                                {
                                    field.Value = ParsePrimaryExpression();
                                    // Type inference runs when no type is known or the field is
                                    // not type-scripted, so a declared type is kept.
                                    if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.None || !field.isTypeScripted) field.SpecificType.Type = DetermineType(field.Value, container);
                                }
                                else
                                {
                                    throw Syntax($"Expected a literal value after 'VALUE', but found {CurrentToken.Type}");
                                }
                                break;
                            // Structured field-level generators (TO RANDOM ..., TO TIMESTAMP ...)
                            // are parsed as a full expression and mark the field as a binding.
                            case TokenType.RANDOM:
                            case TokenType.TIMESTAMP:
                                // Generator clauses count as bindings like topics, but their value
                                // is a full expression, e.g. TO RANDOM ... or TO TIMESTAMP ....
                                field.IsBinding = true;
                                field.Value = ParseExpression();
                                if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.None || !field.isTypeScripted)
                                    field.SpecificType.Type = DetermineType(field.Value, container);
                                break;
                            default:
                                try
                                {
                                    // Any other token starts a general default expression, which
                                    // also sets HasExplicitDefault.
                                    field.Value = ParseExpression(); // Default value
                                    if (field.SpecificType.Type == ExpressionVarHolder.KeywordType.None || !field.isTypeScripted) field.SpecificType.Type = DetermineType(field.Value, container);
                                    field.HasExplicitDefault = true;

                                    // Record a constant default so docs and schema export can
                                    // render its value, not just a type.
                                    if (TryFoldConstraintConstant(field.Value, out var defaultVal))
                                    {
                                        field.DefaultConstant = defaultVal;
                                    }

                                    // Tolerate transformation-chain continuation when the *typed* parser
                                    // took the default's start as an identifier (e.g. `source REPLACE x with y`).
                                    if (CurrentToken != null &&
                                        (CurrentToken.Type == TokenType.REPLACE ||
                                         CurrentToken.Type == TokenType.FILTER ||
                                         CurrentToken.Type == TokenType.TRIM ||
                                         CurrentToken.Type == TokenType.SPLIT))
                                    {
                                        // ParseTransformations receives the parsed default as its
                                        // source and returns the rewritten value with its
                                        // transformation list.
                                        var (newValue, transformationsForAssign) = ParseTransformations(field.Value);
                                        field.Value = newValue;
                                        field.Transformations = transformationsForAssign;
                                    }
                                }
                                catch (Exception)
                                {
                                    // If the expression starts with an unknown identifier (like a variable in a transformation chain),
                                    // and it looks like a transformation follows, we treat it as the source (implicit first parameter).
                                    if (CurrentToken != null &&
                                        (CurrentToken.Type == TokenType.REPLACE ||
                                         CurrentToken.Type == TokenType.FILTER ||
                                         CurrentToken.Type == TokenType.TRIM ||
                                         CurrentToken.Type == TokenType.SPLIT))
                                    {
                                        // The failed source is replaced by an empty string
                                        // literal, and the field is forced to STRING before the
                                        // chain is parsed from the current transformation keyword.
                                        field.Value = new LiteralExpression { Value = new Token(TokenType.STRING, "\"\"") };
                                        field.SpecificType.Type = ExpressionVarHolder.KeywordType.STRING;
                                        var (newValue, transformationsForAssign) = ParseTransformations(field.Value);
                                        field.Value = newValue;
                                        field.Transformations = transformationsForAssign;
                                    }
                                    else
                                    {
                                        // A bare throw keeps the original exception and stack when
                                        // no transformation keyword follows.
                                        throw;
                                    }
                                }
                                break;
                        }
                    }

                    // This AS is its own AS token type, unlike the TO-typed AS of AS TRIGGER. The
                    // condition is stored as the expression's ToString text, not as the node.
                    if (CurrentToken.Type == TokenType.AS)
                    {
                        ConsumeToken(); // consume 'AS'
                        var arg = ParseExpression(); // Trigger Condition
                        field.isUsedInTrigger = true;
                        field.TriggerCondition = arg.ToString();
                    }

                    // Parse nested fields if indented
                    if (CurrentToken.Type == TokenType.INDENT)
                    {
                        // An INDENT after the clauses opens a child block; the field itself acts
                        // as the container for its children.
                        ConsumeToken(); // consume 'indent'

                        field.IsNested = true;
                        // Children inherit MqttClientID from this field through the ModelField
                        // initializer above.
                        ParseModelFields(field, nestDepth + 1); // Recurse depth-aware: a nested field
                                                                // carrying WITH CONSTRAINT is rejected.

                        ExpectToken(TokenType.DEDENT); ConsumeToken(); // consume 'dedent'
                    }
                }
                else
                {
                    // No token is consumed on this path; any line not starting with ADD or KEEP
                    // goes to ExpectToken.
                    ExpectToken(TokenType.ADD, TokenType.KEEP);
                }
            }
        }
        /// <summary>
        /// Parses a bracketed list into an ArrayExpression whose accumulator is typed ARRAY. The
        /// list ends at a closing bracket or at end of input, and the bracket is then required.
        /// </summary>
        private ASTNode ParseArrayDefinition()
        {
            ConsumeToken(); // Consume '['

            var items = new List<ASTNode>();
            while (CurrentToken != null && CurrentToken.Type != TokenType.RIGHT_SQUARE_BRACKET)
            {
                // TOPIC "t" inside a list becomes a TopicExpression with quotes stripped, instead
                // of going through the general expression parser.
                if (CurrentToken.Type == TokenType.TOPIC)
                {
                    ConsumeToken();
                    var topicLiteral = ExpectToken(TokenType.STRING).Value.Trim('"');
                    items.Add((ASTNode)new TopicExpression(topicLiteral));
                    ConsumeToken();
                }
                else
                {
                    items.Add(ParseExpression());
                }

                // Commas are optional separators, so [1 2] parses the same as [1, 2].
                if (CurrentToken?.Type == TokenType.COMMA)
                {
                    ConsumeToken();
                }
            }

            ExpectToken(TokenType.RIGHT_SQUARE_BRACKET);
            ConsumeToken();
            var array = new ArrayExpression { Items = items };
            array.Acumulator.Type = ExpressionVarHolder.KeywordType.ARRAY;
            return array;
        }
        /// <summary>
        /// Parses a SET statement after the SET keyword. The returned AssignmentExpression has
        /// either JsonLValue set (JSON path target) or Identifier set (variable target).
        /// </summary>
        public AssignmentExpression ParseAssignment()
        {
            ConsumeToken(); // Consume "SET"

            // SET (x|result|response[n])[.\.\\[idx]...] TO ... AS TYPE — leading `{identifier}.` without
            // a DOT is a variable name (e.g. `{http}.JSON_CREATE` in HTTP.REQUESTS main). Short JSON
            // targets use bare identifier, optional JSON_CREATE segments, and bracket indexes.
            bool isShortMemberSet = !LooksLikeJsonMemberStart() &&
                                    LooksLikeShortMemberSourceAt(_position, out _);
            bool isJsonPathSet = isShortMemberSet || LooksLikeJsonMemberStart();
            if (isJsonPathSet)
            {
                // The true argument requires a path on the target. The short form is finished from
                // its parsed source, and the full form goes through ParseJsonMemberExpression.
                JsonMemberExpression targetLValue = isShortMemberSet
                    ? FinishShortMemberExpression(ParseJsonSourcePrimary(), true)
                    : ParseJsonMemberExpression(true);
                // PAYLOAD and RESULT targets are rejected first, before the HAS and KEYS checks.
                RejectPayloadOrResultMutation(targetLValue, "SET");

                if (targetLValue.HasKey != null)
                {
                    throw Syntax("HAS cannot be the target of SET.");
                }
                if (targetLValue.KeysKind != JsonMemberExpression.JsonKeysKind.None)
                {
                    throw Syntax("KEYS cannot be the target of SET.");
                }

                // JSON targets accept TO or =. For plain variables, = is rejected further down.
                if (CurrentToken?.Type != TokenType.TO) ExpectToken(TokenType.TO, TokenType.EQUALS);
                ConsumeToken();

                ASTNode initialValue = null;
                // ParseTransformations starts from a null source here, so it parses the value and
                // any trailing transformation chain.
                var (setValue, setTransformations) = ParseTransformations(initialValue);
                var jsonSetResult = new AssignmentExpression
                {
                    JsonLValue      = targetLValue,
                    Value           = setValue,
                    Transformations = setTransformations
                };

                // Optional: `SET … AS OBJECT` / `SET … AS NUMBER` etc. Without this, a later
                // string concat (`Synthesis TO ... + v`) is inferred STRING from the current
                // JSON value and CONCAT skips its ToNumber coercion, yielding NaN for the second LLM leg.
                if (CurrentToken?.Type == TokenType.TO)
                {
                    ConsumeToken(); // TO
                    // The second TO-typed token introduces an explicit type for the JSON value; no
                    // type after it is a syntax error.
                    if (!TryParseSetterAsTypeKeyword(out var jsonSetExplicitType))
                        throw Syntax($"Expected type name after AS in SET, got {CurrentToken?.Type}");
                    // A NULL literal with an explicit type is rejected before the type is stored.
                    RejectNullWithExplicitType(setValue);
                    jsonSetResult.ExplicitSetType = jsonSetExplicitType;
                }

                return jsonSetResult;
            }

            var varToken = CurrentToken;
            // A variable target may be an IDENTIFIER or a STRING token; anything else goes to
            // ExpectToken.
            if (varToken == null || (varToken.Type != TokenType.IDENTIFIER && varToken.Type != TokenType.STRING))
                 ExpectToken(TokenType.IDENTIFIER, TokenType.STRING);
            ConsumeToken();

            // 1.5 Handle SET <ident> TO OBJECT/ARRAY etc.
            bool isObjectTypeFlag = false;
            bool isArrayTypeFlag = false;
            var setVarElementType = ExpressionVarHolder.KeywordType.None;
            // PeekToken looks past TO without consuming it. When neither OBJECT_TYPE nor
            // ARRAY_TYPE follows, the TO stays in place for the plain value path.
            if (CurrentToken?.Type == TokenType.TO)
            {
                var next = PeekToken();
                if (next != null && next.Type == TokenType.OBJECT_TYPE)
                {
                    ConsumeToken(); // TO
                    ConsumeToken(); // OBJECT_TYPE
                    isObjectTypeFlag = true;
                }
                else if (next != null && next.Type == TokenType.ARRAY_TYPE)
                {
                    ConsumeToken(); // TO
                    ConsumeToken(); // ARRAY_TYPE
                    isArrayTypeFlag = true;
                    // OF is accepted as its own token type or as an identifier spelled OF in any
                    // case.
                    if (CurrentToken != null
                        && (CurrentToken.Type == TokenType.OF
                            || (CurrentToken.Type == TokenType.IDENTIFIER
                                && CurrentToken.Value.Equals("OF", StringComparison.OrdinalIgnoreCase))))
                    {
                        ConsumeToken(); // OF
                        // Both failure to parse a type and an element type of None are rejected,
                        // so ARRAY OF needs a concrete element type.
                        if (!TryParseSetterAsTypeKeyword(out var arrElem)
                            || arrElem == ExpressionVarHolder.KeywordType.None)
                        {
                            throw Syntax($"Expected element type after OF in SET AS ARRAY OF …, got {CurrentToken?.Type}");
                        }

                        setVarElementType = arrElem;
                    }
                }
            }

            if (isObjectTypeFlag)
            {
                // Object init needs another TO or = before its initializer, e.g. SET cfg AS OBJECT
                // = { ... }. A curly brace goes to the inline JSON object parser, and anything
                // else to ParseExpression.
                if (CurrentToken?.Type != TokenType.TO) ExpectToken(TokenType.TO, TokenType.EQUALS);
                ConsumeToken();

                ASTNode initialValue;
                if (CurrentToken?.Type == TokenType.LEFT_CURLY_BRACKET)
                {
                    initialValue = ParseInlineJsonObjectLiteral();
                }
                else
                {
                    initialValue = ParseExpression();
                }

                // The initializer is parsed before the name is registered as a local.
                DeclareLocal(varToken?.Value);
                return new AssignmentExpression
                {
                    Identifier           = varToken,
                    Value                = initialValue,
                    IsObjectLiteralInit  = true,
ExplicitSetType      = ExpressionVarHolder.KeywordType.OBJECT
                };
            }

            if (isArrayTypeFlag)
            {
                // Array init takes the same TO or = step, then a general expression. The element
                // type is None unless OF was given.
                if (CurrentToken?.Type != TokenType.TO) ExpectToken(TokenType.TO, TokenType.EQUALS);
                ConsumeToken();

                ASTNode initialValue = ParseExpression();
                DeclareLocal(varToken?.Value);
                return new AssignmentExpression
                {
                    Identifier          = varToken,
                    Value               = initialValue,
                    IsArrayLiteralInit  = true,
                    ArrayElementType    = setVarElementType,
                    ExplicitSetType     = ExpressionVarHolder.KeywordType.ARRAY
                };
            }

            if (CurrentToken?.Type == TokenType.EQUALS)
            {
                // EQUALS is an operator in expression context, NOT a SET form. Plain
                // `SET var = expr` does NOT conform to the LOT-v1 setter grammar
                // (types: grammar_v1_core.json#/$defs/TypeKeyword; setter:
                // grammar_v1_control.json#/$defs/Setter). Honoring EQUALS as an
                // implicit typed declaration would silently bypass the typed grammar.
                // Author it explicitly instead.
                throw Syntax("Plain SET x = … does not conform; use SET x TO/WITH …, or "
                    + "SET x AS OBJECT = … / SET <json-lvalue> = ….");
            }

            // `SET x.STATUS TO ...` targets a connector handle's read-only status field;
            // such assignments are rejected.
            if (CurrentToken != null && CurrentToken.Type == TokenType.DOT &&
                TryGetConnectorStatusFieldToken(PeekToken(), out var connectorStatusSetField))
            {
                throw Syntax(
                    $"Connector status field .{connectorStatusSetField} is read-only; cannot SET {varToken?.Value}.{connectorStatusSetField}.");
            }
            // 2. Explicit Assignment Path: SET var TO value [CONVERT ...]
            ExpectToken(TokenType.TO);
            ConsumeToken();

            ASTNode firstValue = null;
            // As in the JSON path, the value and its transformation chain are parsed from a null
            // source.
            var (value, transformations) = ParseTransformations(firstValue);

            var result = new AssignmentExpression
            {
                Identifier = varToken,
                Value = value,
                Transformations = transformations
            };
            // The local is declared after its value is parsed and before the optional type suffix.
            DeclareLocal(varToken?.Value);

            // Optional `SET x TO <value> AS <TYPE>` — pin the variable's Kind at
            // compile time. Lexed like `SET … TO BOOLEAN` (TO then a type keyword);
            // re-tag the *target*.
            if (CurrentToken?.Type == TokenType.TO)
            {
                ConsumeToken(); // TO
                // Any TO after the value must be followed by a type keyword accepted by
                // TryParseSetterAsTypeKeyword.
                if (!TryParseSetterAsTypeKeyword(out var explicitType))
                {
                    throw Syntax($"Expected type name after AS in SET, got {CurrentToken?.Type}");
                }
                RejectNullWithExplicitType(value);
                result.ExplicitSetType = explicitType;
            }
            return result;
        }
        /// <summary>
        /// Only a direct NULL literal is caught here; any other expression is allowed with an
        /// explicit type.
        /// </summary>
        private void RejectNullWithExplicitType(ASTNode value)
        {
            if (value is LiteralExpression lit && lit.isNull)
                throw Syntax("NULL cannot be given an explicit type; use SET x TO NULL");
        }
        /// <summary>
        /// Pure lookahead over _tokens, starting at _position and advancing no state. It returns
        /// true only when a JSON member path ends with the delete keyword.
        /// </summary>
        private bool LooksLikeJsonDeleteStatement()
        {
            if (!LooksLikeJsonMemberStart()) return false;

            int i = _position;
            // A braced source {ident} spans three tokens and a bare source spans one, so i lands
            // on the dot before the member keyword.
            if (_tokens[i].Type == TokenType.LEFT_CURLY_BRACKET) i += 3;
            else i++;

            // Skips that dot and the member keyword already confirmed by LooksLikeJsonMemberStart;
            // i is now at the first path segment's dot, if any.
            i += 2;
            while (i < _tokens.Count && _tokens[i].Type == TokenType.DOT)
            {
                if (IsDeleteKeywordAt(i + 1))
                {
                    int after = i + 2;
                    // The delete keyword followed by TO or = is a key being assigned, not a delete
                    // statement.
                    if (after < _tokens.Count &&
                        (_tokens[after].Type == TokenType.TO || _tokens[after].Type == TokenType.EQUALS))
                        return false;

                    if (after < _tokens.Count && _tokens[after].Type == TokenType.DOT)
                    {
                        // The delete keyword followed by another dot is treated as an ordinary
                        // segment. i moves to that dot, and scanning continues with the next
                        // segment.
                        i += 2;
                        while (i < _tokens.Count && _tokens[i].Type == TokenType.LEFT_SQUARE_BRACKET)
                        {
                            i++;
                            if (i >= _tokens.Count || _tokens[i].Type != TokenType.NUMBER) return false;
                            i++;
                            if (i >= _tokens.Count || _tokens[i].Type != TokenType.RIGHT_SQUARE_BRACKET) return false;
                            i++;
                        }
                    }
                    else
                    {
                        // The delete keyword as the final segment means a delete statement. For
                        // example, for ident.<member>."items"[0].<delete>, the key and [0] are
                        // skipped and this returns true.
                        return true;
                    }
                }
                else
                {
                    // HAS followed by an opening parenthesis is a membership call, so the
                    // statement is not a delete.
                    if (IsHasKeywordAt(i + 1) && i + 2 < _tokens.Count && _tokens[i + 2].Type == TokenType.LEFT_PAREN)
                        return false;
                    i++;
                    if (i >= _tokens.Count) return false;
                    // Each key segment must be a quoted string or a token accepted as a bare path
                    // key.
                    if (_tokens[i].Type != TokenType.STRING && !IsBareJsonPathKeyToken(_tokens[i]))
                        return false;
                    i++;
                    // Bracket indexes must have exactly the shape [NUMBER]; any other content ends
                    // the lookahead with false.
                    while (i < _tokens.Count && _tokens[i].Type == TokenType.LEFT_SQUARE_BRACKET)
                    {
                        i++;
                        if (i >= _tokens.Count || _tokens[i].Type != TokenType.NUMBER) return false;
                        i++;
                        if (i >= _tokens.Count || _tokens[i].Type != TokenType.RIGHT_SQUARE_BRACKET) return false;
                        i++;
                    }
                }
            }

            // The path ran out without ending on the delete keyword.
            return false;
        }

        // ── JSON_CREATE member lookahead ──────────────────────────────────────

        // Returns true when tokens at _position look like `ident.<json keyword>`,
        // `{ident}.<json keyword>`, `PAYLOAD.<json keyword>` or `RESULT.<json keyword>`.
        private bool LooksLikeJsonMemberStart()
        {
            if (CurrentToken == null) return false;
            int i = _position;
            // The braced form must be exactly {, an identifier, and }; any other content inside
            // the braces fails.
            if (CurrentToken.Type == TokenType.LEFT_CURLY_BRACKET)
            {
                if (i + 1 >= _tokens.Count || _tokens[i + 1].Type != TokenType.IDENTIFIER) return false;
                if (i + 2 >= _tokens.Count || _tokens[i + 2].Type != TokenType.RIGHT_CURLY_BRACKET) return false;
                i += 3;
            }
            else if (CurrentToken.Type == TokenType.PAYLOAD || CurrentToken.Type == TokenType.RESULT)
            {
                i += 1;
            }
            else if (CurrentToken.Type == TokenType.IDENTIFIER)
            {
                i += 1;
            }
            else return false;
            // Every source form must be followed by a dot and a JSON member keyword.
            if (i >= _tokens.Count || _tokens[i].Type != TokenType.DOT) return false;
            return IsJsonMemberKeywordAt(i + 1);
        }

        private static bool IsPayloadOrResultSource(ASTNode source)
        {
            // PAYLOAD is recognized by node type; RESULT is a variable named RESULT in any letter
            // case.
            if (source is PayloadExpression) return true;
            if (source is VariableExpression ve
                && ve.Name != null
                && ve.Name.Equals("RESULT", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>SET/DELETE cannot target PAYLOAD or RESULT under .JSON.</summary>
        private void RejectPayloadOrResultMutation(JsonMemberExpression lvalue, string op)
        {
            // Only the lvalue's source is checked, so nested paths under PAYLOAD or RESULT are
            // rejected as well.
            if (IsPayloadOrResultSource(lvalue.Source))
            {
                throw Syntax(
                    $"{op} on PAYLOAD.JSON / RESULT.JSON is not allowed; PAYLOAD and RESULT are read-only under .JSON.");
            }
        }

        private JsonMemberExpression ParseJsonMemberExpression(bool requirePath)
        {
            // Parses the source and then its member chain; requirePath is passed through
            // unchanged.
            var source = ParseJsonSourcePrimary();
            return FinishJsonMemberExpression(source, requirePath);
        }
    }
}
