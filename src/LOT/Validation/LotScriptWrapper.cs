/*
 * Builds the C# source that generated LoT bodies are compiled from. Each body is wrapped in a
 * class with an Execute(LOTGlobals) method, and the public wrappers also append a top-level return
 * of a new Script instance. Rule classes return bool, while model and action classes return void.
 * Both call globals.Flush in a finally block, so it runs whether the body returns or throws.
 */
namespace TalroTix.LOT.Validation;

/// <summary>Shared wrap contract with <see cref="LOTCompiler"/> (validate + deploy).</summary>
public static class LotScriptWrapper
{
    private const string ScriptClassName = "Script";
    /// <summary>
    /// The leading newline keeps this return statement off the class's closing line, so the
    /// script's result is an instance of the wrapped class.
    /// </summary>
    private const string ScriptReturn = "\nreturn new Script();";

    public static string WrapRule(string generatedBody) =>
        RuleClass(generatedBody, ScriptClassName) + ScriptReturn;

    public static string WrapModelOrAction(string generatedBody) =>
        ModelOrActionClass(generatedBody, ScriptClassName) + ScriptReturn;

    /// <summary>
    /// The $$ raw string uses {{…}} for interpolation, so single braces in the template stay
    /// literal. Because Execute is declared bool, the inserted body must return a bool on every
    /// path to compile.
    /// </summary>
    internal static string RuleClass(string generatedBody, string className)
    {
        return $$"""

               using TalroTix.LOT;
               using TalroTix.Helpers;
               using Newtonsoft.Json;
               using System.Collections.Generic;
               using TalroTix.Station;
               using System;
               using System.Text.Json;

               public class {{className}} {

                       public bool Execute(LOTGlobals globals)
                       {
                           try
                           {
                               {{generatedBody}}
                           }
                           finally
                           {
                               globals.Flush();
                           }
                       }
                   }
               """;
    }

    /// <summary>
    /// The body runs inside a checked block, so int arithmetic such as int.MaxValue + 1 throws
    /// OverflowException instead of wrapping. This template also imports System.Linq, which the
    /// rule template does not.
    /// </summary>
    internal static string ModelOrActionClass(string generatedBody, string className)
    {
        return $$"""

                 using TalroTix.LOT;
                 using TalroTix.Helpers;
                 using Newtonsoft.Json;
                 using System.Collections.Generic;
                 using TalroTix.Station;
                 using System;
                 using System.Linq;
                 using System.Text.Json;
                 public class {{className}}
                 {
                     public void Execute(LOTGlobals globals)
                     {
                         try
                         {
                             // ENG-599 r3: LoT INT is 32-bit and its arithmetic raises on overflow instead of wrapping.
                             checked
                             {
                             {{generatedBody}}
                             }
                         }
                         finally
                         {
                             globals.Flush();
                         }
                     }
                 }
                 """;
    }
}
