/*
 * Checks LoT source text, notebook JSON or already-split entities, and returns a
 * LotValidationResult: positioned diagnostics plus error and warning counts. The snippet and
 * notebook entry points split their input into DEFINE-block entities and pass them to
 * ValidateEntities. That method runs a fixed pipeline: order Models by the Model they extend;
 * parse each entity while a shared LotResolutionScope gathers Models and Actions; run whole-batch
 * checks; generate and compile C#; lint; then report uncalled callable actions and tier limits.
 * Each entity's SyntaxOk flag is the shared state between steps: later steps read it, some clear
 * it, and a cleared entity is kept out of generation and lint. Thing blocks are set aside and
 * expanded, and each generated clause goes back through ValidateEntities with its positions mapped
 * onto the Thing source.
 */
using TalroTix.Agents;
using TalroTix.Agents.Definition;
using TalroTix.Actions;
using TalroTix.Models;
using TalroTix.MQTT;
using TalroTix.Projects;
using TalroTix.Rules;
using TalroTix.Routes;
using TalroTix.Things;
using TalroTix.VoT;
using TalroTix.Visus;
using Serilog;

namespace TalroTix.LOT.Validation;

/// <summary>
/// Validates LoT snippets, notebooks and parsed entities and reports positioned diagnostics.
/// </summary>
public static class LotValidator
{
    /// <summary>Syntax findings are reported for at most this many clauses per entity.</summary>
    private const int MaxDiagnosticsPerEntity = 50;

    /// <summary>Validates a LoT snippet.</summary>
    public static LotValidationResult ValidateSnippet(string lot, bool includeLive = true)
    {
        // A null snippet is read as empty text, so the checks below handle null, empty and
        // whitespace alike.
        var entities = LotnbParser.ListCellEntities(lot ?? "");
        if (entities.Count == 0)
        {
            if (string.IsNullOrWhiteSpace(lot))
                return Finish([], 0, "Nothing to validate.");

            // Content with no DEFINE block is an error, exactly like notebook cells.
            return Finish(
            [
                Diagnostic("error", "syntax", "LOT1001", "LoT has no DEFINE block.", null, null, null, 1, 1,
                    FirstLine(lot))
            ], 0, null);
        }

        // Snippets have no cells, so Notebook stays false and no diagnostic from this path carries
        // a cell index.
        return ValidateEntities(entities, new LotValidationOptions { IncludeLive = includeLive });
    }

    /// <summary>Validates a notebook payload: the same DEFINE blocks, plus notebook diagnostics.</summary>
    public static LotValidationResult ValidateNotebook(string json, bool includeLive = true)
    {
        // An empty payload stops here with a single error and zero entities, before the parser is
        // called.
        if (string.IsNullOrWhiteSpace(json))
            return Finish(
            [
                Diagnostic("error", "notebook", "LOT5001", "Notebook JSON is empty.", null, null, null, 1, 1, null)
            ], 0, null);

        LotnbParseResult parsed;
        try
        {
            // A parser exception becomes one LOT5001 error carrying the exception message, and no
            // entity is validated.
            parsed = LotnbParser.ParseJson(json);
        }
        catch (Exception ex)
        {
            return Finish(
            [
                Diagnostic("error", "notebook", "LOT5001", ex.Message, null, null, null, 1, 1, null)
            ], 0, null);
        }

        // These findings concern the notebook as a whole. ParseJson reported them as plain
        // strings, and MapNotebookError turns them into coded diagnostics.
        var notebookFindings = new List<LotDiagnostic>();
        foreach (var error in parsed.Errors) notebookFindings.Add(MapNotebookError(error));
        // This check deserializes the JSON a second time to find LoT cells that have text but
        // produced no entity, which ParseJson does not report.
        NoteCellsWithoutDefine(json, notebookFindings);

        // Notebook mode makes entity diagnostics carry their cell index and turns duplicate
        // definitions into notebook-stage findings (LOT5003).
        var result = ValidateEntities(parsed.AllEntities(),
            new LotValidationOptions { IncludeLive = includeLive, Notebook = true });
        // With no notebook findings, the entity result is returned unchanged, counts included.
        if (notebookFindings.Count == 0) return result;

        // Notebook findings go before the entity findings, and Finish recounts errors and warnings
        // over the merged list.
        var merged = notebookFindings.Concat(result.Diagnostics).ToList();
        return Finish(merged, result.Entities, null);
    }

