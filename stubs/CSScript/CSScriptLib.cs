// Stand-in for CS-Script (namespace CSScriptLib), which no registry here serves.
// Only the members the callers use: CSScript.Evaluator.Eval(code) and
// CSScript.Evaluator.GetReferencedAssemblies(). Evaluation hands on to Roslyn scripting
// (Microsoft.CodeAnalysis.CSharp.Scripting), referencing the assemblies loaded in the
// running process, as CS-Script's evaluator does by default.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace CSScriptLib
{
    public interface IEvaluator
    {
        /// <summary>Compiles and runs script code; returns the value of its final return.</summary>
        object Eval(string scriptText);

        /// <summary>The assemblies scripts are compiled against.</summary>
        Assembly[] GetReferencedAssemblies();
    }

    public static class CSScript
    {
        private static readonly Lazy<IEvaluator> _evaluator = new(() => new RoslynEvaluator());

        public static IEvaluator Evaluator => _evaluator.Value;
    }

    internal sealed class RoslynEvaluator : IEvaluator
    {
        // One metadata reference per assembly file, reused across compilations.
        private readonly ConcurrentDictionary<string, MetadataReference> _references =
            new(StringComparer.OrdinalIgnoreCase);

        public object Eval(string scriptText)
        {
            var options = ScriptOptions.Default
                .WithReferences(BuildReferences())
                .WithEmitDebugInformation(false);
            try
            {
                return CSharpScript.EvaluateAsync<object>(scriptText, options).GetAwaiter().GetResult();
            }
            catch (CompilationErrorException ex)
            {
                throw new InvalidOperationException(
                    "Script compilation failed: " + string.Join(Environment.NewLine, ex.Diagnostics), ex);
            }
        }

        public Assembly[] GetReferencedAssemblies()
        {
            // The loaded assemblies and, transitively, the assemblies they reference, so a
            // script can bind to anything its host can (e.g. Newtonsoft.Json before first use).
            var byName = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
            var pending = new Stack<Assembly>();
            void Add(Assembly? assembly)
            {
                if (assembly is null || assembly.IsDynamic || string.IsNullOrEmpty(assembly.Location)) return;
                var name = assembly.GetName().Name;
                if (string.IsNullOrEmpty(name) || !byName.TryAdd(name, assembly)) return;
                pending.Push(assembly);
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                Add(assembly);
            while (pending.Count > 0)
            {
                foreach (var reference in pending.Pop().GetReferencedAssemblies())
                {
                    if (string.IsNullOrEmpty(reference.Name) || byName.ContainsKey(reference.Name)) continue;
                    try { Add(Assembly.Load(reference)); }
                    catch (Exception) { /* not loadable here: scripts cannot bind to it */ }
                }
            }
            return byName.Values.ToArray();
        }

        private List<MetadataReference> BuildReferences()
        {
            var result = new List<MetadataReference>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var assembly in GetReferencedAssemblies())
            {
                var name = assembly.GetName().Name;
                if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                try
                {
                    result.Add(_references.GetOrAdd(assembly.Location, path => MetadataReference.CreateFromFile(path)));
                }
                catch (IOException)
                {
                    // An assembly whose file is gone cannot be referenced; scripts simply cannot bind to it.
                }
            }
            return result;
        }
    }
}
