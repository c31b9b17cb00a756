using System.Diagnostics;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Broker;

/// <summary>Projects: a git project cloned from a local bare repository (the remote), loaded, committed, logged and
/// pushed; and a folder of .lot files loaded with -loadFolder.</summary>
[Collection("broker")]
public class ProjectTests
{
    private readonly InProcessBroker _broker;

    public ProjectTests(InProcessBroker broker)
    {
        _broker = broker;
        BehindTheGate.Enter();
    }

    private static string? Git(string workDir, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-c", "user.name=p2", "-c", "user.email=p2@localhost" }.Concat(args)) info.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(info)!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0 ? output : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null; // git is not installed
        }
    }

    private static string Notebook(string model) =>
        "[{\"kind\":2,\"language\":\"lot\",\"value\":\"DEFINE MODEL " + model + " WITH TOPIC \\\"p2proj/" + model + "\\\"\\n    ADD DOUBLE \\\"temperature\\\"\"}]";

    [Fact]
    public async Task GitProjectIsClonedLoadedCommittedLoggedAndPushed()
    {
        var root = BrokerProcess.NewDataPath();
        var name = "p2proj" + Guid.NewGuid().ToString("N")[..6];
        var work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
        if (Git(work, "init", "-q", "-b", "main") == null) return; // no git on this machine: nothing to try
        File.WriteAllText(Path.Combine(work, "main.lotnb"), Notebook(name + "A"));
        Git(work, "add", ".");
        Git(work, "commit", "-qm", "init");
        var remote = Path.Combine(root, name + ".git");
        Assert.NotNull(Git(root, "clone", "-q", "--bare", work, remote));
        try
        {
            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-addProject file://{remote}"));
            var loaded = await _broker.CommandAsync($"-loadProject {name}");
            Assert.Contains("\"success\":true", loaded);
            Assert.Contains(name + "A", loaded);

            File.WriteAllText(Path.Combine(_broker.DataPath, "projects", name, "second.lotnb"), Notebook(name + "B"));
            Assert.Contains("second.lotnb", await _broker.CommandAsync($"-projectStatus {name}"));
            var commit = await _broker.CommandAsync($"-projectCommit {name} message=p2second");
            Assert.True(commit.Contains("\"committed\":true"), commit);
            Assert.Contains("\"subject\":\"p2second\"", await _broker.CommandAsync($"-projectLog {name}"));
            Assert.Contains("\"success\":true", await _broker.CommandAsync($"-projectPush {name}"));
            Assert.Contains("p2second", Git(root, "--git-dir", remote, "log", "--format=%s"));
        }
        finally
        {
            await _broker.CommandAsync("-unloadProject");
            await _broker.CommandAsync($"-removeProject {name}");
            try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    [Fact]
    public async Task FolderOfLotFilesIsLoaded()
    {
        var folder = "p2folder" + Guid.NewGuid().ToString("N")[..6];
        var model = "P2Folder" + folder[^6..];
        var path = Directory.CreateDirectory(Path.Combine(_broker.DataPath, "projects", folder)).FullName;
        File.WriteAllText(Path.Combine(path, "models.lot"), $"DEFINE MODEL {model} WITH TOPIC \"p2folder/{model}\"\n    ADD STRING \"status\" WITH \"ok\"\n");
        try
        {
            var reply = await _broker.CommandAsync($"-loadFolder {folder}");
            Assert.Contains("\"success\":true", reply);
            Assert.Contains(model, reply);
        }
        finally
        {
            await _broker.CommandAsync($"-removeModel {model}");
            Directory.Delete(path, true);
        }
    }
}