    /// <summary>Validates parsed entities with *.lotnb and pre-deploy semantics.</summary>
    public static LotValidationResult ValidateEntities(
        IReadOnlyList<LotEntity> entities, LotValidationOptions? options = null)
    {
        // When options are omitted, the defaults of LotValidationOptions apply.
        options ??= new LotValidationOptions();
        var diagnostics = new List<LotDiagnostic>();

        var parsedItems = new List<ParsedEntity>(entities.Count);
        // This scope is the only state shared by all the steps below. It grows with each Model as
        // it parses and with each Action after parsing, and the parser and the generator resolve
        // names through it.
        var scope = new LotResolutionScope { IncludeLive = options.IncludeLive };

        // Models first, in dependency order, so a Model compiled later in the same
        // batch can extend a Model compiled earlier. Deploy order defines what is
        // valid, so validation has to follow it; anything else is a false positive.
        // Thing definitions are LoT input too, but they are compile units only after
        // expansion, so `validate` analyses the concrete entities a Thing produces.
        var thingEntities = new List<LotEntity>();
        // Things are removed here and validated last by ValidateThings, so none of them reaches
        // the parser or the scope.
        var others = new List<LotEntity>(entities.Count);
        foreach (var entity in entities)
        {
            if (entity.EntityType == LotEntityType.Thing)
                thingEntities.Add(entity);
            else
                others.Add(entity);
        }

        // Models come first, parents before children, and other entities follow in their input
        // order.
        var ordered = DeployOrder(others);

        foreach (var entity in ordered)
        {
            // Once more than 500 diagnostics exist, the remaining entities are not parsed at all
            // and do not appear in parsedItems. They still count in the Entities total returned at
            // the end.
            if (diagnostics.Count > 500) break; // a broken payload must never produce a wall of markers

            // Parsing a Model can consult the scope, which by now holds every earlier Model in
            // deploy order that parsed cleanly.
            var item = ParseEntity(entity, scope, options, diagnostics);
            parsedItems.Add(item);
            // An entity that failed to parse never joins the scope, so a Model that extends it
            // fails to resolve instead of resolving against a broken parent.
            if (!item.SyntaxOk) continue;

            // Only Models join the scope inside this loop, because the parser resolves Model names
            // while parsing but not action names.
            if (item.Node is ModelProvider model) scope.AddModel(model);
        }

        // Actions defined in this payload join the scope, so calls between them resolve.
        foreach (var item in parsedItems)
        {
            // Actions join after all parsing is done. A call to an action defined later in the
            // same payload therefore still resolves during generation.
            if (item.SyntaxOk && item.Node is ActionNode action) scope.AddAction(action);
        }

        // Order matters here: these three checks can clear SyntaxOk (duplicates, unknown Model
        // types), which keeps those entities out of generation and lint below.
        NoteDuplicates(parsedItems, options, diagnostics);
        // This runs after every Model has joined the scope, so a field can name a Model defined
        // anywhere in the payload.
        NoteUnknownModelTypes(parsedItems, scope, options, diagnostics);
        // Replacement notes are info only and need the live system, so the method returns at once
        // when live data is excluded.
        NoteReplacements(parsedItems, scope, diagnostics);

        // Call sites, gathered so a callable action that nothing in scope calls is
        // reported as unused.
        var calls = new HashSet<string>(StringComparer.Ordinal);
        // Call sites come from every entity that parsed, not just those that will compile. A call
        // made by a broken entity still counts as a use.
        foreach (var item in parsedItems)
        {
            // The duplicate and unknown-type checks above may have cleared this flag, so their
            // call sites are not collected.
            if (!item.SyntaxOk) continue;
            // Names are compared case-sensitively here (ordinal set), unlike the case-insensitive
            // duplicate and tier checks.
            LotLint.CollectCalls(item.Node, calls);
        }

        // Calls made by deployed actions count too, so a callable action that only the live system
        // uses is not reported as uncalled.
        if (options.IncludeLive)
        {
            // Each live action's calls go into the same set as those from the payload.
            foreach (var action in ActionHandler.SnapshotActions())
                LotLint.CollectCalls(action, calls);
        }

        // Python, Theme and Panel blocks were checked while parsing. Routes and agents
        // are linted without compiling; everything else is generated and compiled.
        var jobs = new List<ParsedEntity>();
        // jobs and compileJobs are filled in step, so index i in each refers to the same entity.
        // Compile relies on this to map results back.
        var compileJobs = new List<LotCompileChecker.Job>();
        // Routes and Agents go here straight away. Compiled entities are added after compilation,
        // so the lint list holds them last.
        var lintable = new List<ParsedEntity>();
        foreach (var item in parsedItems)
        {
            // An entity whose flag was cleared by any earlier step is neither linted nor compiled.
            if (!item.SyntaxOk) continue;

            // Python, Theme and Panel blocks were fully checked in ParseEntity and have nothing to
            // generate or lint.
            if (item.Entity.EntityType is LotEntityType.Python or LotEntityType.Theme or LotEntityType.Panel)
            {
                continue;
            }

            // Routes and Agents are linted only; no C# is generated or compiled for them here.
            if (item.Entity.EntityType is LotEntityType.Route or LotEntityType.Agent)
            {
                lintable.Add(item);
                continue;
            }

            // Resolve returns null after it has recorded a resolve diagnostic, and that entity
            // then drops out of compile and lint.
            var job = Resolve(item, scope, options, diagnostics);
            if (job == null) continue;

            // The entity and its job are added together to keep the two lists aligned.
            jobs.Add(item);
            compileJobs.Add(job.Value);
        }

        // Compile sets CompileFailed on any entity with a compiler finding. The next step uses
        // that flag to decide which compiled entities go on to lint.
        Compile(jobs, compileJobs, options, diagnostics);
        // Only entities that compiled without findings are linted, so lint findings never pile up
        // on top of compiler errors.
        AddCompiled(jobs, lintable);

        // A null predicate is passed on when live data is excluded. Route references in Model data
        // then have nothing to be checked against here.
        Func<string, bool>? routeExists = null;
        if (options.IncludeLive)
        {
            // Routes in this payload, or a live route with the same name.
            var snippetRoutes = new HashSet<string>(StringComparer.Ordinal);
            // Only routes that parsed and have a name count as payload routes.
            foreach (var item in parsedItems)
                if (item.SyntaxOk && item.Entity.EntityType == LotEntityType.Route &&
                    !string.IsNullOrEmpty(item.Entity.Name)) snippetRoutes.Add(item.Entity.Name);
            // The predicate combines this payload's routes with the live ones, and compares the
            // payload names case-sensitively.
            routeExists = name => snippetRoutes.Contains(name) || scope.LiveRouteExists(name);
        }

        foreach (var item in lintable)
        {
            // Every lintable item parsed with a non-null Node, since SyntaxOk requires one.
            var node = item.Node!;
            var kind = EntityTypeName(item.Entity.EntityType);
            var name = item.Entity.Name;
            var source = item.Entity.Content;
            // The define line and entity content are passed so LotLint can place its findings in
            // the source the entity came from.
            var line = DefineLine(item.Entity);
            // A cell index goes in only in notebook mode, matching the other diagnostics from this
            // pass.
            LotLint.Apply(node, kind, name, source, line, options.Notebook ? item.Entity.CellIndex : null, diagnostics);

            // Models that reach lint also get their data checked, using the route predicate built
            // above.
            if (node is ModelProvider model)
                LotLint.ApplyModelData(model, routeExists, null, kind, name, source, line,
                    options.Notebook ? item.Entity.CellIndex : null, diagnostics);
        }

        // This scans every parsed entity with an ActionNode, including those whose SyntaxOk was
        // cleared after parsing.
        NoteUncalled(parsedItems, calls, options, diagnostics);
        // Tier checks compare against live counts and license limits, so they make sense only when
        // live data is included.
        if (options.IncludeLive)
            NoteTier(parsedItems, diagnostics);

        // Thing diagnostics come after all others. Each expanded clause is validated by a nested
        // call to this method.
        ValidateThings(thingEntities, options, diagnostics);

        // The count is the number of entities passed in, Things included, whether or not each one
        // was processed.
        return Finish(diagnostics, entities.Count, null);
    }

    /// <summary>
    /// Folds notebook-level problems into an existing result (used when a notebook is
    /// first parsed and then validated, so both views agree).
    /// </summary>
    internal static LotValidationResult WithNotebookParseErrors(
        LotValidationResult result, IReadOnlyList<string> parserErrors)
    {
        // With no parser errors, the result is returned as is, so its message and counts stay
        // untouched.
        if (parserErrors.Count == 0) return result;
        // The parser errors go after the existing diagnostics, and Finish recounts errors and
        // warnings over the merged list.
        var merged = new List<LotDiagnostic>(result.Diagnostics);
        // Each string is coded the same way as in ValidateNotebook.
        foreach (var error in parserErrors) merged.Add(MapNotebookError(error));
        return Finish(merged, result.Entities, null);
    }

