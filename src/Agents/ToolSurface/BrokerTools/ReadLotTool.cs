using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalroTix.Agents.Definition;
using TalroTix.Capabilities;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.ToolSurface.BrokerTools;

/// <summary>
/// read_lot(target?): the loaded LoT entities (-listEntities). An optional target narrows the
/// listing: an entity KIND (action, model, route, rule, panel, agent, python, thing) keeps that
/// kind, any other target keeps the entity whose name matches exactly. An empty target lists
/// everything. Read-only.
/// </summary>
internal static class ReadLotTool
{
    public const string Name = "read_lot";
    private const string Token = "-listEntities";

    /// <summary>The entity kinds the manifest can be kept to.</summary>
    private static readonly HashSet<string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "action", "model", "route", "rule", "panel", "agent", "python", "thing"
    };

    /// <summary>Whether a target names an entity kind rather than an entity name.</summary>
    public static bool IsKind(string target) => Kinds.Contains(target);

    public static AIFunction Create(AgentToolGrant live, string principal, IBrokerCommandExecutor executor)
    {
        string description = live.Targets.Count == 0
            ? "List the loaded LoT entities (kind and name), optionally narrowed to one kind or name."
            : $"List the loaded LoT entities of a granted kind or name. Granted: {string.Join(", ", live.Targets)}.";
        return AgentToolSurface.CreateFunction(
            ([Description("Optional entity kind (action, model, route, rule, panel, agent, python, thing) or exact entity name to narrow the list to.")] string? target = null)
                => Read(target, principal, executor),
            Name, description, live, "target", "calrorel.command_token", Token);
    }

    private static string Read(string? target, string principal, IBrokerCommandExecutor executor)
    {
        // The full listing is always fetched, and narrowing is done locally afterwards.
        CommandResultView result = AgentToolSurface.RunCommand(executor, Token, string.Empty, principal);
        if (!result.Success)
        {
            return AgentToolSurface.Serialize(result);
        }
        bool narrow = !string.IsNullOrWhiteSpace(target);
        try
        {
            // Keep only what was asked, or nothing if the shape is not there.
            if (JsonNode.Parse(result.Message ?? string.Empty) is not JsonObject manifest
                || manifest["entities"] is not JsonArray entities)
            {
                // When narrowing was asked for but the manifest has no entities array, the answer
                // is a failure instead of the full listing.
                return narrow ? CannotNarrow(target) : AgentToolSurface.Serialize(result);
            }
            JsonArray narrowed = new();
            foreach (JsonNode? entity in entities)
            {
                if (!narrow || Matches(entity, target!))
                {
                    // Each entity is cloned because a JsonNode can belong to only one parent. A
                    // null entity is added as null only when no narrowing was asked for.
                    narrowed.Add(entity?.DeepClone());
                }
            }
            // A project field that is missing serializes as null.
            return JsonSerializer.Serialize(new { success = true, project = manifest["project"]?.DeepClone(), entities = narrowed });
        }
        catch (JsonException)
        {
            return narrow ? CannotNarrow(target) : AgentToolSurface.Serialize(result);
        }
    }

    /// <summary>Never the whole listing when the caller asked for a part of it.</summary>
    private static string CannotNarrow(string? target)
        => AgentToolSurface.Outcome(false, $"The entity manifest could not be read, so it was not narrowed to '{target}'.");

    private static bool Matches(JsonNode? entity, string target)
    {
        // A target that happens to equal a kind word is always treated as a kind, so an entity
        // named "rule" cannot be selected by its name.
        if (!IsKind(target))
        {
            // Exact name, regardless of the entity's kind.
            return string.Equals(Text(entity?["name"]), target, StringComparison.Ordinal);
        }
        // A kind target keeps that kind, whatever the individual entity is called.
        return string.Equals(Text(entity?["type"]), target, StringComparison.OrdinalIgnoreCase);
    }

    private static string? Text(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out string? text) ? text : null;
}
