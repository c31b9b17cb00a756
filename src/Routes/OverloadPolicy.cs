using System;
using System.Linq;
using TalroTix.LOT;

namespace TalroTix.Routes;

/// <summary>
/// Overload (queue backpressure) policy: what a route does when its in-flight
/// queue is full. A broker-wide default can be overridden per route via
/// ROUTE_CONFIG; the unified policy for a target is the strictest across its
/// producers.
///
///   lossless = never drop, block for a slot (timeout ignored, budget -1)
///   balanced = wait up to the budget (default 50ms)
///   realtime = no wait (budget 0)
/// </summary>
public readonly struct OverloadPolicy
{
	/// <summary>
	/// Balanced, 50ms budget, unbounded capacity, empty route name.
	/// </summary>
	public static OverloadPolicy Default { get; } =
		new OverloadPolicy(OverloadKind.Balanced,
			DefaultTimeoutMs, UnboundedCapacity, string.Empty);

	/// <summary>Default wait budget for Balanced.</summary>
	public const int DefaultTimeoutMs = 50;

	/// <summary>Unbounded in-flight for Lossless.</summary>
	public const int UnboundedCapacity = int.MaxValue;

	private readonly OverloadKind _kind;
	private readonly int _waitBudgetMs;
	private readonly int _capacity;
	private readonly string _routeName;

	private OverloadPolicy(OverloadKind kind, int waitBudgetMs, int capacity, string routeName)
	{
		_kind = kind;
		_waitBudgetMs = waitBudgetMs;
		_capacity = capacity;
		_routeName = routeName ?? string.Empty;
	}

	/// <summary>
	/// _routeName is never null after the constructor, but a default(OverloadPolicy) leaves it
	/// null, so the fallback makes default(OverloadPolicy) behave like Default.
	/// </summary>
	public OverloadKind Kind => _routeName == null ? Default._kind : _kind;

	public int WaitBudgetMs => _routeName == null ? Default._waitBudgetMs : _waitBudgetMs;

	/// <summary>Max in-flight handlers before the policy kicks in.</summary>
	public int Capacity => _routeName == null ? Default._capacity : _capacity;

	/// <summary>
	/// Also covers default(OverloadPolicy), whose name field is null.
	/// </summary>
	public string RouteName => _routeName ?? string.Empty;

	/// <summary>
	/// Build a policy from a kind plus the independent knobs, resolving
	/// "use the defaults" and flagging fields that do not apply to the kind.
	/// Lossless never sheds, so OVERLOAD_TIMEOUT is ignored and Capacity is
	/// unbounded.
	///
	/// Unknown kind text falls back to Balanced.
	/// </summary>
	public static OverloadPolicy Create(string kindRaw, int? timeoutMs, int? capacity,
		string routeName, out string error)
	{
		// Null means no problem; problems are collected into one space-joined message while still
		// returning a usable policy.
		error = null;

		var kind = OverloadKind.Balanced;
		if (!string.IsNullOrWhiteSpace(kindRaw))
		{
			if (kindRaw.Equals("lossless", StringComparison.OrdinalIgnoreCase))
				kind = OverloadKind.Lossless;
			else if (kindRaw.Equals("balanced", StringComparison.OrdinalIgnoreCase))
				kind = OverloadKind.Balanced;
			else if (kindRaw.Equals("realtime", StringComparison.OrdinalIgnoreCase))
				kind = OverloadKind.Realtime;
			else
				error = $"Route '{routeName}': unknown OVERLOAD_POLICY '{kindRaw}'. " +
					"Valid values are \"lossless\", \"balanced\" or \"realtime\". Using \"balanced\".";
		}

		// Lossless = block (-1), timeout ignored. Realtime = no wait (0).
		// Balanced = the wait budget applies (explicit, default 50ms).
		int budget;
		if (kind == OverloadKind.Lossless)
			budget = -1;
		else if (kind == OverloadKind.Realtime)
			budget = 0;
		else
			budget = (timeoutMs.HasValue && timeoutMs.Value >= 0)
				? timeoutMs.Value : DefaultTimeoutMs;

		// A negative Balanced timeout already fell back to 50 above; this only reports it.
		// Lossless and realtime ignore the timeout silently.
		if (kind == OverloadKind.Balanced && timeoutMs.HasValue && timeoutMs.Value < 0)
			error = (error == null ? "" : error + " ") +
				$"Route '{routeName}': OVERLOAD_TIMEOUT must be non-negative, got {timeoutMs.Value}. " +
				$"Using {DefaultTimeoutMs}ms.";

		// Lossless never sheds, so a capacity bound is ignored (in-flight unbounded).
		int cap;
		if (kind == OverloadKind.Lossless)
		{
			cap = UnboundedCapacity;
			// Reported even when capacity is valid, because lossless can never bound in-flight
			// work.
			if (capacity.HasValue)
				error = (error == null ? "" : error + " ") +
					$"Route '{routeName}': OVERLOAD_CAPACITY is not supported with OVERLOAD_POLICY \"lossless\" " +
					$"(lossless never sheds). Ignoring the capacity; in-flight is unbounded.";
		}
		else if (capacity.HasValue && capacity.Value > 0)
			cap = capacity.Value;
		else
		{
			// Zero or negative capacity means unbounded, e.g. capacity 0 gives int.MaxValue with
			// an error, and null gives it without one.
			cap = UnboundedCapacity;
			if (capacity.HasValue)
				error = (error == null ? "" : error + " ") +
					$"Route '{routeName}': OVERLOAD_CAPACITY must be positive, got {capacity.Value}. Ignoring.";
		}

		return new OverloadPolicy(kind, budget, cap, routeName);
	}

	/// <summary>
	/// Read a route's own OVERLOAD_POLICY / OVERLOAD_TIMEOUT / OVERLOAD_CAPACITY
	/// from its ROUTE_CONFIG settings. Without ROUTE_CONFIG the broker-wide
	/// default applies; a missing OVERLOAD_POLICY inherits the default kind.
	/// </summary>
	public static OverloadPolicy FromRoute(RouteProvider route, in OverloadPolicy brokerDefault,
		out string error)
	{
		error = null;
		var routeName = route?.Name ?? string.Empty;
		// Only the first ROUTE_CONFIG entry is read; the match on ConfigType is case-sensitive.
		var cfg = route?.Configs?.FirstOrDefault(c => c.ConfigType == "ROUTE_CONFIG");
		if (cfg == null)
			return new OverloadPolicy(brokerDefault.Kind, brokerDefault.WaitBudgetMs,
				brokerDefault.Capacity, routeName);

		var settings = cfg.Settings ?? new System.Collections.Generic.Dictionary<string, string>();
		settings.TryGetValue("OVERLOAD_POLICY", out var kindRaw);
		settings.TryGetValue("OVERLOAD_TIMEOUT", out var timeoutRaw);
		settings.TryGetValue("OVERLOAD_CAPACITY", out var capacityRaw);

		// Enum names such as "Lossless" parse back through the case-insensitive comparison in
		// Create.
		if (string.IsNullOrWhiteSpace(kindRaw))
			kindRaw = brokerDefault.Kind.ToString(); // inherit the default kind

		// Unparsable numbers count as unset, so "abc" for a timeout yields the default without any
		// error.
		return Create(kindRaw,
			int.TryParse(timeoutRaw, out var ms) ? (int?)ms : null,
			int.TryParse(capacityRaw, out var cap) ? (int?)cap : null, routeName, out error);
	}

	/// <summary>
	/// Build the broker-wide default from raw policy and timeout text.
	/// </summary>
	public static OverloadPolicy ResolveBrokerDefault(string policyRaw, string timeoutRaw)
		=> Create(policyRaw,
			int.TryParse(timeoutRaw, out var ms) ? (int?)ms : null, null, string.Empty, out _);

	/// <summary>
	/// Unified policy for a target: the strictest among the producers,
	/// comparing the structural knobs independently:
	///   kind (reliability/strictness): lossless > balanced > realtime
	///       — a producer that must not drop anything is honoured.
	///   wait budget (latency): block(-1) > a longer wait > a shorter wait
	///       — among producers of the same kind, the longer budget wins.
	/// Kind strictness dominates the budget.
	/// </summary>
	public static OverloadPolicy Strictest(in OverloadPolicy a, in OverloadPolicy b)
	{
		// Relies on the enum order being realtime < balanced < lossless.
		if (a.Kind != b.Kind)
			return a.Kind > b.Kind ? a : b;
		// Same kind: the bigger (or block) budget is the more tolerant wait.
		if (a.WaitBudgetMs < 0) return a;
		if (b.WaitBudgetMs < 0) return b;
		// Ties go to a, e.g. 50 vs 50 returns a; 80 vs 50 returns the 80ms policy.
		return a.WaitBudgetMs >= b.WaitBudgetMs ? a : b;
	}
}
