using TalroTix.Tests.Support;

namespace TalroTix.Tests.Agents;

/// <summary>The OpenAI-compatible LLM stand-in (stubs/LlmServer) as a child process on 127.0.0.1 (see <see cref="StubProgram"/>).</summary>
public sealed class LlmStub() : StubProgram("LlmServer", "LLM stub")
{
    public string BaseUrl => $"http://127.0.0.1:{Port}/v1";
}
