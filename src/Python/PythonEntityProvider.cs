/*
 * Keeps an in-memory registry of Python functions keyed by "script.function" and fills it from
 * PythonExecutor's registration and removal events once Initialize has subscribed to them. Each
 * change to the registry rebuilds a JSON snapshot of the whole list, with a timestamp and a count.
 * Lookups return a new list or a single entry. RemovePythonFunction passes the work to
 * PythonExecutor by script name, so an entry leaves the registry only when the matching removal
 * event arrives. Shutdown unsubscribes from both events and empties the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Serilog;

namespace TalroTix.Python
{
    /// <summary>
    /// Manages Python functions as entities in Calrorel broker
    /// Similar to UNS entities but for Python functions
    /// </summary>
    public static class PythonEntityProvider
    {
        private const string PYTHON_FUNCTIONS_TOPIC = "$SYS/Calrorel/PythonFunctions";
        
        // Store registered Python functions
        private static readonly Dictionary<string, PythonFunctionInfo> _pythonFunctions = 
            new Dictionary<string, PythonFunctionInfo>();

        /// <summary>
        /// Initialize Python entity provider
        /// </summary>
        public static void Initialize()
        {
            // Returning before subscribing means that without Python the registry stays empty, so
            // the lookups below return an empty list or null.
            if (!PythonExecutor.IsPythonAvailable())
                return;

            // Subscribe to function registration events
            PythonExecutor.OnFunctionRegistered += OnPythonFunctionRegistered;
            PythonExecutor.OnFunctionRemoved += OnPythonFunctionRemoved;
            
            Log.Information("Python Entity Provider initialized");
        }

        /// <summary>
        /// Publish Python functions as entities
        /// </summary>
        public static void PublishPythonFunctions()
        {
            try
            {
                // ToList takes one snapshot of the values, so the serialized list and count always
                // describe the same set.
                var functions = _pythonFunctions.Values.ToList();
                var entityData = new
                {
                    timestamp = DateTime.UtcNow,
                    functions = functions,
                    count = functions.Count
                };

                // Default System.Text.Json options keep property names as written: lowercase for
                // the wrapper, PascalCase for each PythonFunctionInfo.
                var jsonData = JsonSerializer.Serialize(entityData);
                
                Log.Debug("Published {Count} Python functions to {Topic}", 
                    functions.Count, PYTHON_FUNCTIONS_TOPIC);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to publish Python functions");
            }
        }

        /// <summary>
        /// Handle Python function registration
        /// </summary>
        private static void OnPythonFunctionRegistered(string scriptName, string functionName, string code)
        {
            try
            {
                // For example, script "alarms" and function "check" give the id "alarms.check",
                // which is also the key GetPythonFunction expects.
                var functionId = $"{scriptName}.{functionName}";
                var functionInfo = new PythonFunctionInfo
                {
                    Id = functionId,
                    ScriptName = scriptName,
                    FunctionName = functionName,
                    Code = code,
                    RegisteredAt = DateTime.UtcNow,
                    Status = "active"
                };

                // The indexer replaces an entry that has the same id instead of throwing as Add
                // would, so re-registering a function updates its Code and RegisteredAt.
                _pythonFunctions[functionId] = functionInfo;
                
                // Publish updated function list
                PublishPythonFunctions();
                
                Log.Debug("Python function registered: {FunctionId}", functionId);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to register Python function entity");
            }
        }

        /// <summary>
        /// Handle Python function removal
        /// </summary>
        private static void OnPythonFunctionRemoved(string scriptName, string functionName)
        {
            try
            {
                var functionId = $"{scriptName}.{functionName}";
                // Remove returns false for an id that was never registered, and in that case
                // nothing is republished or logged.
                if (_pythonFunctions.Remove(functionId))
                {
                    // Publish updated function list
                    PublishPythonFunctions();
                    
                    Log.Debug("Python function removed: {FunctionId}", functionId);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to remove Python function entity");
            }
        }

        /// <summary>
        /// Get all registered Python functions
        /// </summary>
        public static List<PythonFunctionInfo> GetPythonFunctions()
        {
            return _pythonFunctions.Values.ToList();
        }

        /// <summary>
        /// Get Python function by ID
        /// </summary>
        public static PythonFunctionInfo GetPythonFunction(string functionId)
        {
            // On a miss TryGetValue leaves function at its default, so an unknown id yields null
            // rather than an exception.
            _pythonFunctions.TryGetValue(functionId, out var function);
            return function;
        }

        /// <summary>
        /// Remove a Python function
        /// </summary>
        public static void RemovePythonFunction(string functionId)
        {
            // An unknown id is ignored. A known one removes its whole script through the executor,
            // and the registry changes only if the executor then raises OnFunctionRemoved.
            if (_pythonFunctions.TryGetValue(functionId, out var function))
            {
                PythonExecutor.RemoveScript(function.ScriptName);
            }
        }

        /// <summary>
        /// Shutdown Python entity provider
        /// </summary>
        public static void Shutdown()
        {
            // The handlers are detached before clearing so that no event arriving afterwards can
            // refill the emptied registry.
            PythonExecutor.OnFunctionRegistered -= OnPythonFunctionRegistered;
            PythonExecutor.OnFunctionRemoved -= OnPythonFunctionRemoved;
            _pythonFunctions.Clear();
        }
    }

    /// <summary>
    /// Information about a registered Python function
    /// </summary>
    public class PythonFunctionInfo
    {
        public string Id { get; set; }
        public string ScriptName { get; set; }
        public string FunctionName { get; set; }
        public string Code { get; set; }
        public DateTime RegisteredAt { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Metadata starts as an empty dictionary so callers can add to it without a null check,
        /// and nothing in this class writes to it.
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
    }
}
