using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using TalroTix.Helpers;
using TalroTix.Station;
using TalroTix.Licensing;
using TalroTix.LOT.Validation;
using TalroTix.Telemetry.FleetMetrics;
using CSScriptLib;

namespace TalroTix.LOT
{
  public class LOTScript
  {
    private string? _cacheKey;
    private static readonly ConcurrentDictionary<string, object> ScriptCache = new();
    private static readonly ConcurrentDictionary<string, string> FailedScriptCache = new(); // Stores compilation errors

    // Generate cache key from ID + Code hash to differentiate cached scripts
    private string CacheKey => _cacheKey ??= $"{ID}_{GetHashCode(Code)}";

    public LOTScript(string id, string code)
    {
      ID = id;
      Code = code;
    }

    public string ID { get; set; }
    public string Code { get; set; }
    public object? Script { get; set; }

    // Compile-only path: compiles the rule and caches it without running it.
    public void EnsureRuleCompiled()
    {
      var cacheKey = CacheKey;
      if (ScriptCache.ContainsKey(cacheKey))
        return;

      var wrappedCode = LotScriptWrapper.WrapRule(Code);
      var compiledScript = CSScript.Evaluator.Eval(wrappedCode);
      ScriptCache.TryAdd(cacheKey, compiledScript);
    }

    public bool RunRule(LOTGlobals globals)
    {
      try
      {
        var cacheKey = CacheKey;

        // Try to get compiled script from cache
        if (!ScriptCache.TryGetValue(cacheKey, out var compiledScript))
        {
          // Wrap the code in a valid C# class
          var wrappedCode = LotScriptWrapper.WrapRule(Code);

          // Compile the code
          compiledScript = CSScript.Evaluator.Eval(wrappedCode); // Returns an instance of DynamicCode

          // Add to cache using thread-safe TryAdd
          // If another thread already added it, use that one instead
          ScriptCache.TryAdd(cacheKey, compiledScript);
        }

        // Assign the compiled script (either newly created or from cache)
        Script = compiledScript;

        // Execute the `Execute` method
        dynamic instance = Script;
        return instance.Execute(globals);
      }
      catch (TargetInvocationException ie)
      {
        _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Run Rule Triggered", "Exception Happened in Rule '" + this.ID + "'", ie.Message);
        return false;
      }
      catch (Exception e)
      {
        _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Run Rule Triggered", "Exception Happened in Rule '" + this.ID + "'", e.Message);
        return false;
      }
    }

