/*
 * Unit tests that call the route rules directly, with no broker running. They cover how a routes
 * text is split into DEFINE blocks and narrowed to one per name, how a block parses into configs
 * and ADD mappings, which message validation gives for a bad setting, and how the wildcard trie
 * and topic mapper treat MQTT-style topics. They also check how an overload policy is read from a
 * route and compared with another. Each test builds its input inline and checks the result of one
 * static call or a short chain of them.
 */
using TalroTix.Commands;
using TalroTix.Routes;
using TalroTix.Routes.Base;
using Xunit;

namespace TalroTix.Tests.Routes;

/// <summary>The rules the route jobs rest on: routes-file parsing, validation, topic matching and mapping, overload policy.</summary>
public class RouteRulesTests
{
    [Fact]
    public void RoutesFileKeepsOnlyTheLastBlockOfEachNameAndDropsTextBeforeTheFirst()
    {
        // The first block is named "A" and the third "a", so the test expects block names to be
        // matched without regard to case.
        var text = "# comment before\nDEFINE ROUTE A WITH TYPE REST_API\n    ADD REST_API_CONFIG\n        WITH BASE_ADDRESS \"http://x\"\n" +
                   "DEFINE ROUTE B WITH TYPE EMAIL\n    ADD SMTP_CONFIG\n        WITH HOST \"h\"\n" +
                   "define route a WITH TYPE REST_API\n    ADD REST_API_CONFIG\n        WITH BASE_ADDRESS \"http://y\"\n";

        // Three DEFINE lines give three blocks; the "# comment before" line ahead of the first
        // DEFINE yields no block of its own.
        var blocks = RouteHandler.SplitRoutesText(text);
        Assert.Equal(3, blocks.Count);
        // The surviving block of a name takes the place of its last occurrence: [A(x), B, a(y)]
        // becomes [B, a(y)], so B comes first.
        var kept = RouteHandler.KeepLastBlockPerName(blocks);

        Assert.Equal(2, kept.Count);
        Assert.StartsWith("DEFINE ROUTE B", kept[0]);
        Assert.Contains("http://y", kept[1]);
    }

    [Fact]
    public void RouteBlockParsesIntoItsConfigsAndMappings()
    {
        // WITH lines belong to the ADD line above them; quoted values come back without their
        // quotes, while an unquoted value like 5 SECONDS keeps every word.
        var route = RouteHandler.ParseRouteBlock("DEFINE CONNECTOR R1 WITH TYPE REST_API\n    ADD REST_API_CONFIG\n        WITH BASE_ADDRESS \"http://127.0.0.1:1\"\n" +
                                                 "    ADD EVENT poll\n        WITH EVERY 5 SECONDS\n        WITH METHOD \"GET\"\n        WITH DESTINATION_TOPIC \"a/b\"");

        Assert.Equal("R1", route.Name);
        Assert.Equal("REST_API", route.Type);
        Assert.Equal("http://127.0.0.1:1", route.Configs.Single(c => c.ConfigType == "REST_API_CONFIG").Settings["BASE_ADDRESS"]);
        var poll = route.Mappings.Single();
        Assert.Equal("poll", poll.Name);
        Assert.Equal("a/b", poll.Settings["DESTINATION_TOPIC"]);
        // Compared without regard to case, so the parser may change the case of an unquoted value.
        Assert.Equal("5 SECONDS", poll.Settings["EVERY"], ignoreCase: true);
    }

    /// <summary>
    /// Each case breaks one rule of one connector type, and the expected text pins the exact
    /// message that rule reports.
    /// </summary>
    [Theory]
    [InlineData("DEFINE ROUTE K WITH TYPE KAFKA\n    ADD KAFKA_CONFIG\n        WITH BROKER_ADDRESS \"127.0.0.1:9092\"\n        WITH USE_SSL \"true\"",
        "USE_SSL is not supported for KAFKA connectors")]
    [InlineData("DEFINE ROUTE K WITH TYPE KAFKA\n    ADD KAFKA_CONFIG\n        WITH SECURITY_PROTOCOL \"PLAINTEXT\"",
        "Missing required parameter 'BROKER_ADDRESS' in KAFKA_CONFIG.")]
    [InlineData("DEFINE ROUTE S WITH TYPE SPARKPLUG_B\n    ADD SPARKPLUG_CONFIG\n        WITH MODE \"ENCODE\"\n        WITH GROUP_ID \"G\"\n        WITH EDGE_NODE_ID \"N\"",
        "Sparkplug encode requires at least one ADD METRIC")]
    [InlineData("DEFINE ROUTE R WITH TYPE REST_API\n    ADD REST_API_CONFIG\n        WITH ENABLE_SERVER \"false\"",
        "BASE_ADDRESS is required when ENABLE_CLIENT is true for REST_API connector.")]
    public void ValidationRefusesABadSettingWithItsOwnMessage(string definition, string message)
    {
        var result = new CommandResult();
        // The full check is asked for rather than the connection-only one, which is the mode the
        // Sparkplug metric case is expected under.
        RouteHandler.ValidateRouteConfigurationCore(RouteHandler.ParseRouteBlock(definition), result, connectionOnly: false);

        Assert.False(result.Success);
        // The expected text may be in Message or in any one of Errors, so joining them lets a
        // single Contains cover both.
        Assert.Contains(message, result.Message + "|" + string.Join("|", result.Errors));
    }

