/*
 * Command-line entry point for validation. It checks one .lotnb file as a notebook, any other file
 * as a snippet, or every .lotnb and .lot file under a directory. It prints the result as indented
 * camelCase JSON and turns it into an exit code. Directory validation runs with live lookups
 * turned off.
 */
using System.Text.Json;
using TalroTix.Projects;

namespace TalroTix.LOT.Validation;

/// <summary>Standalone validate for CI and Query-Code-Tools (no broker required).</summary>
public static class LotValidateCli
{
    /// <returns>0 valid, 1 invalid, 2 usage/file error</returns>
    public static int Run(string[] args)
    {
        // Exactly one argument is accepted. Running "lot-validate a.lot b.lot", or passing -h or
        // --help, prints the usage line and returns 2.
        if (args is not { Length: 1 } || args[0] is "-h" or "--help")
        {
            Console.Error.WriteLine("usage: lot-validate <file.lot|file.lotnb|directory>");
            return 2;
        }

        var path = args[0];
        LotValidationResult result;
        try
        {
            // The directory test comes first, so a directory whose name ends in .lotnb is
            // validated as a directory.
            if (Directory.Exists(path))
            {
                result = ValidateDirectory(path);
            }
            else if (!File.Exists(path))
            {
                Console.Error.WriteLine($"Not found: {path}");
                return 2;
            }
            else if (path.EndsWith(".lotnb", StringComparison.OrdinalIgnoreCase))
            {
                result = LotValidator.ValidateNotebook(File.ReadAllText(path), bestEffortSyntax: false);
            }
            else
            {
                result = LotValidator.ValidateSnippet(File.ReadAllText(path), false);
            }
        }
        catch (Exception ex)
        {
            // Any exception from reading files or validating becomes exit code 2 with only its
            // message on stderr, and no JSON is printed.
            Console.Error.WriteLine(ex.Message);
            return 2;
        }

        Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        }));

        return result.Valid ? 0 : 1;
    }

    private static LotValidationResult ValidateDirectory(string directory)
    {
        var entities = new List<LotEntity>();
        var notebookParseErrors = new List<string>();

        // Searches subdirectories too. Parse errors are recorded with the path relative to the
        // directory, and that notebook's entities are still added.
        foreach (var file in Directory.GetFiles(directory, "*.lotnb", SearchOption.AllDirectories))
        {
            var notebook = LotnbParser.ParseFile(file);
            foreach (var error in notebook.Errors)
            {
                notebookParseErrors.Add($"{Path.GetRelativePath(directory, file)}: {error}");
            }

            entities.AddRange(notebook.AllEntities());
        }

        foreach (var file in Directory.GetFiles(directory, "*.lot", SearchOption.AllDirectories))
        {
            entities.AddRange(LotnbParser.ListCellEntities(File.ReadAllText(file)));
        }

        // ENG-446: editor and CLI both route through ValidateEntities.
        var result = LotValidator.ValidateEntities(entities, new LotValidationOptions
        {
            IncludeLive = false,
            Notebook = true
        });

        // Notebook parse errors collected above are merged into the validation result before it is
        // returned.
        return LotValidator.WithNotebookParseErrors(result, notebookParseErrors);
    }
}
