using System.Text;
using System.Text.Json;
using Serilog;

namespace TalroTix.Agents.Bus;

/// <summary>
/// The body an <c>/ask</c> request carries once it is sent to an agent as a turn: its text, and the attachments the message came with.
/// </summary>
public sealed record AgentAskPayload(string Text, string? ImageDataUri, string? PdfDataUri, string? SessionId = null)
{
	/// <summary>
	/// True when the body asked for <see cref="InsightMode"/>.
	/// </summary>
	public bool ReadOnly { get; init; }
	/// <summary>
	/// The decoded attachments, in order: the image, then the PDF.
	/// </summary>
	public IReadOnlyList<AgentContentPart> Parts { get; init; } = Array.Empty<AgentContentPart>();

	/// <summary>The most attached data, decoded, that a single attachment may carry.</summary>
	public const int MaxAttachmentBytes = 10 * 1024 * 1024;

	/// <summary>The <c>mode</c> value that marks a payload as <see cref="ReadOnly"/>.</summary>
	public const string InsightMode = "insight";

	private const string PdfMediaType = "application/pdf";

	private const string PdfPartName = "attachment.pdf";

	/// <summary>Read a payload, accepting both the tagged envelope and a plain text message.</summary>
	public static AgentAskPayload Parse(string? raw)
	{
		// A null body is read as empty text, which fails JSON parsing and becomes an empty plain
		// message.
		var text = raw ?? string.Empty;

		JsonElement root;
		try
		{
			using var document = JsonDocument.Parse(text);
			// Cloned because the document is disposed at the end of the using block and the root
			// is read afterwards.
			root = document.RootElement.Clone();
		}
		catch (JsonException)
		{
			// Not JSON at all — a plain text message.
			return new AgentAskPayload(text, null, null, null);
		}

		if (root.ValueKind != JsonValueKind.Object)
		{
			// A JSON array, string or number body is kept as raw text, quotes and brackets
			// included.
			return new AgentAskPayload(text, null, null, null);
		}

		var messageText = ReadString(root, "text");
		if (messageText is null)
		{
			// Without a text field the whole body is taken as the message.
			return new AgentAskPayload(text, null, null, null);
		}

		var imageDataUri = ReadString(root, "image");
		var pdfDataUri = ReadString(root, "pdf");

		// One decode path for every attachment, so a PDF is held to the same caps an image is.
		var parts = new List<AgentContentPart>(2);
		var image = TryReadPart(imageDataUri, "image", media => media.StartsWith("image/", StringComparison.OrdinalIgnoreCase), name: null);
		if (image is not null)
		{
			parts.Add(image);
		}

		var pdf = TryReadPart(pdfDataUri, "pdf", media => media.Equals(PdfMediaType, StringComparison.OrdinalIgnoreCase), PdfPartName);
		if (pdf is not null)
		{
			parts.Add(pdf);
		}

		// Read whether or not attachments decoded, so a dropped attachment never loses the
		// session.
		var sessionId = ReadString(root, "session_id");

		return new AgentAskPayload(messageText, imageDataUri, pdfDataUri, sessionId)
		{
			Parts = parts,
			ReadOnly = string.Equals(ReadString(root, "mode"), InsightMode, StringComparison.OrdinalIgnoreCase),
		};
	}

	/// <summary>
	/// Decode a data URI into a part, or <c>null</c> when it is absent, malformed, the wrong kind of attachment for its field, or over
	/// the cap — each of which is dropped with a log line rather than allowed to fail the turn.
	/// </summary>
	/// <remarks>
	/// A message with a corrupt attachment is still a message: an unreadable attachment is not a reason to lose the text beside it.
	/// </remarks>
	private static AgentContentPart? TryReadPart(string? dataUri, string field, Func<string, bool> acceptsMediaType, string? name)
	{
		if (string.IsNullOrEmpty(dataUri))
		{
			return null;
		}

		var separator = dataUri.IndexOf(";base64,", StringComparison.Ordinal);
		// The separator must come after a non-empty media type; "data:;base64,..." is refused.
		if (!dataUri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || separator <= "data:".Length)
		{
			Log.Warning("Agent /ask {Field} is not a base64 data URI; it was dropped", field);
			return null;
		}

		var mediaType = dataUri["data:".Length..separator];
		if (!acceptsMediaType(mediaType))
		{
			Log.Warning("Agent /ask {Field} has media type {MediaType}, which that field does not take; it was dropped", field, mediaType);
			return null;
		}

		var base64 = dataUri.AsSpan(separator + ";base64,".Length);

		// Refused before decoding rather than after, so an oversized input is never allocated.
		if ((base64.Length / 4L) * 3L > MaxAttachmentBytes + 2)
		{
			Log.Warning("Agent /ask {Field} is over the {Limit}-byte attachment limit; it was dropped", field, MaxAttachmentBytes);
			return null;
		}

		// Three spare bytes so an input whose length is not a multiple of 4 still has room;
		// TryFromBase64Chars fails rather than overflowing.
		var decoded = new byte[base64.Length / 4 * 3 + 3];
		// An attachment that decodes to zero bytes is treated as invalid, not as an empty part.
		if (!Convert.TryFromBase64Chars(base64, decoded, out var written) || written == 0)
		{
			Log.Warning("Agent /ask {Field} has invalid base64 data; it was dropped", field);
			return null;
		}

		// The pre-check allows up to two bytes over the cap, so the decoded length is held to the
		// exact limit here.
		if (written > MaxAttachmentBytes)
		{
			Log.Warning("Agent /ask {Field} is over the {Limit}-byte attachment limit; it was dropped", field, MaxAttachmentBytes);
			return null;
		}

		return new AgentContentPart(mediaType, new ReadOnlyMemory<byte>(decoded, 0, written), name);
	}

	private static string? ReadString(JsonElement root, string property)
		=> root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
