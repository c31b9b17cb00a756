/*
 * Type-checks batches of generated script bodies by compiling them together with Roslyn in memory
 * and giving each body back only its own errors. Each job is wrapped in a rule or model/action
 * class with a unique name and parsed into its own syntax tree, which is remembered with its job
 * index so diagnostics can be routed back. The references are gathered once from the broker
 * assembly, core and JSON libraries, CS-Script's references and everything those reference in
 * turn.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Metadata;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using CSScriptLib;
using Serilog;

namespace TalroTix.LOT.Validation;

/// <summary>Runtime-loaded Roslyn batch compile over the broker assembly and CS-Script's loaded execution references.</summary>
internal static class LotCompileChecker
{
    /// <summary>
    /// Lazy in its default mode runs BuildReferences only once, even when several threads call
    /// Check at the same time.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<MetadataReference>> References =
        new(BuildReferences);

    private static readonly CSharpParseOptions ParseOptions = new(LanguageVersion.Latest);
    private static readonly CSharpCompilationOptions CompilationOptions = new(
        OutputKind.DynamicallyLinkedLibrary,
        nullableContextOptions: NullableContextOptions.Disable);

    internal readonly record struct Job(string GeneratedBody, bool IsRule);

    internal readonly struct CompileError
    {
        public CompileError(string message, int generatedLine)
        {
            Message = message;
            GeneratedLine = generatedLine;
        }

        public string Message { get; }
        public int GeneratedLine { get; }
    }

    /// <summary>
    /// Compile all jobs in one in-memory C# unit. Callers own parallelism; the shared immutable references are thread-safe.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<CompileError>> Check(IReadOnlyList<Job> jobs)
    {
        // One error list per job, in job order; with no jobs the empty array comes back at once.
        var result = new List<CompileError>[jobs.Count];
        if (jobs.Count == 0) return result;
        var trees = new SyntaxTree[jobs.Count];
        var treeIndexes = new Dictionary<SyntaxTree, int>(jobs.Count);
        for (int i = 0; i < jobs.Count; i++)
        {
            result[i] = new();
            // The index in the class name keeps the wrapped classes from clashing in the shared
            // compilation, and the same name serves as the tree's file path.
            var className = "LotValidation_" + i;
            var generated = jobs[i].IsRule
                ? LotScriptWrapper.RuleClass(jobs[i].GeneratedBody, className)
                : LotScriptWrapper.ModelOrActionClass(jobs[i].GeneratedBody, className);
            trees[i] = CSharpSyntaxTree.ParseText(generated, ParseOptions, className + ".cs");
            treeIndexes[trees[i]] = i;
        }

        var compilation = CSharpCompilation.Create("LotValidation", trees, References.Value, CompilationOptions);
        foreach (var diagnostic in compilation.GetDiagnostics())
        {
            if (diagnostic.Severity != DiagnosticSeverity.Error) continue;
            var tree = diagnostic.Location.SourceTree;
            if (tree is null || !treeIndexes.TryGetValue(tree, out var index))
            {
                for (int i = 0; i < result.Length; i++)
                    result[i].Add(new(diagnostic.GetMessage(), 0));
                continue;
            }
            var lineSpan = diagnostic.Location.GetLineSpan();
            var line = lineSpan.IsValid ? lineSpan.StartLinePosition.Line + 1 : 1;
            result[index].Add(new(diagnostic.GetMessage(), line));
        }
        return result;
    }

    private static IReadOnlyList<MetadataReference> BuildReferences()
    {
        // Keyed by simple name ignoring case, so the first assembly seen for a name wins; the
        // stack holds assemblies whose own references still need walking.
        var assemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<Assembly>();

        void Add(Assembly? assembly)
        {
            if (assembly is null || assembly.IsDynamic) return;
            var name = assembly.GetName().Name;
            if (string.IsNullOrEmpty(name) || !assemblies.TryAdd(name, assembly)) return;
            pending.Push(assembly);
        }

        Add(typeof(LotCompileChecker).Assembly);
        Add(typeof(object).Assembly);
        Add(typeof(Newtonsoft.Json.JsonConvert).Assembly);
        Add(typeof(System.Text.Json.JsonSerializer).Assembly);
        Add(typeof(System.Linq.Enumerable).Assembly);
        foreach (var name in new[] { "System.Runtime", "netstandard", "Microsoft.CSharp", "System.Collections" })
            Add(TryLoad(new AssemblyName(name)));

        try
        {
            // A failure to read CS-Script's list is only logged, and the references gathered so
            // far are still used.
            foreach (var assembly in CSScript.Evaluator.GetReferencedAssemblies()) Add(assembly);
        }
        catch (Exception ex) { Log.Debug(ex, "LoT validator could not read CS-Script reference assemblies."); }

        // Walks the reference graph depth-first; names already in the dictionary are not loaded
        // again, so cycles end.
        while (pending.Count > 0)
        {
            foreach (var reference in pending.Pop().GetReferencedAssemblies())
            {
                if (!string.IsNullOrEmpty(reference.Name) && !assemblies.ContainsKey(reference.Name))
                    Add(TryLoad(reference));
            }
        }

        var result = new List<MetadataReference>(assemblies.Count);
        foreach (var assembly in assemblies.Values)
        {
            var reference = CreateReference(assembly);
            if (reference is not null) result.Add(reference);
        }
        return result;
    }

    private static Assembly? TryLoad(AssemblyName name)
    {
        try { return Assembly.Load(name); }
        catch (Exception) { return null; }
    }

    private static unsafe MetadataReference? CreateReference(Assembly assembly)
    {
        try
        {
            // The reference is built from the metadata the runtime holds for the loaded assembly,
            // so no file path is needed; assemblies without raw metadata, or that throw, are left
            // out and the compile goes on without them.
            if (!assembly.TryGetRawMetadata(out var blob, out var length)) return null;
            var moduleMetadata = ModuleMetadata.CreateFromMetadata((IntPtr)blob, length);
            var assemblyMetadata = AssemblyMetadata.Create(moduleMetadata);
            var display = assembly.GetName().Name;
            return assemblyMetadata.GetReference(display: display);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "LoT validator skipped reference {Assembly}.", assembly.GetName().Name);
            return null;
        }
    }
}
