/*
 * Carries an entity's kind, name and text as nullable fields and converts to and from LotEntity,
 * whose constructor canonicalizes and hashes the text.
 */
namespace TalroTix.Clustering.Lot;

/// <summary>
/// Transfer shape of a <see cref="LotEntity"/>.
/// </summary>
public sealed class LotEntityDto
{
    public string? Kind { get; set; }
    public string? Name { get; set; }
    public string? Source { get; set; }

    public static LotEntityDto From(LotEntity entity)
        => new() { Kind = entity.Kind, Name = entity.Name, Source = entity.Source };

    /// <summary>
    /// Missing kind or name yields null; missing text becomes empty.
    /// </summary>
    public LotEntity? ToEntity()
        => string.IsNullOrEmpty(Kind) || string.IsNullOrEmpty(Name)
            ? null
            : new LotEntity(Kind, Name, Source ?? string.Empty);
}
