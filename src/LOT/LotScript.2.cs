/*
 * Wraps LOT rule, model and action code, compiles it through the CS-Script evaluator, and calls
 * the compiled object's Execute with a LOTGlobals instance. Compiled scripts are shared across
 * instances in a static cache keyed by ID plus the code's hash, so the same code under one ID
 * compiles once per process. Compile failures of models and actions are also cached with their
 * message, which stops recompiles until ClearScriptCache empties both caches. Errors are logged
 * rather than thrown; for actions they are also recorded with the tracer, and tracing captures
 * timing and the trigger payload.
 */
using TalroTix.LOT.Validation;
using CSScriptLib;
using System.Collections.Concurrent;
using TalroTix.Telemetry.FleetMetrics;

namespace TalroTix.LOT;

public class LOTScript
{
    /// <summary>
    /// Maps cache key to compiled script object. If two threads compile the same key at once,
    /// TryAdd keeps the first stored object, and the other is used only for its own call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> ScriptCache = new();
    /// <summary>
    /// Maps cache key to compile error message; only RunModelOrAction reads it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> FailedScriptCache = new();
    private string _cacheKey;

    // Public Properties
    public string ID { get; set; }
    public string Code { get; set; }
    public dynamic Script { get; set; }

    /// <summary>
    /// The key is built on first use and then kept, so later changes to ID or Code leave it
    /// unchanged. String hashes hold only within one process, which fits this in-memory cache.
    /// </summary>
    private string CacheKey => _cacheKey ?? (_cacheKey = $"{ID}_{GetHashCode(Code)}");

    public LOTScript(string id, string code)
    {
        ID = id;
        Code = code;
    }

    public bool RunRule(LOTGlobals globals)
    {
        try
        {
            var key = CacheKey;
            // RunRule does not consult FailedScriptCache, so a rule that fails to compile is
            // compiled again on each call.
            if (!ScriptCache.TryGetValue(key, out var script))
            {
                var wrapped = LotScriptWrapper.WrapRule(Code);
                script = CSScript.Evaluator.Eval(wrapped);
                ScriptCache.TryAdd(key, script);
            }

            Script = script;
            // Execute is called dynamically and its result is converted to bool; any exception,
            // including a compile failure, returns false after logging.
            return Script.Execute(globals);
        }
        catch (System.Reflection.TargetInvocationException tie)
        {
            TalroTix.Station.Logger.LogEventAsync(TalroTix.Station.Logger.Level.Error, TalroTix.Station.Logger.Outcome.Fail, "Run Rule Triggered", $"Exception Happened in Rule '{ID}'", tie.Message);
            return false;
        }
        catch (Exception ex)
        {
            TalroTix.Station.Logger.LogEventAsync(TalroTix.Station.Logger.Level.Error, TalroTix.Station.Logger.Outcome.Fail, "Run Rule Triggered", $"Exception Happened in Rule '{ID}'", ex.Message);
            return false;
        }
    }

    public void RunModelOrAction(LOTGlobals globals, bool isModel)
    {
        // Only actions that ActionTracer selects are traced, and the trigger payload is read
        // before the script runs.
        bool traceEnabled = !isModel && TalroTix.Helpers.ActionTracer.ShouldTrace(ID);
        System.Diagnostics.Stopwatch traceStopwatch = null;
        DateTime traceTime = default;
        string triggerPayload = null;
        if (traceEnabled)
        {
            globals.IsTracing = true;
            traceStopwatch = System.Diagnostics.Stopwatch.StartNew();
            traceTime = DateTime.UtcNow;
            triggerPayload = globals.GetTopicPayload(globals.TriggeredTopic);
        }

        try
        {
            var key = CacheKey;
            // A cached failure returns at once without logging; only actions record it with the
            // tracer.
            if (FailedScriptCache.TryGetValue(key, out var previousFailure))
            {
                // Known compile failure: don't re-attempt compilation.
                if (!isModel) TalroTix.Helpers.ActionTracer.RecordError(ID, "Script compilation previously failed: " + previousFailure, globals.TriggeredTopic, globals.ClientId);
                return;
            }

            if (!ScriptCache.TryGetValue(key, out var script))
            {
                var wrapped = LotScriptWrapper.WrapModelOrAction(Code);
                try
                {
                    script = CSScript.Evaluator.Eval(wrapped);
                    ScriptCache.TryAdd(key, script);
                }
                catch (Exception compileEx)
                {
                    // Cache the failure so the triggering message doesn't recompile on every publish.
                    FailedScriptCache.TryAdd(key, compileEx.Message);
                    // The exception is rethrown so the outer handler logs and records this first
                    // failure.
                    throw;
                }
            }

            Script = script;
            Script.Execute(globals);

            // Reached only when Execute succeeds. A queue limit warning is recorded as an action
            // error; otherwise any earlier error for the action is cleared.
            TalroTix.Helpers.Diagnostic.EndEventTrace(globals.Guid);
            if (!isModel)
            {
                if (globals.QueueLimitWarning != null)
                {
                    TalroTix.Helpers.ActionTracer.RecordError(ID, globals.QueueLimitWarning, globals.TriggeredTopic, globals.ClientId);
                }
                else
                {
                    TalroTix.Helpers.ActionTracer.ClearError(ID);
                }
            }
            if (traceEnabled)
            {
                traceStopwatch.Stop();
                TalroTix.Helpers.ActionTracer.PublishTrace(ID, globals.Guid, globals.TriggeredTopic, triggerPayload, globals.ClientId, traceStopwatch.ElapsedMilliseconds, traceTime, DateTime.UtcNow, globals.TracedMessages, success: true);
            }
        }
        catch (Exception ex)
        {
            if (isModel)
            {
                FleetMetricsRuntime.RecordModelError(ID, ex);
                TalroTix.Station.Logger.LogEventAsync(TalroTix.Station.Logger.Level.Error, TalroTix.Station.Logger.Outcome.Fail, "Run Model Triggered", $"Exception Happened in Model '{ID}'", ex.Message);
            }
            else
            {
                TalroTix.Station.Logger.LogEventAsync(TalroTix.Station.Logger.Level.Error, TalroTix.Station.Logger.Outcome.Fail, "Run Action Triggered", $"Exception Happened in Action '{ID}'", ex.Message);

                // Record the failure even for an action with tracing disabled.
                TalroTix.Helpers.ActionTracer.RecordError(ID, ex.Message, globals.TriggeredTopic, globals.ClientId, ex, globals.CurrentLotLine);

                if (traceEnabled)
                {
                    traceStopwatch?.Stop();
                    TalroTix.Helpers.ActionTracer.PublishTrace(ID, globals.Guid, globals.TriggeredTopic, triggerPayload, globals.ClientId, traceStopwatch?.ElapsedMilliseconds ?? 0, traceTime, DateTime.UtcNow, globals.TracedMessages, success: false, error: ex.Message);
                }
            }
        }
    }

    private static int GetHashCode(string code)
    {
        if (code == null)
        {
            return 0;
        }
        return code.GetHashCode();
    }

    /// <summary>
    /// Counts compiled and failed entries together.
    /// </summary>
    internal static int CachedScriptCount => ScriptCache.Count + FailedScriptCache.Count;
    public static void ClearScriptCache()
    {
        ScriptCache.Clear();
        FailedScriptCache.Clear();
    }
}
