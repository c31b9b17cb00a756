using System.Text.Json;

namespace TalroTix.Clustering.Lot;

/// <summary>
/// Keeps a copy of the definitions a reconcile is about to change or remove, one JSON file per
/// save under <c>lot-backup/</c> in the base folder, named by the UTC time of the save.
/// </summary>
public sealed class FileLotBackup : ILotBackup
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _directory;

    public FileLotBackup(string basePath)
    {
        _directory = Path.Combine(basePath, "lot-backup");
    }

    public void Save(DateTime atUtc, IReadOnlyCollection<LotEntity> entities)
    {
        Directory.CreateDirectory(_directory);
        var name = atUtc.ToUniversalTime().ToString("yyyyMMdd'T'HHmmssfff'Z'");
        var path = Path.Combine(_directory, name + ".json");
        // A second save in the same millisecond gets its own file rather than overwriting the first.
        for (var n = 1; File.Exists(path); n++)
            path = Path.Combine(_directory, $"{name}-{n}.json");

        var json = JsonSerializer.Serialize(entities.Select(LotEntityDto.From).ToList(), JsonOptions);
        // Written beside the target and moved into place, so a crash never leaves half a backup.
        var temp = path + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, path);
    }
}
