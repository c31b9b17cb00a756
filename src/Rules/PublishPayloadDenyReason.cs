namespace TalroTix.Rules;

/// <summary>Why the publish payload gate refused a message (None while nothing has failed).</summary>
public enum PublishPayloadDenyReason
{
    None,
    BadJson,
    MissingModel,
    Constraint,
    RegexTimeout,
    Oversize,
    Condition,
    RuleError
}
