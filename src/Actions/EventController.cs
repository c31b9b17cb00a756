/*
 * Keeps process-wide registries that bind compiled LOT action nodes to MQTT topics (exact and
 * wildcard), second-granularity schedules, millisecond schedules and named custom events, and runs
 * the matching nodes when a publish, a time dispatch, the shared millisecond timer or a named
 * invocation reaches it. Register methods fill the registries and dispatch methods read them. Each
 * dispatch opens a trace with GenerateEventTrace and hands the node to ExecuteAndTraceAction,
 * which builds trigger-specific LOTGlobals and runs the compiled script found under the node's
 * name. Route trigger nodes go to RouteEventController instead. Removal rebuilds bags rather than
 * deleting from them, and ClearAllEvents keeps route-event nodes.
 */
using TalroTix.Helpers;
using TalroTix.LOT;
using TalroTix.Routes;
using TalroTix.Station;
using TalroTix.Clustering.Lot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static TalroTix.Helpers.Diagnostic;
using static TalroTix.Station.Logger;

namespace TalroTix.Actions
{
    /// <summary>
    /// Static, so every registry is shared by the whole process. It also holds the ToUnixTimestamp
    /// extension method, and the language allows that only because the class is static and
    /// non-generic.
    /// </summary>
    public static class EventController
    {
        // Registry of actions bound to exact topics (no '+' or '#').
        private static readonly ConcurrentDictionary<string, ConcurrentBag<ActionNode>> exactTopicEventActions = new();

        // Wildcard patterns paired with their bindings, guarded by a lock.
        private static readonly List<(Regex Pattern, ConcurrentBag<ActionNode> Bindings)> wildcardTopicEventActions = new();
        /// <summary>
        /// Guards wildcardTopicEventActions, which is a plain List and cannot be read or changed
        /// from several threads at once; every access to that list below takes this lock.
        /// </summary>
        private static readonly object _wildcardLock = new();

        /// <summary>
        /// Second-granularity schedules keyed by the raw schedule string (for example "5 Minutes");
        /// read by DispatchTimeEvents, which compares against whole Unix seconds.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentBag<ActionNode>> timeEventActions = new();
        /// <summary>
        /// Keyed by event name; RegisterCustomEvent only appends, so the same node registered twice
        /// under one name runs twice per dispatch.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentBag<ActionNode>> customEventActions = new();

        // Millisecond-precision time events bypass Coravel (cron-granularity). Shared timer avoids thread explosion;
        // callback reentrancy guard skips overlapping fires when one tick's workload exceeds the timer period.
        private static readonly ConcurrentDictionary<string, ConcurrentBag<ActionNode>> msTimeEventActions = new();
        /// <summary>
        /// Timer period in milliseconds, so a millisecond schedule can fire no more often than
        /// about every 25 ms; for example, a "10 ms" schedule fires at most once per tick.
        /// </summary>
        private const int MS_TIMER_INTERVAL = 25;
        /// <summary>
        /// Created lazily by EnsureMsTimerRunning and disposed and nulled by StopMsTimer, so null
        /// means "no timer" and the next millisecond registration creates a new one.
        /// </summary>
        private static Timer _msTimer;
        /// <summary>
        /// Volatile so a flag written on a thread-pool thread in the finally block is seen by the
        /// next timer callback on another thread.
        /// </summary>
        private static volatile bool _msTimerRunning = false;