    [Fact]
    public void WatchTrieMatchesPlusOnOneSegmentAndHashOnOneOrMore()
    {
        var trie = new SegmentWildcardTrie();
        Func<string, byte[], object> plus = (_, _) => "plus", hash = (_, _) => "hash", exact = (_, _) => "exact";
        trie.Add("a/+/c".Split('/'), plus);
        trie.Add("a/#".Split('/'), hash);
        trie.Add("a/b".Split('/'), exact);

        List<Func<string, byte[], object>> Hits(string topic)
        {
            var hits = new List<Func<string, byte[], object>>();
            trie.Collect(topic.Split('/'), hits);
            return hits;
        }

        // "a/x/c" matches "a/+/c" because + stands for the one segment "x", and it matches "a/#"
        // as well.
        Assert.Equal(new[] { plus, hash }, Hits("a/x/c").ToArray());
        // The assertions also fix the order of hits: for "a/b" the exact entry comes before "a/#",
        // even though "a/#" was added first.
        Assert.Equal(new[] { exact, hash }, Hits("a/b").ToArray());
        Assert.Equal(new[] { hash }, Hits("a/b/c/d").ToArray());
        // "a" alone matches nothing, so # needs at least one segment after its prefix.
        Assert.Empty(Hits("a"));
        Assert.Empty(Hits("b/x/c"));
    }

    [Theory]
    [InlineData("plant/+/sensor/+", "out/+/+", "plant/l1/sensor/t", "out/l1/t")]
    [InlineData("plant/+/x", "fixed/topic", "plant/l1/x", "fixed/topic")]
    public void MappingCarriesWildcardSegmentsInOrder(string source, string destination, string actual, string expected)
    {
        // Each + in the source captures the matching segment of the actual topic, and those
        // captures fill the destination's + in order: "plant/+/sensor/+" against
        // "plant/l1/sensor/t" captures l1 and t, giving "out/l1/t". A destination with no wildcard
        // comes back unchanged.
        Assert.Equal(expected, TopicMapper.MapTopicWithMultipleWildcards(source, destination, actual));
    }

    [Fact]
    public void OverloadPolicyReadsTheRouteConfigAndTheStrictestWins()
    {
        var route = RouteHandler.ParseRouteBlock("DEFINE ROUTE P WITH TYPE EMAIL\n    ADD ROUTE_CONFIG\n        WITH OVERLOAD_POLICY \"realtime\"\n        WITH OVERLOAD_CAPACITY \"4\"");
        var realtime = OverloadPolicy.FromRoute(route, OverloadPolicy.Default, out var error);
        Assert.Null(error);
        // Realtime carries a wait budget of 0, and its capacity of 4 comes from OVERLOAD_CAPACITY
        // in ROUTE_CONFIG.
        Assert.Equal((OverloadKind.Realtime, 0, 4), (realtime.Kind, realtime.WaitBudgetMs, realtime.Capacity));

        // An unknown policy name still yields a usable Balanced policy and reports the name it
        // refused through the out error.
        var unknown = OverloadPolicy.Create("fast", null, null, "P", out error);
        Assert.Equal(OverloadKind.Balanced, unknown.Kind);
        Assert.Contains("unknown OVERLOAD_POLICY 'fast'", error);

        var lossless = OverloadPolicy.Create("lossless", 10, null, "Q", out _);
        // The 10 passed in does not appear as the wait budget: a lossless policy reports -1.
        Assert.Equal(-1, lossless.WaitBudgetMs);
        // Between realtime and lossless, Strictest returns the lossless one.
        Assert.Equal(OverloadKind.Lossless, OverloadPolicy.Strictest(realtime, lossless).Kind);
    }
}
