/*
 * Reads and writes MassTransit JSON envelopes. Writes and byte-only reads are handed to
 * Wolverine's MassTransitJsonSerializer, but typed reads parse the envelope here. A consuming
 * instance holds the type URNs it accepts and checks the envelope's messageType array against
 * them. It then copies the id, correlation, conversation, times and headers onto the Wolverine
 * envelope and deserializes the message property. A publishing instance holds no URNs, so it
 * accepts any type.
 */
using System.Text.Json;
using Wolverine;
using Wolverine.Runtime.Interop.MassTransit;
using Wolverine.Runtime.Serialization;

namespace telmeRex.ServicePlatform.Messaging;

internal sealed class UnexpectedMessageTypeException(string message) : Exception(message);

internal sealed class MassTransitMessageSerializer : IMessageSerializer
{
	private static readonly JsonSerializerOptions JsonOptions = SystemTextJsonSerializer.DefaultOptions();

	/// <summary>
	/// The inner serializer gets an endpoint that returns null for every address and URI
	/// translation.
	/// </summary>
	private readonly MassTransitJsonSerializer _inner = new(NoAddressEndpoint.Instance);
	private readonly string[] _expectedTypeUrns;

	private MassTransitMessageSerializer(string[] expectedTypeUrns) => _expectedTypeUrns = expectedTypeUrns;

	public static MassTransitMessageSerializer ForPublishing() => new([]);

	public static MassTransitMessageSerializer ForConsuming(Type wireType)
	{
		var urns = new List<string>();
		// A fault type expects its fault URN and a non-generic type its message URN. Any other
		// generic type gets an empty list, which turns the type check off.
		if (RabbitMqNaming.TryGetFaultedType(wireType, out var faulted))
			urns.Add(RabbitMqNaming.FaultUrn(faulted));
		else if (!wireType.IsGenericType)
			urns.Add(RabbitMqNaming.MessageUrn(wireType));

		return new MassTransitMessageSerializer([.. urns]);
	}

	public string ContentType => _inner.ContentType;

	public byte[] Write(Envelope envelope) => _inner.Write(envelope);

	public object ReadFromData(Type messageType, Envelope envelope)
	{
		if (envelope.Data is null)
			throw new UnexpectedMessageTypeException("The envelope has no data.");

		using var document = JsonDocument.Parse(envelope.Data);
		var root = document.RootElement;

		// Runs before the payload lookup, so a wrong type raises UnexpectedMessageTypeException
		// even when the message property is missing.
		EnsureExpectedType(root);

		if (!root.TryGetProperty("message", out var payload))
			throw new InvalidOperationException("The MassTransit envelope has no message.");

		// The envelope is changed before deserializing, so its id and headers are already updated
		// if deserialization then throws.
		TransferEnvelopeData(root, envelope);

		// Uses Wolverine's default System.Text.Json options, not the inner serializer's.
		return JsonSerializer.Deserialize(payload, messageType, JsonOptions)
			?? throw new InvalidOperationException($"The message cannot be read as {messageType.FullName}.");
	}

	public object ReadFromData(byte[] data) => _inner.ReadFromData(data);

	public byte[] WriteMessage(object message) => _inner.WriteMessage(message);

	private void EnsureExpectedType(JsonElement root)
	{
		if (_expectedTypeUrns.Length == 0)
			return;

		var types = ReadMessageTypes(root);
		// Passes if any received type equals any expected URN; e.g. expected [A] and received [B,
		// A] passes.
		if (types.Intersect(_expectedTypeUrns).Any())
			return;

		throw new UnexpectedMessageTypeException(
			$"Expected a message of type {string.Join(" or ", _expectedTypeUrns)}, but received [{string.Join(", ", types)}].");
	}

	private static string[] ReadMessageTypes(JsonElement root)
	{
		if (!root.TryGetProperty("messageType", out var element) || element.ValueKind != JsonValueKind.Array)
			return [];

		// Non-string entries in the array become empty strings and so never match.
		return element.EnumerateArray().Select(t => t.GetString() ?? string.Empty).ToArray();
	}

	private static void TransferEnvelopeData(JsonElement root, Envelope envelope)
	{
		// A missing or unparsable messageId leaves the existing Envelope.Id unchanged.
		if (JsonString(root, "messageId") is { } messageId && Guid.TryParse(messageId, out var id))
			envelope.Id = id;

		// Always overwritten, so an envelope without correlationId ends up with a null
		// CorrelationId.
		envelope.CorrelationId = JsonString(root, "correlationId");

		if (JsonString(root, "conversationId") is { } conversationId && Guid.TryParse(conversationId, out var convId))
			envelope.ConversationId = convId;

		if (root.TryGetProperty("sentTime", out var sentTime) && sentTime.ValueKind == JsonValueKind.String && sentTime.TryGetDateTime(out var sent))
			envelope.SentAt = sent.ToUniversalTime();

		if (root.TryGetProperty("expirationTime", out var expirationTime) && expirationTime.ValueKind == JsonValueKind.String && expirationTime.TryGetDateTime(out var expiration))
			envelope.DeliverBy = expiration.ToUniversalTime();

		if (root.TryGetProperty("headers", out var headers) && headers.ValueKind == JsonValueKind.Object)
		{
			// Null headers are skipped; strings are stored as their value, and numbers and objects
			// as their raw JSON text.
			foreach (var header in headers.EnumerateObject().Where(h => h.Value.ValueKind != JsonValueKind.Null))
				envelope.Headers[header.Name] = header.Value.ToString();
		}
	}

	private static string? JsonString(JsonElement root, string name) =>
		root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

	private sealed class NoAddressEndpoint : IMassTransitInteropEndpoint
	{
		public static readonly NoAddressEndpoint Instance = new();

		public Uri? MassTransitUri() => null;

		public Uri? MassTransitReplyUri() => null;

		public Uri? TranslateMassTransitToWolverineUri(Uri uri) => null;
	}
}