        /// <summary>
        /// Chooses between two registries by whether the topic has MQTT wildcards: exact topics go
        /// into a dictionary lookup, and wildcard topics are compiled to a regex that is tested on
        /// every publish.
        /// </summary>
        public static void RegisterTopicEvent(string topic, ActionNode action)
        {
            // Any '+' or '#' anywhere in the string sends the topic down the wildcard path, so
            // "plant/+/temp" is stored as a regex while "plant/a/temp" is stored under its own
            // key.
            bool hasWildcards = topic.Contains('+') || topic.Contains('#');
            if (!hasWildcards)
            {
                // Fast-path: exact-key lookup for non-wildcard topics.
                var bag = exactTopicEventActions.GetOrAdd(topic, _ => new ConcurrentBag<ActionNode>());
                // Several nodes can share one exact topic; all of them run on each matching
                // publish, subject to the name and trigger dedup in DispatchTopicEvent.
                bag.Add(action);

                // Dispatch drops publishes whose topic isn't in the allowed-topic registry; register exact patterns here.
                ScriptManager.AddAllowedTopic(topic.AsSpan());
            }
            else
            {
                // Compile MQTT wildcard (+ #) to a regex tested against every publish.
                var compiledRegex = Helpers.Helpers.CompileMqttWildcard(topic);

                // The find-or-add below must be atomic, or two concurrent registrations of the
                // same pattern could each add a separate entry.
                lock (_wildcardLock)
                {
                    // Find existing bag with same pattern string.
                    var existing = wildcardTopicEventActions.FirstOrDefault(
                        tuple => tuple.Pattern.ToString() == compiledRegex.ToString());

                    // FirstOrDefault on a list of value tuples returns the default tuple (null,
                    // null) when nothing matches, which is how "no existing pattern" is detected
                    // here.
                    if (existing.Pattern is null && existing.Bindings is null)
                    {
                        // Two topic strings that compile to the same regex text share this one
                        // entry; the allowed-topic registration below happens only when the entry
                        // is first created.
                        wildcardTopicEventActions.Add((compiledRegex, new ConcurrentBag<ActionNode> { action }));
                        ScriptManager.AddAllowedTopic(topic.AsSpan());
                    }
                    else
                    {
                        // Appends to the existing bag in place; ConcurrentBag allows that without
                        // replacing the tuple in the list.
                        existing.Bindings.Add(action);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a LOT action that experience a positive trigger in schedule.
        /// </summary>
        /// <param name="schedule">When to trigger the action</param>
        /// <param name="action">The action node to execute</param>
        public static void RegisterTimeEvent(string schedule, ActionNode action)
        {
            // Dedup by name so redefinition moves the binding instead of running it twice.
            var actions = DedupScheduleBag(timeEventActions, schedule, action.Name);
            // Zero means "no next run set yet"; a caller that already set a timestamp (for example
            // when restoring state) keeps it unchanged.
            if (action.NextExecutionTimestamp == 0)
            {
                // No timestamp provided, use now as reference
                long lastExecutionTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // For a CYCLIC "10 Seconds" node registered at Unix second 1000, this yields 1010,
                // so the first run happens one interval after registration, not immediately.
                action.NextExecutionTimestamp = CalculateNextExecutionTimestamp(action, lastExecutionTimestamp);
            }
            // Added after the timestamp is set, so DispatchTimeEvents never sees this node with a
            // zero timestamp, which would fire it at once.
            actions.Add(action);
        }

        /// <summary>
        /// Registers a LOT action for millisecond-interval execution.
        /// Bypasses Coravel's cron-based scheduling and runs on a shared high-precision timer.
        /// </summary>
        /// <param name="schedule">Must be in format "X milliseconds" or "X ms"</param>
        /// <param name="action">The action node to execute</param>
        public static void RegisterMsTimeEvent(string schedule, ActionNode action)
        {
            // Dedup by name so redefinition moves the binding instead of running it twice.
            var actions = DedupScheduleBag(msTimeEventActions, schedule, action.Name);
            // Same "unset" convention as RegisterTimeEvent, but the value here is in milliseconds,
            // not seconds; the two registries must not share nodes.
            if (action.NextExecutionTimestamp == 0)
            {
                // DateTimeOffset.UtcNow.ToUnixTimeSeconds() would floor to whole seconds, collapsing sub-second schedules to 1-second cadence.
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // For "200 ms" registered at nowMs 5000 this stores 5200; a schedule that does not
                // split into exactly two words parses as 1000 ms.
                action.NextExecutionTimestamp = nowMs + ParseScheduleToMilliseconds(schedule);
            }

            actions.Add(action);
            // Starts the shared timer on the first millisecond registration; later calls find the
            // timer already present and do nothing.
            EnsureMsTimerRunning();
        }

        /// <summary>
        /// Returns the bag stored at <paramref name="schedule"/>, stripping any entry with the same script name
        /// so repeated registrations cannot accumulate duplicates.
        /// </summary>
        private static ConcurrentBag<ActionNode> DedupScheduleBag(
            ConcurrentDictionary<string, ConcurrentBag<ActionNode>> registry,
            string schedule,
            string actionName)
        {
            // Dedup looks only inside the bag for this exact schedule string; a node with the same
            // name under a different schedule key stays registered there.
            var bag = registry.GetOrAdd(schedule, _ => new ConcurrentBag<ActionNode>());
            // A null or empty name skips dedup entirely, and name matching ignores case, so "Pump"
            // and "pump" count as the same action.
            if (!string.IsNullOrEmpty(actionName) && bag.Any(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase)))
            {
                // ConcurrentBag has no remove, so the bag is rebuilt without the matching names
                // and stored under the same key; the caller then adds the new node to this
                // returned bag.
                var deduped = new ConcurrentBag<ActionNode>(bag.Where(a => !string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase)));
                registry[schedule] = deduped;
                return deduped;
            }
            // No duplicate found, so the existing bag is returned and the caller adds to it in
            // place.
            return bag;
        }

        /// <summary>
        /// Checks if a schedule uses millisecond granularity.
        /// </summary>
        public static bool IsMsSchedule(string schedule)
        {
            // Null, empty or blank schedules are treated as second-granularity, so callers route
            // them to the regular time registry.
            if (string.IsNullOrWhiteSpace(schedule)) return false;
            var parts = schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Requires exactly "number unit" separated by spaces: "500 ms" is true, but "500ms"
            // splits into one part and is false.
            if (parts.Length != 2) return false;
            // Upper-casing makes the unit check case-insensitive; both the "MILLI" and the
            // single-L spellings are accepted.
            string unit = parts[1].ToUpper();
            return unit == "MILLISECOND" || unit == "MILLISECONDS" ||
                   unit == "MILISECOND" || unit == "MILISECONDS" ||
                   unit == "MS";
        }

        /// <summary>
        /// Reads only the number; the unit is not checked here, because callers reach this method
        /// only for schedules stored in the millisecond registry.
        /// </summary>
        private static int ParseScheduleToMilliseconds(string schedule)
        {
            var parts = schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Fallback for a schedule that is not two words: "250ms" gives 1000, while "250 ms"
            // gives 250.
            if (parts.Length != 2) return 1000;
            // A non-numeric first word makes int.Parse throw a FormatException, which reaches the
            // caller (registration or the timer dispatch).
            return int.Parse(parts[0]);
        }

        /// <summary>
        /// Lazily starts the single shared timer; both the due time and the period are
        /// MS_TIMER_INTERVAL, so the first tick comes 25 ms after creation.
        /// </summary>
        private static void EnsureMsTimerRunning()
        {
            if (_msTimer == null)
            {
                // Clears the guard before the new timer's first tick, so a value left over from an
                // earlier timer cannot block every tick of this one.
                _msTimerRunning = false;
                _msTimer = new Timer(MsTimerCallback, null, MS_TIMER_INTERVAL, MS_TIMER_INTERVAL);
            }
        }

        /// <summary>
        /// Called from ClearAllEvents once the millisecond registry is empty; nulling the field
        /// lets EnsureMsTimerRunning create a fresh timer later.
        /// </summary>
        private static void StopMsTimer()
        {
            _msTimer?.Dispose();
            _msTimer = null;
        }

        /// <summary>
        /// Runs on a thread-pool thread every 25 ms; the dispatch itself is moved to Task.Run, so
        /// the timer thread returns at once.
        /// </summary>
        private static void MsTimerCallback(object state)
        {
            // Skip reentrant ticks when a prior dispatch is still in flight (slow LOT script crossing the timer interval).
            if (_msTimerRunning) return;
            // Set before the task starts and cleared only in its finally block, so every tick that
            // arrives while this dispatch is running returns without work.
            _msTimerRunning = true;
            // The returned task is not awaited; errors are handled inside the lambda, so nothing
            // from it reaches the timer callback.
            Task.Run(async () =>
            {
                try
                {
                    await DispatchMsTimeEvents();
                }
                catch (Exception ex)
                {
                    // The log write is fire-and-forget, so a slow logger does not hold the running
                    // flag and delay the next dispatch.
                    _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(MsTimerCallback), nameof(DispatchMsTimeEvents),
                        $"Error in millisecond timer dispatch: {ex.Message}");
                }
                finally
                {
                    // Cleared in finally so a throwing dispatch cannot leave the flag set, which
                    // would stop all later millisecond dispatches.
                    _msTimerRunning = false;
                }
            });
        }

        /// <summary>
        /// Fires every due node in the millisecond registry and awaits all of them, so the
        /// reentrancy guard stays set until the slowest script finishes.
        /// </summary>
        private static async Task DispatchMsTimeEvents()
        {
            // DateTimeOffset.UtcNow.ToUnixTimeSeconds() would floor to whole seconds, collapsing sub-second ms schedules to 1-second cadence.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Collects one task per fired node so they run concurrently and are awaited together
            // at the end.
            var tasks = new List<Task>();

            // Enumerating a ConcurrentDictionary gives a moment-in-time view and does not throw if
            // registrations change during the loop.
            foreach (var kvp in msTimeEventActions)
            {
                string schedule = kvp.Key;
                // Parsed once per schedule key and shared by every node in that bag.
                int intervalMs = ParseScheduleToMilliseconds(schedule);

                foreach (var action in kvp.Value)
                {
                    // With a 100 ms schedule and 25 ms ticks, a node due at 5100 is skipped at
                    // 5075 and fired at the first tick at or after 5100.
                    if (nowMs >= action.NextExecutionTimestamp)
                    {
                        // When the gate refuses, the node is still rescheduled below, so a refused
                        // node waits a full interval before it is tried again.
                        if (LotOwnershipGate.MayFireTimer(action))
                        {
                            Guid guid = GenerateEventTrace(action.Name ?? "");
                            // Not awaited here; the task is added to the list and awaited with the
                            // others after the loop.
                            tasks.Add(ExecuteAndTraceAction(action, null, "", guid));
                            // Stored in milliseconds here, while DispatchTimeEvents stores seconds
                            // in the same property.
                            action.LastExecutionTimestamp = nowMs;
                        }
                        // Schedule from now so a late tick fires once rather than catching up.
                        action.NextExecutionTimestamp = nowMs + intervalMs;
                    }
                }
            }

            // Skips the await when nothing fired, which is the common case on most 25 ms ticks.
            if (tasks.Count > 0)
                await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Executes a custom-event ActionNode matching the given route and event names.
        /// </summary>
        public static void ExecuteEvent(string routeName, string eventName,
                                        Dictionary<string, object> parameters)
        {
            // Searches every custom-event bag, not just one key, and takes the first node whose
            // route and event names both match; the order among several matches is not defined.
            var actionNode = customEventActions
                                .SelectMany(kvp => kvp.Value)
                                .FirstOrDefault(a => a.RouteMetadata?.RouteName == routeName &&
                                                    a.RouteMetadata?.EventName == eventName);
            // No match leaves the call silently without effect; nothing is logged.
            if (actionNode != null)
            {
                Guid guid = GenerateEventTrace(actionNode.Name);
                // The triggering topic comes from a "topic" entry in the parameters; when it is
                // absent the default "" is used.
                string triggeredTopic = parameters.GetValueOrDefault("topic", "").ToString();
                // Fire-and-forget: the method returns before the script runs, and errors are
                // logged inside ExecuteAction.
                _ = ExecuteAndTraceAction(actionNode, null, triggeredTopic, guid);
            }
        }

        /// <summary>
        /// Registers a custom event with its corresponding actions.
        /// </summary>
        public static void RegisterCustomEvent(string eventName, ActionNode action)
        {
            // No dedup by name here, unlike the schedule registries: registering the same node
            // twice makes each dispatch run it twice.
            var actions = customEventActions.GetOrAdd(eventName, _ => new ConcurrentBag<ActionNode>());
            actions.Add(action);
        }

        /// <summary>
        /// Fires every due node in the second-granularity registry; route time triggers go to
        /// RouteEventController, and all others run as LOT scripts.
        /// </summary>
        public static async Task DispatchTimeEvents()
        {
            // Whole seconds, matching the values stored by RegisterTimeEvent and
            // CalculateNextExecutionTimestamp.
            long nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var tasks = new List<Task>();

            foreach (var kvp in timeEventActions)
            {
                string schedule = kvp.Key;
                var actions = kvp.Value;

                foreach (var action in actions)
                {
                    // A node set to DateTime.MaxValue seconds (a one-time schedule already run, or
                    // a query trigger) never passes this check.
                    if (nowSec >= action.NextExecutionTimestamp)
                    {
                        // As with the millisecond timer, a refused node still gets a new next time
                        // below, so it is not retried on the next tick.
                        if (LotOwnershipGate.MayFireTimer(action))
                        {
                            Guid guid = GenerateEventTrace(action.Name ?? "");

                            // Check if this is a RouteTimeTrigger action
                            if (action.Trigger == triggerType.ROUTE_TIME_TRIGGER && action.RouteMetadata != null)
                            {
                                string routeName = action.RouteMetadata.RouteName;
                                string eventName = action.RouteMetadata.EventName;

                                // Route time triggers need both the ROUTE_TIME_TRIGGER type and
                                // route metadata; a ROUTE_TIME_TRIGGER node without metadata falls
                                // to the plain branch, where ExecuteAction returns without running
                                // it.
                                tasks.Add(
                                    RouteEventController.ExecuteTimeTriggeredEvent(routeName, eventName));
                            }
                            else
                            {
                                // Not a route event, execute normally
                                tasks.Add(ExecuteAndTraceAction(action, null, "", guid));
                            }

                            // Recorded only when the node actually fired, not when the gate
                            // refused it.
                            action.LastExecutionTimestamp = nowSec;
                        }

                        // Computed from this tick's time, not from the missed due time: a "5
                        // Minutes" node that was due at 1000 but seen at 1130 fires once and is
                        // next due at 1430.
                        action.NextExecutionTimestamp = CalculateNextExecutionTimestamp(action, nowSec);
                    }
                }
            }
            // Awaits every fired node, so the caller's tick completes only after the slowest
            // script finishes.
            await Task.WhenAll(tasks);
        }
        /// <summary>
        /// Dispatches an event by name, looking it up in <see cref="customEventActions"/>.
        /// Dispatch errors are logged, not propagated.
        /// </summary>
        public static async Task DispatchCustomEvent(string eventName)
        {
            // Delegates with a null context, so triggered topic is "" and the CALLED globals get
            // no invocation parameters.
            await DispatchCustomEvent(eventName, null);
        }

        /// <summary>
        /// Typed-arg overload for REST/UI-driven invocations. <paramref name="context"/> is null for internal callers.
        /// </summary>
        public static async Task DispatchCustomEvent(string eventName, ActionInvocationContext context)
        {
            // Trimming lets " MyEvent " match a registration under "MyEvent"; lookup is otherwise
            // exact and case-sensitive, as the dictionary uses the default comparer.
            eventName = eventName.Trim();
            List<Task> tasks = new List<Task>();

            if (customEventActions.TryGetValue(eventName, out var actions))
            {
                // Every node bound to the name runs; each gets its own trace id.
                foreach (var action in actions)
                {
                    // Catches only exceptions thrown before the task is returned; faults inside
                    // the running script are logged by ExecuteAction itself.
                    try
                    {
                        Guid guid = GenerateEventTrace(action.Name);
                        // A REST or UI caller can supply the topic the script sees as
                        // TriggeredTopic; internal callers pass none and the script sees "".
                        string triggeredTopic = context?.InvokeTopic ?? "";
                        tasks.Add(ExecuteAndTraceAction(action, null, triggeredTopic, guid, context));
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(
                            Logger.Level.Error, Logger.Outcome.Fail,
                            nameof(DispatchCustomEvent),
                            $"Error invoking action {action.Name}: {ex.Message}",
                            ex.Message);
                    }
                }
            }
            else
            {
                // An unknown event name is logged as a warning, and the method then awaits an
                // empty task list, which completes at once.
                await Logger.LogEventAsync(
                    Logger.Level.Warning, Logger.Outcome.Fail,
                    nameof(DispatchCustomEvent),
                    $"No actions found for event '{eventName}'",
                    eventName);
            }

            // Awaits all started actions, so the caller learns when every script has finished.
            await Task.WhenAll(tasks);
        }

        /// <summary>Fires an action node directly; does not register it.</summary>
        public static Guid ExecuteActionDirect(ActionNode action)
        {
            // The trace id is returned so the caller can correlate logs for a run it does not
            // await.
            Guid guid = GenerateEventTrace(action.Name);
            // Runs with no snapshot and no topic; which globals the script gets depends on the
            // node's trigger type in ExecuteAction.
            _ = ExecuteAndTraceAction(action, null, "", guid);
            return guid;
        }

        /// <summary>
        /// Removes every registration (topic, time, custom) of the named action.
        /// </summary>
        public static void UnregisterAction(string actionName)
        {
            // Name matching ignores case, so every node called "Pump" or "pump" is removed from
            // the topic, wildcard, time and millisecond registries.
            RemoveRegistrations(action => string.Equals(action.Name, actionName, StringComparison.OrdinalIgnoreCase));
            // Custom events are keyed by event name, so name-matched bindings are removed from
            // every event entry.
            foreach (var eventName in customEventActions.Keys.ToList())
            {
                // Keys are copied with ToList so removing an emptied key during the loop does not
                // disturb the enumeration.
                RemoveFrom(customEventActions, eventName, action => string.Equals(action.Name, actionName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Removes every registration of one compiled node (by reference), not just nodes sharing its name.</summary>
        public static void UnregisterActionNode(ActionNode action)
        {
            // Null is ignored instead of being matched by reference, which could only match a null
            // entry.
            if (action == null) return;
            // Matching by reference removes only this compiled instance; another node with the
            // same name, such as a newer compile, stays registered.
            RemoveRegistrations(a => ReferenceEquals(a, action));
            foreach (var eventName in customEventActions.Keys.ToList())
            {
                RemoveFrom(customEventActions, eventName, a => ReferenceEquals(a, action));
            }
        }

        /// <summary>True when <paramref name="action"/> is registered against the exact topic.</summary>
        internal static bool IsRegisteredOnTopic(string topic, ActionNode action)
            => exactTopicEventActions.TryGetValue(topic, out var bag) && bag.Any(a => ReferenceEquals(a, action));

        /// <summary>
        /// Applies one predicate to the topic, wildcard, time and millisecond registries; custom
        /// events are handled by the callers because they are keyed differently.
        /// </summary>
        private static void RemoveRegistrations(Func<ActionNode, bool> match)
        {
            // Keys are copied first because RemoveFrom may remove the key being visited.
            foreach (var topic in exactTopicEventActions.Keys.ToList())
            {
                RemoveFrom(exactTopicEventActions, topic, match);
            }
            // The whole filter pass runs under the wildcard lock so a concurrent dispatch snapshot
            // never sees a half-rebuilt list.
            lock (_wildcardLock)
            {
                // Filter every pattern; drop patterns left with no bindings so a deactivation does not leave zombies.
                for (int i = wildcardTopicEventActions.Count - 1; i >= 0; i--)
                {
                    var entry = wildcardTopicEventActions[i];
                    var kept = new ConcurrentBag<ActionNode>(entry.Bindings.Where(a => !match(a)));
                    if (kept.IsEmpty)
                        wildcardTopicEventActions.RemoveAt(i);
                    else
                        wildcardTopicEventActions[i] = (entry.Pattern, kept);
                }
            }
            foreach (var schedule in timeEventActions.Keys.ToList())
            {
                RemoveFrom(timeEventActions, schedule, match);
            }
            foreach (var schedule in msTimeEventActions.Keys.ToList())
            {
                RemoveFrom(msTimeEventActions, schedule, match);
            }
        }

        /// <summary>
        /// Generic over the key type, although every registry here uses string keys.
        /// </summary>
        private static void RemoveFrom<TKey>(
            ConcurrentDictionary<TKey, ConcurrentBag<ActionNode>> map,
            TKey key,
            Func<ActionNode, bool> match)
        {
            // ConcurrentBag has no remove; rebuild and replace under the same key.
            if (!map.TryGetValue(key, out var bag)) return;
            // Rebuilds the bag without matching nodes; for example, a bag of A, B, A filtered for
            // A leaves just B.
            var kept = new ConcurrentBag<ActionNode>(bag.Where(a => !match(a)));
            // An empty result removes the key, so dispatch loops and IsRegisteredOnTopic do not
            // find empty schedules or topics.
            if (kept.IsEmpty)
                map.TryRemove(key, out _);
            else
                map[key] = kept;
        }

        /// <summary>
        /// Clears every non-route LOT action registration and all custom events. Route-event registrations are kept.
        /// </summary>
        public static void ClearAllEvents()
        {
            // Wildcard entries are rebuilt under the lock so DispatchTopicEvent snapshots either
            // the old or the new list, never a half-cleared one.
            lock (_wildcardLock)
            {
                // Keeps only nodes with IsRouteEvent set and drops patterns left with none, the
                // same rule used for the other registries below.
                var keptWildcards = wildcardTopicEventActions
                    .Select(tuple => (
                        tuple.Pattern,
                        new ConcurrentBag<ActionNode>(tuple.Bindings.Where(a => a.IsRouteEvent))))
                    .Where(tuple => !tuple.Item2.IsEmpty)
                    .ToList();

                // Clear then AddRange inside the lock keeps the kept entries in their earlier
                // order.
                wildcardTopicEventActions.Clear();
                wildcardTopicEventActions.AddRange(keptWildcards);
            }

            // Exact topics follow the same rule: keep route-event nodes and drop topics with
            // nothing left.
            foreach (var topic in exactTopicEventActions.Keys.ToList())
            {
                if (exactTopicEventActions.TryGetValue(topic, out var bag))
                {
                    var kept = new ConcurrentBag<ActionNode>(bag.Where(a => a.IsRouteEvent));
                    if (kept.IsEmpty)
                        exactTopicEventActions.TryRemove(topic, out _);
                    else
                        exactTopicEventActions[topic] = kept;
                }
            }

            // Route time triggers stay scheduled with their current next-run timestamps because
            // the same node instances are kept.
            foreach (var schedule in timeEventActions.Keys.ToList())
            {
                if (timeEventActions.TryGetValue(schedule, out var actions))
                {
                    var routeTimeEvents = new ConcurrentBag<ActionNode>(actions.Where(a => a.IsRouteEvent));
                    if (routeTimeEvents.IsEmpty)
                        timeEventActions.TryRemove(schedule, out _);
                    else
                        timeEventActions[schedule] = routeTimeEvents;
                }
            }

            // Custom events are cleared entirely, including any route nodes, unlike every other
            // registry here.
            customEventActions.Clear();

            // Millisecond schedules keep only route-event nodes; the timer is stopped below if
            // none remain.
            foreach (var schedule in msTimeEventActions.Keys.ToList())
            {
                if (msTimeEventActions.TryGetValue(schedule, out var actions))
                {
                    var routeMsTimeEvents = new ConcurrentBag<ActionNode>(actions.Where(a => a.IsRouteEvent));
                    if (routeMsTimeEvents.IsEmpty)
                        msTimeEventActions.TryRemove(schedule, out _);
                    else
                        msTimeEventActions[schedule] = routeMsTimeEvents;
                }
            }

            // Stops the shared timer only when no millisecond schedule survives, so route nodes on
            // millisecond schedules keep firing.
            if (msTimeEventActions.IsEmpty)
                StopMsTimer();
        }

        /// <summary>
        /// Returns the next due time in whole Unix seconds for the second-granularity registry; the
        /// millisecond registry uses its own arithmetic and never calls this.
        /// </summary>
        public static long CalculateNextExecutionTimestamp(ActionNode action, long lastExecutionTimestamp)
        {
            // lastExecution has Kind Utc, so the results of AddMinutes and similar calls stay Utc
            // and ToUnixTimestamp converts them without a local offset.
            DateTime lastExecution = DateTimeOffset.FromUnixTimeSeconds(lastExecutionTimestamp).UtcDateTime;

            switch (action.Trigger)
            {
                case triggerType.CYCLIC:
                    // For "5 Minutes" and a last time of 1000, this returns 1300.
                    return CalculateNextForCyclicCondition(action.TriggerCondition, lastExecution).ToUnixTimestamp();

                case triggerType.DATE_TIME:
                    return CalculateNextForDateTimeCondition(action.TriggerCondition, lastExecution).ToUnixTimestamp();

                case triggerType.ROUTE_TIME_TRIGGER:
                    // Time-triggered routes use RouteEventController scheduling.
                    return CalculateNextForCyclicCondition(action.TriggerCondition, lastExecution).ToUnixTimestamp();

                case triggerType.ROUTE_QUERY_TRIGGER:
                    // Topic-triggered routes; no time scheduling needed, never schedule in time tick.
                    return DateTime.MaxValue.ToUnixTimestamp();

                default:
                    // Topic, custom and client triggers have no time schedule; reaching here means
                    // such a node was registered as a time event, and registration throws.
                    throw new Exception($"Unsupported trigger type: {action.Trigger}");
            }
        }

        /// <summary>
        /// Adds "value units" to the last run. Month and year steps use calendar arithmetic, so "1
        /// Month" from the 31st lands on the last day of the next month.
        /// </summary>
        private static DateTime CalculateNextForCyclicCondition(string condition, DateTime lastExecution)
        {
            // Condition format: "X Seconds", "X Minutes", "X Hours", "X Days", "X Weeks", "X Month", "X Year"
            var parts = condition.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Exactly two space-separated words are required, so "5Minutes" or "every 5 Minutes"
            // throws here.
            if (parts.Length != 2)
                throw new Exception($"Invalid CYCLIC condition format: {condition}");

            // Negative or zero values parse, and zero gives a next time equal to the last run, so
            // the node is due again on the next tick.
            int value = int.Parse(parts[0]);

            // Upper-casing makes units case-insensitive: "minutes", "Minutes" and "MINUTES" are
            // all accepted.
            string timeUnit = parts[1].ToUpper();

            return timeUnit switch
            {
                "MILLISECOND" or "MILISECONDS" or "MILLISECONDS" or "MILISECOND" or "MS" => lastExecution.AddMilliseconds(value),
                "SECOND" or "SECONDS" => lastExecution.AddSeconds(value),
                "MINUTE" or "MINUTES" => lastExecution.AddMinutes(value),
                "HOUR" or "HOURS" => lastExecution.AddHours(value),
                "DAYS" or "DAY" => lastExecution.AddDays(value),
                "WEEK" or "WEEKS" => lastExecution.AddDays(7 * value),
                "MONTHS" or "MONTH" => lastExecution.AddMonths(value),
                "YEAR" or "YEARS" => lastExecution.AddYears(value),
                _ => throw new Exception($"Unsupported time unit: {timeUnit}")
            };
        }

        /// <summary>
        /// Tries four formats in a fixed order: full one-time date and time, daily HH:mm:ss, daily
        /// HH:mm, then day name or group with a time. The first that parses decides the result.
        /// </summary>
        private static DateTime CalculateNextForDateTimeCondition(string condition, DateTime lastExecution)
        {
            // Only double quotes at the ends are stripped; inner spaces and other characters are
            // kept.
            string timestampStr = condition.Trim('"'); // Clean quotes if they exist

            // One-time execution: "DD-MM-YYYY HH:mm:ss"
            if (DateTime.TryParseExact(
                    timestampStr,
                    "dd-MM-yyyy HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out DateTime specificTime))
            {
                // A one-time time at or before the last run returns UTC MaxValue, so the node is
                // never due again after it fires or if it was registered late.
                return specificTime <= lastExecution ? DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc) : specificTime;
            }

            // Daily execution at specific time: "HH:mm:ss" or "HH:mm"
            if (DateTime.TryParseExact(
                    timestampStr,
                    "HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime dailyTime))
            {
                // Create today's execution time
                DateTime todayExecution = DateTime.Now.Date.Add(dailyTime.TimeOfDay);
                // The daily time is read as local wall-clock time and converted to UTC, so "08:30"
                // means 08:30 on this machine's clock.
                DateTime utcTodayExecution = todayExecution.ToUniversalTime();

                // If today's time has passed, schedule for tomorrow
                return utcTodayExecution <= lastExecution
                    ? utcTodayExecution.AddDays(1)
                    : utcTodayExecution;
            }

            // Try simple HH:mm format
            if (DateTime.TryParseExact(
                    timestampStr,
                    "HH:mm",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime shortTime))
            {
                // Reached only for strings without seconds, since "07:15" does not match the
                // stricter HH:mm:ss format tried above.
                DateTime todayExecution = DateTime.Now.Date.Add(shortTime.TimeOfDay);
                DateTime utcTodayExecution = todayExecution.ToUniversalTime();

                // Same rollover rule as the HH:mm:ss branch: today's slot if it is still ahead of
                // the last run, otherwise tomorrow's.
                return utcTodayExecution <= lastExecution
                    ? utcTodayExecution.AddDays(1)
                    : utcTodayExecution;
            }

            // Day-of-week format: "DAYNAME HH:mm:ss" or "DAYNAME HH:mm" or GROUP "HH:mm:ss"
            var parts = timestampStr.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // Split with a limit of 2 keeps everything after the first space as the time, so
            // "MONDAY 09:00" gives "MONDAY" and "09:00".
            if (parts.Length == 2)
            {
                string dayOrGroup = parts[0].ToUpper();
                // Checked before calling the helper so an unknown first word falls through to the
                // general format error below, not the helper's day error.
                bool isKnownGroup = dayOrGroup is "MONDAY" or "TUESDAY" or "WEDNESDAY" or "THURSDAY"
                                               or "FRIDAY" or "SATURDAY" or "SUNDAY" or "WEEKDAY" or "WEEKEND";
                if (isKnownGroup)
                    return CalculateNextForDayOfWeekCondition(dayOrGroup, parts[1], lastExecution);
            }

            // Any string that matches none of the four formats ends here, and the exception
            // propagates to the registering or dispatching caller.
            throw new Exception($"Invalid DATE_TIME format: {condition}. Expected formats: " +
                               "'dd-MM-yyyy HH:mm:ss' (one-time), 'HH:mm:ss'/'HH:mm' (daily), " +
                               "or 'DAYNAME HH:mm:ss' (weekly)");
        }

        /// <summary>
        /// Finds the next local date whose weekday is in the day or group and whose time of day,
        /// converted to UTC, is after the last run.
        /// </summary>
        private static DateTime CalculateNextForDayOfWeekCondition(string dayOrGroup, string timeStr, DateTime lastExecution)
        {
            // Parse the time component
            if (!DateTime.TryParseExact(timeStr, new[] { "HH:mm:ss", "HH:mm" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime timeOfDay))
            {
                // Thrown when the part after the day word is not a valid time, for example "MONDAY
                // 9am".
                throw new Exception($"Invalid time format '{timeStr}' in day-of-week schedule. Expected HH:mm:ss or HH:mm.");
            }

            // Resolve the set of matching weekdays
            DayOfWeek[] matchingDays = dayOrGroup.ToUpper() switch
            {
                "MONDAY"    => new[] { DayOfWeek.Monday },
                "TUESDAY"   => new[] { DayOfWeek.Tuesday },
                "WEDNESDAY" => new[] { DayOfWeek.Wednesday },
                "THURSDAY"  => new[] { DayOfWeek.Thursday },
                "FRIDAY"    => new[] { DayOfWeek.Friday },
                "SATURDAY"  => new[] { DayOfWeek.Saturday },
                "SUNDAY"    => new[] { DayOfWeek.Sunday },
                "WEEKDAY"   => new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday },
                "WEEKEND"   => new[] { DayOfWeek.Saturday, DayOfWeek.Sunday },
                _           => throw new Exception($"Unknown day specifier '{dayOrGroup}'. Supported: MONDAY TUESDAY WEDNESDAY THURSDAY FRIDAY SATURDAY SUNDAY WEEKDAY WEEKEND")
            };

            // Candidate = today at the requested time
            DateTime candidate = DateTime.Now.Date.Add(timeOfDay.TimeOfDay);

            // Check the coming days (today included) to find the first matching day that is after lastExecution
            for (int i = 0; i <= 7; i++)
            {
                // Eight candidates (today plus seven days) make sure the same weekday next week is
                // reached: "MONDAY 09:00" checked at Monday 10:00 fails today, skips Tuesday to
                // Sunday and matches the following Monday at i = 7.
                if (matchingDays.Contains(candidate.DayOfWeek) && candidate.ToUniversalTime() > lastExecution)
                    return candidate.ToUniversalTime();
                // Days are added to the local time, so each candidate keeps the same wall-clock
                // time across a daylight-saving change.
                candidate = candidate.AddDays(1);
            }

            // Should never be reached for a valid weekday group, but avoid an infinite loop
            throw new Exception($"Could not calculate next execution for day specifier '{dayOrGroup}'.");
        }
        /// <summary>
        /// Parses only the one-time "dd-MM-yyyy HH:mm:ss" form, after stripping surrounding double
        /// quotes, and throws if the string does not match.
        /// </summary>
        private static DateTime ParseSpecificTimestamp(string condition)
        {
            // Handle timestamps with quotes: "15-12-2025 07:15:00"
            string timestampStr = condition.Trim('"');

            // Parse format: "DD-MM-YYYY HH:mm:ss"
            return DateTime.ParseExact(timestampStr, "dd-MM-yyyy HH:mm:ss",
                                     CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// Extension used by the schedule calculators. Utc-kind values convert with zero offset,
        /// while Local or Unspecified values use the machine's local offset.
        /// </summary>
        public static long ToUnixTimestamp(this DateTime dateTime)
        {
            // The result is truncated to whole seconds, so the millisecond part of a computed time
            // is dropped.
            return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Runs every node bound to the published topic: exact bindings first, then every wildcard
        /// pattern that matches. A node's name plus trigger runs at most once per publish.
        /// </summary>
        public static async Task DispatchTopicEvent(string topic, Dictionary<string, string> snapshot)
        {
            List<Task> tasks = new List<Task>();
            // Keys are "Name_Trigger", so a node bound both exactly and through a wildcard runs
            // once per publish; two different nodes with the same name and trigger also run only
            // once.
            HashSet<string> processedActions = new HashSet<string>();

            // Exact topic subscriptions via precise topic match.
            if (exactTopicEventActions.TryGetValue(topic, out var exactTopicActions))
            {
                foreach (var actionNode in exactTopicActions)
                {
                    // The exact registry is checked first, so when both paths match, the exact
                    // binding's node is the one that runs.
                    string actionKey = $"{actionNode.Name}_{actionNode.Trigger}";
                    if (!processedActions.Contains(actionKey))
                    {
                        processedActions.Add(actionKey);
                        Guid guid = GenerateEventTrace(actionNode.Name);

                        // Check if this is a RouteQueryTrigger action (topic-triggered)
                        if (actionNode.Trigger == triggerType.ROUTE_QUERY_TRIGGER && actionNode.RouteMetadata != null)
                        {
                            string routeName = actionNode.RouteMetadata.RouteName;
                            string eventName = actionNode.RouteMetadata.EventName;
                            // The route receives the published value for this topic from the
                            // snapshot, or "" when the snapshot has no entry for it.
                            string jsonValue = snapshot.TryGetValue(topic, out var val) ? val : "";
                            tasks.Add(RouteEventController.ExecuteTopicTriggeredEvent(routeName, eventName, topic, jsonValue));
                        }
                        else
                        {
                            // The snapshot and the concrete published topic are passed on;
                            // ExecuteAction exposes them to the script as TopicSnapshot and
                            // TriggeredTopic.
                            tasks.Add(ExecuteAndTraceAction(actionNode, snapshot, topic, guid));
                        }
                    }
                }
            }

            // Snapshot under lock so a concurrent ClearAllEvents/Register can't mutate the list during enumeration.
            // Regex.IsMatch is thread-safe per .NET docs.
            List<(Regex Pattern, ConcurrentBag<ActionNode> Bindings)> wildcardSnapshot;
            // Copying the list under the lock keeps the lock short: regex matching and script
            // start-up run outside it.
            lock (_wildcardLock)
            {
                wildcardSnapshot = wildcardTopicEventActions.ToList();
            }

            foreach (var entry in wildcardSnapshot)
            {
                var regex = entry.Pattern;
                var bindings = entry.Bindings;
                // Every wildcard pattern is tested against every publish, so dispatch time grows
                // with the number of distinct wildcard patterns.
                if (regex.IsMatch(topic))
                {
                    foreach (var actionNode in bindings)
                    {
                        string actionKey = $"{actionNode.Name}_{actionNode.Trigger}";
                        if (!processedActions.Contains(actionKey))
                        {
                            // Shares the set with the exact-topic loop above, so nodes already
                            // started there are skipped here.
                            processedActions.Add(actionKey);
                            Guid guid = GenerateEventTrace(actionNode.Name);

                            // Check if this is a RouteQueryTrigger action (topic-triggered)
                            if (actionNode.Trigger == triggerType.ROUTE_QUERY_TRIGGER && actionNode.RouteMetadata != null)
                            {
                                string routeName = actionNode.RouteMetadata.RouteName;
                                string eventName = actionNode.RouteMetadata.EventName;
                                string jsonValue = snapshot.TryGetValue(topic, out var val) ? val : "";
                                // Same route hand-off as the exact path, with the concrete
                                // published topic rather than the wildcard pattern.
                                tasks.Add(RouteEventController.ExecuteTopicTriggeredEvent(routeName, eventName, topic, jsonValue));
                            }
                            else
                            {
                                tasks.Add(ExecuteAndTraceAction(actionNode, snapshot, topic, guid));
                            }
                        }
                    }
                }
            }

            // Completes only after every started node and route run has finished; an empty list
            // completes at once.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Wraps every LOT script run so the trace opened by the dispatcher is ended whether the
        /// run finishes normally or throws.
        /// </summary>
        private static async Task ExecuteAndTraceAction(ActionNode action, Dictionary<string, string> snapshot, string triggeredTopic, Guid guid, ActionInvocationContext context = null)
        {
            try
            {
                await ExecuteAction(action, snapshot, triggeredTopic, guid, context);
            }
            finally
            {
                // In finally so the trace for this guid is always closed, even if ExecuteAction
                // ever lets an exception escape.
                EndEventTrace(guid);
            }
        }

        /// <summary>
        /// Looks up the compiled script by node name, builds LOTGlobals for the node's trigger
        /// type, binds the caller's principal and runs the script. Every failure is logged, never
        /// rethrown.
        /// </summary>
        private static async Task ExecuteAction(ActionNode action, Dictionary<string, string> snapshot, string TriggeredTopicSchema, Guid guid, ActionInvocationContext context = null)
        {
            try
            {
                // Scripts are looked up by name at run time, so a node left registered after its
                // script is removed only logs this warning.
                if (!ActionHandler.CompiledActionScripts.TryGetValue(action.Name, out var compiledScript))
                {
                    await Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        nameof(ExecuteAction),
                        $"Action script '{action.Name}' not found in compiled scripts. It may have been removed.",
                        "ActionName: {ActionName}", action.Name);
                    // Returning here leaves the trace to be ended by ExecuteAndTraceAction's
                    // finally block.
                    return;
                }
                LOTGlobals globals;
                switch (action.Trigger)
                {
                    case triggerType.TOPIC_PUBLISH:
                    case triggerType.TOPIC_PUBLISH_CHANGED:
                        // Topic triggers pass the node's registered topic as the fourth positional
                        // argument; the other trigger types below pass null there.
                        globals = new LOTGlobals(
                            script: "ActionScript",
                            eventData: snapshot,
                            user: null,
                            action.Topic,
                            "",
                            "",
                            default(Guid),
                            ""
                        );
                        globals.Guid = guid;
                        // TriggeredTopic is the concrete publish topic and TriggeredTopicSchema
                        // the registered pattern: a publish to "plant/a/temp" on a "plant/+/temp"
                        // binding gives those two values.
                        globals.TriggeredTopic = TriggeredTopicSchema;
                        globals.TriggeredTopicSchema = action.Topic;
                        break;
                    case triggerType.CYCLIC:
                        // Also used for millisecond-schedule nodes, which are CYCLIC; there is no
                        // snapshot, so eventData is null.
                        globals = new LOTGlobals(
                            script: "ActionScript",
                            eventData: snapshot,
                            user: null,
                            null,
                            "",
                            "",
                            default(Guid),
                            ""
                        );
                        globals.Guid = guid;
                        break;
                    case triggerType.CALLED:
                        // The invoking client's id is passed as the last constructor argument;
                        // internal dispatches without a context pass "".
                        string clientId = context?.ClientId ?? "";
                        globals = new LOTGlobals(
                            script: "ActionScript",
                            eventData: snapshot,
                            user: null,
                            null,
                            "",
                            "",
                            default(Guid),
                            clientId
                        );
                        globals.Guid = guid;
                        // Invocation parameters, payload and the caller-chosen topic are set only
                        // for REST or UI calls; internal custom-event dispatches leave them unset.
                        if (context != null)
                        {
                            globals.InvocationParameters = context.Parameters;
                            globals.InvocationPayload = context.PayloadJson;
                            globals.TriggeredTopic = TriggeredTopicSchema;
                        }
                        break;
                    case triggerType.DATE_TIME:
                        // DATE_TIME runs get the same globals as CYCLIC: no topic and no caller
                        // data.
                        globals = new LOTGlobals(
                            script: "ActionScript",
                            eventData: snapshot,
                            user: null,
                            null,
                            "",
                            "",
                            default(Guid),
                            ""
                        );
                        globals.Guid = guid;
                        break;

                    // Route triggers that reach here were not caught by the dispatchers' route
                    // checks (for example missing route metadata), so nothing runs.
                    case triggerType.ROUTE_TIME_TRIGGER:
                    case triggerType.ROUTE_QUERY_TRIGGER:
                        // Route triggers are handled by RouteEventController, not as LOT actions
                        return;

                    case triggerType.CLIENT_CONNECT:
                    case triggerType.CLIENT_DISCONNECT:
                    case triggerType.CLIENT_SUBSCRIBE:
                        // Client lifecycle actions are dispatched with an empty TriggeredTopic.
                        globals = new LOTGlobals(
                            script: "ActionScript",
                            eventData: snapshot,
                            user: null,
                            null,
                            "",
                            "",
                            default(Guid),
                            "");
                        globals.Guid = guid;
                        break;

                    default:
                        // An unknown trigger is thrown and then caught by this method's own catch,
                        // so it becomes an error log rather than a failure of the dispatch.
                        throw new Exception($"Unsupported event type for action: {action.Name}");
                }
                // Only topic dispatches pass a snapshot; time, custom and direct runs leave
                // TopicSnapshot unset.
                if (snapshot != null)
                {
                    globals.TopicSnapshot = snapshot;
                }
                //Add script name to id logging and traceability
                globals.ActionName = action.Name;

                // Bind the invoking REST-client's principal so __getActionCaller can stamp UPN without a header.
                ScriptManager.BindSessionPrincipal(globals, context?.ClientId);

                // Runs synchronously on the calling task's thread, so a long script holds up its
                // dispatcher's WhenAll until it returns.
                compiledScript.RunModelOrAction(globals, false);
            }
            catch (Exception ex)
            {
                // Covers script errors, unknown triggers and globals set-up failures; the
                // dispatcher sees a completed task either way.
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    nameof(ExecuteAction),
                    $"Failed to execute action: {action.Name}. Error: {ex.Message}",
                    "Error: {ex.Message}", ex.Message);
            }
        }
    }
}
