namespace TalroTix.Models;

/// <summary>The kind of a model field constraint (see <see cref="FieldConstraint"/>).</summary>
public enum FieldConstraintKind
{
    Min,
    Max,
    Between,
    In,
    Matches,
    LengthBetween
}
