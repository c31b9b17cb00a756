using System.ComponentModel;
using TalroTix.Agents.Definition;
using TalroTix.Agents.Bus;
using TalroTix.Rules;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.ToolSurface.BrokerTools;

/// <summary>
/// broker__write_mqtt: publish one message onto MQTT, as the agent's own client id, into
/// the grant's topic scope. Rides the same TopicPermission grants the ACL already enforces
/// for human publishers, checked on every call against each principal of the session.
/// </summary>
internal static class WriteMqttTool
{
	public const string Name = "write_mqtt";

	public static AIFunction Create(
		AgentToolGrant live, string principal, BrokerToolServices services)
	{
		// The session owns write_mqtt: with no client id there is nowhere honest for
		// the message to come from, so refuse to expose the tool rather than invent one.
		if (string.IsNullOrWhiteSpace(services.AgentName))
			throw new ArgumentException(
				"write_mqtt publishes as the agent's own client id; pass " +
				"BrokerToolServices naming the agent.", nameof(services));

		// The client id comes from the agent name, so messages appear to come from the agent's own
		// client rather than from the human principal.
		string clientId = MqttAgentStreamPublisher.ClientIdFor(services.AgentName);
		return AgentToolSurface.CreateFunction(
			([Description(
				"Concrete topic to publish to (no wildcards). It must lie inside the " +
				"granted topics."
			)] string topic,
			 [Description("Message payload: text, or a JSON value.")]
			 System.Text.Json.JsonElement? payload = null,
			 [Description("Retain the message on the broker. Default false.")]
			 bool retain = false)
				=> Publish(topic, AgentToolSurface.TextOf(payload) ?? string.Empty,
					retain, principal, clientId, services),
			Name,
			"Publish one MQTT message. Granted topics: " +
				string.Join(", ", live.Topics) + ".",
			live,
			resourceParameter: "topic", audit: "calrorel.acl_checked", resourceIsTopic: true);
	}

	private static string Publish(
		string topic, string payload, bool retain, string principal,
		string clientId, BrokerToolServices services)
	{
		// MQTT wildcards '+' and '#' only match topics when subscribing, so a topic holding either
		// cannot name a single publish target and is turned away before any permission check.
		if (string.IsNullOrEmpty(topic) || topic.AsSpan().IndexOfAny('+', '#') >= 0)
			return AgentToolSurface.Outcome(false,
				$"'{topic}' is not a topic to publish to: wildcards are for reading.");
		if (AgentTopics.IsAgentBusTopic(topic))
			return AgentToolSurface.Refusal("out_of_scope",
				$"'{topic}' is on the agent bus: agents are reached through delegation, " +
				"not by publishing to it.");

		// Topics under $SYS are checked against the SysTopics permission rather than PubTopics, so
		// a grant to publish ordinary topics does not reach the broker's system tree.
		var operation = topic.StartsWith("$SYS", StringComparison.Ordinal)
			? OperationType.SysTopics
			: OperationType.PubTopics;
		// Every principal of the session must be allowed; the first one refused stops the publish,
		// so the message goes out only when all of them pass.
		foreach (string user in AgentToolSurface.Principals(principal))
			if (!services.TopicPermission(user, operation, topic))
				return AgentToolSurface.Refusal("unauthorized",
					$"Permission denied: user '{user}' may not publish to '{topic}'.");

		try
		{
			services.Publish(topic, payload, clientId, retain);
			return AgentToolSurface.Outcome(true, $"Published to '{topic}'.");
		}
		catch (Exception exception)
		{
			// A failed publish comes back to the agent as an unsuccessful outcome carrying the
			// exception message, so the tool call itself does not throw.
			return AgentToolSurface.Outcome(false,
				$"Publishing to '{topic}' failed: {exception.Message}");
		}
	}
}
