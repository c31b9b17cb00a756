using System;
using System.Diagnostics;
using TalroTix.Python;
using Serilog;

namespace TalroTix.LOT.Validation;

/// <summary>
/// Compiles a script without running it, so a syntax error is reported before the script is deployed.
/// </summary>
internal static class PythonSyntax
{
    /// <summary>
    /// The external interpreter used when the embedded engine cannot check a script.
    /// Resolved once and probed without a shell.
    /// </summary>
    private static readonly Lazy<string?> ExternalPython = new(FindPython);

    /// <summary>
    /// When Ok and Skipped are both false, Message, Line and Column describe the rejection.
    /// </summary>
    public readonly struct Outcome
    {
        public bool Ok { get; init; }

        /// <summary>
        /// No interpreter could be reached, so a failure to find one is not reported as the script
        /// being broken.
        /// </summary>
        public bool Skipped { get; init; }

        public string? Message { get; init; }
        public int Line { get; init; }
        public int Column { get; init; }
    }

    public static Outcome Check(string source, string? name = null)
    {
        // The engine this application runs on can compile the script with no child process at all.
        // Checked first, because the fallback would otherwise launch a checker on every call.
        try
        {
            if (PythonExecutor.TryCheckSyntax(source, name ?? "<cell>") is { } result)
            {
                // A non-null result means the engine did judge the script; a null Message inside
                // it means the script compiled.
                return result.Message is null
                    ? new Outcome { Ok = true }
                    : new Outcome { Ok = false, Message = result.Message, Line = result.Line, Column = result.Column };
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex,
                "Embedded Python syntax check failed; falling back to an external interpreter.");
        }

        // Resolved on first use and cached for the life of the process, so an interpreter
        // installed later is not seen until restart.
        var python = ExternalPython.Value;
        if (python is null)
            return new Outcome { Skipped = true };

        // compile() parses the script the same way CPython does when it runs it.
        const string checker = """
            import sys
            src = sys.stdin.read()
            try:
                compile(src, '<cell>', 'exec')
            except SyntaxError as e:
                print(f'{e.lineno or 1}:{e.offset or 1}:{e.msg}')
                raise SystemExit(1)
            """;

        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = python,
                ArgumentList = { "-c", checker },
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            process.Start();
            // Written in full and then closed so the checker's read of stdin sees end of input and
            // returns; without the close it would wait for more.
            process.StandardInput.Write(source);
            process.StandardInput.Close();

            // Capped at five seconds, and the whole process tree is killed on a hang, so a stuck
            // interpreter cannot hold up a deploy; the timeout is reported as a syntax failure at
            // 1:1.
            if (!process.WaitForExit(5_000))
            {
                try { process.Kill(true); } catch (Exception ex) { Log.Debug(ex, "Failed to stop a hung Python syntax check."); }
                return new Outcome { Ok = false, Message = "Python syntax check timed out.", Line = 1, Column = 1 };
            }

            if (process.ExitCode == 0)
                return new Outcome { Ok = true };

            // "line:column:message", printed only when the source was rejected.
            var detail = process.StandardOutput.ReadToEnd().Trim();
            var line = 1;
            var column = 1;
            var message = "Python syntax error.";
            // The split is capped at three parts because the message itself may contain colons;
            // "3:7:invalid syntax: x" gives line 3, column 7 and "invalid syntax: x".
            var parts = detail.Split(':', 3);
            if (parts.Length == 3 && int.TryParse(parts[0], out var l) && int.TryParse(parts[1], out var c))
            {
                line = l;
                column = c;
                message = parts[2];
            }
            else
            {
                // Not in the expected format; report whatever the interpreter wrote to stderr instead.
                var stderr = process.StandardError.ReadToEnd().Trim();
                if (!string.IsNullOrEmpty(stderr)) message = stderr;
            }

            return new Outcome { Ok = false, Message = message, Line = line, Column = column };
        }
        catch (Exception ex)
        {
            // No usable interpreter on this machine. The script is not judged.
            return new Outcome { Skipped = true, Message = ex.Message };
        }
    }

    /// <summary>
    /// Returns the first name that answers "--version" with exit code 0 within two seconds, or null
    /// when neither does; a failure to start is swallowed so the next name is tried.
    /// </summary>
    private static string? FindPython()
    {
        // The specific name is tried before the generic one.
        foreach (var found in new[] { "python3", "python" })
        {
            try
            {
                using var probe = Process.Start(new ProcessStartInfo
                {
                    FileName = found,
                    ArgumentList = { "--version" },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

                if (probe is not null && probe.WaitForExit(2_000) && probe.ExitCode == 0)
                    return found;
            }
            catch (Exception) { }
        }

        return null;
    }
}
