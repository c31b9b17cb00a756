/*
 * Checks the command registry and the parser. ValidateOrThrow runs against the real registry, and
 * the parser is asked about known verbs and about which verbs need a value. Validate is then run
 * on a scan of the private BadOptions class, whose attributes describe one valid handler and three
 * faulty ones. The last test checks that a block comment spanning lines is removed in full.
 */
using McMaster.Extensions.CommandLineUtils;
using TalroTix.Commands;
using TalroTix.Rules;
using Xunit;

namespace TalroTix.Tests.Broker;

/// <summary>The command registry: dispatch goes by reflection on handler names, so a renamed or moved handler fails
/// only at run time; these tests make it fail here.</summary>
public class CommandRegistryTests
{
    [Fact]
    public void EveryRegisteredHandlerResolvesAndTheParserKnowsEveryDerivedVerb()
    {
        // Throws if any registered handler fails the checks that Validate reports, so a broken
        // handler fails this test.
        BrokerCommandRegistry.ValidateOrThrow();
        // The parser's static initialiser throws on a derived verb the registry lacks.
        Assert.True(MqttCommandParser.IsKnownCommand("-addModel"));
        // Long-form names such as "--load-project" are known to the parser alongside the short
        // "-verb" forms.
        Assert.True(MqttCommandParser.IsKnownCommand("--load-project"));
        Assert.False(MqttCommandParser.IsKnownCommand("-p2NoSuchCommand"));
        // -removeUser needs an argument and -refreshLicense does not, which matches the usage
        // error the broker tests expect for a bare -removeUser.
        Assert.True(MqttCommandParser.RequiresValue("-removeUser"));
        Assert.False(MqttCommandParser.RequiresValue("-refreshLicense"));
    }

    [Fact]
    public void ValidateReportsHandlersTheDispatcherCannotCall()
    {
        // Each problem string starts with the option's short name and a colon, which the prefix
        // checks below rely on.
        var problems = BrokerCommandRegistry.Validate(BrokerCommandRegistry.ScanType(typeof(BadOptions)));

        Assert.Contains(problems, p => p.StartsWith("-twoArgs:") && p.Contains("must be public static with 0 parameters or a single string parameter"));
        Assert.Contains(problems, p => p.StartsWith("-missing:") && p.Contains("is not a public static method"));
        Assert.Contains(problems, p => p.StartsWith("-cliOnly:") && p.Contains("states no ExclusionReason"));
        Assert.DoesNotContain(problems, p => p.StartsWith("-good:"));
    }

    [Fact]
    public void ABlockCommentSpanningLinesIsStrippedWhole()
    {
        // The comment opens on the first line and closes on the third, so the -removeRoute line
        // inside it is dropped and only -listRoutes is left.
        Assert.Equal("-listRoutes", MqttCommandParser.StripInlineComments("-listRoutes /* off for now\n-removeRoute r1\nend */"));
    }

    /// <summary>
    /// Four options: -good points at a one-string handler; -twoArgs at a two-parameter handler;
    /// -missing at a method that does not exist; and -cliOnly reuses Good but limits its surfaces
    /// without giving an ExclusionReason.
    /// </summary>
    private sealed class BadOptions
    {
        [Option("-good|--good", Description = "fine")]
        [BrokerCommand("Good", OperationType.CommandCall, typeof(BadOptions), nameof(Good))]
        public string? GoodOption { get; }

        [Option("-twoArgs", Description = "two parameters")]
        [BrokerCommand("TwoArgs", OperationType.CommandCall, typeof(BadOptions), nameof(TwoArgs))]
        public string? TwoArgsOption { get; }

        [Option("-missing", Description = "no such method")]
        [BrokerCommand("Missing", OperationType.CommandCall, typeof(BadOptions), "NoSuchMethod")]
        public string? MissingOption { get; }

        [Option("-cliOnly", Description = "one surface, no reason")]
        [BrokerCommand("CliOnly", OperationType.CommandCall, typeof(BadOptions), nameof(Good), Surfaces = CommandSurfaces.Cli)]
        public string? CliOnlyOption { get; }

        /// <summary>
        /// A single string parameter is one of the two handler shapes that Validate accepts; the
        /// other is no parameters at all.
        /// </summary>
        public static CommandResult Good(string argument) => new();
        public static CommandResult TwoArgs(string a, string b) => new();
    }
}
