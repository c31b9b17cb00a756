/*
 * Parses a LOT MODEL declaration and the parts nested in it or used beside it: header options,
 * STORE IN and FETCH FROM clauses, ON trigger specs, and helpers for field types and constraint
 * constants. ParseModelDefinition reads header options in any order and builds a ModelProvider. It
 * then passes the indented body to field parsing, then to inheritance or a constraint-vocabulary
 * refresh, then to field-type finalisation, and finally to the STORE, FETCH and ON ERROR clauses
 * in that fixed order. Every method works on the shared token cursor (CurrentToken, PeekToken,
 * ConsumeToken, _position, _tokens) and reports problems by throwing what Syntax builds. STORE and
 * FETCH share one shape: a connection name, options on the clause's own line, then an optional
 * INDENT…DEDENT block of more options, each option allowed once. A STORE WHEN condition becomes an
 * expression tree checked against the model's dotted field paths, while FETCH options are kept as
 * joined token text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.LOT;
using TalroTix.Models;
using TalroTix.Serialization;

namespace TalroTix.LOT {
    public partial class ASTParser
    {
        // ─── STORE statement ──────────────────────────────────────────────────
        // Grammar (indented):
        //   STORE IN <connection_name>
        //       WITH TABLE <table_name>
        //       WHEN <condition_expression>   (optional)
        private StoreDefinition ParseStoreClause(ModelProvider model = null)
        {
            // The STORE token is kept so IsOnClauseLine can tell inline options, on the same
            // source line, from those in the following indented block.
            Token storeToken = CurrentToken;
            ConsumeToken(); // consume STORE
            
            var storeNode = new StoreDefinition();
            
            // IN
            ExpectToken(TokenType.TO);
            // The word between STORE and the connection name is read as a TO-typed token and
            // skipped.
            ConsumeToken();
            
            // Connection name: accept IDENTIFIER (registered dynamic connection name)
            // or STRING (quoted name). Normalise the quote-style token
            // into the bare connection name.
            if (CurrentToken.Type == TokenType.STRING || CurrentToken.Type == TokenType.IDENTIFIER)
            {
                // If the token value still carries double quotes they are trimmed from both ends,
                // so a quoted orders and a bare orders both give the name orders.
                storeNode.ConnectionName = CurrentToken.Value.Trim('"');
                ConsumeToken();
            }
            else
            {
                // Any other token type, such as a NUMBER or a keyword, ends the parse with a
                // syntax error.
                throw Syntax($"Expected connection name after STORE IN, but got {CurrentToken.Type}");
            }

            // Store options can be written inline on the STORE line or in an indented
            // block that runs up to its DEDENT.
            while (IsOnClauseLine(storeToken))
            {
                // Each ParseStoreOption call consumes at least one token or throws, so this loop
                // always advances and stops at the first token on a later line or at
                // INDENT/DEDENT.
                ParseStoreOption(storeNode, model);
            }

            // Only an INDENT right after the inline part opens a block; without it the clause ends
            // here and the next token stays with the caller, for example the next STORE or FETCH
            // in the model body.
            if (CurrentToken?.Type == TokenType.INDENT)
            {
                ConsumeToken();
                // Inside the block, options may sit on several lines; the loop runs until the
                // DEDENT that closes the block or the end of input.
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    ParseStoreOption(storeNode, model);
                }

                // The closing DEDENT is required and consumed, so the caller resumes at the model
                // body's own indentation level.
                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }

            return storeNode;
        }

        // Parses one store option: a single WITH TABLE or WHEN condition.
        private void ParseStoreOption(StoreDefinition storeNode, ModelProvider model)
        {
            // WITH is recognised by its TO token type; ParseWithTableName then consumes WITH,
            // TABLE and the name.
            if (CurrentToken.Type == TokenType.TO)
            {
                // A second WITH TABLE in the same clause, inline or in the block, is a syntax
                // error rather than an overwrite.
                if (storeNode.TableName != null)
                    throw Syntax("A STORE clause takes a single WITH TABLE.");

                storeNode.TableName = ParseWithTableName("STORE"); // TO TABLE <name>
            }
            else if (CurrentToken.Type == TokenType.WHEN)
            {
                ConsumeToken();

                // The duplicate check comes after WHEN is consumed, so a second WHEN is rejected
                // before its condition is parsed.
                if (storeNode.ConditionExpression != null)
                    throw Syntax("A STORE clause takes a single WHEN condition. Combine conditions with AND / OR.");

                // Index of the condition's first token; after ParseExpression, the tokens from
                // here up to _position are exactly the condition, used for the text copy and as
                // the error location for field validation.
                int conditionStart = _position;

                // Parse the condition expression properly
                storeNode.ConditionExpression = ParseExpression();
                
                // Also keep the text representation
                storeNode.Condition = string.Join(" ", _tokens.Skip(conditionStart).Take(_position - conditionStart)
                    .Select(t => t.Value));

                // Check the condition's field references against the enclosing model's fields.
                if (model != null)
                    ValidateStoreConditionFields(storeNode, model, _tokens[conditionStart]);
            }
            else
            {
                // An unknown word on the clause line or inside the block lands here, because the
                // loops in ParseStoreClause only stop at a line change, INDENT, DEDENT or end of
                // input.
                throw Syntax($"Unexpected token {CurrentToken.Type} '{CurrentToken.Value}' in STORE clause. Expected WITH TABLE or WHEN.");
            }
        }

        // An option belongs to the clause while it stays on the clause's own line.
        // Tokens on a following line are left for the indented block or the outer loop.
        private bool IsOnClauseLine(Token clauseToken)
        {
            // Example: in STORE IN db WITH TABLE t every token shares the STORE line, so the
            // option parses inline; a WHEN on the next line comes after an INDENT and is left for
            // the block loop. A null token at end of input counts as off the line.
            return CurrentToken != null && CurrentToken.Line == clauseToken.Line &&
                   CurrentToken.Type != TokenType.INDENT && CurrentToken.Type != TokenType.DEDENT;
        }

        // Consumes "WITH TABLE <name>" and returns the bare table name.
        private string ParseWithTableName(string clause)
        {
            // The caller has already matched WITH by its TO token type, so it is consumed here
            // without a further check.
            ConsumeToken(); // consume WITH
            
            // Expect TABLE token
            if (CurrentToken?.Type != TokenType.TABLE)
            {
                // The clause argument only shapes the message, for example "in FETCH clause".
                throw Syntax($"Expected TABLE after WITH in {clause} clause, but found {CurrentToken?.Type} '{CurrentToken?.Value}'.");
            }
            
            ConsumeToken(); // consume TABLE
            
            // The table name may be an IDENTIFIER or a STRING.
            if (CurrentToken?.Type != TokenType.STRING && CurrentToken?.Type != TokenType.IDENTIFIER)
            {
                throw Syntax("Expected table name after WITH TABLE");
            }

            // Exactly one token is taken as the name, with surrounding double quotes trimmed.
            string tableName = CurrentToken.Value.Trim('"');
            ConsumeToken();
            return tableName;
        }

        // A STORE clause is restricted to its own model: every field path in its WHEN condition must
        // resolve to a real path of the model it belongs to (nested paths like point.lat count).
        private void ValidateStoreConditionFields(StoreDefinition storeNode, ModelProvider model, Token at)
        {
            // The ordinal comparer makes matching case-sensitive: a condition naming Temp does not
            // match a field temp.
            var modelFields = new HashSet<string>(StringComparer.Ordinal);
            // An empty parent path stores top-level fields bare and nested fields as parent.child.
            CollectModelFieldPaths(model.Fields, "", modelFields);

            // The first reference with no matching path throws, so only one unknown field is
            // reported per clause.
            foreach (var reference in EnumerateVariableReferences(storeNode.ConditionExpression))
            {
                // A null variable name becomes the empty string, which fails the lookup unless a
                // top-level field has a null or empty name.
                var path = reference.Name?.Trim('"') ?? "";
                if (modelFields.Contains(path)) continue;

                // The valid paths are sorted ordinally so the message does not depend on
                // dictionary order; fields id and point{lat, lon} are listed as id, point,
                // point.lat, point.lon.
                var available = modelFields.Count == 0 ? "(none)" : string.Join(", ", modelFields.OrderBy(n => n, StringComparer.Ordinal));
                // The error is placed at the first token of the WHEN condition and carries the
                // code LOT1001.
                throw Syntax($"STORE IN {storeNode.ConnectionName} WHEN references unknown field '{path}' in model '{model.Name}'. Available fields: {available}.", at, "LOT1001");
            }
        }

        // Dotted paths for every field of a model, recursing into object sub-fields.
        private static void CollectModelFieldPaths(Dictionary<string, ModelProvider.ModelField> fields, string parentPath, HashSet<string> paths)
        {
            foreach (var field in fields.Values)
            {
                // Example: field lat under parent point gives point.lat; a top-level field with a
                // null name gives the empty string.
                string path = parentPath.Length == 0 ? field.Name ?? "" : parentPath + "." + field.Name;
                // The object field itself is added as well as each child, so a condition may
                // reference point as well as point.lat.
                paths.Add(path);
                if (field.Fields != null && field.Fields.Count > 0)
                    CollectModelFieldPaths(field.Fields, path, paths);
            }
        }

        // Every VariableExpression leaf in an expression tree, in no particular order.
        private static IEnumerable<VariableExpression> EnumerateVariableReferences(ASTNode node)
        {
            // A null subtree, such as a missing condition, yields nothing.
            if (node == null) yield break;

            if (node is VariableExpression variable)
            {
                // A variable is treated as a leaf: its own children, if any, are not searched.
                yield return variable;
                yield break;
            }

            // Recursion through GetChildren walks the whole tree depth-first, so recursion depth
            // follows the expression's nesting depth.
            foreach (var child in node.GetChildren())
                foreach (var nested in EnumerateVariableReferences(child))
                    yield return nested;
        }
        
        // ─── FETCH statement ──────────────────────────────────────────────────
        // Grammar (indented):
        //   FETCH FROM <connection_name>
        //       WITH TABLE <table_name>
        //       GET <columns>
        //       WHEN <condition_expression>   (optional)
        private FetchDefinition ParseFetchClause()
        {
            // The FETCH token is kept so IsOnClauseLine can separate inline options from the
            // indented block, as in ParseStoreClause.
            Token fetchToken = CurrentToken;
            ConsumeToken(); // consume FETCH

            var fetchNode = new FetchDefinition();

            // FROM
            ExpectToken(TokenType.FROM);
            // FROM must come directly after FETCH.
            ConsumeToken();

            // Connection name: accept IDENTIFIER (registered dynamic connection name)
            // or STRING (quoted name). Normalise the quote-style token
            // into the bare connection name.
            if (CurrentToken.Type == TokenType.STRING || CurrentToken.Type == TokenType.IDENTIFIER)
            {
                fetchNode.ConnectionName = CurrentToken.Value.Trim('"');
                ConsumeToken();
            }
            else
            {
                throw Syntax($"Expected connection name after FETCH FROM, but got {CurrentToken.Type}");
            }

            // Fetch options can be written inline on the FETCH line or in an indented
            // block that runs up to its DEDENT.
            while (IsOnClauseLine(fetchToken))
            {
                // ParseFetchOption consumes at least one token or throws, so the loop always
                // advances.
                ParseFetchOption(fetchNode);
            }

            if (CurrentToken?.Type == TokenType.INDENT)
            {
                ConsumeToken();
                while (CurrentToken != null && CurrentToken.Type != TokenType.DEDENT)
                {
                    ParseFetchOption(fetchNode);
                }

                ExpectToken(TokenType.DEDENT);
                ConsumeToken();
            }

            return fetchNode;
        }

        /// <summary>
        /// Handles one FETCH option. optionLine is captured before anything is consumed, so the
        /// text options (GET, WHEN, ORDER BY) read only to the end of the line they started on.
        /// </summary>
        private void ParseFetchOption(FetchDefinition fetchNode)
        {
            int optionLine = CurrentToken.Line;

            // ORDER BY is tested first because ORDER and BY arrive as plain IDENTIFIER tokens, not
            // as keywords.
            if (IsOrderBy())
            {
                // Duplicate checks run before consuming, so the error is raised while the cursor
                // is still on the repeated option keyword.
                EnsureSingleFetchOption(fetchNode.OrderBy, "ORDER BY");
                ConsumeToken(); // ORDER
                ConsumeToken(); // BY
                fetchNode.OrderBy = ReadFetchOptionText(optionLine, "ORDER BY");
            }
            else if (CurrentToken.Type == TokenType.TO)
            {
                // Unlike the text options, WITH TABLE goes through ParseWithTableName, which
                // requires TABLE next and takes a single name token.
                EnsureSingleFetchOption(fetchNode.TableName, "WITH TABLE");
                fetchNode.TableName = ParseWithTableName("FETCH"); // TO TABLE <name>
            }
            else if (CurrentToken.Type == TokenType.WHEN)
            {
                EnsureSingleFetchOption(fetchNode.Condition, "WHEN");
                ConsumeToken();
                // A FETCH WHEN is kept only as joined text; it is neither parsed into an
                // expression nor checked against model fields as a STORE WHEN is.
                fetchNode.Condition = ReadFetchOptionText(optionLine, "WHEN");
            }
            else if (CurrentToken.Type == TokenType.GET)
            {
                EnsureSingleFetchOption(fetchNode.Columns, "GET");
                ConsumeToken();
                // The column list is the token values joined with single spaces, so GET id name
                // gives "id name".
                fetchNode.Columns = ReadFetchOptionText(optionLine, "GET");
            }
            else if (CurrentToken.Type == TokenType.LIMIT)
            {
                EnsureSingleFetchOption(fetchNode.Limit, "LIMIT");
                ConsumeToken();
                // LIMIT takes exactly one NUMBER token, stored as its raw text rather than
                // converted to an integer.
                if (CurrentToken?.Type != TokenType.NUMBER)
                {
                    throw Syntax("Expected number after LIMIT");
                }
                fetchNode.Limit = CurrentToken.Value;
                ConsumeToken();
            }
            else
            {
                // Any token that starts none of the five options ends the clause with this error,
                // including unknown words on the FETCH line.
                throw Syntax($"Unexpected token {CurrentToken.Type} '{CurrentToken.Value}' in FETCH clause. Expected WITH TABLE, WHEN, GET, ORDER BY, or LIMIT.");
            }
        }

        /// <summary>
        /// Shared duplicate guard: every FETCH option is stored as a string, so null means the
        /// option has not been set yet.
        /// </summary>
        private void EnsureSingleFetchOption(string current, string option)
        {
            if (current != null)
            {
                throw Syntax($"A FETCH clause takes a single {option}.");
            }
        }

        /// <summary>
        /// Collects token values on the given line until a line change, INDENT, DEDENT or the start
        /// of another option, so GET a b WHEN x gives "a b" for GET and leaves WHEN for the next
        /// call. Values are joined unchanged, without quote trimming.
        /// </summary>
        private string ReadFetchOptionText(int line, string option)
        {
            var parts = new List<string>();
            while (CurrentToken != null && CurrentToken.Line == line &&
                   CurrentToken.Type != TokenType.INDENT && CurrentToken.Type != TokenType.DEDENT &&
                   !IsFetchOptionStart())
            {
                parts.Add(CurrentToken.Value);
                ConsumeToken();
            }

            // An option keyword followed directly by another option or by the end of its line has
            // no text and is rejected.
            if (parts.Count == 0)
            {
                throw Syntax($"Expected text after {option} in FETCH clause.");
            }

            return string.Join(" ", parts);
        }

        private bool IsFetchOptionStart()
        {
            // WITH counts as a new option only when TABLE follows it, so a TO-typed word inside
            // option text without TABLE after it stays part of the text.
            return CurrentToken?.Type switch
            {
                TokenType.GET or TokenType.WHEN or TokenType.LIMIT => true,
                TokenType.TO when PeekToken()?.Type == TokenType.TABLE => true,
                _ => IsOrderBy()
            };
        }

        private bool IsOrderBy()
        {
            // ORDER and BY are compared case-insensitively; BY is only peeked, so the caller
            // consumes both tokens itself.
            return CurrentToken?.Type == TokenType.IDENTIFIER &&
                   string.Equals(CurrentToken.Value, "ORDER", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(PeekToken()?.Value, "BY", StringComparison.OrdinalIgnoreCase);
        }
        
        // ─── RETAIN and QoS ──────────────────────────────────────────────────
        private (bool retain, int? qos) ParseRetainAndQos()
        {
            // Reads the model options and keeps only RETAIN and QoS
            var options = ParseModelOptions();
            // Any FORMAT option in the run is read and consumed along with the rest, but only the
            // retain flag and QoS level are returned.
            return (options.retain, options.qos);
        }
        
        // Parses a model's serialization format: PROTOBUF | JSON | BOTH. Leaves the format unchanged otherwise.
        private void ParseModelFormatValue(ref ModelOutputFormat format)
        {
            // After FORMAT, a word other than these three consumes nothing and keeps the earlier
            // format, leaving that word for the caller.
            if (CurrentToken?.Type == TokenType.PROTO_KEY)
            {
                format = ModelOutputFormat.PROTOBUF;
                ConsumeToken();
            }
            else if (CurrentToken?.Type == TokenType.JSON_KEY)
            {
                format = ModelOutputFormat.JSON;
                ConsumeToken();
            }
            else if (CurrentToken?.Type == TokenType.BOTH)
            {
                format = ModelOutputFormat.BOTH;
                ConsumeToken();
            }
        }

        // Reads the model options RETAIN, QOS0/1/2 and FORMAT in any order,
        // skipping AND / TO between them. The format defaults to JSON.
        private (bool retain, int? qos, ModelOutputFormat format) ParseModelOptions()
        {
            // Defaults when an option is absent: retain off, QoS unset, JSON format.
            var retain = false;
            int? qos = null;
            var format = ModelOutputFormat.JSON;

            // Options may repeat in any order, and the last QoS or FORMAT wins; RETAIN AND QOS1 TO
            // QOS2 gives retain true and qos 2.
            while (true)
            {
                // AND and TO act only as connectors here and are skipped wherever they appear,
                // even first or several in a row.
                if (CurrentToken?.Type == TokenType.AND || CurrentToken?.Type == TokenType.TO)
                {
                    ConsumeToken();
                    continue;
                }

                if (CurrentToken?.Type == TokenType.RETAIN)
                {
                    ConsumeToken();
                    retain = true;
                }
                else if (CurrentToken?.Type == TokenType.QOS0)
                {
                    ConsumeToken();
                    qos = 0;
                }
                else if (CurrentToken?.Type == TokenType.QOS1)
                {
                    ConsumeToken();
                    qos = 1;
                }
                else if (CurrentToken?.Type == TokenType.QOS2)
                {
                    ConsumeToken();
                    qos = 2;
                }
                else if (CurrentToken?.Type == TokenType.FORMAT)
                {
                    ConsumeToken();
                    ParseModelFormatValue(ref format);
                }
                else
                {
                    // The first token that is neither a connector nor an option ends the run and
                    // is left unconsumed.
                    break;
                }
            }

            return (retain, qos, format);
        }

        
        // ─── MODEL ────────────────────────────────────────────────────────────
        // Grammar:
        //   MODEL name [COLLAPSED | KEEP] [FROM base_model] [FORMAT PROTOBUF|JSON|BOTH]
        //     [TO|AND TOPIC "base/topic" | RETAIN | QOS0|1|2 | FORMAT ...]*
        //     field: TYPE (constraint)?
        //     STORE IN conn_name [WITH TABLE table] [WHEN condition]
        //     FETCH FROM conn_name ...
        //     ON ERROR ...
    public ASTNode ParseModelDefinition(string originalCode)
        {
            // One token ahead of MODEL is consumed without a check, so on entry the cursor must
            // sit one token before the MODEL keyword.
            ConsumeToken();

            ExpectToken(TokenType.MODEL);
            ConsumeToken();

            // Parse model name
            var modelNameToken = ExpectToken(TokenType.IDENTIFIER);
            string modelName = modelNameToken.Value;
            // _currentEntityName is shared parser state and stays set to this model's name after
            // the method returns.
            _currentEntityName = modelName; // Track for error reporting
            ConsumeToken();

            // Optional behaviour modifier and FROM base model
            string baseModel = null;
            string baseTopic = null;
            // Defaults used when the header omits an option: Default behaviour, no base model or
            // topic, no retain, JSON format.
            ModelProvider.ModelTypeBehaviour behaviour = ModelProvider.ModelTypeBehaviour.Default;
            bool retain = false;
            int? qos = null;
            var format = ModelOutputFormat.JSON;

            // Process sections in any order until we hit INDENT or field
            bool continueProcessing = true;
            // Header options are read until the INDENT that opens the body, the end of input, or a
            // token that no branch accepts.
            while (continueProcessing && CurrentToken != null && CurrentToken.Type != TokenType.INDENT)
            {
                if (CurrentToken.Type == TokenType.FROM)
                {
                    ConsumeToken(); // consume FROM
                    // The FROM target token is kept in the shared field _parentModelToken and its
                    // text in baseModel; a later FROM overwrites both.
                    _parentModelToken = ExpectToken(TokenType.IDENTIFIER);
                    baseModel = _parentModelToken.Value;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.COLLAPSED)
                {
                    // COLLAPSED and KEEP overwrite each other, so the last one written wins.
                    behaviour = ModelProvider.ModelTypeBehaviour.Collapsed;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.KEEP)
                {
                    behaviour = ModelProvider.ModelTypeBehaviour.Keep;
                    ConsumeToken();
                }
                else if (CurrentToken.Type == TokenType.FORMAT)
                {
                    // A bare FORMAT needs no connector before it, unlike TOPIC, RETAIN and the QoS
                    // levels.
                    ConsumeToken(); // consume FORMAT
                    ParseModelFormatValue(ref format);
                }
                else if (CurrentToken.Type == TokenType.TO || CurrentToken.Type == TokenType.AND)
                {
                    // TO or AND introduces one option: TOPIC, FORMAT, RETAIN or a QoS level. Here
                    // RETAIN, QoS and TOPIC are only accepted after such a connector.
                    ConsumeToken();
                    if (CurrentToken?.Type == TokenType.TOPIC)
                    {
                        ConsumeToken();
                        // The topic must be a STRING token; double quotes at either end are
                        // trimmed.
                        baseTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                    }
                    else if (CurrentToken?.Type == TokenType.FORMAT)
                    {
                        ConsumeToken(); // consume FORMAT
                        ParseModelFormatValue(ref format);
                    }
                    else if (CurrentToken?.Type == TokenType.RETAIN)
                    {
                        ConsumeToken();
                        retain = true;
                    }
                    else if (CurrentToken?.Type == TokenType.QOS0)
                    {
                        ConsumeToken();
                        qos = 0;
                    }
                    else if (CurrentToken?.Type == TokenType.QOS1)
                    {
                        ConsumeToken();
                        qos = 1;
                    }
                    else if (CurrentToken?.Type == TokenType.QOS2)
                    {
                        ConsumeToken();
                        qos = 2;
                    }
                    else
                    {
                        // A connector followed by any other token ends the header; the connector
                        // has already been consumed at this point.
                        continueProcessing = false;
                    }
                }
                else
                {
                    // Any other token ends the header as well and is left for the body check or
                    // for the caller.
                    continueProcessing = false;
                }
            }

            // The model is built before the body so field and clause parsing can fill it in place.
            var model = new ModelProvider
            {
                Name = modelName,
                OriginalCode = originalCode,
                Behaviour = behaviour,
                ParentModelName = baseModel,
                BaseTopic = baseTopic,
                Retain = retain,
                OutputFormat = format,
                IsDeclaredModel = string.IsNullOrEmpty(baseTopic), // No TOPIC = declared model
            };
            // Qos is only assigned when an option set it; otherwise ModelProvider keeps its own
            // default.
            if (qos.HasValue) model.Qos = qos.Value;

            // Parse fields and clauses (STORE IN / FETCH FROM / ON ERROR) if INDENT present
            if (CurrentToken?.Type == TokenType.INDENT)
            {
                ConsumeToken();
                // Level 0 means the fields share the body's indentation with the STORE, FETCH and
                // ON ERROR clauses parsed after them.
                ParseModelFields(model, 0);  // Fields are at the same indentation as sub-clauses
                
                // After parsing fields, handle field inheritance from parent model (only if FROM was used)
                if (!string.IsNullOrEmpty(baseModel))
                {
                    // With a base model, field inheritance runs in place of the vocabulary
                    // refresh; without one, HasConstraintVocabulary is recomputed from the model's
                    // own fields.
                    InheritFieldsFromParentModel(model, baseModel);
                }
                else
                {
                    RefreshModelConstraintVocabulary(model);
                }
                
                // Finalize field types after inheritance
                foreach (var field in model.Fields.Values)
                {
                    // This runs after inheritance, over whatever model.Fields holds at that point.
                    DetermineFieldType(field, model);
                }
                
                // Parse model-specific clauses after the fields
                while (CurrentToken != null && CurrentToken.Type == TokenType.STORE)
                {
                    // STORE IN: store message data
                    var storeClause = ParseStoreClause(model);
                    // Clauses must come in this order: all STORE, then all FETCH, then ON ERROR. A
                    // STORE written after a FETCH is not picked up by these loops and fails at the
                    // DEDENT check below.
                    model.StoreClauses.Add(storeClause);
                }
                
                while (CurrentToken != null && CurrentToken.Type == TokenType.FETCH)
                {
                    // FETCH FROM: fetch data
                    var fetchClause = ParseFetchClause();
                    model.FetchClauses.Add(fetchClause);
                }

                // A model takes at most one ON ERROR handler.
                while (CurrentToken != null && CurrentToken.Type == TokenType.ON
                    && PeekToken() != null && PeekToken().Type == TokenType.ERROR)
                {
                    // The loop form lets a second ON ERROR be caught with a clear message instead
                    // of failing at the DEDENT check.
                    if (model.ErrorHandler != null)
                        throw Syntax("Model '" + modelName + "' already has an ON ERROR handler; at most one ON ERROR is allowed");
                    model.ErrorHandler = ParseOnErrorClause();
                }

                // At end of input no closing DEDENT is needed; otherwise the next token must be
                // DEDENT, so any leftover the loops did not parse fails here.
                if (CurrentToken != null)
                {
                    ExpectToken(TokenType.DEDENT);
                    ConsumeToken();
                }
            }
            
            // Enforce: A model must have recognisable content.
            var hasFields = model.Fields != null && model.Fields.Count > 0;
            var hasStoreClauses = model.StoreClauses != null && model.StoreClauses.Count > 0;
            var hasFetchClauses = model.FetchClauses != null && model.FetchClauses.Count > 0;
            var hasBaseTopic = !string.IsNullOrEmpty(model.BaseTopic);
            // A COLLAPSED model with PROTOBUF format counts as having content even when its body
            // is empty.
            var hasProtoOutput = model.OutputFormat == ModelOutputFormat.PROTOBUF && model.Behaviour == ModelProvider.ModelTypeBehaviour.Collapsed;

            // Example: MODEL Empty with no body and no TOPIC fails here, while MODEL M TO TOPIC
            // "a/b" with no body passes this check and, having a topic, the declared-model check
            // too.
            if (!hasFields && !hasStoreClauses && !hasFetchClauses && !hasBaseTopic && !hasProtoOutput)
                throw Syntax("Model '" + modelName + "' has an empty body. A model must have at least one field, STORE clause, FETCH clause, or a TOPIC. Please check your LOT syntax - invalid syntax may have been ignored by the parser.");

            // Declared models (no TOPIC) are data structures, so they must have fields.
            if (model.IsDeclaredModel && !hasFields && !hasProtoOutput)
                throw Syntax("Declared model '" + modelName + "' has an empty body. Models without a TOPIC are used as data structures and must have at least one field. Please check your LOT syntax - invalid syntax may have been ignored by the parser.");

            return model;
        }

        // Parses one trigger after ON.
        private ActionTriggerSpec ParseOneActionTrigger()
        {
            // Reads one ON trigger and maps it to a triggerType and ActionTriggerType pair; the
            // scheduled forms (TIMER ON, CRON, EVERY, TIMESTAMP) put their schedule text in
            // TriggerCondition.
            ExpectToken(TokenType.ON);
                ConsumeToken(); // consume ON

                if (CurrentToken == null)
                    throw Syntax("Unexpected end of input after 'ON'; expected a trigger type");
                
                var trigger = new ActionTriggerSpec();
                
                // ON START maps to triggerType.CALLED with OnStart and reads no further tokens.
                if (CurrentToken.Type == TokenType.START)
                {
                    ConsumeToken();
                    trigger.Trigger = triggerType.CALLED;
                    trigger.TriggerType = ActionTriggerType.OnStart;
                }
                else if (CurrentToken.Type == TokenType.TOPIC)
                {
                    ConsumeToken(); // consume TOPIC

                    string topic = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();

                    trigger.Trigger = triggerType.TOPIC_PUBLISH;
                    trigger.TriggerType = ActionTriggerType.OnTopic;
                    trigger.Topic = topic;

                    // Check for edge trigger or timer trigger
                    if (CurrentToken != null && CurrentToken.Type == TokenType.RISING)
                    {
                        ConsumeToken();
                        // RejectEdgeSuffix runs right after the edge keyword is consumed and
                        // before the trigger type changes from plain TOPIC_PUBLISH.
                        RejectEdgeSuffix("RISING");
                        trigger.Trigger = triggerType.TOPIC_PUBLISH_RISING_EDGE;
                    }
                    else if (CurrentToken != null && CurrentToken.Type == TokenType.FALLING)
                    {
                        ConsumeToken();
                        RejectEdgeSuffix("FALLING");
                        trigger.Trigger = triggerType.TOPIC_PUBLISH_FALLING_EDGE;
                    }
                    else if (CurrentToken != null && CurrentToken.Type == TokenType.TIMER)
                    {
                        // TIMER ON takes a number then a unit word: ON TOPIC "a/b" TIMER ON 5
                        // SECONDS stores the condition "5 SECONDS".
                        ConsumeToken(); // TIMER
                        ExpectToken(TokenType.ON);
                        ConsumeToken(); // ON
                        var n = ExpectToken(TokenType.NUMBER);
                        // Zero fails the positive check; text that int.TryParse refuses, such as
                        // 1.5 or a number beyond the int range, fails the parse.
                        if (!int.TryParse(n.Value, out var dur) || dur <= 0)
                            throw Syntax($"TIMER ON duration must be a positive integer, got '{n.Value}'");
                        ConsumeToken();
                        var unitTok = ExpectToken(TokenType.IDENTIFIER);
                        ConsumeToken();
                        trigger.Trigger = triggerType.TOPIC_PUBLISH_TIMER_ON;
                        // The condition is rebuilt from the parsed integer, so a written 007 is
                        // stored as "7 SECONDS".
                        trigger.TriggerCondition = $"{dur} {unitTok.Value}";
                        // Validate the unit word now so a typo fails at parse, not on the first publish.
                        try { ScriptManager.DurationConditionToMilliseconds(trigger.TriggerCondition); }
                        catch (ArgumentException ex) { throw Syntax(ex.Message + " (use MILLISECONDS, SECONDS, MINUTES, HOURS, DAYS or WEEKS)"); }
                    }
                }
                else if (CurrentToken.Type == TokenType.CHANGE)
                {
                    ConsumeToken(); // consume CHANGE

                    // ON CHANGE takes the topic directly after CHANGE and sets no condition.
                    string topic = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();

                    // Change trigger on the given topic.
                    trigger.Trigger = triggerType.TOPIC_PUBLISH_CHANGED;
                    trigger.TriggerType = ActionTriggerType.OnTopic;
                    trigger.Topic = topic;
                }
                else if (CurrentToken.Type == TokenType.CONNECT)
                {
                    ConsumeToken();
                    trigger.Trigger = triggerType.CLIENT_CONNECT;
                    trigger.TriggerType = ActionTriggerType.OnConnect;
                }
                else if (CurrentToken.Type == TokenType.DISCONNECT)
                {
                    ConsumeToken();
                    trigger.Trigger = triggerType.CLIENT_DISCONNECT;
                    trigger.TriggerType = ActionTriggerType.OnDisconnect;
                }
                else if (CurrentToken.Type == TokenType.SUBSCRIBE)
                {
                    ConsumeToken();
                    trigger.Trigger = triggerType.CLIENT_SUBSCRIBE;
                    trigger.TriggerType = ActionTriggerType.OnSubscribe;
                    // Optional topic filter
                    if (CurrentToken != null && CurrentToken.Type == TokenType.STRING)
                    {
                        string subTopic = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                        trigger.Topic = subTopic;
                    }
                }
                else if (CurrentToken.Type == TokenType.CRON)
                {
                    ConsumeToken(); // consume CRON
                    if (CurrentToken == null || CurrentToken.Type != TokenType.STRING)
                        throw Syntax($"Expected a STRING after CRON");
                    // The CRON text goes through UnquoteLotString rather than a plain quote trim,
                    // and is stored trimmed only after validation succeeds.
                    string rawExpr = UnquoteLotString(ExpectToken(TokenType.STRING).Value);
                    ConsumeToken();
                    // An invalid expression becomes a syntax error carrying CronSchedule's own
                    // message.
                    try { CronSchedule.Validate(rawExpr); }
                    catch (ArgumentException ex) { throw Syntax(ex.Message); }
                    trigger.Trigger = triggerType.CRON;
                    trigger.TriggerType = ActionTriggerType.OnTopic;
                    trigger.TriggerCondition = rawExpr.Trim();

                    // Optional WITH TIMEZONE '<IANA zone>': declares the zone the cron is evaluated in.
                    if (CurrentToken != null && CurrentToken.Type == TokenType.TO &&
                        string.Equals(CurrentToken.Value, "WITH", StringComparison.OrdinalIgnoreCase))
                    {
                        // WITH arrives as a TO-typed token, so its text is compared as well to
                        // tell it apart from other TO-typed words.
                        ConsumeToken(); // WITH
                        if (CurrentToken == null || CurrentToken.Type != TokenType.TIMEZONE)
                            throw Syntax("Expected TIMEZONE after WITH in ON CRON trigger");
                        ConsumeToken(); // TIMEZONE
                        if (CurrentToken == null || CurrentToken.Type != TokenType.STRING)
                            throw Syntax("Expected a STRING after WITH TIMEZONE");
                        string rawZone = UnquoteLotString(ExpectToken(TokenType.STRING).Value);
                        ConsumeToken();
                        // The zone is only checked to resolve; the trimmed raw name is stored, not
                        // the resolved zone.
                        try { CronSchedule.ResolveIanaTimeZone(rawZone); }
                        catch (ArgumentException ex) { throw Syntax(ex.Message); }
                        trigger.CronTimeZone = rawZone.Trim();
                        // A second WITH after the zone is always an error: a repeated TIMEZONE
                        // gets its own message, anything else the generic one.
                        if (CurrentToken != null && CurrentToken.Type == TokenType.TO &&
                            string.Equals(CurrentToken.Value, "WITH", StringComparison.OrdinalIgnoreCase))
                        {
                            if (PeekToken() != null && PeekToken().Type == TokenType.TIMEZONE)
                                throw Syntax("ON CRON WITH TIMEZONE must appear at most once");
                            throw Syntax("Expected TIMEZONE after WITH in ON CRON trigger");
                        }
                    }
                }
                else if (CurrentToken.Type == TokenType.EVERY)
                {
                    ConsumeToken(); // consume EVERY

                    // A day keyword selects the weekly form; otherwise a NUMBER and a unit word
                    // are required.
                    if (CurrentToken != null && IsDayOfWeekToken(CurrentToken.Type))
                    {
                        // EVERY <day> AT '10:00'
                        string compact = CurrentToken.Value.ToUpper();
                        ConsumeToken();
                        ExpectToken(TokenType.AT);
                        ConsumeToken(); // consume AT
                        string spec = ExpectToken(TokenType.STRING).Value.Trim('"');
                        ConsumeToken();
                        trigger.Trigger = triggerType.DATE_TIME;
                        trigger.TriggerType = ActionTriggerType.OnTopic;
                        // Example: EVERY monday AT "10:00" gives the condition "MONDAY 10:00",
                        // with the day upper-cased.
                        trigger.TriggerCondition = $"{compact} {spec}";
                    }
                    else
                    {
                        // EVERY interval IDENTIFIER
                        string value = ExpectToken(TokenType.NUMBER).Value;
                        ConsumeToken();
                        string unit = ExpectToken(TokenType.IDENTIFIER).Value;
                        ConsumeToken();

                        trigger.Trigger = triggerType.CYCLIC;
                        trigger.TriggerType = ActionTriggerType.OnTopic;
                        // The number and unit are stored as written, so EVERY 30 SECONDS gives "30
                        // SECONDS".
                        trigger.TriggerCondition = $"{value} {unit}";
                    }
                }
                else if (CurrentToken.Type == TokenType.TIMESTAMP)
                {
                    ConsumeToken(); // consume TIMESTAMP

                    string timestamp = ExpectToken(TokenType.STRING).Value.Trim('"');
                    ConsumeToken();

                    trigger.Trigger = triggerType.DATE_TIME;
                    trigger.TriggerType = ActionTriggerType.OnTopic;
                    // The timestamp text is stored as-is under DATE_TIME, the same trigger type
                    // the weekly EVERY form uses.
                    trigger.TriggerCondition = timestamp;
                }
                else
                {
                    // Any other token after ON, including a known keyword not listed above, ends
                    // with this error.
                    throw Syntax($"Invalid trigger type after 'ON'");
                }

                return trigger;
        }

        // Day tokens that can start an `EVERY <day> AT '…'` schedule.
        private static bool IsDayOfWeekToken(TokenType type)
        {
            // Exactly the seven day tokens, Monday to Sunday, are accepted.
            return type is TokenType.DAYOFMONDAY or TokenType.DAYOFTUESDAY or TokenType.DAYOFWEDNESDAY
                or TokenType.DAYOFTHURSDAY or TokenType.DAYOFFRIDAY or TokenType.DAYOFSATURDAY or TokenType.DAYOFSUNDAY;
        }

        // Check if current token is a type name
        private bool IsTypeToken(Token t)
        {
            // A null token, such as end of input, is never a type.
            if (t == null) return false;
            return t.Type == TokenType.INT_TYPE
                || t.Type == TokenType.BOOL_TYPE
                || t.Type == TokenType.STRING_TYPE
                || t.Type == TokenType.DOUBLE_TYPE
                || t.Type == TokenType.FLOAT_TYPE
                || t.Type == TokenType.TIMESTAMP_TYPE
                || t.Type == TokenType.ARRAY_TYPE
                || t.Type == TokenType.OBJECT_TYPE;
        }

        private bool IsLogicalOperator(TokenType operatorType)
        {
            return operatorType == TokenType.AND || operatorType == TokenType.OR;
        }

        // Map tokens to expression types for type inference
        private ExpressionVarHolder.KeywordType MapTokenToExpressionType(Token t, bool wasArrayBefore = false)
        {
            // FLOAT maps to DOUBLE, and an IDENTIFIER names a model, becoming MODELARRAY when
            // wasArrayBefore reports that an array type came just before it.
            switch (t.Type)
            {
                case TokenType.INT_TYPE: return ExpressionVarHolder.KeywordType.INT;
                case TokenType.BOOL_TYPE: return ExpressionVarHolder.KeywordType.BOOL;
                case TokenType.STRING_TYPE: return ExpressionVarHolder.KeywordType.STRING;
                case TokenType.DOUBLE_TYPE: return ExpressionVarHolder.KeywordType.DOUBLE;
                case TokenType.FLOAT_TYPE: return ExpressionVarHolder.KeywordType.DOUBLE;
                // This case checks TIMESTAMP_TYPE, which IsTypeToken accepts, as well as
                // TokenType.TIMESTAMP, the trigger keyword.
                case TokenType.TIMESTAMP_TYPE:
                case TokenType.TIMESTAMP: return ExpressionVarHolder.KeywordType.TIME_STRING;
                case TokenType.ARRAY_TYPE: return ExpressionVarHolder.KeywordType.ARRAY;
                case TokenType.OBJECT_TYPE: return ExpressionVarHolder.KeywordType.OBJECT;
                case TokenType.BYTES: return ExpressionVarHolder.KeywordType.BYTES;
                case TokenType.IDENTIFIER:
                    // If array was just before, this is a MODELARRAY
                    return wasArrayBefore ? ExpressionVarHolder.KeywordType.MODELARRAY : ExpressionVarHolder.KeywordType.MODEL;
                default:
                    // Unlisted tokens map to None instead of throwing, leaving the decision to the
                    // caller.
                    return ExpressionVarHolder.KeywordType.None;
            }
        }

        /// <summary>
        /// Recomputes model.HasConstraintVocabulary from scratch: does ANY field — at any
        /// depth — declare constraints?
        /// </summary>
        private static void RefreshModelConstraintVocabulary(ModelProvider model)
        {
            // The flag is recomputed from scratch rather than only set, so it also becomes false
            // when no field declares constraints.
            model.HasConstraintVocabulary = ModelHasConstraintVocabulary(model.Fields);
        }

        private static bool ModelHasConstraintVocabulary(Dictionary<string, ModelProvider.ModelField> fields)
        {
            // Depth-first search that stops at the first field, at any depth, with at least one
            // constraint; an empty dictionary gives false.
            foreach (var field in fields.Values)
            {
                if (field.Constraints != null && field.Constraints.Count > 0)
                    return true;
                if (field.Fields != null && field.Fields.Count > 0 && ModelHasConstraintVocabulary(field.Fields))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Evaluates a parse-time constant expression — a literal, possibly under a unary minus
        /// or inside parentheses — to its value. Numbers fold to int or double, strings to
        /// their text, TRUE and FALSE to bool. Anything else returns false.
        /// </summary>
        private static bool TryFoldConstraintConstant(ASTNode node, out object value)
        {
            // value stays null on every path that returns false.
            value = null;
            node = UnwrapParenConst(node);
            if (node is LiteralExpression literal && literal.Value != null)
            {
                var literalToken = literal.Value;
                switch (literalToken.Type)
                {
                    case TokenType.NUMBER:
                    {
                        // Keep integral literals as int, so 25 stays an int, not a double.
                        string text = literalToken.Value;
                        // Example: "2.5" and "1e3" become the doubles 2.5 and 1000; "25" becomes
                        // int 25; "3000000000" overflows int and falls through to the double 3e9.
                        // The invariant culture keeps '.' as the decimal point.
                        if ((text.Contains('.') || text.Contains('e') || text.Contains('E')) &&
                            double.TryParse(text, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double dbl))
                        {
                            value = dbl;
                            return true;
                        }
                        if (int.TryParse(text, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out int integer))
                        {
                            value = integer;
                            return true;
                        }
                        // Too large for int — keep it a double.
                        if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double wide))
                        {
                            value = wide;
                            return true;
                        }
                        return false;
                    }
                    case TokenType.STRING:
                        // String constants have surrounding double quotes trimmed, as names are
                        // elsewhere in this parser.
                        value = literalToken.Value.Trim('"');
                        return true;
                    case TokenType.TRUE:
                        value = true;
                        return true;
                    case TokenType.FALSE:
                        value = false;
                        return true;
                    default:
                        return false;
                }
            }
            // A numeric sign written against the literal: MINUS only.
            if (node is UnaryOperationExpression unary && unary.Operator == TokenType.MINUS &&
                TryFoldConstraintConstant(unary.Operand, out var operandValue) && operandValue != null)
            {
                // Example: -(5) folds to int -5 and -2.5 to double -2.5; -2147483648 becomes a
                // double because 2147483648 already exceeds int. A minus on a string or bool does
                // not fold.
                if (operandValue is int operandInt)
                {
                    value = -operandInt;
                    return true;
                }
                if (operandValue is double operandDouble)
                {
                    value = -operandDouble;
                    return true;
                }
            }
            // Other unary operators, variables and binary expressions do not fold.
            return false;
        }

        /// <summary>
        /// Looks through any number of enclosing parentheses.
        /// </summary>
        private static ASTNode UnwrapParenConst(ASTNode node)
        {
            // Nested parentheses such as ((5)) unwrap completely to the literal 5.
            while (node is ParenthesizedExpression paren)
                node = paren.Inner;
            return node;
        }

        /// <summary>
        /// Always parses at least one constraint, then one more after each AND, so c1 AND c2 AND c3
        /// gives three entries in source order.
        /// </summary>
        private List<TalroTix.Models.FieldConstraint> ParseModelFieldConstraints(ModelProvider.ModelField field)
        {
            var constraints = new List<TalroTix.Models.FieldConstraint>();
            constraints.Add(ParseOneModelFieldConstraint(field));
            while (CurrentToken != null && CurrentToken.Type == TokenType.AND)
            {
                ConsumeToken();
                constraints.Add(ParseOneModelFieldConstraint(field));
            }
            return constraints;
        }
    }
}
