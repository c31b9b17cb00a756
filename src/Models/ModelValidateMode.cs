namespace TalroTix.Models;

/// <summary>
/// How <see cref="ModelPayloadValidator"/> checks a payload: PublishModel for a model's own publish
/// (may fill and coerce fields), PayloadIs for the publish payload gate (never mutates the payload).
/// </summary>
public enum ModelValidateMode
{
    PublishModel,
    PayloadIs
}
