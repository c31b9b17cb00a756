using TalroTix.Station;
using Serilog;

namespace TalroTix.Agents.Bus;

/// <summary>Tracks the approvals agents ask for while running a task, publishes the open question and hands each decision to its waiter.</summary>
public sealed class AgentApprovals
{
	/// <summary>The approval traffic for every agent on this process.</summary>
	/// <remarks>
	/// Pending requests live here, so this is shared state; constructing another <see cref="AgentApprovals"/> would give it its own.
	/// </remarks>
	public static AgentApprovals Shared { get; } = new();

	private readonly AgentTaskPublisher _publisher;
	private readonly Action<string, string, string> _publishRetained;

	private readonly object _gate = new();

	/// <summary>Open approvals grouped by the task that raised them.</summary>
	private readonly Dictionary<(string Agent, string TaskId), List<Open>> _byTask = [];

	public AgentApprovals(AgentTaskPublisher? publisher = null, Action<string, string, string>? publishRetained = null)
	{
		_publisher = publisher ?? AgentTaskPublisher.Default;
		_publishRetained = publishRetained ?? PublishRetainedThroughStation;
	}

	/// <summary>How many approvals are waiting on this agent right now.</summary>
	/// <remarks>A snapshot, advisory the moment it is read.</remarks>
	public int PendingCount(string agent)
	{
		var count = 0;
		lock (_gate)
		{
			// Counts every task of the agent; the task id half of the key is ignored here.
			foreach (var ((ownerAgent, _), entries) in _byTask)
			{
				if (string.Equals(ownerAgent, agent, StringComparison.Ordinal))
				{
					count += entries.Count;
				}
			}
		}

		return count;
	}

	/// <summary>Open a provisional approval and wait for somebody to decide it.</summary>
	/// <remarks>
	/// Returns immediately; <paramref name="resolved"/> runs once the approval is decided or expired.
	/// </remarks>
	public void Request(AgentApprovalRequest request, Action<AgentApprovalDecision> resolved)
	{
		ArgumentNullException.ThrowIfNull(request);
		ArgumentNullException.ThrowIfNull(resolved);

		// Decided inside the lock but acted on outside it, so publishing never happens while the
		// gate is held.
		var first = false;
		lock (_gate)
		{
			var key = (request.Agent, request.TaskId);
			if (!_byTask.TryGetValue(key, out var entries))
			{
				entries = [];
				_byTask[key] = entries;
			}

			entries.Add(new Open(request, resolved));
			// Only the request that created or refilled the task's list becomes the retained
			// question; later ones wait behind it until Resolve promotes them.
			first = entries.Count == 1;
		}

		Stream(request, state: "requested");

		// The retained question only ever names one approval, and it names the task's oldest. A second approval while another is open
		// must not displace it.
		if (first)
		{
			PublishRequest(request);
		}
	}

	/// <summary>Open an approval and wait for it to be answered.</summary>
	public async Task<AgentApprovalDecision> WaitAsync(AgentApprovalRequest request, CancellationToken cancellationToken)
	{
		// Continuations run asynchronously so the resolver, which may hold no lock but runs inside
		// Resolve or a cancellation callback, does not carry on into the awaiting task's code.
		var decided = new TaskCompletionSource<AgentApprovalDecision>(TaskCreationOptions.RunContinuationsAsynchronously);

		Request(request, decision => decided.TrySetResult(decision));

		// Whatever ends the task ends the approval with it, rather than leaving a question open against a task that has stopped running.
		using var stopped = cancellationToken.Register(() =>
			Resolve(request.Agent, request.TaskId, request.ApprovalId,
				AgentApprovalDecision.Expired("The task ended before the approval was answered.")));

		// A decision may arrive first and cancellation afterwards; the token is checked again so a
		// cancelled task still throws rather than acting on the decision.
		var decision = await decided.Task.ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
		return decision;
	}

	/// <summary>Accept a decision from a channel that no caller is awaiting.</summary>
	public AgentApprovalDecideOutcome Decide(
		string agent,
		string taskId,
		string approvalId,
		bool approved,
		string? reason,
		string? approver,
		Func<string?, AgentApprovalRequirement, bool> approverMay)
	{
		ArgumentNullException.ThrowIfNull(approverMay);

		// Looked up under the lock but checked for permission outside it, so the approval can be
		// resolved in between; Resolve then returns false and the outcome is UnknownApproval.
		AgentApprovalRequest? request;
		lock (_gate)
		{
			request = FindLocked(agent, taskId, approvalId)?.Request;
		}

		if (request is null)
		{
			return AgentApprovalDecideOutcome.UnknownApproval;
		}

		// Whether this approver may decide an approval with this requirement.
		if (!approverMay(approver, request.Requirement))
		{
			Log.Warning("Ignored an approval decision on {Agent}/{TaskId} ({ApprovalId}) from '{Approver}': they may not {Requirement} themselves",
				agent, taskId, approvalId, approver, request.Requirement);

			return AgentApprovalDecideOutcome.ApproverNotPermitted;
		}

		var decision = new AgentApprovalDecision(
			Approved: approved,
			State: approved ? "approved" : "refused",
			Reason: reason,
			Approver: approver);

		return Resolve(agent, taskId, approvalId, decision) ? AgentApprovalDecideOutcome.Dispatched : AgentApprovalDecideOutcome.UnknownApproval;
	}

