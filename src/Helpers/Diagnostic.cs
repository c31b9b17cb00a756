/*
 * Times named events and the functions run inside them, keyed by a trace id. GenerateEventTrace
 * creates a trace, and its elapsed clock starts at once. Start and Stop time named functions
 * inside that trace. EndEventTrace removes the trace and stops its clock. Up to that call the
 * trace stays in the shared dictionary. The static doDiagnostic flag decides whether anything is
 * written to the console: the end-of-event report and any exception caught along the way.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

using TalroTix.Commands;

namespace TalroTix.Helpers
{
    public static class Diagnostic
    {
        /// <summary>
        /// Global switch read by every console write in this class, including those in the nested
        /// EventTrace; ChangeDiagnostic sets it at runtime.
        /// </summary>
        public static bool doDiagnostic = false;
        /// <summary>
        /// Concurrent map of live traces, so callers on different threads can start, time and end
        /// traces without an extra lock.
        /// </summary>
        private static ConcurrentDictionary<Guid, EventTrace> _eventTraces = new ConcurrentDictionary<Guid, EventTrace>();

        /// <summary>
        /// Registers a new trace under a fresh Guid; the caller must hand this id to Start, Stop
        /// and EndEventTrace.
        /// </summary>
        public static Guid GenerateEventTrace(string eventName)
        {
            var traceId = Guid.NewGuid();
            var eventTrace = new EventTrace(traceId, eventName);
            _eventTraces[traceId] = eventTrace;
            return traceId;
        }

        /// <summary>
        /// Accepts only what bool.TryParse accepts ("true" or "false" in any case, surrounding
        /// whitespace allowed); anything else, such as "1", leaves the flag unchanged and returns a
        /// failed result.
        /// </summary>
        public static CommandResult ChangeDiagnostic(string doDiagnostic)
        {
            var commandResult = new CommandResult();

            if (bool.TryParse(doDiagnostic, out bool diagnostic))
            {
                Diagnostic.doDiagnostic = diagnostic;
                commandResult.Success = true;
                return commandResult;
            }

            commandResult.Success = false;
            commandResult.Message = "Invalid diagnostic value";
            return commandResult;
        }

        /// <summary>
        /// An unknown or already-ended trace id is ignored silently. Exceptions are swallowed and
        /// only printed when doDiagnostic is on.
        /// </summary>
        public static void Start(Guid traceId, string functionName)
        {
            try
            {
                if (_eventTraces.TryGetValue(traceId, out var eventTrace))
                {
                    eventTrace.StartFunction(functionName);
                }
            }
            catch (Exception exception)
            {
                if (doDiagnostic)
                {
                    Console.WriteLine(exception);
                }
            }
        }

        public static void Stop(Guid traceId, string functionName)
        {
            try
            {
                if (_eventTraces.TryGetValue(traceId, out var eventTrace))
                {
                    eventTrace.StopFunction(functionName);
                }
            }
            catch (Exception exception)
            {
                if (doDiagnostic)
                {
                    Console.WriteLine(exception);
                }
            }
        }

        /// <summary>
        /// TryRemove takes the trace out before ending it, so later Start or Stop calls with the
        /// same id do nothing.
        /// </summary>
        public static void EndEventTrace(Guid traceId)
        {
            try
            {
                if (_eventTraces.TryRemove(traceId, out var eventTrace))
                {
                    eventTrace.EndEvent();
                }
            }
            catch (Exception exception)
            {
                if (doDiagnostic)
                {
                    Console.WriteLine(exception);
                }
            }
        }

        private class EventTrace
        {
            private readonly Guid _traceId;
            private readonly string _eventName;
            private readonly Stopwatch _eventStopwatch;
            private readonly ConcurrentDictionary<string, StopwatchLogger> _functionLoggers;
            private TimeSpan _totalFunctionTime;

            public EventTrace(Guid traceId, string eventName)
            {
                _traceId = traceId;
                _eventName = eventName;
                _eventStopwatch = Stopwatch.StartNew();
                _functionLoggers = new ConcurrentDictionary<string, StopwatchLogger>();
                _totalFunctionTime = TimeSpan.Zero;
            }

            /// <summary>
            /// If a function with the same name is already running, TryAdd fails and the new logger
            /// is discarded unstarted; the first timing keeps running.
            /// </summary>
            public void StartFunction(string functionName)
            {
                try
                {
                    var functionLogger = new StopwatchLogger(functionName);
                    if (_functionLoggers.TryAdd(functionName, functionLogger))
                    {
                        functionLogger.Start();
                    }
                }
                catch (Exception exception)
                {
                    if (Diagnostic.doDiagnostic)
                    {
                        Console.WriteLine(exception);
                    }
                }
            }

            public void StopFunction(string functionName)
            {
                try
                {
                    // Removing the logger lets the same function name be timed again later in the
                    // same event; a Stop without a matching Start does nothing.
                    if (_functionLoggers.TryRemove(functionName, out var functionLogger))
                    {
                        functionLogger.Stop();
                        _totalFunctionTime += functionLogger.Elapsed;
                    }
                }
                catch (Exception exception)
                {
                    if (Diagnostic.doDiagnostic)
                    {
                        Console.WriteLine(exception);
                    }
                }
            }

            /// <summary>
            /// Stops the event clock and, only when doDiagnostic is on, prints the event name and
            /// its total elapsed time.
            /// </summary>
            public void EndEvent()
            {
                _eventStopwatch.Stop();

                if (Diagnostic.doDiagnostic)
                {
                    Console.WriteLine($"Event '{_eventName}':");
                    Console.WriteLine($"Total time -> start: 00:00:00, ended: {_eventStopwatch.Elapsed}");
                }
            }
        }
    }
}
