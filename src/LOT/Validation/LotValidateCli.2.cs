using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TalroTix.Projects;

namespace TalroTix.LOT.Validation
{
    /// <summary>
    /// Command-line front end for the LoT validator, for use outside the broker: CI, pre-commit
    /// hooks, or an AI agent checking its own output before it writes a .lotnb.
    ///
    ///     dotnet run -- lot-validate rule.lot
    ///     dotnet run -- lot-validate project.lotnb
    ///     dotnet run -- lot-validate src/project/LOT
    ///
    /// Exit codes are the whole machine contract: 0 valid, 1 invalid, 2 the tool itself failed
    /// (bad path, unreadable file). stdout is always the JSON result document; stderr is for the
    /// tool's own complaints. No broker state is required -- validation here is isolated.
    /// </summary>
    public static class LotValidateCli
    {
        public static int Run(string[] args)
        {
            // Exactly one argument is accepted. A help request also exits with 2, so scripts can
            // never take it as a validation result.
            if (args == null || args.Length != 1 || args[0] is "-h" or "--help")
            {
                Console.Error.WriteLine("usage: lot-validate <file.lot|file.lotnb|directory>");
                return 2;
            }

            var path = args[0];
            LotValidationResult result;

            try
            {
                if (Directory.Exists(path))
                {
                    result = ValidateDirectory(path);
                }
                else if (File.Exists(path))
                {
                    // Only the .lotnb extension, in any case, selects notebook parsing. Any other
                    // file is validated as one snippet.
                    result = path.EndsWith(".lotnb", StringComparison.OrdinalIgnoreCase)
                        ? LotValidator.ValidateNotebook(File.ReadAllText(path), includeLive: false)
                        : LotValidator.ValidateSnippet(File.ReadAllText(path), includeLive: false);
                }
                else
                {
                    Console.Error.WriteLine($"Not found: {path}");
                    return 2;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }

            Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true,
            }));

            // Warnings never change the exit code. Only Valid does.
            return result.Valid ? 0 : 1;
        }

        /// <summary>
        /// A directory is validated the way a project is: every bare .lot inside it is a cell,
        /// every .lotnb inside it a notebook. Files the current editor would not understand are
        /// skipped rather than reported.
        /// </summary>
        private static LotValidationResult ValidateDirectory(string directory)
        {
            var entities = new List<LotEntity>();
            var fileErrors = new List<string>();

            // Notebooks are read before bare .lot files, so their entities come first in the list
            // passed to ValidateEntities.
            foreach (var file in Directory.GetFiles(directory, "*.lotnb", SearchOption.AllDirectories))
            {
                // File parse errors are collected as messages with a relative path and do not stop
                // other files from being read.
                var parsed = LotnbParser.ParseFile(file);
                foreach (var error in parsed.Errors)
                    fileErrors.Add($"{Path.GetRelativePath(directory, file)}: {error}");

                entities.AddRange(parsed.AllEntities());
            }

            // Bare .lot files add no parse errors of their own; whatever they contain is left to
            // the entity validation.
            foreach (var file in Directory.GetFiles(directory, "*.lot", SearchOption.AllDirectories))
                entities.AddRange(LotnbParser.ListCellEntities(File.ReadAllText(file)));

            // A directory holds no deployment state, so live resolution would describe the broker,
            // not these files: off keeps the result about the files.
            var result = LotValidator.ValidateEntities(entities, new LotValidationOptions
            {
                IncludeLive = false,
                Notebook = true,
            });

            return LotValidator.WithNotebookParseErrors(result, fileErrors);
        }
    }
}
