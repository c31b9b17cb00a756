/*
 * Keeps an in-memory catalogue of Python functions, keyed "script.function", that mirrors the
 * registration and removal events raised by PythonExecutor. Initialize attaches the two handlers
 * only when PythonExecutor reports Python as available. Each handler updates the dictionary and
 * then rebuilds a JSON snapshot of all entries through PublishPythonFunctions.
 * RemovePythonFunction asks PythonExecutor to remove the owning script instead of editing the
 * dictionary, so entries leave the catalogue only when OnFunctionRemoved fires or Shutdown clears
 * it.
 */
using System.Text.Json;
using Serilog;

namespace TalroTix.Python
{
    /// <summary>
    /// Provides Python function entities for the Calrorel MQTT Broker
    /// </summary>
    public static class PythonEntityProvider
    {
        /// <summary>
        /// Keys join script and function names with a dot, so names containing dots can coincide:
        /// "a.b" with "c" and "a" with "b.c" both give "a.b.c", and the later registration replaces
        /// the earlier one.
        /// </summary>
        private static readonly Dictionary<string, PythonFunctionInfo> _pythonFunctions = new();
        private const string PYTHON_FUNCTIONS_TOPIC = "$SYS/Calrorel/PythonFunctions";
        
        /// <summary>
        /// Initialize the Python Entity Provider
        /// </summary>
        public static void Initialize()
        {
            // Without Python the handlers are never attached, so the catalogue stays empty and the
            // getters return nothing.
            if (!PythonExecutor.IsPythonAvailable())
            {
                return;
            }

            // Each call attaches the handlers again, so calling Initialize twice makes every event
            // run twice until Shutdown detaches one pair.
            PythonExecutor.OnFunctionRegistered += OnPythonFunctionRegistered;
            PythonExecutor.OnFunctionRemoved += OnPythonFunctionRemoved;
            
            Log.Information("Python Entity Provider initialized");
        }
        
        /// <summary>
        /// Publish Python functions to MQTT topic
        /// </summary>
        public static void PublishPythonFunctions()
        {
            try
            {
                // Copies the values to a list once so the serialized list and its Count agree.
                var functions = _pythonFunctions.Values.ToList();
                
                var functionsData = new
                {
                    Timestamp = DateTime.UtcNow,
                    Functions = functions,
                    Count = functions.Count
                };
                
                // The payload holds a UTC timestamp, every PythonFunctionInfo including its full
                // Code, and the count.
                var json = JsonSerializer.Serialize(functionsData);
                
                Log.Debug("Published {Count} Python functions to {Topic}", 
                    functions.Count, PYTHON_FUNCTIONS_TOPIC);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the handlers that call this never fail
                // because of it.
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
                
                // Registering the same script and function again replaces the previous entry,
                // which refreshes Code and RegisteredAt.
                _pythonFunctions[functionId] = functionInfo;
                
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
                
                // The snapshot is rebuilt only when an entry was actually removed; unknown ids are
                // ignored without logging.
                if (_pythonFunctions.Remove(functionId))
                {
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
        /// Get all Python functions
        /// </summary>
        public static List<PythonFunctionInfo> GetPythonFunctions()
        {
            // Returns a new list, so later catalogue changes don't alter it, though the
            // PythonFunctionInfo objects in it are shared.
            return _pythonFunctions.Values.ToList();
        }
        
        /// <summary>
        /// Get specific Python function
        /// </summary>
        public static PythonFunctionInfo GetPythonFunction(string functionId)
        {
            // Null for an unknown id; a null functionId makes TryGetValue throw
            // ArgumentNullException.
            return _pythonFunctions.TryGetValue(functionId, out var function) ? function : null;
        }
        
        /// <summary>
        /// Remove a Python function and its associated script
        /// </summary>
        public static void RemovePythonFunction(string functionId)
        {
            if (_pythonFunctions.TryGetValue(functionId, out var functionInfo))
            {
                // Passes only the script name; the catalogue entry stays until PythonExecutor
                // raises OnFunctionRemoved.
                PythonExecutor.RemoveScript(functionInfo.ScriptName);
            }
        }
        
        /// <summary>
        /// Shutdown the Python Entity Provider
        /// </summary>
        public static void Shutdown()
        {
            PythonExecutor.OnFunctionRegistered -= OnPythonFunctionRegistered;
            PythonExecutor.OnFunctionRemoved -= OnPythonFunctionRemoved;
            // Handlers are detached first, so events raised after this point no longer touch the
            // cleared catalogue.
            _pythonFunctions.Clear();
        }
    }
    
    /// <summary>
    /// Python function information for entity representation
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
        /// OnPythonFunctionRegistered leaves this dictionary empty.
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; } = new();
    }
}
