/*
 * Compiles a batch of generated LoT bodies in a single Roslyn compilation and returns error
 * diagnostics grouped per input job, without emitting an assembly. Each body is first wrapped as
 * either a rule class or a model/action class. The reference set is built lazily, once, by
 * BuildReferences. It starts from seed assemblies and CS-Script's references, walks their
 * reference closure, and reads each assembly's metadata from memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Serilog;

namespace TalroTix.LOT.Validation;

/// <summary>
/// Compiles generated LoT scripts with the same Roslyn referencing policy CS-Script uses at runtime.
/// This catches references and generated-code errors without building, signing, loading, or executing an assembly.
/// </summary>
internal static class LotCompileChecker
{
    /// <summary>
    /// Built on the first read of References.Value and shared by every later Check call.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<MetadataReference>> References = new(BuildReferences);
    private static readonly CSharpParseOptions ParseOptions = new(
        languageVersion: LanguageVersion.Preview,
        documentationMode: DocumentationMode.Parse,
        kind: SourceCodeKind.Regular);
    /// <summary>
    /// A library compilation with unsafe code disallowed; it is only inspected for diagnostics.
    /// </summary>
    private static readonly CSharpCompilationOptions CompilationOptions = new(
        OutputKind.DynamicallyLinkedLibrary,
        optimizationLevel: OptimizationLevel.Debug,
        allowUnsafe: false,
        specificDiagnosticOptions: null);

    internal readonly record struct Job(string GeneratedBody, bool IsRule);

    internal readonly struct CompileError(string message, int generatedLine)
    {
        public string Message { get; } = message;
        public int GeneratedLine { get; } = generatedLine;
    }

    /// <summary>
    /// Returns one error list per job, in the same order as jobs; empty input gives an empty array.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<CompileError>> Check(IReadOnlyList<Job> jobs)
    {
        var errors = new List<CompileError>[jobs.Count];
        if (jobs.Count == 0)
            return errors;

        var trees = new SyntaxTree[jobs.Count];
        var ownerByTree = new Dictionary<SyntaxTree, int>(jobs.Count);
        for (var index = 0; index < jobs.Count; index++)
        {
            errors[index] = [];
            // Each job gets a distinct name LotValidation_<index>, passed to the wrapper and used
            // as the tree path, and ownerByTree maps each tree back to its job index.
            var name = "LotValidation_" + index;
            var source = jobs[index].IsRule
                ? LotScriptWrapper.RuleClass(jobs[index].GeneratedBody, name)
                : LotScriptWrapper.ModelOrActionClass(jobs[index].GeneratedBody, name);
            trees[index] = CSharpSyntaxTree.ParseText(source, ParseOptions, path: name + ".cs");
            ownerByTree[trees[index]] = index;
        }

        var compilation = CSharpCompilation.Create("LotValidation", trees, References.Value, CompilationOptions);
        // Only errors are kept; warnings and informational diagnostics are skipped.
        foreach (var diagnostic in compilation.GetDiagnostics())
        {
            if (diagnostic.Severity != DiagnosticSeverity.Error)
                continue;

            var location = diagnostic.Location.SourceTree;
            if (location == null || !ownerByTree.TryGetValue(location, out var owner))
            {
                for (var index = 0; index < errors.Length; index++)
                    errors[index].Add(new CompileError(diagnostic.GetMessage(), 0));
                continue;
            }

            var span = diagnostic.Location.GetLineSpan();
            var line = span.IsValid ? span.StartLinePosition.Line + 1 : 1;
            errors[owner].Add(new CompileError(diagnostic.GetMessage(), line));
        }

        return errors;
    }

    /// <summary>
    /// Collects assemblies by simple name (case-insensitive, first one seen wins), then walks their
    /// references depth-first through the pending stack until no new name appears.
    /// </summary>
    private static IReadOnlyList<MetadataReference> BuildReferences()
    {
        var assemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<Assembly>();

        void Add(Assembly assembly)
        {
            // Dynamic assemblies are skipped, and a name already collected is never pushed twice,
            // which ends the walk on reference cycles.
            if (assembly == null || assembly.IsDynamic)
                return;
            var name = assembly.GetName().Name;
            if (string.IsNullOrEmpty(name) || !assemblies.TryAdd(name, assembly))
                return;
            pending.Push(assembly);
        }

        Add(typeof(LotCompileChecker).Assembly);
        Add(typeof(object).Assembly);
        Add(typeof(Newtonsoft.Json.JsonConvert).Assembly);
        Add(typeof(System.Text.Json.JsonSerializer).Assembly);
        Add(typeof(System.Linq.Enumerable).Assembly);
        foreach (var name in new[] { "System.Runtime", "netstandard", "Microsoft.CSharp", "System.Collections" })
            Add(TryLoad(new AssemblyName(name)));

        // A failure to read CS-Script's reference list is logged at Debug level, and the seed
        // assemblies are still used.
        try
        {
            foreach (var asm in CSScriptLib.CSScript.Evaluator.GetReferencedAssemblies())
                Add(asm);
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "LoT validator could not read CS-Script reference assemblies.");
        }

        while (pending.Count > 0)
        {
            // Names already present are skipped before loading; a failed load returns null, which
            // Add ignores.
            foreach (var name in pending.Pop().GetReferencedAssemblies())
                if (!string.IsNullOrEmpty(name.Name) && !assemblies.ContainsKey(name.Name))
                    Add(TryLoad(name));
        }

        var written = new List<MetadataReference>(assemblies.Count);
        foreach (var assembly in assemblies.Values)
        {
            var reference = CreateReference(assembly);
            if (reference != null)
                written.Add(reference);
        }
        return written;
    }

    private static Assembly TryLoad(AssemblyName name)
    {
        try { return Assembly.Load(name); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Builds the reference from the loaded assembly's in-memory metadata via TryGetRawMetadata, so
    /// no file on disk is needed. It returns null, leaving the assembly out, when metadata is
    /// unavailable or reading it fails.
    /// </summary>
    private static unsafe MetadataReference CreateReference(Assembly assembly)
    {
        try
        {
            if (!assembly.TryGetRawMetadata(out var blob, out var length))
                return null;

            var module = ModuleMetadata.CreateFromMetadata((IntPtr)blob, length);
            var metadata = AssemblyMetadata.Create(module);
            var name = assembly.GetName().Name;
            return metadata.GetReference(display: name);
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "LoT validator skipped reference {Assembly}.", assembly.GetName().Name);
            return null;
        }
    }
}
