namespace TalroTix.Agents.Bus;

/// <summary>
/// Precio por token del modelo de un agente, para el coste de sus rollups.
/// Unidades: precio por millón de tokens.
/// </summary>
public sealed record AgentPricing(decimal? PriceInput, decimal? PriceOutput)
{
    /// <summary>
    /// Coste de un run. Ausente cuando el modelo no tiene NINGÚN precio
    /// configurado: "sin precio" y "0 €" no son lo mismo.
    /// </summary>
    public decimal? Cost(long tokensIn, long tokensOut)
    {
        if (PriceInput is null && PriceOutput is null)
            return null;

        // Precio por millón de tokens; se acumula la fracción tal cual.
        return ((decimal)tokensIn * (PriceInput ?? 0) + (decimal)tokensOut * (PriceOutput ?? 0)) / 1_000_000m;
    }
}