    /// <summary>Orders Models so that each one follows the Model id it extends.</summary>
    private static List<LotEntity> DeployOrder(IReadOnlyList<LotEntity> entities)
    {
        // Only named Models can be looked up as parents. If two share a name, the first keeps the
        // slot and is the one that gets placed ahead of its children.
        var models = new Dictionary<string, LotEntity>(StringComparer.Ordinal);
        foreach (var entity in entities)
            if (entity.EntityType == LotEntityType.Model && !string.IsNullOrEmpty(entity.Name))
                models.TryAdd(entity.Name, entity);

        var ordered = new List<LotEntity>(entities.Count);
        // This set keeps a Model from being added twice when several children share a parent or a
        // chain loops back.
        var placed = new HashSet<LotEntity>();

        // Recursion places the parent before the model itself. For example, input [Action X, Model
        // Child extends Base, Model Base] gives [Base, Child, Action X].
        void PlaceModel(LotEntity model, int depth)
        {
            // A model placed through an earlier child is skipped here, which keeps each model at
            // its first position.
            if (placed.Contains(model)) return;

            // A cycle is another Model's problem, not a reason to hang validation.
            var parentName = depth >= 32 ? null : DependencyExtractor.ExtractParentModelName(model.Content);
            // Beyond depth 32 the parent is not looked up, so a cycle ends by placing a model
            // without its parent. With A extending B and B extending A, the chain recurses to
            // depth 32, places A there, then B on the way back, giving A, B.
            if (parentName != null && models.TryGetValue(parentName, out var parent) &&
                !ReferenceEquals(parent, model))
                PlaceModel(parent, depth + 1);

            // The Add check guards against a model that was placed during its own recursion, for
            // example through a cycle.
            if (placed.Add(model)) ordered.Add(model);
        }

        // Models without a name are placed too; they simply cannot be found as a parent.
        foreach (var entity in entities)
            if (entity.EntityType == LotEntityType.Model) PlaceModel(entity, 0);

        // Non-Model entities keep the relative order they had in the input.
        foreach (var entity in entities)
            if (entity.EntityType != LotEntityType.Model) ordered.Add(entity);

        return ordered;
    }

    /// <summary>
    /// Reports Model fields whose Model type is not defined in scope and marks the
    /// Model as failed, so it is not generated.
    /// </summary>
    private static void NoteUnknownModelTypes(
        List<ParsedEntity> parsed, LotResolutionScope scope, LotValidationOptions options,
        List<LotDiagnostic> diagnostics)
    {
        // Only Models that parsed can be checked, since the field tree comes from the parsed
        // ModelProvider.
        foreach (var item in parsed)
        {
            if (!item.SyntaxOk || item.Node is not ModelProvider model) continue;

            // Each missing type name appears in this list once per Model, even if several fields
            // use it.
            var missing = new List<string>();
            // Nested field trees are searched too, so an unknown type inside an OBJECT-like field
            // is also found.
            CollectUnknownModelTypes(model.Fields, scope, missing, 0);

            foreach (var name in missing)
            {
                // The position is a best guess from the source text, since fields carry no
                // position of their own.
                var (line, column) = FindModelTypeUse(item.Entity.Content, name);
                // Offset shifts the entity-relative line to the entity's place in the source and
                // attaches the cell in notebook mode.
                diagnostics.Add(Offset(Diagnostic("error", "resolve", "LOT2002",
                    $"Model type '{name}' is not defined. Define it, or use a field type such as STRING, INT, DOUBLE, BOOL, ARRAY, or OBJECT.",
                    "Model", item.Entity.Name, null, line, column, LineAt(item.Entity.Content, line)),
                    item.Entity, options.Notebook ? item.Entity.CellIndex : null));
            }

            // Clearing the flag keeps this Model out of generation, compile and lint. It stays in
            // the scope, because it joined the scope while parsing.
            if (missing.Count > 0) item.SyntaxOk = false;
        }
    }

    private static void CollectUnknownModelTypes(
        Dictionary<string, ModelProvider.ModelField>? fields, LotResolutionScope scope,
        List<string> missing, int depth)
    {
        // The depth cap stops very deep or self-nesting field trees from recursing without limit.
        if (fields == null || depth > 32) return;

        foreach (var field in fields.Values)
        {
            // A field with no specific type has a null type here and is never reported.
            var type = field.SpecificType?.Type;
            // Only MODEL and MODELARRAY fields name another Model. A type is missing only when the
            // scope, live Models included when enabled, cannot find it.
            if (type is ExpressionVarHolder.KeywordType.MODEL or ExpressionVarHolder.KeywordType.MODELARRAY &&
                !string.IsNullOrEmpty(field.DeclaredModelName) &&
                scope.FindModel(field.DeclaredModelName) == null &&
                !missing.Contains(field.DeclaredModelName))
            {
                // Contains keeps each name once per Model, so several fields using one undefined
                // type give a single diagnostic.
                missing.Add(field.DeclaredModelName);
            }

            // The nested fields of every field are searched, whatever the type of that field.
            CollectUnknownModelTypes(field.Fields, scope, missing, depth + 1);
        }
    }

