using System.Collections.Generic;
using System.Text.Json.Serialization;
using TalroTix.Things;

namespace TalroTix.Projects
{
    /// <summary>What a project load registered, by entity type, plus the Thing load report.</summary>
    public sealed class ProjectLoadReport
    {
        [JsonPropertyName("entities")]
        public ProjectEntityCounts Entities { get; } = new ProjectEntityCounts();

        [JsonPropertyName("things")]
        public ProjectThingLoadReport Things { get; } = new ProjectThingLoadReport();
    }

    /// <summary>Entities a project load registered, per type.</summary>
    public sealed class ProjectEntityCounts
    {
        [JsonPropertyName("models")] public int Models { get; set; }
        [JsonPropertyName("actions")] public int Actions { get; set; }
        [JsonPropertyName("routes")] public int Routes { get; set; }
        [JsonPropertyName("agents")] public int Agents { get; set; }
        [JsonPropertyName("rules")] public int Rules { get; set; }
        [JsonPropertyName("python")] public int Python { get; set; }
        [JsonPropertyName("themes")] public int Themes { get; set; }
        [JsonPropertyName("panels")] public int Panels { get; set; }
    }

    /// <summary>The Things a project load added (with their plan), those that failed, and how many are templates or roots.</summary>
    public sealed class ProjectThingLoadReport
    {
        [JsonPropertyName("loaded")] public List<string> Loaded { get; } = new List<string>();
        [JsonPropertyName("failed")] public List<ProjectThingLoadFailure> Failed { get; } = new List<ProjectThingLoadFailure>();
        [JsonPropertyName("plan")] public List<ThingRootPlanInfo> Plan { get; } = new List<ThingRootPlanInfo>();
        [JsonPropertyName("templates")] public int Templates { get; set; }
        [JsonPropertyName("roots")] public int Roots { get; set; }
    }

    /// <summary>A Thing unit that did not load, and why.</summary>
    public sealed record ProjectThingLoadFailure(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("reason")] string Reason);

    /// <summary>The Git state a project manifest reports.</summary>
    public sealed class ProjectCommitInfo
    {
        [JsonPropertyName("head")] public string Head { get; set; } = string.Empty;
        [JsonPropertyName("branch")] public string Branch { get; set; } = string.Empty;
        [JsonPropertyName("dirtyFiles")] public int DirtyFiles { get; set; }
    }
}