    // isModel=true: runs a "Model" (data model that supplies data to VISU pages).
    // isModel=false: runs an "Action" (user-defined MQTT action).
    public void RunModelOrAction(LOTGlobals globals, bool isModel)
    {
      // License gate: while MQTT is blocked, actions do not run. Models still run.
      if (!isModel && LicenseManager.IsMqttBlocked)
        return;

      // Reset the per-run error-handled flag.
      globals.ErrorHandledThisRun = false;

      // Take a snapshot of this run's limits.
      globals.SnapshotRunLimits(ID, isModel);

      // Make these globals the ambient ones for the duration of the run,
      // restoring the enclosing value on the way out.
      LOTGlobals? previousAmbient = LotRunAmbient.Current;
      LotRunAmbient.Current = globals;

      // Observability: actions only — models stay out of the trace.
      bool traced = !isModel && ActionTracer.ShouldTrace(ID);
      Stopwatch? sw = null;
      DateTime startedUtc = default;
      string? fromPayload = null;
      if (traced)
      {
        globals.IsTracing = true;
        sw = Stopwatch.StartNew();
        startedUtc = DateTime.UtcNow;
        fromPayload = globals.GetTopicPayload(globals.TriggeredTopic);
      }

      try
      {
        // Check compilation cache
        var cacheKey = CacheKey;
        if (FailedScriptCache.TryGetValue(cacheKey, out var failedMsg))
        {
          // If we know compilation fails, don't retry. Record as error for non-model actions.
          if (!isModel)
            ActionTracer.RecordError(ID, "Script compilation previously failed: " + failedMsg,
                                     globals.TriggeredTopic, globals.ClientId, null);
          return;
        }

        // Try to get compiled script from cache
        if (!ScriptCache.TryGetValue(cacheKey, out var compiledScript))
        {
          // Wrap the code in a valid C# class
          var wrappedCode = LotScriptWrapper.WrapModelOrAction(Code);

          try
          {
            // Compile the code
            compiledScript = CSScript.Evaluator.Eval(wrappedCode); // Returns an instance of DynamicCode
            // Add to cache using thread-safe TryAdd
            // If another thread already added it, use that one instead
            ScriptCache.TryAdd(cacheKey, compiledScript);
          }
          catch (Exception ex)
          {
            // Cache the compilation error to avoid repeated failures
            FailedScriptCache.TryAdd(cacheKey, ex.Message);
            throw;
          }
        }

        // Assign the compiled script (either newly created or from cache)
        Script = compiledScript;

        // Execute the `Execute` method
        dynamic instance = Script;
        instance.Execute(globals);


        Diagnostic.EndEventTrace(globals.Guid);

        if (!isModel)
        {
          if (globals.QueueLimitWarning != null)
          {
            // Run was throttled: record the warning instead of clearing the error state.
            ActionTracer.RecordError(ID, globals.QueueLimitWarning,
                                     globals.TriggeredTopic, globals.ClientId, null);
          }
          else if (!(globals.ErrorHandledThisRun || globals.IsInsideErrorHandler))
          {
            ActionTracer.ClearError(ID);
          }
        }
        else if (!(globals.ErrorHandledThisRun || globals.IsInsideErrorHandler))
        {
          // Models — also clear stale entries.
          ActionTracer.ClearError(ID);
        }

        // Observability: publish a successful trace for traced actions.
        if (traced)
        {
          sw?.Stop();
          ActionTracer.PublishTrace(ID, globals.Guid, globals.TriggeredTopic, fromPayload,
            globals.ClientId, sw?.ElapsedMilliseconds ?? 0, startedUtc, DateTime.UtcNow,
            globals.TracedMessages, true, null);
        }
      }
      catch (Exception ex)
      {
        var cause = UnwrapModelError(ex);

        if (isModel)
        {
          // Models: count the fault in the fleet metrics, record it and log it.
          FleetMetricsRuntime.RecordModelError(ID, cause);
          ActionTracer.RecordError(ID, cause.Message, globals.TriggeredTopic, globals.ClientId,
                                   cause, globals.CurrentLotLine);
          _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Run Model Triggered",
                                   "Exception Happened in Model '" + this.ID + "'", cause.Message);
        }
        else
        {
          _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Run Action Triggered", "Exception Happened in Action '" + this.ID + "'", ex.Message);
          ActionTracer.RecordError(ID, ex.Message, globals.TriggeredTopic, globals.ClientId, ex, globals.CurrentLotLine);

          if (traced)
          {
            sw?.Stop();
            ActionTracer.PublishTrace(ID, globals.Guid, globals.TriggeredTopic, fromPayload,
              globals.ClientId, sw?.ElapsedMilliseconds ?? 0, startedUtc, DateTime.UtcNow,
              globals.TracedMessages, false, ex.Message);
          }
        }
      }
      finally
      {
        LotRunAmbient.Current = previousAmbient;
        // Release the resources held by this run.
        globals.ReleaseRunResources();
      }
    }

    // Peels TargetInvocationException down to the exception the script
    // actually threw, then unwraps any AggregateException.
    private static Exception UnwrapModelError(Exception ex)
    {
      Exception e = ex;
      while (e is TargetInvocationException && e.InnerException != null)
        e = e.InnerException;

      return LotCancellation.Unwrap(e);
    }

    private static int GetHashCode(string? code)
    {
      return code?.GetHashCode() ?? 0;
    }

    /// <summary>
    /// Number of compiled and failed LOT scripts held in the caches.
    /// </summary>
    internal static int CachedScriptCount => ScriptCache.Count + FailedScriptCache.Count;

    // Clear cache method (useful for testing or reloading)
    public static void ClearScriptCache()
    {
      ScriptCache.Clear();
      FailedScriptCache.Clear();
    }
  }
}
