using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;

namespace TalroTix.Tests.Support;

/// <summary>
/// A stand-in program of stubs/ (stubs/&lt;project&gt;) as a child process on 127.0.0.1, started the way the README
/// says (`dotnet run --project stubs/&lt;project&gt; -- &lt;port&gt;`) and ready once it prints its ready line. It
/// restores only when its restore output is missing (a fresh checkout).
/// </summary>
public class StubProgram(string project, string readyLine) : IAsyncLifetime
{
    private Process? _process;
    private readonly ConcurrentQueue<string> _lines = new();
    public int Port { get; } = BrokerProcess.FreePort();

    private string Project([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "..", "stubs", project));

    public async Task InitializeAsync()
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The build that `dotnet run` makes leaves no MSBuild nodes behind.
        info.Environment["MSBUILDDISABLENODEREUSE"] = "1";
        info.Environment["DOTNET_CLI_USE_MSBUILD_SERVER"] = "0";
        info.ArgumentList.Add("run");
        if (File.Exists(Path.Combine(Project(), "obj", "project.assets.json"))) info.ArgumentList.Add("--no-restore");
        foreach (var arg in new[] { "--project", Project(), "--", Port.ToString() }) info.ArgumentList.Add(arg);
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        var until = DateTime.UtcNow.AddSeconds(120);
        while (!_lines.Any(l => l.Contains(readyLine, StringComparison.Ordinal)))
        {
            if (_process.HasExited || DateTime.UtcNow > until)
                throw new InvalidOperationException($"stubs/{project} did not start:\n" + string.Join("\n", _lines));
            await Task.Delay(100);
        }
    }

    public async Task DisposeAsync()
    {
        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process?.Dispose();
    }
}
