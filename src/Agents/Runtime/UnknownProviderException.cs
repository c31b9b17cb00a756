namespace TalroTix.Agents.Runtime;

/// <summary>
/// The configured <c>[agents.provider]</c> kind is not one of the supported provider kinds.
/// </summary>
public sealed class UnknownProviderException : Exception
{
	/// <summary>
	/// Builds the exception naming <paramref name="provider"/> as unrecognised.
	/// </summary>
	public UnknownProviderException(string provider)
		: base($"Unknown agent provider '{provider}'. Supported: anthropic, openai, ollama, compatible.")
	{
	}
}