	/// <summary>Expire every approval still open against a task, retained question included.</summary>
	public int ResolveTask(string agent, string taskId, AgentApprovalDecision decision)
	{
		// Removing the whole entry first means a racing Resolve for any of these approvals finds
		// nothing and returns false, so each waiter is finished once.
		List<Open>? entries;
		lock (_gate)
		{
			if (!_byTask.Remove((agent, taskId), out entries))
			{
				return 0;
			}
		}

		// One clear covers whatever approval the retained question named.
		ClearRequest(agent, taskId);

		foreach (var entry in entries)
		{
			// Every waiter gets the same decision; an exception from one is logged in Finish and
			// does not stop the rest.
			Finish(entry, decision);
		}

		return entries.Count;
	}

	/// <summary>
	/// Resolve an open approval and hand the decision to its waiter.
	/// </summary>
	/// <returns>False when nothing open matched.</returns>
	private bool Resolve(string agent, string taskId, string approvalId, AgentApprovalDecision decision)
	{
		Open entry;
		AgentApprovalRequest? next = null;
		lock (_gate)
		{
			if (!_byTask.TryGetValue((agent, taskId), out var entries))
			{
				return false;
			}

			// Ordinal match on the approval id; if ids repeat within a task only the first is
			// resolved per call.
			var index = entries.FindIndex(e => string.Equals(e.Request.ApprovalId, approvalId, StringComparison.Ordinal));
			if (index < 0)
			{
				return false;
			}

			entry = entries[index];
			entries.RemoveAt(index);

			if (entries.Count == 0)
			{
				// An emptied list is removed so PendingCount and ResolveTask never see an empty
				// task entry.
				_byTask.Remove((agent, taskId));
			}
			else if (index == 0)
			{
				// Only removing the head changes which approval the retained question names;
				// removing a later one leaves it as is.
				next = entries[0].Request;
			}
		}

		// The retained question now names the task's oldest still-open approval, or is cleared when none remains.
		if (next is not null)
		{
			PublishRequest(next);
		}
		else
		{
			ClearRequest(agent, taskId);
		}

		// The waiter is told last, after the retained topic reflects the new state, and outside
		// the lock so a callback that calls back in cannot deadlock.
		Finish(entry, decision);
		return true;
	}

	/// <summary>The approval has already left the open table: record it, then hand its waiter the decision.</summary>
	private void Finish(Open entry, AgentApprovalDecision decision)
	{
		Stream(entry.Request, decision.State);

		try
		{
			entry.Resolved(decision);
		}
		catch (Exception exception)
		{
			Log.Error(exception, "Agent approval {ApprovalId} could not be delivered", entry.Request.ApprovalId);
		}
	}

	private Open? FindLocked(string agent, string taskId, string approvalId)
	{
		if (!_byTask.TryGetValue((agent, taskId), out var entries))
		{
			return null;
		}

		foreach (var entry in entries)
		{
			if (string.Equals(entry.Request.ApprovalId, approvalId, StringComparison.Ordinal))
			{
				return entry;
			}
		}

		return null;
	}

	private void PublishRequest(AgentApprovalRequest request)
		=> _publishRetained(request.Agent, AgentTopics.Approval(request.Agent, request.TaskId), request.ToJson());

	private void ClearRequest(string agent, string taskId)
		=> _publishRetained(agent, AgentTopics.Approval(agent, taskId), string.Empty);

	private void Stream(AgentApprovalRequest request, string state)
		=> _publisher.Stream(request.Agent, request.TaskId, AgentStreamEvents.Approval(request.Envelope, request.Agent, request.ApprovalId, state, request.Tool, request.Target));

	private static void PublishRetainedThroughStation(string agent, string topic, string payload)
	{
		try
		{
			// Published under the agent's client id with QoS 0 and retain set; failures are
			// logged, never thrown to the approval flow.
			StationRuntime.SendPublishOfTopic(topic, payload, MqttAgentStreamPublisher.ClientIdFor(agent), 0, retain: true);
		}
		catch (Exception exception)
		{
			Log.Warning(exception, "Failed to publish agent approval to {Topic}", topic);
		}
	}

	/// <summary>One open approval: what to tell the waiter.</summary>
	private sealed class Open(AgentApprovalRequest request, Action<AgentApprovalDecision> resolved)
	{
		public AgentApprovalRequest Request { get; } = request;
		public Action<AgentApprovalDecision> Resolved { get; } = resolved;
	}
}
