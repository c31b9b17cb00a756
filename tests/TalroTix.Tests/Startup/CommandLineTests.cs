/*
 * Runs the built program as a child process through dotnet on the program assembly's path, with
 * telemetry switched off in each child's environment. The tests cover lot-validate's JSON output
 * and exit codes, taking the data folder and startup project from the command line, -activate with
 * its data folder from the environment, and the activation gate on a fresh install.
 * RunCommandOnFreshInstallAsync starts a long-running child, collects its output lines until an
 * expected text shows, then kills it and deletes its folder.
 */
using System.Diagnostics;
using System.Text.Json;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Startup;

public class CommandLineTests
{
    private static Task<(int ExitCode, string Output)> RunProgramAsync(params string[] args) => RunProgramInAsync(null, args);

    /// <summary>
    /// Both pipes start reading before the wait, so a child that writes a lot is not held up by a
    /// full pipe; stdout comes first in the returned text, then stderr. Past 60 s the wait throws
    /// instead of returning.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunProgramInAsync(string? dataPathVariable, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["CALROREL_TELEMETRY"] = "off";
        // CALROREL_DATA_PATH is set only when a value is given, so the other tests leave it unset.
        if (dataPathVariable != null) info.Environment["CALROREL_DATA_PATH"] = dataPathVariable;
        info.ArgumentList.Add(typeof(TalroTix.Program).Assembly.Location);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await stdout + await stderr);
    }

    [Fact]
    public async Task LotValidatePrintsItsJsonAndExitsWithTheValidatorsCode()
    {
        var folder = BrokerProcess.NewDataPath();
        try
        {
            var good = Path.Combine(folder, "good.lot");
            var bad = Path.Combine(folder, "bad.lot");
            File.WriteAllText(good, "DEFINE ACTION Hello\nON TOPIC \"in/hello\" DO\n    PUBLISH TOPIC \"out/hello\" WITH \"hi\"\n");
            // This file is missing both the action name and the topic.
            File.WriteAllText(bad, "DEFINE ACTION\nON TOPIC DO DO\n");

            // The whole output, stdout plus stderr, is parsed as one JSON document, so on this
            // command nothing else may be printed.
            var (goodCode, goodOutput) = await RunProgramAsync("lot-validate", good);
            Assert.True(goodCode == 0, goodOutput);
            using (var json = JsonDocument.Parse(goodOutput))
                Assert.True(json.RootElement.GetProperty("valid").GetBoolean());

            var (badCode, badOutput) = await RunProgramAsync("lot-validate", bad);
            Assert.True(badCode == 1, badOutput);
            using (var json = JsonDocument.Parse(badOutput))
                Assert.False(json.RootElement.GetProperty("valid").GetBoolean());

            // The exit codes are 0 for a valid file, 1 for an invalid one and 2 for a file that
            // does not exist.
            Assert.Equal(2, (await RunProgramAsync("lot-validate", Path.Combine(folder, "missing.lot"))).ExitCode);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task DataFolderAndStartupProjectComeFromTheCommandLine()
    {
        var source = BrokerProcess.NewDataPath();
        var project = Path.Combine(source, "demoproj");
        Directory.CreateDirectory(project);
        File.WriteAllText(Path.Combine(project, "main.lot"), "DEFINE ACTION Hello\nON TOPIC \"in/hello\" DO\n    PUBLISH TOPIC \"out/hello\" WITH \"hi\"\n");
        try
        {
            await using var broker = await BrokerProcess.StartAsync(args: new[] { "-project", project });
            // The log line names the project by its folder name, not by its full path.
            await broker.WaitForLogAsync("Startup project 'demoproj' loaded", TimeSpan.FromSeconds(20));

            Assert.True(File.Exists(Path.Combine(broker.DataPath, "bin", "ana.malhoa")), "users file not in the data folder");
            // The project is copied under projects/<name> in the data folder, not run in place
            // from its source folder.
            Assert.True(File.Exists(Path.Combine(broker.DataPath, "projects", "demoproj", "main.lot")), "project not copied under the data folder");
        }
        finally
        {
            Directory.Delete(source, true);
        }
    }

    [Fact]
    public async Task ActivateRunsTheActivationCommandInTheDataFolderFromTheEnvironmentAndExits()
    {
        var dataPath = BrokerProcess.NewDataPath();
        try
        {
            // The data folder comes from CALROREL_DATA_PATH, not from -dataPath.
            var (code, output) = await RunProgramInAsync(dataPath, "-activate", "--no-wait");

            Assert.True(code == 0, output);
            // The activation link names this install, whose id the command kept in the data folder.
            var installId = File.ReadAllText(Path.Combine(dataPath, "bin", "instance-id")).Trim();
            Assert.Contains("install=" + installId, output);
            // The command does its work and exits without starting the application.
            Assert.DoesNotContain("Application started", output);
        }
        finally
        {
            Directory.Delete(dataPath, true);
        }
    }

    /// <summary>
    /// Starts the program on a fresh install with a broker command on its command line and returns its log once
    /// <paramref name="expected"/> shows. The config the harness writes is dated after the start: a config older
    /// than the process makes the activation clock take the folder for an upgraded install (its 7-day window).
    /// </summary>
    private static async Task<string> RunCommandOnFreshInstallAsync(string expected, params string[] command)
    {
        var dataPath = BrokerProcess.NewDataPath();
        BrokerProcess.WriteConfig(dataPath, BrokerProcess.FreePort(), BrokerProcess.FreePort(), BrokerProcess.FreePort());
        File.SetLastWriteTimeUtc(Path.Combine(dataPath, "bin", "Anselmo.ralph"), DateTime.UtcNow.AddHours(1));

        // The working directory is the data folder as well as the -dataPath argument.
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dataPath, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["CALROREL_TELEMETRY"] = "off";
        foreach (var arg in new[] { typeof(TalroTix.Program).Assembly.Location, "-dataPath", dataPath }.Concat(command))
            info.ArgumentList.Add(arg);
        // Output events fire on other threads while the loop below reads the lines, so a
        // concurrent queue holds them.
        var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        using var process = Process.Start(info)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output.Enqueue(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) output.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            // The wait ends on the expected text, on the process exiting, or after 60 s; the lines
            // collected are returned in every case, so the caller's asserts fail with the log in
            // hand.
            while (!output.Any(l => l.Contains(expected)) && !process.HasExited && DateTime.UtcNow < until)
                await Task.Delay(100);
            return string.Join("\n", output);
        }
        finally
        {
            // The program keeps running as a broker, so its whole process tree is killed. A folder
            // that cannot be deleted yet is left in place rather than failing the test.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            try { Directory.Delete(dataPath, true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task BrokerCommandOnTheCommandLineGoesThroughTheActivationGate()
    {
        // The wait text is the command's JSON trace; on a fresh install the command is logged as
        // blocked and never reaches its handler.
        var refused = await RunCommandOnFreshInstallAsync("\"command\":\"ListRoutes\"", "-listRoutes");
        Assert.Contains("state=blocked", refused);
        Assert.Contains("Broker not registered", refused);
        Assert.DoesNotContain("ExecuteHandlerMethod: TalroTix.Routes.RouteHandler.ListRoutes", refused);

        // The licensing commands pass the gate and reach their handler.
        var passed = await RunCommandOnFreshInstallAsync("\"command\":\"RefreshLicense\"", "-refreshLicense");
        Assert.Contains("ExecuteHandlerMethod: TalroTix.Licensing.LicenseManager.RefreshLicenseNow", passed);
        Assert.DoesNotContain("Broker not registered", passed);
    }
}
