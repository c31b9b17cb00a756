namespace TalroTix.Agents.Bus;

/// <summary>
/// Per-token prices for one agent's model, in whatever unit <c>cost_estimate</c> is denominated —
/// the price rows are USD, and run traces quote cost in that same unit.
///
/// Used to turn a run's token counts into a cost for the <see cref="TopicRouter.StreamRunEnd"/>
/// event and its archived trace. Best-effort by design and nullable throughout: a model with no
/// known price (a local Ollama model, a hosted model missing its row) records null cost, never a
/// guessed one.
/// </summary>
public sealed record AgentPricing(decimal? PriceInput, decimal? PriceOutput)
{
    /// <summary>
    /// Cost of a token count at these prices. <c>per_1m</c> rows are priced in USD per million
    /// tokens. Null when neither price is known — there is no honest number to report then; a
    /// single known price still estimates the side it covers, with the missing side contributing
    /// nothing rather than a guess.
    /// </summary>
    public decimal? Cost(long tokensIn, long tokensOut)
    {
        // Both prices missing yields null rather than zero, so an unpriced model is never shown as
        // free.
        if (PriceInput is null && PriceOutput is null)
        {
            return null;
        }

        // Prices are per million tokens: 2,000 in at 3 and 500 out at 15 gives (6,000 + 7,500) /
        // 1,000,000 = 0.0135. A missing side contributes 0.
        var usd = (tokensIn * (PriceInput ?? 0) + tokensOut * (PriceOutput ?? 0)) / 1_000_000m;
        return usd;
    }
}
