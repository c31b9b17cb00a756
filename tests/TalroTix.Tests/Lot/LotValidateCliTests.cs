/*
 * Runs the lot-validate command line in-process against temporary .lot files, .lotnb notebooks and
 * folders, captures what it writes to the console and parses that output as JSON. Each test checks
 * the exit code (0 when valid, 1 with errors, 2 for a missing path) and the report's valid,
 * errors, entities and diagnostics fields. Each test instance gets its own temporary folder, which
 * the constructor creates and Dispose removes with its contents.
 */
using System.Text.Json;
using TalroTix.LOT.Validation;
using Xunit;

namespace TalroTix.Tests.Lot;

/// <summary>The lot-validate command line (LotValidateCli.Run, as Program.Main calls it): JSON on stdout, exit code.</summary>
public class LotValidateCliTests : IDisposable
{
    /// <summary>
    /// A one-entity action used as a template: tests rename it with Replace so that each written
    /// file defines a distinct entity.
    /// </summary>
    private const string Action = "DEFINE ACTION CliCheck\nON TOPIC \"cli/in\" DO\n    PUBLISH TOPIC \"cli/out\" WITH PAYLOAD\n";
    /// <summary>
    /// The first 8 hex digits of a fresh GUID keep test instances that run side by side from
    /// sharing a folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lot-cli-" + Guid.NewGuid().ToString("N")[..8]);

    public LotValidateCliTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    private static (int Code, string Out) Run(string path)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        // Console.Out is process-wide, so the writer is wrapped in Synchronized to absorb writes
        // from other threads. The finally block restores the old writer even when Run throws.
        Console.SetOut(TextWriter.Synchronized(sw));
        try
        {
            var code = LotValidateCli.Run(new[] { path });
            // A broker hosted by other tests in this process may log to the console meanwhile: its lines are one-line JSON events.
            var lines = sw.ToString().Split('\n').Where(l => !l.StartsWith("{\"timestamp\""));
            return (code, string.Join("\n", lines));
        }
        finally { Console.SetOut(old); }
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        // Creates nested folders such as two/sub, so a test can lay out a small tree with plain
        // Write calls.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private static string Notebook(string lot) =>
        JsonSerializer.Serialize(new[] { new { kind = 2, language = "lot", value = lot } });

    [Fact]
    public void ValidFileNotebookAndFolderExitZeroWithTheirEntities()
    {
        var file = Write("one/action.lot", Action);
        var nb = Write("two/project.lotnb", Notebook(Action.Replace("CliCheck", "CliNb")));
        Write("two/sub/other.lot", Action.Replace("CliCheck", "CliOther"));

        // The folder two holds the notebook and sub/other.lot, so validating it counts 2 entities.
        // This shows that the folder scan picks up both notebooks and subfolders.
        foreach (var (path, entities) in new[] { (file, 1), (nb, 1), (Path.GetDirectoryName(nb)!, 2) })
        {
            var (code, output) = Run(path);
            Assert.Equal(0, code);
            using var json = JsonDocument.Parse(output);
            Assert.True(json.RootElement.GetProperty("valid").GetBoolean(), output);
            Assert.Equal(0, json.RootElement.GetProperty("errors").GetInt32());
            Assert.Equal(entities, json.RootElement.GetProperty("entities").GetInt32());
            Assert.Equal(0, json.RootElement.GetProperty("diagnostics").GetArrayLength());
        }
    }

    [Fact]
    public void SyntaxErrorExitsOneWithCodeLineAndColumn()
    {
        // The DO of the trigger line is missing.
        var file = Write("bad.lot", "DEFINE ACTION CliBad\nON TOPIC \"cli/in\"\n    PUBLISH TOPIC \"cli/out\" WITH PAYLOAD\n");

        var (code, output) = Run(file);

        Assert.Equal(1, code);
        using var json = JsonDocument.Parse(output);
        Assert.False(json.RootElement.GetProperty("valid").GetBoolean());
        var error = json.RootElement.GetProperty("diagnostics").EnumerateArray()
            .First(d => d.GetProperty("severity").GetString() == "error");
        Assert.Equal("syntax", error.GetProperty("stage").GetString());
        Assert.Matches(@"^LOT\d{4}$", error.GetProperty("code").GetString());
        Assert.Equal("CliBad", error.GetProperty("entityName").GetString());
        // Where DO was expected: after the topic on line 2.
        Assert.Equal(2, error.GetProperty("line").GetInt32());
        Assert.Equal(18, error.GetProperty("column").GetInt32());
    }

    [Fact]
    public void MissingFileExitsTwo()
    {
        Assert.Equal(2, Run(Path.Combine(_dir, "nope.lot")).Code);
    }
}
