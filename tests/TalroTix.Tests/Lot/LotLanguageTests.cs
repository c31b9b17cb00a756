/*
 * Checks the LOT language offline, with no broker running. It covers the lexer's token stream, the
 * parser's action and route nodes, and the cron scheduler's next-fire computation. It also checks,
 * through LotValidator.ValidateSnippet, that snippets exercising control flow, a transformed model
 * field and integer MAX come back valid. Parsing always runs the Lexer first and then an ASTParser
 * over that token list. The parser is given the same source text and a ParseType, and the tests
 * cast RunActions to the node type that ParseType yields.
 */
using TalroTix.LOT;
using TalroTix.LOT.Validation;
using Xunit;

namespace TalroTix.Tests.Lot;

/// <summary>The lexer, parser and generator branches the LOT jobs rest on.</summary>
public class LotLanguageTests
{
    /// <summary>
    /// Tokenizes, parses as an action and casts RunActions to ActionNode. A parse error escapes as
    /// the parser's exception, which the schedule tests catch with Assert.Throws.
    /// </summary>
    private static ActionNode ParseAction(string code) =>
        (ActionNode)new ASTParser(new Lexer().Tokenize(code)).Parse(code, ParseType.Action).RunActions;

    [Fact]
    public void LexerTakesTheLongestKeywordDropsCommentsAndBalancesIndentation()
    {
        // One source covers a trailing line comment, the two-word keywords FOR EACH and ELSE IF, a
        // two-character operator and nesting several levels deep. A single tokenization therefore
        // exercises longest-match keywords, comment stripping and the INDENT/DEDENT stack
        // together.
        var code = "DEFINE ACTION A // a note\nON TOPIC \"t\" DO\n    FOR EACH n IN PAYLOAD\n        IF {n} >= 2 THEN\n            BREAK\n        ELSE IF {n} > 1 THEN\n            CONTINUE\n    TRY\n        WHILE {n} < 3\n            SET n TO {n} + 1\n    CATCH\n        PUBLISH TOPIC \"x\" WITH ERROR.MESSAGE\n";

        var tokens = new Lexer().Tokenize(code);
        var types = tokens.Select(t => t.Type).ToList();

        Assert.Equal(new[] { TokenType.DEFINE, TokenType.ACTION, TokenType.IDENTIFIER, TokenType.ON }, types.Take(4));
        Assert.Equal(2, tokens[3].Line); // the comment left no token behind
        // FOR EACH must become one FOREACH token whose value holds both words, and no FOR token
        // may be left over, so the longer keyword wins over its prefix.
        Assert.Equal("FOR EACH", tokens.Single(t => t.Type == TokenType.FOREACH).Value);
        Assert.DoesNotContain(TokenType.FOR, types);
        // The two characters >= must yield the single GREATER_THAN_OR_EQUAL type.
        Assert.Contains(TokenType.GREATER_THAN_OR_EQUAL, types);
        // ELSE IF is one token here, and the source has no plain ELSE, so no lone ELSE type may
        // appear.
        Assert.Equal("ELSE IF", tokens.Single(t => t.Type == TokenType.ELSE_IF).Value);
        Assert.DoesNotContain(TokenType.ELSE, types);
        foreach (var keyword in new[] { TokenType.TRY, TokenType.CATCH, TokenType.WHILE, TokenType.BREAK, TokenType.CONTINUE, TokenType.ERROR })
            Assert.Contains(keyword, types);
        // The source ends while still nested, so the lexer has to emit the closing DEDENTs at end
        // of input; the counts must match, and the last token must be a DEDENT.
        Assert.Equal(types.Count(t => t == TokenType.INDENT), types.Count(t => t == TokenType.DEDENT));
        Assert.Equal(TokenType.DEDENT, types[^1]);

        // A block comment that spans a line break and itself contains ON and a quoted string must
        // vanish entirely, so the first five types are those of the real header and trigger.
        var spanning = new Lexer().Tokenize("DEFINE ACTION A /* a note\nON \"x\" */\nON TOPIC \"t\" DO\n    SET n TO 1\n");
        Assert.Equal(new[] { TokenType.DEFINE, TokenType.ACTION, TokenType.IDENTIFIER, TokenType.ON, TokenType.TOPIC }, spanning.Take(5).Select(t => t.Type));
    }

    [Fact]
    public void ParserReadsEachTriggerKindAndRefusesBadSchedules()
    {
        // Shared action body appended after each trigger clause; the leading space separates DO
        // from the trigger text before it.
        const string body = " DO\n    PUBLISH TOPIC \"out\" WITH \"x\"\n";

        // RISING after the topic selects the rising-edge trigger kind, and the topic keeps its +
        // wildcard verbatim.
        var rising = ParseAction("DEFINE ACTION R\nON TOPIC \"line1/+/Running\" RISING" + body);
        Assert.Equal(triggerType.TOPIC_PUBLISH_RISING_EDGE, rising.Trigger);
        Assert.Equal("line1/+/Running", rising.Topic);

        var every = ParseAction("DEFINE ACTION E\nON EVERY 10 SECONDS" + body);
        Assert.Equal(triggerType.CYCLIC, every.Trigger);
        // The cyclic condition keeps number and unit together; it is compared ignoring case.
        Assert.Equal("10 SECONDS", every.TriggerCondition, ignoreCase: true);

        // The cron expression and the WITH TIMEZONE id are stored in separate fields of the node.
        var cron = ParseAction("DEFINE ACTION C\nON CRON \"0 8 * * 1-5\" WITH TIMEZONE \"Europe/Berlin\"" + body);
        Assert.Equal(triggerType.CRON, cron.Trigger);
        Assert.Equal("0 8 * * 1-5", cron.TriggerCondition);
        Assert.Equal("Europe/Berlin", cron.CronTimeZone);

        // A cron string that is not a cron expression, and a timezone id that is not recognised,
        // must both throw LotSyntaxException while parsing.
        Assert.Throws<LotSyntaxException>(() => ParseAction("DEFINE ACTION C\nON CRON \"every morning\"" + body));
        Assert.Throws<LotSyntaxException>(() => ParseAction("DEFINE ACTION C\nON CRON \"0 8 * * *\" WITH TIMEZONE \"Mars/Base\"" + body));
    }

