/*
 * Defines the JSON shapes, written with System.Text.Json, that report diagnostics, plan steps,
 * rollbacks and failed steps under fixed lowercase property names. Diagnostics and plan steps have
 * static From factories that turn ThingDiagnostic and ThingPlanStep values into these records.
 * Optional members are left out of the output when null rather than written as null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalroTix.Things;

/// <summary>
/// A missing EndLine or EndColumn leaves its key out of the JSON, so readers must treat range ends
/// as optional.
/// </summary>
public sealed record ThingDiagnosticInfo(
    [property: JsonPropertyName("thing")] string Thing,
    [property: JsonPropertyName("chain")] string Chain,
    [property: JsonPropertyName("clause")] string Clause,
    [property: JsonPropertyName("line")] int Line,
    [property: JsonPropertyName("column")] int Column,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("endLine"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? EndLine = null,
    [property: JsonPropertyName("endColumn"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? EndColumn = null)
{
    /// <summary>
    /// Severity is one of two strings: "error" when IsError is true and "warning" otherwise.
    /// </summary>
    public static ThingDiagnosticInfo From(ThingDiagnostic diagnostic) =>
        new(
            diagnostic.Thing,
            diagnostic.Chain,
            diagnostic.Clause,
            diagnostic.Line,
            diagnostic.Column,
            diagnostic.IsError ? "error" : "warning",
            diagnostic.Message,
            diagnostic.EndLine,
            diagnostic.EndColumn);
}

public sealed record ThingPlanChildInfo(
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("chain")] string Chain,
    [property: JsonPropertyName("clause")] string Clause,
    [property: JsonPropertyName("code"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Code = null,
    [property: JsonPropertyName("inPlace"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? InPlace = null)
{
    /// <summary>
    /// When includeCode is false, Code becomes null and its key is dropped. InPlace is sent only
    /// when true: a step with InPlace false yields null and no "inPlace" key, never false.
    /// </summary>
    public static ThingPlanChildInfo From(ThingPlanStep step, bool includeCode) =>
        new(
            ThingNames.Action(step.Action),
            ThingNames.Type(step.Kind),
            step.Name,
            step.Chain,
            step.Clause,
            includeCode ? step.Code : null,
            step.InPlace ? true : null);
}

/// <summary>
/// Ties one root name to its list of plan children.
/// </summary>
public sealed record ThingRootPlanInfo(
    [property: JsonPropertyName("root")] string Root,
    [property: JsonPropertyName("children")] IReadOnlyList<ThingPlanChildInfo> Children);

/// <summary>
/// Every list is always written, even when empty.
/// </summary>
public sealed record ThingRollbackInfo(
    [property: JsonPropertyName("removed")] IReadOnlyList<string> Removed,
    [property: JsonPropertyName("restored")] IReadOnlyList<string> Restored,
    [property: JsonPropertyName("errors")] IReadOnlyList<string> Errors);

/// <summary>
/// Has no ignore conditions, so every key is always present.
/// </summary>
public sealed record ThingFailedStepInfo(
    [property: JsonPropertyName("root")] string Root,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("chain")] string Chain,
    [property: JsonPropertyName("clause")] string Clause);
