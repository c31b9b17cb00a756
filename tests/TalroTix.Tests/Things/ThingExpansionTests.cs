using TalroTix.Capabilities;
using TalroTix.Tests.Support;
using Xunit;
using Xunit.Abstractions;

namespace TalroTix.Tests.Things;

/// <summary>The expansion rules -addThing rests on, seen through its --dryRun plan (which changes nothing).</summary>
[Collection("broker")]
public class ThingExpansionTests
{
    private readonly ITestOutputHelper _out;
    public ThingExpansionTests(InProcessBroker broker, ITestOutputHelper output) { _out = output; }

    private string DryRun(string things)
    {
        var r = new DispatcherBrokerCommandExecutor(useMcpCallerContext: false).Execute("-addThing", "--dryRun " + things, "root");
        _out.WriteLine(r.Message);
        return r.Message!.Replace("\\u0022", "\"").Replace("\\u0027", "'");
    }

    private const string Valve =
        "DEFINE THING TEMPLATE P8XValve\n    WITH PARAM sp\n    WITH PARAM unit \"bar\"\n    WITH ACTION Set\n    ON TOPIC \"{{path}}/set\" DO\n" +
        "        PUBLISH TOPIC \"{{parent}}/{{thing}}/sp\" WITH \"{{sp}} {{unit}} {raw}\"\n\n" +
        "DEFINE THING TEMPLATE P8XLine\n    WITH PARAM sp 5\n    WITH THING v1 OF P8XValve\n\n";

    [Fact]
    public void Expansion_NamesChildrenByChain_SubstitutesParamsFromCallSiteOrEnclosingThing()
    {
        var plan = DryRun(Valve +
            "DEFINE THING P8XPlant\n    WITH THING a OF P8XLine\n        WITH PARAM sp 7\n    WITH THING b OF P8XLine\n");
        Assert.Contains("\"dryRun\":true", plan);
        // Children are named root_chain_clause; {{path}}, {{parent}}, {{thing}} come from the chain; {x} stays runtime text.
        Assert.Contains("DEFINE ACTION P8XPlant_a_v1_Set\\nON TOPIC \"P8XPlant/a/v1/set\" DO\\n    PUBLISH TOPIC \"a/v1/sp\" WITH \"7 bar {raw}\"", plan);
        // A required param with no call-site value is taken from the enclosing Thing's declaration.
        Assert.Contains("PUBLISH TOPIC \"b/v1/sp\" WITH \"5 bar {raw}\"", plan);
        var list = new DispatcherBrokerCommandExecutor(false).Execute("-listThings", "", "root").Message;
        Assert.DoesNotContain("P8XPlant", list);
    }

    [Fact]
    public void Expansion_RefusesAParamTheTemplateDoesNotDeclare()
    {
        var plan = DryRun(Valve + "DEFINE THING P8XBad\n    WITH THING a OF P8XLine\n        WITH PARAM nosuch 1\n");
        Assert.Contains("\"success\":false", plan);
        Assert.Contains("nosuch", plan);
    }
}
