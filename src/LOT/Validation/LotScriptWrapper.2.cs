namespace TalroTix.LOT.Validation
{
    /// <summary>
    /// The class shells the script compiler expects around generated LoT bodies.
    ///
    /// These mirror the ones in LOTRuleGenerator, LOTModelExecutionEngine and ActionRunner exactly,
    /// including the usings, because validation is only as good as how close it stays to what
    /// deployment actually compiles. If one of those three wrappers changes and this does not,
    /// "validate_lot" and "LOT must compile" diverge, and editor users find out at deploy time --
    /// which is the problem this feature exists to solve.
    /// </summary>
    public static class LotScriptWrapper
    {
        private const string ScriptClassName = "Script";
        /// <summary>
        /// The script compiler evaluates the wrapped text as a script, so it has to end by
        /// returning an instance of the class.
        /// </summary>
        private const string ScriptReturn = "\nreturn new Script();";

        /// <summary>Equivalent to LOTRuleGenerator.GenerateScriptCode's wrapper.</summary>
        public static string WrapRule(string generatedBody)
        {
            return RuleClass(generatedBody, ScriptClassName) + ScriptReturn;
        }

        /// <summary>
        /// Equivalent to the model and action wrappers. Model trees and action trees produce a
        /// structurally identical shell today, but both are kept available so this helper matches
        /// the producer being translated and cannot silently drift if one of its usings changes.
        /// </summary>
        public static string WrapModelOrAction(string generatedBody)
        {
            return ModelOrActionClass(generatedBody, ScriptClassName) + ScriptReturn;
        }

        // --- exact copies of the class shells, split only so a caller can wrap with its own name ---

        internal static string RuleClass(string generatedBody, string className)
        {
            // Each line, including its indentation, is kept character for character. generatedBody
            // goes in unchanged, so a multi-line body keeps its own indentation only on its first
            // line.
            return "\n" +
"using TalroTix.LOT;\n" +
"using Newtonsoft.Json;\n" +
"using System.Collections.Generic;\n" +
"using TalroTix.Station;\n" +
"using System;\n" +
"using System.Text.Json;\n" +
"\n" +
$"public class {className} {{\n" +
"\n" +
"        public bool Execute(LOTGlobals globals)\n" +
"        {\n" +
"            try\n" +
"            {\n" +
"                " + generatedBody + "\n" +
"            }\n" +
"            finally\n" +
"            {\n" +
"                globals.Flush();\n" +
"            }\n" +
"        }\n" +
"    }";
        }

        /// <summary>
        /// Unlike the rule shell this one also imports System.Linq and returns void, so a body that
        /// compiles in one shell may not compile in the other.
        /// </summary>
        internal static string ModelOrActionClass(string generatedBody, string className)
        {
            return "\n" +
"using TalroTix.LOT;\n" +
"using Newtonsoft.Json;\n" +
"using System.Collections.Generic;\n" +
"using TalroTix.Station;\n" +
"using System;\n" +
"using System.Linq;\n" +
"using System.Text.Json;\n" +
$"public class {className}\n" +
"{\n" +
"    public void Execute(LOTGlobals globals)\n" +
"    {\n" +
"        try\n" +
"        {\n" +
"            " + generatedBody + "\n" +
"        }\n" +
"        finally\n" +
"        {\n" +
"            globals.Flush();\n" +
"        }\n" +
"    }\n" +
"}";
        }
    }
}