    private static (int Line, int Column) FindModelTypeUse(string? source, string name)
    {
        // Without source there is nothing to search, so the start of the entity is used.
        if (string.IsNullOrEmpty(source)) return (1, 1);
        // Lines are split on '\n' only, so a CRLF line keeps its '\r'.
        var lines = source.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Only lines that start with ADD after indentation are treated as field declarations.
            if (!line.TrimStart().StartsWith("ADD", StringComparison.Ordinal)) continue;
            // The name must have a space on both sides, so a partial match inside a longer word is
            // skipped. A name at the very end of a line has no trailing space and is not found
            // there.
            var index = line.IndexOf(" " + name + " ", StringComparison.Ordinal);
            // index points at the leading space, so +2 gives the 1-based column of the name. In "
            // ADD owner Person x" the match is at index 11, giving column 13.
            if (index >= 0) return (i + 1, index + 2);
        }
        // With no match, the diagnostic falls back to the first line, first column.
        return (1, 1);
    }

    /// <summary>Parses one entity; syntax findings are recorded as diagnostics, not thrown to the caller.</summary>
    private static ParsedEntity ParseEntity(
        LotEntity entity, LotResolutionScope scope, LotValidationOptions options, List<LotDiagnostic> diagnostics)
    {
        // SyntaxOk starts false, so any path that does not set it leaves the entity excluded.
        var item = new ParsedEntity { Entity = entity };
        // Cell indices go on diagnostics only in notebook mode.
        var cell = options.Notebook ? entity.CellIndex : (int?)null;

        switch (entity.EntityType)
        {
            // Python blocks are counted as parsed even when the syntax check reports an error.
            // They are skipped later anyway, so the flag has no further effect.
            case LotEntityType.Python:
                // A Python block is not LoT; only its syntax is checked.
                CheckPython(entity, cell, diagnostics);
                item.SyntaxOk = true;
                return item;

            case LotEntityType.Theme:
                // Theme and Panel use their own parsers; success is read back from whether an
                // error now carries this entity's name.
                CheckTheme(entity, cell, diagnostics);
                item.SyntaxOk = !HasErrors(diagnostics, entity);
                return item;

            case LotEntityType.Panel:
                CheckPanel(entity, cell, diagnostics);
                item.SyntaxOk = !HasErrors(diagnostics, entity);
                return item;
        }

        // Entity types without a LoT grammar here are parsed as Unknown.
        var parseType = entity.EntityType switch
        {
            LotEntityType.Model => ParseType.Model,
            LotEntityType.Action => ParseType.Action,
            LotEntityType.Route => ParseType.Route,
            LotEntityType.Rule => ParseType.Rule,
            LotEntityType.Agent => ParseType.Agent,
            _ => ParseType.Unknown
        };

        // The parser gets its tokens and the raw content separately. A null content is read as
        // empty for the lexer but passed through as is to Parse.
        var parser = new ASTParser(new Lexer().Tokenize(entity.Content ?? ""))
        {
            ValidationMode = true,
            ModelResolver = scope.FindModel
        };

        try
        {
            item.Script = parser.Parse(entity.Content, parseType);
            // Node is the part later steps inspect: ModelProvider, ActionNode or RouteProvider. A
            // null here marks the entity as failed below.
            item.Node = item.Script?.RunActions;
        }
        catch (LotSyntaxException)
        {
            // The parser already recorded the finding.
        }
        catch (Exception ex)
        {
            // An unexpected exception becomes one syntax error at the entity's first line.
            diagnostics.Add(Offset(Diagnostic("error", "syntax", "LOT1001", ex.Message,
                EntityTypeName(entity.EntityType), entity.Name, null, 1, 1, FirstLine(entity.Content)),
                entity, cell));
        }

        var recorded = 0;
        foreach (var found in parser.ValidationDiagnostics)
        {
            // At most MaxDiagnosticsPerEntity parser findings are copied out, and any further ones
            // are dropped.
            if (recorded >= MaxDiagnosticsPerEntity) break;
            // Parser positions are relative to the entity, so each finding is shifted to the
            // source line.
            diagnostics.Add(Offset(found, entity, cell));
            recorded++;
        }

        // A single recorded finding of any kind, or a missing node, marks the entity as failed.
        item.SyntaxOk = recorded == 0 && item.Node != null;

        // Agents parse as routes, so their clauses get an extra semantic check here. That check
        // can fail an agent that parsed cleanly.
        if (item.SyntaxOk && entity.EntityType == LotEntityType.Agent)
            item.SyntaxOk = CheckAgentClauses(item, cell, diagnostics);

        // This ensures a failed entity carries at least one error. For example, a parse that
        // returns no node and records nothing gets the generic "Could not parse" message.
        if (!item.SyntaxOk && recorded == 0 && !HasErrors(diagnostics, entity))
            diagnostics.Add(Offset(Diagnostic("error", "syntax", "LOT1001",
                $"Could not parse {EntityTypeName(entity.EntityType)} '{entity.Name}'.",
                EntityTypeName(entity.EntityType), entity.Name, null, 1, 1, FirstLine(entity.Content)), entity, cell));

        return item;
    }

    /// <summary>
    /// Checks the agent clauses by building the agent definition from the parsed route.
    /// </summary>
    private static bool CheckAgentClauses(ParsedEntity parsed, int? cell, List<LotDiagnostic> diagnostics)
    {
        // A node other than a RouteProvider cannot be read as an agent, and the agent is marked
        // failed without a diagnostic.
        if (parsed.Node is not RouteProvider route) return false;

        try
        {
            // Only whether the definition can be built is checked; the result is discarded.
            AgentDefinition.FromRoute(route);
            return true;
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException is turned into a diagnostic. Its message becomes a resolve
            // error placed at the agent's first line.
            diagnostics.Add(Offset(
                Diagnostic("error", "resolve", "LOT2005", ex.Message, "Agent", parsed.Entity.Name, null, 1, 1,
                    FirstLine(parsed.Entity.Content)), parsed.Entity, cell));
            return false;
        }
    }

    /// <summary>Generates the C# and records any failure. Returns null when the entity does not resolve.</summary>
    private static LotCompileChecker.Job? Resolve(
        ParsedEntity item, LotResolutionScope scope, LotValidationOptions options, List<LotDiagnostic> diagnostics)
    {
        // Without a node there is nothing to generate from, and no diagnostic is added here.
        if (item.Node == null) return null;

        // The generator resolves Model and action names through the same scope the parser filled.
        var generator = new CSharpGenerator { ResolutionScope = scope };
        try
        {
            var isRule = item.Entity.EntityType == LotEntityType.Rule;
            // Rules are generated from the whole Script, while other entity types are generated
            // from their node alone.
            var code = isRule
                ? generator.Generate(item.Script!)
                : generator.Generate(item.Node, int.MaxValue, false, false);
            // The rule flag travels with the code so the compile checker can handle rule output
            // its own way.
            return new LotCompileChecker.Job(code, isRule);
        }
        catch (Exception ex)
        {
            // Any generation failure becomes a single resolve diagnostic, coded and positioned
            // from the exception.
            diagnostics.Add(ResolveDiagnostic(item, options, ex));
            return null;
        }
    }

    /// <summary>
    /// Compiles every job and maps each finding back to the entity it came from.
    /// </summary>
    private static void Compile(
        List<ParsedEntity> items, List<LotCompileChecker.Job> jobs, LotValidationOptions options,
        List<LotDiagnostic> diagnostics)
    {
        // With no jobs the checker is not called at all.
        if (jobs.Count == 0) return;

        IReadOnlyList<IReadOnlyList<LotCompileChecker.CompileError>> results;
        try
        {
            // One result list comes back per job, and results[i] is taken to belong to items[i].
            results = LotCompileChecker.Check(jobs);
        }
        catch (Exception ex)
        {
            // If the checker itself fails, every job is marked failed and each gets the same
            // message, so none of them is linted.
            foreach (var item in items)
            {
                diagnostics.Add(CompileDiagnostic(item, options, ex.Message));
                item.CompileFailed = true;
            }
            return;
        }

        for (var i = 0; i < items.Count; i++)
        {
            // An entity with no compiler errors stays unmarked and is linted later.
            if (results[i].Count == 0) continue;

            items[i].CompileFailed = true;
            foreach (var error in results[i])
            {
                // The generated line, when known, is added to the message, because the diagnostic
                // itself points at the entity's first line.
                var message = error.GeneratedLine > 0
                    ? $"{error.Message} (generated line {error.GeneratedLine})"
                    : error.Message;
                diagnostics.Add(CompileDiagnostic(items[i], options, message));
            }
        }
    }

    private static void AddCompiled(List<ParsedEntity> items, List<ParsedEntity> lintable)
    {
        // Entities marked failed by Compile are left out, so they are not linted on top of their
        // compile errors.
        foreach (var item in items)
            if (!item.CompileFailed) lintable.Add(item);
    }

    /// <summary>
    /// Compile findings are placed at the entity's first line, since generated code lines do not
    /// map back to LoT source.
    /// </summary>
    private static LotDiagnostic CompileDiagnostic(ParsedEntity item, LotValidationOptions options, string message)
        => Offset(Diagnostic("error", "compile", "LOT3001", message,
            EntityTypeName(item.Entity.EntityType), item.Entity.Name, null, 1, 1,
            FirstLine(item.Entity.Content)), item.Entity, options.Notebook ? item.Entity.CellIndex : null);

    private static LotDiagnostic ResolveDiagnostic(ParsedEntity item, LotValidationOptions options, Exception ex)
    {
        // LOT2005 is the default for any generation failure that is not recognised below.
        var code = "LOT2005";
        var stage = "resolve";

        // The code is chosen from the exception type or its message. "Model 'Sensor' not found"
        // gives LOT2002, "Callable action 'x' ..." gives LOT2001, and anything else keeps LOT2005.
        if (ex is ModelNotFoundException ||
            (ex.Message?.Contains("Model '", StringComparison.Ordinal) == true &&
             ex.Message.Contains("not found", StringComparison.Ordinal)))
        {
            code = "LOT2002";
        }
        else if (ex.Message?.Contains("Callable action", StringComparison.Ordinal) == true)
        {
            code = "LOT2001";
        }

        // The name quoted in the message is used to look for a line in the entity source; without
        // a match the position is (1, 1).
        var (line, column) = FindCallSite(item.Entity.Content, ex.Message);

        // A null message falls back to a fixed text.
        return Offset(
            Diagnostic("error", stage, code, ex.Message ?? "Could not resolve references.",
                EntityTypeName(item.Entity.EntityType), item.Entity.Name, null, line, column,
                LineAt(item.Entity.Content, line)),
            item.Entity, options.Notebook ? item.Entity.CellIndex : null);
    }

    private static void NoteDuplicates(
        List<ParsedEntity> parsed, LotValidationOptions options, List<LotDiagnostic> diagnostics)
    {
        // The key joins type and name and is compared ignoring case, so Action "Foo" and Action
        // "foo" collide, while Model "Foo" and Action "Foo" do not.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in parsed)
        {
            // Unnamed entities cannot collide and are skipped.
            if (string.IsNullOrEmpty(item.Entity.Name)) continue;

            var key = item.Entity.EntityType + "\n" + item.Entity.Name;
            // The first occurrence stays valid; only later ones are reported and excluded.
            if (seen.Add(key)) continue;

            // A duplicate is a notebook-stage finding in notebook mode and a resolve finding
            // otherwise.
            var code = options.Notebook ? "LOT5003" : "LOT2003";
            var stage = options.Notebook ? "notebook" : "resolve";
            // The position is the entity's define line, used directly rather than through Offset.
            diagnostics.Add(Diagnostic("error", stage, code,
                $"{EntityTypeName(item.Entity.EntityType)} '{item.Entity.Name}' is defined more than once.",
                EntityTypeName(item.Entity.EntityType), item.Entity.Name,
                options.Notebook ? item.Entity.CellIndex : null, DefineLine(item.Entity), 1,
                FirstLine(item.Entity.Content)));
            // Clearing the flag keeps the later copy out of generation and lint.
            item.SyntaxOk = false;
        }
    }

    private static void NoteReplacements(
        List<ParsedEntity> parsed, LotResolutionScope scope, List<LotDiagnostic> diagnostics)
    {
        // Live lookups are the whole point of this check, so it does nothing when live data is
        // excluded.
        if (!scope.IncludeLive) return;

        foreach (var item in parsed)
        {
            // Entities that failed, or have no name, are not checked against live state.
            if (!item.SyntaxOk || string.IsNullOrEmpty(item.Entity.Name)) continue;

            // Types without a live store here, such as Python, Theme or Panel, never count as
            // replacements.
            var exists = item.Entity.EntityType switch
            {
                LotEntityType.Action => scope.LiveActionExists(item.Entity.Name),
                LotEntityType.Model => scope.LiveModelExists(item.Entity.Name),
                LotEntityType.Route => scope.LiveRouteExists(item.Entity.Name),
                LotEntityType.Agent => scope.LiveAgentExists(item.Entity.Name),
                LotEntityType.Rule => LiveRuleExists(item.Entity.Name),
                _ => false
            };
            if (!exists) continue;

            // An info diagnostic does not count as an error or warning in Finish, so it never
            // makes the result invalid.
            diagnostics.Add(Diagnostic("info", "resolve", "LOT2004",
                $"Deploying this would replace the live {EntityTypeName(item.Entity.EntityType)} '{item.Entity.Name}'.",
                EntityTypeName(item.Entity.EntityType), item.Entity.Name, null, DefineLine(item.Entity), 1,
                FirstLine(item.Entity.Content)));
        }
    }

    private static bool LiveRuleExists(string name)
    {
        // Rules are found by scanning every operation's rule list, ignoring case. Null entries are
        // tolerated.
        foreach (var list in PermissionRules.RulesByOperation.Values)
            foreach (var rule in list)
                if (string.Equals(rule?.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static void NoteUncalled(
        List<ParsedEntity> parsed, HashSet<string> calls, LotValidationOptions options,
        List<LotDiagnostic> diagnostics)
    {
        foreach (var item in parsed)
        {
            // Only action entities with a node are checked, whatever their SyntaxOk state.
            if (item.Node is not ActionNode action) continue;
            // Non-callable actions have no callers to expect, so they are not reported.
            if (!action.IsCallable) continue;
            // Matching is case-sensitive against the set built from payload calls and, when live
            // data is included, from live action calls.
            if (string.IsNullOrEmpty(action.Name) || calls.Contains(action.Name)) continue;

            diagnostics.Add(Diagnostic("warning", "lint", "LOT4003",
                $"Callable action '{action.Name}' is not called by anything in scope.",
                "Action", action.Name, options.Notebook ? item.Entity.CellIndex : null,
                DefineLine(item.Entity), 1, FirstLine(item.Entity.Content)));
        }
    }

    private static void NoteTier(List<ParsedEntity> parsed, List<LotDiagnostic> diagnostics)
    {
        // Any exception from the handlers or the limits skips all remaining tier checks, not just
        // the one that failed.
        try
        {
            // Only names that are not live yet take a new slot, so updates do not count against
            // the limit.
            WarnTier("action", CountNew(parsed, LotEntityType.Action),
                ActionHandler.Actions.Count, TierLimits.ActionLimit, diagnostics);
            WarnTier("model", CountNew(parsed, LotEntityType.Model),
                ModelHandler.Models?.Count ?? 0, TierLimits.ModelLimit, diagnostics);
            // Routes are counted by slots used rather than by the number of route objects.
            WarnTier("route", CountNew(parsed, LotEntityType.Route),
                RouteHandler.RouteSlotsUsed, TierLimits.RouteLimit, diagnostics);
        }
        catch (Exception ex)
        {
            // Logged at debug level only, so an unavailable license source never shows up as a
            // diagnostic.
            Log.Debug(ex, "LoT validator skipped tier checks because license limits are unavailable.");
        }
    }

    private static int CountNew(List<ParsedEntity> parsed, LotEntityType type)
    {
        // A name that already exists is an update, not a new slot, and a payload can
        // define the same name twice. Count the distinct missing names only.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in parsed)
            if (item.Entity.EntityType == type && !string.IsNullOrEmpty(item.Entity.Name))
                names.Add(item.Entity.Name);

        var count = 0;
        foreach (var name in names)
        {
            // Only Actions, Models and Routes have a live lookup here; any other type counts as
            // new.
            var exists = type switch
            {
                LotEntityType.Action => ActionExists(name),
                LotEntityType.Model => ModelExists(name),
                LotEntityType.Route => RouteExists(name),
                _ => false
            };
            if (!exists) count++;
        }
        return count;
    }

    private static bool ActionExists(string name)
    {
        // The lookup scans a snapshot of live actions, ignoring case, matching how CountNew merges
        // names.
        foreach (var action in ActionHandler.SnapshotActions())
            if (string.Equals(action.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool ModelExists(string name)
    {
        // A null model store means no Models are live, so every name counts as new.
        if (ModelHandler.Models == null) return false;
        foreach (var model in ModelHandler.SnapshotModels())
            if (string.Equals(model?.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool RouteExists(string name)
    {
        foreach (var route in RouteHandler.SnapshotRoutes())
            if (string.Equals(route?.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static void WarnTier(string kind, int incoming, int live, int limit, List<LotDiagnostic> diagnostics)
    {
        // A limit of zero or less is not enforced. A payload with nothing new never warns, even if
        // live usage is already over the limit. For example, 48 live, 3 new and a limit of 50
        // gives 51 > 50 and a warning "(51 of 50)".
        if (limit <= 0 || incoming == 0 || live + incoming <= limit) return;

        diagnostics.Add(Diagnostic("warning", "lint", "LOT4004",
            $"Deploying this would exceed the {kind} limit ({live + incoming} of {limit}).",
            null, null, null, 1, 1, null));
    }

    private static void CheckPython(LotEntity entity, int? cell, List<LotDiagnostic> diagnostics)
    {
        // The Python check may be skipped, pass, or fail with a position relative to the block.
        var outcome = PythonSyntax.Check(entity.Content ?? "", entity.Name);
        // With no interpreter the block is neither passed nor failed. An info note is added so the
        // missing check is visible.
        if (outcome.Skipped)
        {
            diagnostics.Add(Diagnostic("info", "notebook", "LOT5007",
                "Python syntax check was skipped because no Python interpreter is available.",
                "Python", entity.Name, cell, DefineLine(entity), 1, null));
            return;
        }
        if (outcome.Ok) return;

        diagnostics.Add(Diagnostic("error", "notebook", "LOT5005",
            outcome.Message ?? "Python syntax error.", "Python", entity.Name, cell,
            outcome.Line < 1 ? DefineLine(entity) : DefineLine(entity) + outcome.Line - 1,
            outcome.Column < 1 ? 1 : outcome.Column,
            LineAt(entity.Content, outcome.Line)));
    }

    private static void CheckTheme(LotEntity entity, int? cell, List<LotDiagnostic> diagnostics)
    {
        // Only success and the first error are used. Further errors are not reported, and the
        // position is the define line.
        var outcome = ThemeParser.Parse(entity.Content ?? "");
        if (outcome.Success) return;

        // The first error message is reported, or a fixed text when the parser gave none.
        var message = outcome.Errors.Count > 0 ? outcome.Errors[0] : "Theme failed to parse.";
        diagnostics.Add(Diagnostic("error", "notebook", "LOT5006", message, "Theme", entity.Name, cell,
            DefineLine(entity), 1, FirstLine(entity.Content)));
    }

    private static void CheckPanel(LotEntity entity, int? cell, List<LotDiagnostic> diagnostics)
    {
        // Panels are checked with the LoTV parser and reported under the same code as Themes.
        var outcome = LoTVParser.Parse(entity.Content ?? "");
        if (outcome.Success) return;

        var message = outcome.Errors.Count > 0 ? outcome.Errors[0] : "Panel failed to parse.";
        diagnostics.Add(Diagnostic("error", "notebook", "LOT5006", message, "Panel", entity.Name, cell,
            DefineLine(entity), 1, FirstLine(entity.Content)));
    }

    /// <summary>
    /// Reports LoT cells that have content but no DEFINE block.
    /// </summary>
    private static void NoteCellsWithoutDefine(string json, List<LotDiagnostic> diagnostics)
    {
        List<LotnbCell>? cells;
        try
        {
            // Property names are matched ignoring case, so the cell fields bind however their JSON
            // keys are cased.
            cells = System.Text.Json.JsonSerializer.Deserialize<List<LotnbCell>>(json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (System.Text.Json.JsonException)
        {
            // JSON that does not deserialize as a cell list adds nothing here. Problems with the
            // JSON itself come from ParseJson.
            return;
        }

        if (cells == null) return;

        // i is the cell's position in the list and becomes the diagnostic's cell index.
        for (var i = 0; i < cells.Count; i++)
        {
            var cell = cells[i];
            // Only cells whose language is "lot", ignoring case, are checked; other languages are
            // expected to lack DEFINE blocks.
            if (!string.Equals(cell.Language, "lot", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrWhiteSpace(cell.Value)) continue;
            // This uses the same entity splitter as ValidateSnippet, so a notebook cell and a
            // snippet with the same text agree.
            if (LotnbParser.ListCellEntities(cell.Value).Count > 0) continue;

            diagnostics.Add(Diagnostic("error", "notebook", "LOT5002",
                "LoT cell has content but no DEFINE block.", null, null, i, 1, 1,
                FirstLine(cell.Value)));
        }
    }

    /// <summary>Maps a notebook parser error to a notebook diagnostic code.</summary>
    private static LotDiagnostic MapNotebookError(string error)
    {
        // LOT5001 is the fallback for any notebook error that matches neither message pattern.
        var code = "LOT5001";
        if (error.Contains("missing script name", StringComparison.OrdinalIgnoreCase))
            code = "LOT5004";
        else if (error.Contains("Invalid JSON", StringComparison.OrdinalIgnoreCase) ||
                 error.Contains("Empty or null JSON", StringComparison.OrdinalIgnoreCase))
            code = "LOT5001";

        return Diagnostic("error", "notebook", code, error, null, null, null, 1, 1, null);
    }

    private static bool HasErrors(List<LotDiagnostic> diagnostics, LotEntity entity)
    {
        // Scanning from the end finds recent diagnostics first. The match is by entity name only,
        // not by entity type.
        for (var i = diagnostics.Count - 1; i >= 0; i--)
        {
            var diagnostic = diagnostics[i];
            if (diagnostic.Severity == "error" && diagnostic.EntityName == entity.Name) return true;
        }
        return false;
    }

    /// <summary>
    /// Parses Thing blocks, expands every affected root Thing and validates the
    /// entities each expansion produces.
    /// </summary>
    private static void ValidateThings(
        List<LotEntity> things, LotValidationOptions options, List<LotDiagnostic> diagnostics)
    {
        // Without Thing blocks, no live library is loaded.
        if (things.Count == 0) return;

        // The empty library is the default when live data is excluded or cannot be loaded.
        var live = ThingLibrary.Empty;
        if (options.IncludeLive)
            try
            {
                // A null library from the provider is treated as empty.
                live = LiveThings() ?? ThingLibrary.Empty;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "LoT validator skipped the live Thing library.");
                // A failed load degrades to a warning, and expansion uses only this payload's
                // definitions.
                diagnostics.Add(Diagnostic("warning", "resolve", "LOT2005",
                    "The live Thing library is unavailable; validation used only the definitions in this payload.",
                    "Thing", null, null, 1, 1, null));
            }

        // Each definition keeps the block it came from, so findings can later be placed in that
        // block's source.
        var owned = new List<(LotEntity Entity, ThingDefinition Definition)>();
        var incoming = new List<ThingDefinition>();
        foreach (var entity in things)
        {
            // One Thing block can hold several definitions, and parse findings are reported even
            // for definitions that parsed.
            var parsed = ThingParser.Parse(entity.Content ?? "");
            foreach (var finding in parsed.Diagnostics)
                diagnostics.Add(MapThingFinding(finding, entity, options));

            foreach (var definition in parsed.Definitions)
            {
                incoming.Add(definition);
                owned.Add((entity, definition));
            }
        }

        // If nothing parsed into a definition, there is nothing to expand.
        if (incoming.Count == 0) return;

        // A definition that overrides a live one changes every Thing downstream of it,
        // so those are the roots to expand rather than just the incoming definitions.
        var library = live.Overlay(incoming);
        foreach (var root in library.AffectedRoots(incoming, live))
        {
            // Expansion uses the merged definitions, so a live template can expand into a payload
            // sub-Thing and the other way round.
            var expansion = ThingExpander.Expand(root, library.Definitions);
            // The root's owner is the fallback for findings whose own Thing is not defined in this
            // payload, such as a live one.
            var rootOwner = OwnerOf(root, owned);

            foreach (var finding in expansion.Diagnostics)
            {
                // A finding is attributed to the block defining its Thing when that block is in
                // the payload; otherwise it goes to the root's block, which may also be null.
                var owner = OwnerOf(finding.Thing, owned) ?? rootOwner;
                diagnostics.Add(MapThingFinding(finding, owner, options));
            }

            foreach (var child in expansion.Children)
                ValidateExpandedChild(child, library, owned, options, diagnostics);
        }
    }

    /// <summary>
    /// Validates one generated clause through the same entity path a normal LoT
    /// payload uses, then maps every finding back to the clause it came from.
    /// </summary>
    private static void ValidateExpandedChild(
        ExpandedChild child, ThingLibrary library,
        List<(LotEntity Entity, ThingDefinition Definition)> owned,
        LotValidationOptions options, List<LotDiagnostic> diagnostics)
    {
        // A child that generated no code has nothing to validate.
        if (string.IsNullOrWhiteSpace(child.Code)) return;

        ThingEntityClause? clause = null;
        // The template clause is needed only to map positions; without it, diagnostics keep the
        // child's own positions.
        if (library.TryGet(child.Template, out var template) && template != null)
            foreach (var candidate in template.Clauses)
                if (candidate.Kind == child.Kind && string.Equals(candidate.Name, child.Clause, StringComparison.Ordinal))
                {
                    clause = candidate;
                    break;
                }

        var owner = OwnerOf(child.Template, owned);
        var entity = new LotEntity { EntityType = ClauseEntityType(child.Kind), Name = child.Name, Content = child.Code, StartLine = 1 };
        // Notebook is off so no cell index is attached here; MapChildDiagnostic adds the owner's
        // cell. A clause type never maps to Thing, so this nested call does not reach
        // ValidateThings again.
        var result = ValidateEntities([entity], new LotValidationOptions { IncludeLive = options.IncludeLive, Notebook = false });

        foreach (var diagnostic in result.Diagnostics)
            diagnostics.Add(MapChildDiagnostic(diagnostic, clause, owner, options));
    }

    /// <summary>
    /// A diagnostic from a generated clause carries a line inside that clause's
    /// temporary code. Translate it back to the clause body, so a problem in a
    /// generated Model says exactly which connection or subModel created it.
    /// </summary>
    private static LotDiagnostic MapChildDiagnostic(
        LotDiagnostic diagnostic, ThingEntityClause? clause, LotEntity? owner, LotValidationOptions options)
    {
        var generatedLine = diagnostic.Line < 1 ? 1 : diagnostic.Line;
        var line = generatedLine;
        var column = diagnostic.Column;
        var source = diagnostic.Source;

        // A generated line past the clause's recorded body lines has no source mapping and keeps
        // its generated position.
        if (clause != null && generatedLine <= clause.BodyLines.Count)
        {
            var bodyLine = clause.BodyLines[generatedLine - 1];
            line = bodyLine.Line < 1 ? 1 : bodyLine.Line;
            if (owner != null && owner.StartLine > 0) line = owner.StartLine + line - 1;
            column = Math.Max(1, column + bodyLine.ColumnOffset);
            // The source text is taken from the owning block at the body line, so the shown line
            // matches the new position.
            source = owner != null ? LineAt(owner.Content, bodyLine.Line) : diagnostic.Source;
        }

        // End positions are copied unchanged and are not mapped back to the clause.
        return new LotDiagnostic
        {
            Severity = diagnostic.Severity,
            Stage = diagnostic.Stage,
            Code = diagnostic.Code,
            Message = diagnostic.Message,
            EntityType = diagnostic.EntityType,
            EntityName = diagnostic.EntityName,
            CellIndex = options.Notebook ? owner?.CellIndex : null,
            Line = line,
            Column = column,
            EndLine = diagnostic.EndLine,
            EndColumn = diagnostic.EndColumn,
            Source = source
        };
    }

    private static LotDiagnostic MapThingFinding(
        ThingDiagnostic finding, LotEntity? owner, LotValidationOptions options)
    {
        // Thing findings are relative to their block; a line below 1 becomes the block's first
        // line.
        var line = finding.Line < 1 ? 1 : finding.Line;
        // Without an owner the line stays block-relative.
        if (owner != null && owner.StartLine > 0) line = owner.StartLine + line - 1;

        // Every Thing finding is reported as a syntax finding with code LOT1001; only severity
        // differs, from IsError.
        return Diagnostic(finding.IsError ? "error" : "warning", "syntax", "LOT1001",
            finding.Message, "Thing", finding.Thing ?? owner?.Name,
            options.Notebook ? owner?.CellIndex : null, line, finding.Column < 1 ? 1 : finding.Column,
            owner == null ? null : LineAt(owner.Content, finding.Line));
    }

    /// <summary>The notebook entity that produced a definition, located by name.</summary>
    private static LotEntity? OwnerOf(string? name, List<(LotEntity Entity, ThingDefinition Definition)> owned)
    {
        // A finding without a Thing name has no owner.
        if (string.IsNullOrEmpty(name)) return null;
        // The first definition with a matching name wins, ignoring case.
        foreach (var (Entity, Definition) in owned)
            if (string.Equals(Definition.Name, name, StringComparison.OrdinalIgnoreCase)) return Entity;
        return null;
    }

    /// <summary>
    /// A clause kind not listed here is validated as an Action.
    /// </summary>
    private static LotEntityType ClauseEntityType(ThingClauseKind kind) => kind switch
    {
        ThingClauseKind.Model => LotEntityType.Model,
        ThingClauseKind.Route => LotEntityType.Route,
        ThingClauseKind.Agent => LotEntityType.Agent,
        ThingClauseKind.Action => LotEntityType.Action,
        ThingClauseKind.Rule => LotEntityType.Rule,
        ThingClauseKind.Panel => LotEntityType.Panel,
        _ => LotEntityType.Action
    };

    /// <summary>
    /// Shifts a diagnostic from entity-relative lines to lines of the source the
    /// entity starts in, and attaches the notebook cell.
    /// </summary>
    private static LotDiagnostic Offset(LotDiagnostic diagnostic, LotEntity entity, int? cellIndex)
    {
        var definitionLine = entity.StartLine < 1 ? 1 : entity.StartLine;
        var line = diagnostic.Line < 1 ? definitionLine : definitionLine + diagnostic.Line - 1;
        // A missing or non-positive end line is kept as is rather than shifted.
        var endLine = diagnostic.EndLine is > 0 ? definitionLine + diagnostic.EndLine.Value - 1 : diagnostic.EndLine;
        return diagnostic.WithPosition(line, endLine, cellIndex);
    }

    private static int DefineLine(LotEntity entity) => entity.StartLine >= 1 ? entity.StartLine : 1;

    /// <summary>The call site for a callable action, falling back to the first mention of the name.</summary>
    private static (int Line, int Column) FindCallSite(string? source, string? message)
    {
        // Without source or a message there is nothing to search.
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(message)) return (1, 1);

        const string callable = "Callable action '";
        // The name between the quotes after "Callable action '" is looked up, first as a CALL
        // ACTION statement and then as any mention.
        var marker = message.IndexOf(callable, StringComparison.Ordinal);
        if (marker >= 0)
        {
            var start = marker + callable.Length;
            var end = message.IndexOf('\'', start);
            if (end > start)
            {
                var name = message.Substring(start, end - start);
                // The exact call text is tried first, because a bare name can also appear in the
                // action's own definition or in comments.
                var hit = IndexOfLine(source, "CALL ACTION " + name);
                if (hit.Line > 0) return hit;
                hit = IndexOfLine(source, name);
                if (hit.Line > 0) return hit;
            }
        }

        const string model = "Model '";
        // Model messages name the Model between "Model '" and the next quote; its first mention in
        // the source is used.
        marker = message.IndexOf(model, StringComparison.Ordinal);
        if (marker >= 0)
        {
            var start = marker + model.Length;
            var end = message.IndexOf('\'', start);
            if (end > start)
            {
                var name = message.Substring(start, end - start);
                var hit = IndexOfLine(source, name);
                if (hit.Line > 0) return hit;
            }
        }

        return (1, 1);
    }

    private static (int Line, int Column) IndexOfLine(string source, string needle)
    {
        // Lines are split on '\n' only, so a CRLF source keeps its '\r', which does not affect
        // matching.
        var lines = source.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var column = lines[i].IndexOf(needle, StringComparison.Ordinal);
            // Both values are 1-based. (0, 0) means not found, which callers test through Line >
            // 0.
            if (column >= 0) return (i + 1, column + 1);
        }
        return (0, 0);
    }

    private static string? LineAt(string? source, int line)
    {
        // A missing source or a line below 1 falls back to the first line.
        if (string.IsNullOrEmpty(source) || line < 1) return FirstLine(source);
        var lines = source.Split('\n');
        // A line past the end of the source yields no text rather than an exception.
        if (line > lines.Length) return null;
        // The trailing '\r' is removed so CRLF sources show clean text, and a blank line yields
        // null.
        var text = lines[line - 1].TrimEnd('\r');
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static string? FirstLine(string? source)
    {
        // Empty source yields null, not an empty string, so diagnostics without text stay uniform.
        if (string.IsNullOrEmpty(source)) return null;
        var lines = source.Split('\n');
        var text = lines[0].TrimEnd('\r');
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Types without a name here fall back to the enum's own name.
    /// </summary>
    private static string EntityTypeName(LotEntityType type) => type switch
    {
        LotEntityType.Model => "Model",
        LotEntityType.Action => "Action",
        LotEntityType.Route => "Route",
        LotEntityType.Rule => "Rule",
        LotEntityType.Python => "Python",
        LotEntityType.Theme => "Theme",
        LotEntityType.Panel => "Panel",
        LotEntityType.Agent => "Agent",
        _ => type.ToString()
    };

    /// <summary>
    /// Positions and cell index are passed in raw; callers that need source-relative lines wrap the
    /// result in Offset.
    /// </summary>
    private static LotDiagnostic Diagnostic(
        string severity, string stage, string code, string message, string? entityType, string? entityName,
        int? cellIndex, int line, int column, string? source)
    {
        return new LotDiagnostic
        {
            Severity = severity,
            Stage = stage,
            Code = code,
            Message = message,
            EntityType = entityType,
            EntityName = entityName,
            CellIndex = cellIndex,
            Line = line,
            Column = column,
            Source = source
        };
    }

    private static LotValidationResult Finish(List<LotDiagnostic> diagnostics, int entities, string? message)
    {
        // Only "error" and "warning" are counted; info diagnostics affect neither the counts nor
        // validity.
        var errors = 0;
        var warnings = 0;
        foreach (var diagnostic in diagnostics)
        {
            if (diagnostic.Severity == "error") errors++;
            else if (diagnostic.Severity == "warning") warnings++;
        }

        // A message given by the caller always wins. Otherwise it is chosen from the counts, e.g.
        // no errors and 2 warnings gives "LoT is valid with 2 warning(s).".
        message ??= errors == 0
            ? warnings == 0 ? "LoT is valid." : $"LoT is valid with {warnings} warning(s)."
            : $"LoT has {errors} error(s).";

        // A result is valid exactly when no error diagnostic exists, whatever the warnings.
        return new LotValidationResult
        {
            Valid = errors == 0,
            Errors = errors,
            Warnings = warnings,
            Entities = entities,
            Message = message,
            Diagnostics = diagnostics
        };
    }

    /// <summary>
    /// The live Thing library. Replaceable so the validator can run without the
    /// engine; a failure here degrades to a warning instead of blocking validation
    /// of the rest of the payload.
    /// </summary>
    internal static Func<ThingLibrary> LiveThings { get; set; } = () => ThingManager.Shared.CurrentLibrary;

    /// <summary>One entity after parsing, and after generation when it was resolved.</summary>
    private sealed class ParsedEntity
    {
        public LotEntity? Entity { get; set; }
        /// <summary>
        /// The Script is kept as well as the Node because Rules are generated from the whole
        /// Script.
        /// </summary>
        public Script? Script { get; set; }
        /// <summary>
        /// Node is what the later checks switch on: ModelProvider, ActionNode or RouteProvider.
        /// </summary>
        public ASTNode? Node { get; set; }
        /// <summary>
        /// Set by ParseEntity and cleared by the unknown-Model-type and duplicate checks. It
        /// decides which entities join the scope, get generated and get linted.
        /// </summary>
        public bool SyntaxOk { get; set; }
        /// <summary>
        /// Set only by Compile and read by AddCompiled to keep entities with compiler errors out of
        /// lint.
        /// </summary>
        public bool CompileFailed { get; set; }
    }
}
