/*
 * Gives LOT scripts their helper calls: time and epoch conversion, splitting CSV text into
 * per-cell publishes, loose equality by string form, calls out to Python, MCP tools, LLM and agent
 * routes, environment and secret access, and reads of a connector's live status. Each synchronous
 * route helper first calls CheckActionDeadline, then starts its async twin and blocks through
 * WaitWithinDeadline before reading the result. The async twins catch their own failures and
 * return a JSON object with success set to false, so scripts get text to parse instead of an
 * exception. Python calls go the other way: CallPythonCore wraps failures in an
 * InvalidOperationException whose message starts with "CALL PYTHON ", and CallPythonLenient turns
 * only that wrapped failure into null.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using MQTTnet.Protocol;
using TalroTix.Station;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Routes.AI;
using TalroTix.Routes.Base;
using TalroTix.Python;
using Newtonsoft.Json;

namespace TalroTix.LOT
{
    public partial class LOTGlobals
    {
        /// <summary>
        /// Dispatches on the boxed runtime type so every integral and floating type reaches a
        /// TryConvertEpochNumber overload. A ulong above long.MaxValue returns false at once
        /// because the cast to long would wrap to a negative number, and decimal is narrowed to
        /// double. Any other type, null included, returns false and leaves utc at default.
        /// </summary>
        private static bool TryConvertEpochValue(object? value, out DateTime utc)
        {
            // An out parameter must be assigned on every path, including the fallback arm that
            // does no conversion.
            utc = default;
            return value switch
            {
                int   i => TryConvertEpochNumber(i, out utc),
                long  l => TryConvertEpochNumber(l, out utc),
                short s => TryConvertEpochNumber(s, out utc),
                byte  b => TryConvertEpochNumber(b, out utc),
                sbyte v => TryConvertEpochNumber(v, out utc),
                uint  u => TryConvertEpochNumber(u, out utc),
                ulong ul => ul <= long.MaxValue && TryConvertEpochNumber((long)ul, out utc),
                ushort us => TryConvertEpochNumber(us, out utc),
                double d => TryConvertEpochNumber(d, out utc),
                float  f => TryConvertEpochNumber(f, out utc),
                decimal m => TryConvertEpochNumber((double)m, out utc),
                _ => false
            };
        }

        public double ConvertTimeStringToDouble(string timeString)
        {
            // Returns seconds since the Unix epoch, or 0 when the text cannot be parsed.
            if (string.IsNullOrWhiteSpace(timeString))
                return 0;
            // Three parsers are tried from strictest to loosest, and the first one that succeeds
            // wins.
            ReadOnlySpan<char> input = timeString.AsSpan();
            // Round-trip UTC, e.g. "2026-11-30T08:30:00.000Z"
            if (DateTime.TryParseExact(input, "yyyy-MM-ddTHH:mm:ss.fffZ",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var roundTrip))
                return (roundTrip - UnixEpoch).TotalSeconds;
            // Audit date format, read as UTC.
            if (DateTime.TryParseExact(input, "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var audit))
                return (audit - UnixEpoch).TotalSeconds;
            // Fallback for any other text the invariant culture accepts. A result of kind Local is
            // moved to UTC before subtracting, while Unspecified or Utc values are subtracted as
            // they stand.
            if (DateTime.TryParse(input, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var generic))
                return ((generic.Kind == DateTimeKind.Local ? generic.ToUniversalTime() : generic) - UnixEpoch).TotalSeconds;
            // Unparseable text yields the same 0 as empty text, so a caller cannot tell a failed
            // parse from the epoch itself.
            return 0;
        }

        /// <summary>
        /// The unit is chosen by exact, case-sensitive string match. For example, 1500 with
        /// "TIME_DOUBLE_MILISECONDS" gives UnixEpoch plus 1.5 seconds, and the same 1500 with
        /// "TIME_DOUBLE_SECONDS" gives UnixEpoch plus 25 minutes.
        /// </summary>
        public DateTime ConvertTimeDoubleToDateTime(double timeDouble, string timeType)
        {
            return timeType switch
            {
                "TIME_DOUBLE_SECONDS" => UnixEpoch.AddSeconds(timeDouble),
                "TIME_DOUBLE_MILISECONDS" => UnixEpoch.AddMilliseconds(timeDouble),
                _ => throw new InvalidOperationException($"Unsupported time type '{timeType}'.")
            };
        }

        /// <summary>
        /// Publishes every cell of the CSV as its own message and returns the input text unchanged.
        /// The topic is baseTopic with each "+" replaced by the zero-based data row number,
        /// followed by "/" and the column name. For example, baseTopic "plant/+/row" with header
        /// "temp" gives "plant/0/row/temp" for the first data row.
        /// </summary>
        public string ApplySplitCsv(string input, string sep, bool hasHeaders, string baseTopic, string clientId, bool isPublished)
        {
            // Empty or null input returns "" before a parser is built, so nothing is published.
            if (string.IsNullOrEmpty(input)) return "";

            using var reader = new StringReader(input);
            using var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(reader);

            // Lets a quoted field contain the delimiter without being split at it.
            parser.HasFieldsEnclosedInQuotes = true;
            parser.SetDelimiters(sep.ToString());

            // Stays null when hasHeaders is false or the input has no lines; every column is then
            // named by its index.
            string[]? headers = null;
            
            // Check if we have headers to read
            if (hasHeaders && !parser.EndOfData)
            {
                // Read first line as headers
                headers = parser.ReadFields();
            }

            // Counts data rows only; the header row, when consumed, does not advance it.
            int rowIndex = 0;

            while (!parser.EndOfData)
            {
                var fields = parser.ReadFields();

                for (int colIndex = 0; colIndex < fields.Length; colIndex++)
                {
                    var value = fields[colIndex];

                    // If headers are present, the column name comes from the header, otherwise it is the index
                    string columnName;
                    // Rows wider than the header row fall back to the numeric index for the extra
                    // columns, so with headers "a,b" the third cell is published under ".../2".
                    if (headers != null && colIndex < headers.Length)
                    {
                        columnName = headers[colIndex];
                    }
                    else
                    {
                        columnName = colIndex.ToString();
                    }

                    // Build topic
                    var topicBuilder = new System.Text.StringBuilder(baseTopic);
                    // Replaces every "+" in the base topic, not just the first one.
                    topicBuilder.Replace("+", rowIndex.ToString());
                    topicBuilder.Append('/').Append(columnName);

                    string topic = topicBuilder.ToString();

                    // Called once per cell with clientId and isPublished passed through unchanged.
                    PublishAsync(topic, value, clientId, false, 0, isPublished);
                }

                rowIndex++;
            }
             return input ?? "";
        }

        /// <summary>
        /// Checks run in a fixed order: null cases, same reference, then two strings compared
        /// ordinally. Next comes a direct comparison for a matching bool, int or double pair, and
        /// last a comparison of invariant string forms.
        /// </summary>
        public bool CompareAsString(object value1, object value2)
        {
            if (value1 == null && value2 == null)
                return true;

            if (value1 == null || value2 == null)
                return false;

            // If they're the same reference, no need to convert
            if (ReferenceEquals(value1, value2))
                return true;

            // Fast path: if both are already strings, compare directly
            if (value1 is string str1 && value2 is string str2)
                return str1.Equals(str2, StringComparison.Ordinal);

            // Only convert to string if types are different or not strings
            // If both are the same non-string type, we might not need string conversion at all
            if (value1.GetType() == value2.GetType())
            {
                // For same types, we can often do direct comparison if they override Equals
                if (value1 is bool b1 && value2 is bool b2)
                    return b1 == b2;
                // Only these three same-type pairs skip string conversion. Any other pair of equal
                // types, such as two longs, falls through to the string path.
                if (value1 is int i1 && value2 is int i2)
                    return i1 == i2;
                // Because this uses ==, two NaN doubles compare as unequal here, even though their
                // string forms would match.
                if (value1 is double d1 && value2 is double d2)
                    return d1 == d2;
            }

            // Manual string conversion with invariant culture
            var leftString = ConvertToStringForComparison(value1);
            // Mixed types meet here. An int 5 and a long 5 both become "5" and match, and bool
            // true becomes "true", so it matches the string "true" but not "True".
            var rightString = ConvertToStringForComparison(value2);

            // Ordinal, so case and culture never make two different texts equal.
            return leftString.Equals(rightString, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds a comma-separated text describing the caller: the current topic and triggered
        /// topic, the first model whose BaseTopic prefixes Topic, and every model with a store
        /// clause naming this route.
        /// </summary>
        private string? GetCallingModelInfo(string routeName)
        {
            try
            {
                var potentialContexts = new List<string>();
                
                // Every element is optional, and the list order fixes the order of the parts in
                // the output.
                if (!string.IsNullOrWhiteSpace(Topic))
                    potentialContexts.Add($"Topic: {Topic}");
                    
                if (!string.IsNullOrWhiteSpace(TriggeredTopic))
                    potentialContexts.Add($"TriggeredTopic: {TriggeredTopic}");

                // Try to determine which model is calling by checking if this route is referenced in any store clauses
                if (!string.IsNullOrWhiteSpace(Topic))
                {
                    // First check if current topic belongs to a model's BaseTopic
                    var modelForTopic = ModelHandler.FindModel(m => 
                        !string.IsNullOrWhiteSpace(m.BaseTopic) && 
                        Topic.StartsWith(m.BaseTopic, StringComparison.OrdinalIgnoreCase));
                    
                    // FindModel returns a single model, so at most one "Model:" entry is added
                    // even if several base topics match.
                    if (modelForTopic != null)
                    {
                        potentialContexts.Add($"Model: {modelForTopic.Name}");
                    }
                }

                // Also check if this route is used by any model (to identify external calls)
                var modelsUsingRoute = ModelHandler.SnapshotModels()
                    .Where(m => m.StoreClauses.Any(sc => 
                        !string.IsNullOrWhiteSpace(sc.ConnectionName) && 
                        sc.ConnectionName.Equals(routeName, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                // Route names are matched without regard to case against each store clause's
                // ConnectionName.
                if (modelsUsingRoute.Any())
                {
                    var modelNames = string.Join(", ", modelsUsingRoute.Select(m => m.Name));
                    potentialContexts.Add($"Models using route: {modelNames}");
                }

                // With no context found, falls back to at most the first 50 characters of Script.
                // A null Script yields "Script: ...".
                return potentialContexts.Any() ? string.Join(", ", potentialContexts) : $"Script: {Script?.Substring(0, Math.Min(50, Script?.Length ?? 0))}...";
            }
            catch (Exception)
            {
                // If we can't determine the model info, return the current context
                return $"Context: {Topic ?? "Unknown"}";
            }
        }

        /// <summary>
        /// Produces the text that CompareAsString compares. The numeric formats G17, G9 and G29 and
        /// the round-trip "O" date format keep full precision, so close but unequal values stay
        /// distinct. For example, double 0.1 becomes "0.10000000000000001" and does not match the
        /// string "0.1".
        /// </summary>
        private string ConvertToStringForComparison(object value)
        {
            if (value == null)
                return string.Empty;

            // Handle common types efficiently
            return value switch
            {
                string s => s,
                bool b => b.ToString().ToLowerInvariant(), // ALWAYS use lowercase "true"/"false"
                int i => i.ToString(),
                double d => d.ToString("G17", System.Globalization.CultureInfo.InvariantCulture),
                float f => f.ToString("G9", System.Globalization.CultureInfo.InvariantCulture),
                long l => l.ToString(),
                decimal dec => dec.ToString("G29", System.Globalization.CultureInfo.InvariantCulture),
                DateTime dt => dt.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty
            };
        }

        /// <summary>
        /// Logs the message at Information level with outcome Success under the source label "LOT
        /// Script".
        /// </summary>
        public void LogInfo(string message)
        {
            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "LOT Script", message);
        }

        // LOT's CALL PYTHON is lenient: a script failure is logged and yields nil so an
        // unreachable Python sidecar cannot halt a model. That leniency is the caller's
        // contract instead of the mechanism's, so the in-script helper CallPython keeps
        // it while verification code calls CallPythonOrThrow to learn the real cause. A
        // nil return still means success and may also be a legitimate script result.
        public object CallPython(string scriptName, string functionName, params object[] args)
        {
            // Checked before the call starts, so an expired deadline stops the action before any
            // Python work begins.
            CheckActionDeadline();
            // The call is passed as a delegate, so both the lenient and the throwing paths share
            // CallPythonCore's unwrapping and logging.
            return CallPythonLenient(scriptName, functionName,
                () => PythonExecutor.CallFunction(scriptName, functionName, args));
        }

        public object CallPythonOrThrow(string scriptName, string functionName, params object[] args)
        {
            // Same deadline check as CallPython; only the failure behaviour differs.
            CheckActionDeadline();
            return CallPythonCore(scriptName, functionName,
                () => PythonExecutor.CallFunction(scriptName, functionName, args));
        }

        /// <summary>
        /// Catches only the exception that CallPythonCore builds, recognised by its "CALL PYTHON "
        /// message prefix. Genuine cancellations and LotActionTimeoutException are rethrown by
        /// CallPythonCore with a different type, so they still pass through here.
        /// </summary>
        internal static object CallPythonLenient(string scriptName, string functionName, Func<object> call)
        {
            try
            {
                return CallPythonCore(scriptName, functionName, call);
            }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith("CALL PYTHON ", StringComparison.Ordinal))
            {
                // The failure has already been logged by CallPythonCore before this null is
                // returned.
                return null;
            }
        }

        /// <summary>
        /// Runs the call and sorts any failure into one of two outcomes: rethrown as it is, or
        /// logged and wrapped.
        /// </summary>
        internal static object CallPythonCore(string scriptName, string functionName, Func<object> call)
        {
            try
            {
                // Whatever the delegate returns, null included, is passed back untouched.
                return call();
            }
            catch (Exception ex)
            {
                // Task-based calls surface failures wrapped in AggregateException. Unwrapping to
                // the first inner exception lets the cancellation check and the logged message see
                // the real cause.
                var failure = ex is AggregateException aggregate
                    ? aggregate.InnerException ?? ex
                    : ex;
                // Only a genuine cancellation or the action deadline propagates; any other
                // failure, a Python script's own timeout included, is wrapped like any other
                if (LotCancellation.IsGenuineCancellation(failure) || failure is LotActionTimeoutException)
                {
                    // ExceptionDispatchInfo rethrows the original exception with its original
                    // stack trace instead of starting a new one.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                }
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, "Python Call", $"Python call failed: {scriptName}.{functionName}", failure.Message);
                // The "CALL PYTHON " prefix here is the marker that CallPythonLenient tests for,
                // so the two strings must stay in step.
                throw new InvalidOperationException($"CALL PYTHON {scriptName}.{functionName} failed: {failure.Message}", failure);
            }
        }

        public string? PythonResultAsJson(object? value)
        {
            return FormatPythonResultAsJson(value);
        }

        /// <summary>
        /// Converts a Python result into text. Null values and JSON null or undefined return null;
        /// a JsonElement returns its raw JSON; a string returns as it is, without added quotes; a
        /// byte array returns Base64; anything else is serialized with Newtonsoft.Json.
        /// </summary>
        public static string? FormatPythonResultAsJson(object? value)
        {
            if (value == null)
                return null;

            if (value is JsonElement element)
            {
                return element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                    ? null
                    : element.GetRawText();
            }

            // A string such as abc comes back as abc, not as the JSON literal "abc", so the output
            // is not always valid JSON.
            if (value is string text)
                return text;

            if (value is byte[] bytes)
                return Convert.ToBase64String(bytes);

            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Integer style only, so "12.5" or "1,000" give 0, the same as invalid or null input.
        /// </summary>
        public static int SafeParseInt(string value)
        {
            return int.TryParse(value, NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int result) ? result : 0;
        }

        /// <summary>
        /// NumberStyles.Float accepts exponents like "1e3" but not thousands separators, so "1,000"
        /// returns 0.
        /// </summary>
        public static double SafeParseDouble(string value)
        {
            return double.TryParse(value, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double result) ? result : 0;
        }

        /// <summary>
        /// Only text that bool.TryParse reads as true gives true; it accepts "true" in any case
        /// with surrounding whitespace. Invalid text and null both give false.
        /// </summary>
        public static bool SafeParseBool(string value)
        {
            return bool.TryParse(value, out bool result) && result;
        }

        // Helper methods for LOT MCP route communication
        public async Task<string> CallMcpToolAsync(string routeName, string toolName, Dictionary<string, object>? arguments = null)
        {
            try
            {
                // The route must exist among storable routes and be an McpClientRoute; otherwise
                // the not-found JSON below is returned.
                if (RouteHandler.TryGetStorableRoute(routeName, out var route) && route is McpClientRoute mcpRoute)
                {
                    // Authorization is checked against the current user, action and tool before
                    // any argument handling, and a denial is logged and returned as JSON instead
                    // of thrown.
                    if (!McpToolAuthorization.LotMayCall(User, ActionName, routeName, toolName, out var denial))
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "LOTGlobals", "CallMcpToolAsync",
                            denial ?? "Permission denied");
                        return JsonConvert.SerializeObject(new
                        {
                            success = false,
                            error = denial,
                            tool = toolName,
                            route = routeName,
                            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                        });
                    }

                    // A null arguments dictionary becomes an empty one, so the tool is always
                    // called with a dictionary.
                    var args = arguments ?? new Dictionary<string, object>();
                    
                    // Convert Dictionary<string, object> to Dictionary<string, object?> for ExecuteToolAsync
                    var nullableArgs = new Dictionary<string, object?>();
                    // Copies entries into a dictionary whose value type allows null, as
                    // ExecuteToolAsync expects.
                    foreach (var kvp in args)
                    {
                        nullableArgs[kvp.Key] = kvp.Value;
                    }
                    
                    return await mcpRoute.ExecuteToolAsync(toolName, nullableArgs);
                }
                else
                {
                    // Unlike the denial and exception results, this error object has no route
                    // field.
                    var errorResult = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = $"MCP route '{routeName}' not found or not an MCP route",
                        tool = toolName,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    });
                    
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LOTGlobals", "CallMcpToolAsync",
                        $"MCP route '{routeName}' not found");
                    
                    return errorResult;
                }
            }
            catch (Exception ex)
            {
                // Any exception from lookup, authorization or execution ends here and is returned
                // as JSON with its message instead of being thrown.
                var errorResult = JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = ex.Message,
                    tool = toolName,
                    route = routeName,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
                
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LOTGlobals", "CallMcpToolAsync",
                    $"Error calling MCP tool '{toolName}' on route '{routeName}': {ex.Message}");
                
                return errorResult;
            }
        }

        // Core synchronous MCP helper - string result for script-friendly JSON parsing
        public string CallMcpTool(string routeName, string toolName, Dictionary<string, object>? arguments = null)
        {
            // Fails fast on an expired deadline before the async call is even started.
            CheckActionDeadline();
            var task = CallMcpToolAsync(routeName, toolName, arguments);
            // The label names the route and tool for WaitWithinDeadline.
            WaitWithinDeadline(task, $"CALL MCP '{routeName}' tool '{toolName}'");
            // CallMcpToolAsync turns its own failures into JSON, so Result normally yields a
            // string here rather than throwing.
            return task.Result;
        }

        // LLM-related helper methods
        public async Task<string> CallLlmAsync(string routeName, string method, Dictionary<string, object>? arguments = null)
        {
            try
            {
                // Only a storable route that is an LlmRoute is used; anything else gets the
                // not-found JSON.
                if (RouteHandler.TryGetStorableRoute(routeName, out var route) && route is LlmRoute llmRoute)
                {
                    var args = arguments ?? new Dictionary<string, object>();
                    
                    // The method name is matched without regard to case, so "Generate" and "CHAT"
                    // are accepted.
                    switch (method.ToLower())
                    {
                        case "generate":
                            // A missing prompt, or one whose value is null, becomes an empty
                            // string; session_id defaults to "default" the same way.
                            var prompt = args.GetValueOrDefault("prompt", "")?.ToString() ?? "";
                            var systemPrompt = args.GetValueOrDefault("system_prompt")?.ToString();
                            var sessionId = args.GetValueOrDefault("session_id", "default")?.ToString() ?? "default";
                            
                            // LOT LLM calls are stateless unless session history is explicitly
                            // enabled. A sequence of independent LLM ACTIONs must not each receive
                            // the prior action as context, regardless of their session identifier.
                            return await llmRoute.GenerateAsync(prompt, systemPrompt, sessionId, false, RunCancellationToken);
                            
                        case "chat":
                            var chatPrompt = args.GetValueOrDefault("prompt", "")?.ToString() ?? "";
                            // History is used only when use_history's string form is "true" in any
                            // case. A missing key, "yes" or a bool false all give false.
                            var useHistory = args.GetValueOrDefault("use_history", "false")?.ToString()?.ToLower() == "true";
                            var chatSystemPrompt = args.GetValueOrDefault("system_prompt")?.ToString();
                            var chatSessionId = args.GetValueOrDefault("session_id", "default")?.ToString() ?? "default";
                            
                            return await llmRoute.GenerateAsync(chatPrompt, chatSystemPrompt, chatSessionId, useHistory, RunCancellationToken);
                            
                        case "clear_history":
                            var clearSessionId = args.GetValueOrDefault("session_id", "default")?.ToString() ?? "default";
                            // Clears the history for one session id only; other sessions are
                            // untouched.
                            llmRoute.ClearHistory(clearSessionId);
                            
                            return JsonConvert.SerializeObject(new
                            {
                                success = true,
                                route = routeName,
                                session_id = clearSessionId,
                                result = "conversation_history_cleared",
                                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                            });
                            
                        default:
                            // Thrown inside the try, so the outer catch turns it into an error
                            // JSON that names the method.
                            throw new Exception($"Unknown LLM method '{method}'. Supported: generate, chat, clear_history");
                    }
                }
                else
                {
                    // Returned to the script rather than thrown, and logged at Error level.
                    var errorResult = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = $"LLM route '{routeName}' not found or not an LLM route",
                        method = method,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    });
                    
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LOTGlobals", "CallLlmAsync",
                        $"LLM route '{routeName}' not found");
                    
                    return errorResult;
                }
            }
            catch (Exception ex)
            {
                // Also covers exceptions thrown by GenerateAsync and ClearHistory, which reach the
                // script as JSON with success set to false.
                var errorResult = JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = ex.Message,
                    method = method,
                    route = routeName,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
                
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LOTGlobals", "CallLlmAsync",
                    $"Error calling LLM method '{method}' on route '{routeName}': {ex.Message}");
                
                return errorResult;
            }
        }

        // Core synchronous LLM helper - string result for script-friendly JSON parsing
        public string CallLlm(string routeName, string method, Dictionary<string, object>? arguments = null)
        {
            CheckActionDeadline();
            var task = CallLlmAsync(routeName, method, arguments);
            WaitWithinDeadline(task, $"CALL LLM '{routeName}'");
            return task.Result;
        }

        // Agent helper - string result for script-friendly JSON parsing
        public async Task<string> CallAgentAsync(string routeName, string method, Dictionary<string, object>? arguments = null)
        {
            try
            {
                // The action name and the run's cancellation token are passed along with the
                // route, method and arguments.
                return await AgentCalls.CallAsync(routeName, method, arguments, ActionName, RunCancellationToken);
            }
            catch (Exception ex)
            {
                // Same error shape as CallLlmAsync, so scripts can parse agent and LLM failures
                // alike.
                var errorResult = JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = ex.Message,
                    method = method,
                    route = routeName,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LOTGlobals", "CallAgentAsync",
                    $"Error calling AGENT method '{method}' on route '{routeName}': {ex.Message}");
                return errorResult;
            }
        }

        public string CallAgent(string routeName, string method, Dictionary<string, object>? arguments = null)
        {
            // Same synchronous pattern as CallMcpTool and CallLlm: deadline check, start the async
            // call, bounded wait, then Result.
            CheckActionDeadline();
            var task = CallAgentAsync(routeName, method, arguments);
            WaitWithinDeadline(task, $"CALL AGENT '{routeName}'");
            return task.Result;
        }

        /// <summary>
        /// This and the next five methods pass straight through to EnvManager, with no trimming or
        /// validation of their own.
        /// </summary>
        public string GetEnv(string name)
        {
            return EnvManager.GetEnv(name);
        }

        public void SetEnv(string name, string value)
        {
            EnvManager.SetEnv(name, value);
        }

        public void DeleteEnv(string name)
        {
            EnvManager.DeleteEnv(name);
        }

        public string? GetSecret(string name)
        {
            return EnvManager.GetSecret(name);
        }

        public void SetSecret(string name, string value)
        {
            EnvManager.SetSecret(name, value);
        }

        public void DeleteSecret(string name)
        {
            EnvManager.DeleteSecret(name);
        }

        /// <summary>
        /// Reads from secrets or plain environment variables depending on isSecret. With raise
        /// false, conversion is lenient and never fails on null here. With raise true, null and
        /// malformed values become exceptions.
        /// </summary>
        public object GetEnvAsType(string name, ExpressionVarHolder.KeywordType type, bool isSecret, bool raise = false)
        {
            string value = isSecret ? EnvManager.GetSecret(name) : EnvManager.GetEnv(name);

            // In lenient mode every type other than INT, DOUBLE and BOOL, TIME_STRING included,
            // returns the trimmed string, or an empty string for null.
            if (!raise)
            {
                return type switch
                {
                    ExpressionVarHolder.KeywordType.INT => LenientCastToInt(value),
                    ExpressionVarHolder.KeywordType.DOUBLE => LenientCastToDouble(value),
                    ExpressionVarHolder.KeywordType.BOOL => LenientCastToBool(value),
                    _ => value?.Trim() ?? string.Empty
                };
            }

            // In strict mode a missing value is still allowed for the string types and comes back
            // as an empty string; every other type throws.
            if (value == null)
            {
                return type switch
                {
                    ExpressionVarHolder.KeywordType.STRING => string.Empty,
                    ExpressionVarHolder.KeywordType.TIME_STRING => string.Empty,
                    ExpressionVarHolder.KeywordType.INT => throw new InvalidOperationException("NULL cannot be converted AS INT"),
                    ExpressionVarHolder.KeywordType.DOUBLE => throw new InvalidOperationException("NULL cannot be converted AS DOUBLE"),
                    ExpressionVarHolder.KeywordType.BOOL => throw new InvalidOperationException("NULL cannot be converted AS BOOL"),
                    _ => throw new InvalidOperationException($"NULL cannot be converted AS {type}")
                };
            }

            // Values are trimmed before strict conversion, so " 42 " converts as INT 42.
            return type switch
            {
                ExpressionVarHolder.KeywordType.INT => ConvertToIntOrThrow(value.Trim()),
                ExpressionVarHolder.KeywordType.DOUBLE => ConvertToDoubleOrThrow(value.Trim()),
                ExpressionVarHolder.KeywordType.BOOL => ConvertToBoolOrThrow(value.Trim()),
                _ => value.Trim()
            };
        }

        // Blank means null or empty — no conversion, so numeric forms ("0.0", "1e3") are not blank.
        public bool IsBlank(object value)
        {
            // A whitespace string such as " " has Length 1 and is therefore not blank.
            return value == null || (value is string s && s.Length == 0);
        }

        // Reads one in-memory status value of a monitored route. Field names are canonical
        // uppercase (COMPLEX VARIABLE syntax) and resolve against RouteStatus directly —
        // nothing goes back through a script, so the read cannot recurse and is as current
        // as the last status refresh.
        public object GetConnectorStatusField(string connectorName, string field)
        {
            // Name checks come first, so an empty name or field fails before any route lookup.
            if (string.IsNullOrWhiteSpace(connectorName))
            {
                throw new InvalidOperationException("Connector status read requires a connector name.");
            }
            if (string.IsNullOrWhiteSpace(field))
            {
                throw new InvalidOperationException("Connector status read requires a status field.");
            }

            // The connector must be present in MonitoredRoutes and have a Status. When it is
            // missing, a disabled route gets the more specific disabled error before the generic
            // unknown-connector error.
            if (!RouteHandler.MonitoredRoutes.TryGetValue(connectorName, out var monitored) || monitored?.Status == null)
            {
                ThrowIfConnectorDisabled(connectorName);
                throw new InvalidOperationException($"Unknown connector '{connectorName}' for status field .{field.ToUpperInvariant()}.");
            }

            // A route on standby has a status object here, but it is refused as unreadable on this
            // node.
            if (RouteHandler.IsStandby(connectorName))
            {
                throw new InvalidOperationException($"Connector '{connectorName}' runs on another cluster node; status field .{field.ToUpperInvariant()} is not readable here.");
            }

            var status = monitored.Status;
            // Matching is case-insensitive because the field is upper-cased first, so ".connected"
            // and ".CONNECTED" are the same.
            switch (field.ToUpperInvariant())
            {
                case "CONNECTED":
                    // Returns a bool, true only in the Connected state, whereas CONNECTION returns
                    // the state's name as text.
                    return status.ConnectionState == RouteConnectionState.Connected;
                case "CONNECTION":
                    return status.ConnectionState.ToString();
                case "HEALTH":
                    return status.Health.ToString();
                case "TYPE":
                    // Looked up by exact, case-sensitive name, and an empty string is returned
                    // when no route matches.
                    return RouteHandler.FindRoute(r => r.Name == connectorName)?.Type ?? string.Empty;
                case "ERRORS_TOTAL":
                    return status.TotalErrors;
                case "ERRORS_CONSECUTIVE":
                    // Cast to long so scripts receive a long for this counter.
                    return (long)status.ConsecutiveFailures;
                case "ERRORS_RATE":
                    return status.ErrorRate;
                case "MESSAGES_TOTAL":
                    return status.TotalMessagesProcessed;
                case "MESSAGES_SUCCEEDED":
                    return status.TotalMessagesSucceeded;
                case "MESSAGES_FAILED":
                    return status.TotalMessagesFailed;
                case "LAST_ACTIVITY":
                    // Each LAST_* and CONNECTED_SINCE field returns null when the timestamp has
                    // never been set.
                    return FormatStatusTimestamp(status.LastActivityUtc);
                case "LAST_SUCCESS_AT":
                    return FormatStatusTimestamp(status.LastSuccessUtc);
                case "LAST_ERROR_AT":
                    return FormatStatusTimestamp(status.LastErrorUtc);
                case "LAST_ERROR":
                // LAST_ERROR is an alias sharing this branch.
                case "LAST_ERROR_MESSAGE":
                    return status.LastErrorMessage;
                case "UPTIME":
                    return RouteStatus.FormatUptime(status.Uptime);
                case "CONNECTED_SINCE":
                    return FormatStatusTimestamp(status.ConnectedSinceUtc);
                case "WARNING":
                    // Returns null when there is no operational issue, even if a message text
                    // exists.
                    return status.HasOperationalIssue ? status.OperationalMessage : (object?)null;
                case "TIMESTAMP":
                    // Gives the time of the read, not a time stored in the status.
                    return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                default:
                    throw new InvalidOperationException($"Unsupported connector status field '.{field.ToUpperInvariant()}'.");
            }
        }

        internal static void ThrowIfConnectorDisabled(string connectorName)
        {
            RouteProvider? route;
            try
            {
                // The name is matched without regard to case. Returning without throwing means the
                // route is absent or not disabled, and the caller then reports it as unknown.
                route = RouteHandler.FindRoute(r => r?.Name != null
                    && string.Equals(r.Name, connectorName, StringComparison.OrdinalIgnoreCase));
            }
            catch (InvalidOperationException)
            {
                return; // ambiguous route names — fall through to the unknown-connector error
            }

            if (route is { Disabled: true })
            {
                // The route's own Name is used in the message, so its stored casing appears even
                // when the caller typed a different case.
                throw new InvalidOperationException($"Connector '{route.Name}' is disabled");
            }
        }

        private static object? FormatStatusTimestamp(DateTime? utc)
        {
            // Written with a literal "Z" and no conversion, so the value is taken as already being
            // UTC.
            return utc.HasValue ? utc.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") : null;
        }
    }
}
