using TalroTix.LOT;
using TalroTix.LOT.Validation;
using Xunit;

namespace TalroTix.Tests.Lot;

/// <summary>The samples the language reference shows for each DEFINE kind: parsed, generated to C# and compiled.</summary>
public class LotDocSamplesTests
{
    [Theory]
    [InlineData("DEFINE_ACTION")]
    [InlineData("DEFINE_MODEL")]
    [InlineData("DEFINE_RULE")]
    [InlineData("DEFINE_ROUTE")]
    public void ReferenceSampleParsesGeneratesAndCompiles(string key)
    {
        var sample = LOTDocReference.Get(key)!.Example;

        // Lexer, ASTParser, CSharpGenerator and the Roslyn compile (routes: lint), isolated from the broker.
        var result = LotValidator.ValidateSnippet(sample, includeLive: false);

        Assert.True(result.Valid, string.Join("\n", result.Diagnostics.Select(d => $"{d.Code} {d.Message}")));
        Assert.Equal(1, result.Entities);
    }
}