    [Fact]
    public void CronWithBothDayFieldsSkipsTheHalfThatNeverFires()
    {
        // Day 31 of February never comes, so only the Monday half fires.
        var next = CronSchedule.GetNextUtc("0 0 31 2 1", new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc));

        // Trace: from 1 March 2026 the next February is in 2027, and 1 February 2027 is a Monday,
        // so midnight that day is the first time month 2 meets weekday 1.
        Assert.Equal(new DateTime(2027, 2, 1, 0, 0, 0, DateTimeKind.Utc), next);
    }

    [Fact]
    public void ConfigBlockValueKeepsTheEntryAfterIt()
    {
        // DEFAULT_HEADERS opens a nested block of ADD pairs; the WITH BASE_URL that follows at the
        // outer indentation must still be read as its own setting, not swallowed by that block.
        var code = "DEFINE ROUTE R WITH TYPE REST_API\n    ADD REST_API_CONFIG\n        WITH DEFAULT_HEADERS\n            ADD \"Accept\" \"text/plain\"\n        WITH BASE_URL \"http://x\"\n";

        var route = (RouteProvider)new ASTParser(new Lexer().Tokenize(code)).Parse(code, ParseType.Route).RunActions;

        // The nested pairs end up as a JSON object string stored under the setting name.
        Assert.Equal("{\"Accept\":\"text/plain\"}", route.Configs[0].Settings["DEFAULT_HEADERS"]);
        Assert.Equal("http://x", route.Configs[0].Settings["BASE_URL"]);
    }

    [Fact]
    public void GeneratorEmitsCompilableCodeForEveryControlFlowStatement()
    {
        // IF / ELSE IF / ELSE, SWITCH, LOOP ... UNTIL, BREAK and CONTINUE in FOR EACH, TRY / CATCH, ON ERROR.
        var code = string.Join("\n",
            "DEFINE ACTION Flow",
            "ON TOPIC \"flow/in\" DO",
            "    SET i TO 0",
            "    LOOP",
            "        SET i TO {i} + 1",
            "    UNTIL {i} == 3",
            "    FOR EACH n IN PAYLOAD.values",
            "        IF {n} > 5 THEN",
            "            BREAK",
            "        ELSE IF {n} == 2 THEN",
            "            CONTINUE",
            "        ELSE",
            "            SET i TO {i} + {n}",
            "    SWITCH {i}",
            "        CASE 3 THEN",
            "            PUBLISH TOPIC \"flow/three\" WITH {i}",
            "        DEFAULT THEN",
            "            PUBLISH TOPIC \"flow/other\" WITH {i}",
            "    TRY",
            "        SET v TO PAYLOAD.name AS INT",
            "    CATCH",
            "        PUBLISH TOPIC \"flow/err\" WITH ERROR.MESSAGE",
            "ON ERROR",
            "    PUBLISH TOPIC \"flow/failed\" WITH ERROR.MESSAGE");

        // includeLive: false keeps validation to the stages that need no running broker.
        var result = LotValidator.ValidateSnippet(code, includeLive: false);

        // The failure message lists every diagnostic's code, stage and message, so a red test
        // shows which stage rejected the snippet.
        Assert.True(result.Valid, string.Join("\n", result.Diagnostics.Select(d => $"{d.Code} {d.Stage} {d.Message}")));
    }

    [Fact]
    public void GeneratorCompilesATransformedIntModelField()
    {
        // The INT field has a constant default with TRIM applied, and the STRING field is the
        // trigger, so generation must handle a transformed integer field next to a triggered one.
        var code = "DEFINE MODEL TransformedInt WITH TOPIC \"t/int\"\n    ADD INT \"n\" WITH 42 TRIM\n    ADD STRING \"s\" WITH TOPIC \"t/int/in\" AS TRIGGER\n";

        var result = LotValidator.ValidateSnippet(code, includeLive: false);

        Assert.True(result.Valid, string.Join("\n", result.Diagnostics.Select(d => $"{d.Code} {d.Stage} {d.Message}")));
    }

    [Fact]
    public void GeneratorCompilesIntegerMinMax()
    {
        // MAX mixes a variable with integer literals; the snippet must validate with integer
        // arguments.
        var code = "DEFINE ACTION IntMinMax\nON TOPIC \"t/mm\" DO\n    SET a TO 5\n    SET m TO MAX({a}, 2, 3)\n    PUBLISH TOPIC \"t/mm/out\" WITH {m}\n";

        var result = LotValidator.ValidateSnippet(code, includeLive: false);

        Assert.True(result.Valid, string.Join("\n", result.Diagnostics.Select(d => $"{d.Code} {d.Stage} {d.Message}")));
    }
}
