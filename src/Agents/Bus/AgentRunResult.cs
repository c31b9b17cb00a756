namespace TalroTix.Agents.Bus;

/// <summary>Resultado de una action de agente.</summary>
public sealed record AgentRunResult(bool Success, string? Status = null, string? Code = null, string? Message = null, string? Text = null)
{
    /// <summary>Arma un resultado done, con éxito, con texto.</summary>
    public static AgentRunResult Done(string? text)
        => new(Success: true, Status: "done", Code: null, Message: null, Text: text);
}
