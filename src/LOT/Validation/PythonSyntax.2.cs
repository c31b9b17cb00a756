/*
 * Checks whether a Python source string parses and returns an Outcome that is valid, a syntax
 * error with its position, or skipped. Check asks the embedded interpreter first. Only when that
 * returns nothing or throws does it use an external interpreter, which FindPython resolves once
 * per process through the lazy ExternalPython field. The external path pipes the source into a
 * short script on stdin and reads a "line:column:message" line back from standard output.
 */
using System.Diagnostics;
using TalroTix.Python;

namespace TalroTix.LOT.Validation;

/// <summary>Cell-level Python syntax validation. Uses the embedded interpreter first; falls
/// back to an external interpreter when the embedded check gives no result, and skips when
/// neither is available (a missing check is not an error).</summary>
internal static class PythonSyntax
{
    /// <summary>
    /// Ok is true for valid source. Ok false with Message, Line and Column reports an error.
    /// Skipped true means no check could run, and Message may then hold the launch error. A default
    /// instance has both flags false.
    /// </summary>
    public readonly struct Outcome
    {
        public bool Ok { get; init; }
        public bool Skipped { get; init; }
        public string? Message { get; init; }
        public int Line { get; init; }
        public int Column { get; init; }
    }

    public static Outcome Check(string source, string? name = null)
    {
        try
        {
            // A null result means the embedded check gave no answer, so control drops through to
            // the external interpreter. A result whose Message is null counts as valid source.
            var r = PythonExecutor.TryCheckSyntax(source, name ?? "<cell>");
            if (r is { } outcome)
                return outcome.Message is null ? new Outcome { Ok = true } : new Outcome
                {
                    Ok = false,
                    Message = outcome.Message,
                    Line = outcome.Line,
                    Column = outcome.Column,
                };
        }
        catch (Exception e)
        {
            Serilog.Log.Debug(e, "Embedded Python syntax check failed; falling back to an external interpreter.");
        }

        var python = ExternalPython.Value;
        if (python is null)
            return new Outcome { Skipped = true };

        // Python's lineno and offset can be None, and "or 1" turns them into 1, so the printed
        // prefix always carries two numbers; exit code 1 marks a syntax error.
        const string script =
            "import sys\n" +
            "src = sys.stdin.read()\n" +
            "try:\n" +
            "    compile(src, '<cell>', 'exec')\n" +
            "except SyntaxError as e:\n" +
            "    print(f'{e.lineno or 1}:{e.offset or 1}:{e.msg}')\n" +
            "    raise SystemExit(1)\n";

        try
        {
            using var proc = new Process();
            proc.StartInfo = new ProcessStartInfo
            {
                FileName = python,
                ArgumentList = { "-c", script },
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            proc.Start();
            // Closing stdin is what lets sys.stdin.read() in the script return; without it the
            // child would wait until the timeout.
            proc.StandardInput.Write(source);
            proc.StandardInput.Close();

            // A check that runs past five seconds is reported as an error at 1:1, not as skipped.
            if (!proc.WaitForExit(5000))
            {
                try { proc.Kill(entireProcessTree: true); }
                catch (Exception e) { Serilog.Log.Debug(e, "Failed to stop a hung Python syntax check."); }
                return new Outcome { Ok = false, Message = "Python syntax check timed out.", Line = 1, Column = 1 };
            }

            if (proc.ExitCode == 0)
                return new Outcome { Ok = true };

            var output = proc.StandardOutput.ReadToEnd().Trim();
            var line = 1; var col = 1; var msg = "Python syntax error.";
            var parts = output.Split(':', 3);
            if (parts.Length == 3 && int.TryParse(parts[0], out var l) && int.TryParse(parts[1], out var c))
            {
                line = l; col = c; msg = parts[2];
            }
            else
            {
                // Output that doesn't match, such as an uncaught exception whose traceback goes to
                // stderr, leaves position 1:1 and uses the stderr text or the generic message.
                var errorOut = proc.StandardError.ReadToEnd().Trim();
                if (!string.IsNullOrEmpty(errorOut))
                    msg = errorOut;
            }
            return new Outcome { Ok = false, Message = msg, Line = line, Column = col };
        }
        catch (Exception e)
        {
            // Failure to start or talk to the process is reported as a skipped check rather than a
            // syntax error.
            return new Outcome { Skipped = true, Message = e.Message };
        }
    }

    /// <summary>
    /// Resolved on the first fallback only, so the probe processes run once per process and a
    /// missing interpreter stays missing until restart.
    /// </summary>
    private static readonly Lazy<string?> ExternalPython = new(FindPython);

    private static string? FindPython()
    {
        // python3 is tried before python; the first that exits 0 on --version within two seconds
        // wins, and launch failures are ignored.
        foreach (var candidate in new[] { "python3", "python" })
        {
            try
            {
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = candidate,
                    ArgumentList = { "--version" },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (proc != null && proc.WaitForExit(2000) && proc.ExitCode == 0)
                    return candidate;
            }
            catch { }
        }
        return null;
    }
}
