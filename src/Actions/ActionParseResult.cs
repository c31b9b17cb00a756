using TalroTix.LOT;

namespace TalroTix.Actions
{
    /// <summary>The outcome of parsing one DEFINE ACTION text: the action, or the errors and the
    /// line/column of a syntax error.</summary>
    internal sealed class ActionParseResult
    {
        public bool Success { get; set; }

        public ActionNode ParsedAction { get; set; }

        public List<string> Errors { get; set; } = new List<string>();

        public int? ErrorLine { get; set; }

        public int? ErrorColumn { get; set; }
    }

    /// <summary>What a REST/UI-driven invocation of a CALLED action carries into its run: the typed
    /// parameters, the raw JSON payload, the invoking client and the invoke topic.</summary>
    public sealed class ActionInvocationContext
    {
        public Dictionary<string, object> Parameters { get; set; }

        public string PayloadJson { get; set; } = "{}";

        public string ClientId { get; set; } = "";

        public string InvokeTopic { get; set; } = "";
    }
}
