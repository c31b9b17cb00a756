/*
 * Checks the LoTV parser and the panel-interaction helpers as plain calls, with no broker. One
 * test parses a full panel script: panel options, components with handlers including a nested
 * IF/ELSE, AT placements, and two malformed headers that must fail. The other checks the
 * interact-topic shapes, the mapping of payload actions to events, and group-based interact
 * permission.
 */
using TalroTix.Users;
using TalroTix.Visus;
using Xunit;

namespace TalroTix.Tests.Things;

/// <summary>LoTV parsing and panel-interaction rules the panels job rests on (no broker needed).</summary>
public class LoTVParserTests
{
    [Fact]
    public void Parse_PanelOptions_ComponentsAndHandlerBlocks()
    {
        var r = LoTVParser.Parse(
            "DEFINE PANEL Pumps WITH TITLE \"Pump room\"\n" +
            "    WITH VISIBILITY PUBLIC\n" +
            "    WITH STATE PUBLISHED\n" +
            "    ADD COMPONENT button \"start\"\n" +
            "        WITH INTERACT FOR GROUP ops\n" +
            "        ON CLICK\n" +
            "            IF \"pump/mode\" EQUALS \"auto\" THEN\n" +
            "                PUBLISH TOPIC \"pump/cmd\" WITH on\n" +
            "            ELSE\n" +
            "                INVOKE ACTION \"Manual\"\n" +
            "    ADD COMPONENT switch \"sw\"\n" +
            "        ON TOGGLE PUBLISH TOPIC \"pump/sw\" WITH 1\n" +
            "    ADD COMPONENT gauge AT COLUMN 1 ROW 2 WITH ID \"level\"\n" +
            "    ADD PANEL Inner AT COLUMN 3 ROW 4\n");
        // On failure the parser's errors become the assert message.
        Assert.True(r.Success, string.Join("; ", r.Errors));
        var p = r.Panel;
        // Comparing tuples checks name, title, visibility and state in one assert.
        Assert.Equal(("Pumps", "Pump room", VisibilityMode.Public, VisuState.Published), (p.Name, p.Title, p.Visibility, p.State));
        var start = p.Components.Single(c => c.Id == "start");
        Assert.Equal(("button", InteractScope.ForGroup, "ops"), (start.Type, start.Interact.Scope, start.Interact.Groups.Single()));
        // Each Assert.Single returns its only element: the button has one handler, and that
        // handler has one action, the conditional.
        var cond = Assert.Single(Assert.Single(start.EventHandlers).Actions);
        Assert.Equal(ActionKind.Conditional, cond.Kind);
        // The THEN branch holds the publish, with its topic and value kept apart.
        Assert.Equal(("pump/cmd", "on"), (cond.ThenActions.Single().Topic, cond.ThenActions.Single().PublishValue));
        Assert.Equal(("Manual", ActionKind.InvokeLotAction), (cond.ElseActions.Single().ActionName, cond.ElseActions.Single().Kind));
        // ON without DO before an action verb still runs, with a warning.
        Assert.Equal("pump/sw", p.Components.Single(c => c.Id == "sw").EventHandlers.Single().Actions.Single().Topic);
        // The missing keyword shows up as a warning that quotes 'DO', not as an error.
        Assert.Contains(r.Warnings, w => w.Contains("'DO'"));
        // WITH clauses after an AT placement are still read, and ADD PANEL keeps its AT placement.
        Assert.Equal((1, 2), p.Components.Where(c => c.Id == "level").Select(c => (c.Column, c.Row)).Single());
        Assert.Equal((3, 4), p.Components.Where(c => c.Id == "Inner").Select(c => (c.Column, c.Row)).Single());

        // A header without DEFINE, or without a panel name, does not parse.
        Assert.False(LoTVParser.Parse("PANEL X").Success);
        Assert.False(LoTVParser.Parse("DEFINE PANEL").Success);
    }

    [Fact]
    public void Interact_TopicShapes_AliasesAndScopes()
    {
        // In a group-scoped topic, the group sits after Groups, then come the panel and the
        // component; the view topic is everything before /Interact.
        Assert.True(VisuInteractionHandler.TryParseInteractTopic("$Visu/Groups/ops/Pumps/Interact/start", out var info));
        Assert.Equal(("Pumps", "start", "$Visu/Groups/ops/Pumps"), (info.PanelId, info.ComponentId, info.ViewTopic));
        // A public topic with an extra segment before Interact is rejected.
        Assert.False(VisuInteractionHandler.TryParseInteractTopic("$Visu/Public/Pumps/x/Interact/start", out _));
        // The surrounding spaces of " submit " are ignored, and it maps to the CHANGE event.
        Assert.Equal("CHANGE", VisuInteractionHandler.MapPayloadActionToEvent(" submit "));

        var comp = new ComponentDefinition { Interact = { Scope = InteractScope.ForGroup, Groups = { "ops" } } };
        // Group matching ignores case, so "OPS" satisfies a component limited to "ops".
        Assert.True(VisuInteractionHandler.IsInteractAllowed(comp, new MQTTUser { UserName = "ann", Groups = new List<string> { "OPS" } }));
        Assert.False(VisuInteractionHandler.IsInteractAllowed(comp, new MQTTUser { UserName = "bob", Groups = new List<string> { "guests" } }));
        // With no user, interaction is refused.
        Assert.False(VisuInteractionHandler.IsInteractAllowed(comp, null));
    }
}
