using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TalroTix.Telemetry.FleetMetrics
{
    /// <summary>
    /// The first frame of <c>ex.StackTrace</c> that points back at something an
    /// author can fix, as a <c>File:Line:</c> string: a route or action the broker
    /// ran, otherwise the broker's own method that raised.
    /// </summary>
    /// <remarks>
    /// Which frames count as script is decided from the frame's assembly, not
    /// from a type name.
    /// </remarks>
    public static partial class ExceptionFrames
    {
        /// <summary>
        /// Reported for a script frame with no file line.
        /// </summary>
        public const string ScriptFrame = "lot-script";

        private const string OwnNamespace = "TalroTix";

        /// <summary>
        /// Cap on the frame text, line suffix included.
        /// </summary>
        private const int MaxFrame = 200;

        /// <summary>
        /// The first usable frame of the innermost exception, or null when no
        /// frame is.
        /// </summary>
        public static string FirstOwnFrame(Exception exception) => Locate(exception).Frame;

        /// <summary>
        /// The script source LINE that raised <paramref name="exception"/>, or null
        /// where the frame carries none.
        /// </summary>
        public static int? LotLine(Exception exception) => Locate(exception).Line;

        /// <summary>
        /// The directing frame and the script line that raised
        /// <paramref name="exception"/>, located in one walk of the trace.
        /// </summary>
        /// <remarks>
        /// Consumers that need both use this rather than locating the frame twice,
        /// so the two cannot disagree about which frame they are talking about. The
        /// line is null where the frame is not script source, or carries none.
        ///
        /// A broken trace never fails the caller: any error leaves what was found so far.
        /// </remarks>
        public static (string? Frame, int? Line) Locate(Exception exception)
        {
            string? frame = null;
            int? lotLine = null;
            try
            {
                // The innermost exception is traced so frames of reflection or aggregate wrappers
                // are not reported. Line numbers exist only where symbols are available; otherwise
                // they are 0 and no ":line" suffix is added.
                var trace = new StackTrace(Innermost(exception), fNeedFileInfo: true);
                foreach (var sf in trace.GetFrames())
                {
                    var method = sf.GetMethod();
                    var declaring = method?.DeclaringType;
                    if (method is null || declaring is null) continue;

                    // The first script frame always ends the walk.
                    if (IsScript(declaring))
                    {
                        var line = sf.GetFileLineNumber();
                        // The line only counts when the frame names no file or a .lot file.
                        var source = sf.GetFileName();
                        // A script frame whose file is, say, a .cs file still shows its line in
                        // the frame text but leaves the line result null.
                        if (line > 0 && (source is null || source.EndsWith(".lot", StringComparison.OrdinalIgnoreCase)))
                            lotLine = line;

                        // An own frame found earlier stays the frame; the script frame
                        // only supplies the line.
                        if (frame is not null) break;
                        frame = line > 0 ? $"{ScriptFrame}:{line}" : ScriptFrame;
                        break;
                    }

                    // Once an own frame is found, later frames are only scanned for a script
                    // frame.
                    if (frame is not null) continue;

                    // A type with no namespace falls back to its outermost container's. If there
                    // is still none, the empty string never passes the prefix check.
                    var ns = declaring.Namespace ?? OuterType(declaring).Namespace ?? string.Empty;
                    if (!ns.StartsWith(OwnNamespace, StringComparison.Ordinal)) continue;

                    var describe = Describe(declaring, method);
                    var frameLine = sf.GetFileLineNumber();
                    // e.g. "TalroTix.Ns.Type.Method:42". The whole string, line included, is cut
                    // to MaxFrame characters.
                    frame = Truncate(frameLine > 0 ? $"{describe}:{frameLine}" : describe);
                    // no break: keep walking so an enclosing script frame can still
                    // supply the LINE.
                }
            }
            catch
            {
            }
            // Both are null when no frame qualifies or the trace failed before one was found.
            return (frame, lotLine);
        }

        // Unwraps reflection and single-inner aggregate wrappers, at most 8 levels deep.
        private static Exception Innermost(Exception ex)
        {
            // The depth bound keeps a long wrapper chain finite. An aggregate with several inner
            // exceptions is kept as is.
            for (var depth = 0; depth < 8; depth++)
            {
                if (ex is TargetInvocationException
                    && ex.InnerException is { } viaTarget)
                {
                    ex = viaTarget;
                    continue;
                }

                if (ex is AggregateException { InnerExceptions.Count: 1 } agg)
                {
                    ex = agg.InnerExceptions[0];
                    continue;
                }

                break;
            }
            return ex;
        }

        // A dynamic assembly, or one not loaded from disk whose name looks like a
        // script submission, counts as script.
        private static bool IsScript(Type type)
        {
            var assembly = type.Assembly;
            if (assembly.IsDynamic) return true;

            var name = assembly.GetName().Name ?? string.Empty;
            // An assembly loaded from memory has an empty Location; the name checks apply only to
            // those.
            var isDisk = !string.IsNullOrEmpty(assembly.Location);
            return !isDisk && (
                name.StartsWith("ℛ", StringComparison.Ordinal)
                || name.Contains("Submission", StringComparison.Ordinal)
                || name.StartsWith("css_", StringComparison.Ordinal)
                || name.Length == 0
                || GuidLike().IsMatch(name));
        }

        // ─── helpers ───────────────────────────────────────────────────────────────

        /// <summary>
        /// A nested type is reported as its outermost container.
        /// </summary>
        private static Type OuterType(Type type)
        {
            while (type.DeclaringType is { } outer) type = outer;
            return type;
        }

        private static string Describe(Type type, MethodBase method)
        {
            var name = method.Name;
            // An async method or iterator runs as a compiler-generated state machine
            // named like "<Method>d__80" with the method "MoveNext": the name is
            // taken from the machine instead.
            var machine = CompilerName().Match(type.Name);
            // e.g. type "<ReadAsync>d__80" with method MoveNext reports "ReadAsync".
            if (name is "MoveNext" && machine.Success)
            {
                name = machine.Groups[1].Value;
            }
            else
            {
                // A compiler-generated lambda or local function carries its
                // containing method's name in angle brackets.
                var local = CompilerName().Match(name);
                // e.g. a method named "<Run>b__0_0" reports "Run".
                if (local is { Success: true }) name = local.Groups[1].Value;
            }

            // Members of a nested type are reported under the outermost type's full name.
            return $"{OuterType(type).FullName}.{name}";
        }

        private static string Truncate(string text) =>
            text.Length <= MaxFrame ? text : text[..MaxFrame];

        /// <summary>
        /// Captures up to the first '&gt;'.
        /// </summary>
        [GeneratedRegex(@"^<([^>]+)>")]
        private static partial Regex CompilerName();

        /// <summary>
        /// Only a prefix is checked: eight hex digits, an optional dash, then four hex digits.
        /// </summary>
        [GeneratedRegex(@"^[0-9a-f]{8}-?[0-9a-f]{4}", RegexOptions.IgnoreCase)]
        private static partial Regex GuidLike();
    }
}
