using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static TalroTix.LOT.ModelProvider;

namespace TalroTix.Routes.DB;

public class FileStorageClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute
{
    private readonly FileStorageConfig _config;
    /// <summary>
    /// The schema is recorded from the first stored record of each table and never updated. The
    /// dictionary is concurrent, since events for one route store at the same time.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, Type>> _schemaCache = new();
    private bool _isRunning;

    public string Name { get; private set; } // Name of the file storage client
    public RouteStatus Status { get; } = new(20); // Status of the file storage client

    // Event-based operations
    private readonly Dictionary<string, DatabaseEvent> _events = new();
    private readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new();
    /// <summary>
    /// The locks are static and keyed by the resolved path, so every client instance that writes
    /// the same file shares one lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new();

    public FileStorageClient(FileStorageConfig config, string name)
    {
        _config = config;
        Name = name;

        if (!Directory.Exists(_config.StorageDirectory)) // Create storage directory if it doesn't exist
        {
            Directory.CreateDirectory(_config.StorageDirectory); // Create the directory if it doesn't exist
        }
        
        Status.RecordConnected(); // Connected status for FileStorage
    }
    
    /// Resolves the data file path for a table under the contained storage directory.
    private string ResolveDataFilePath(string tableName)
    {
        // The pattern's {0} takes the table name. The contained combine keeps the result under the
        // storage directory.
        var fileName = string.Format(_config.FileNamePattern, tableName);
        return BrokerStorage.CombineContained(_config.StorageDirectory, fileName);
    }

    /// Store data
    public void Store(string tableName, string data, Dictionary<string, ModelField>? fields = null)
    {
        // This blocks the calling thread until the asynchronous store finishes. Errors surface
        // wrapped in an AggregateException.
        StoreAsync(tableName, data, fields).Wait();
    }

    /// Store data async
    public async Task StoreAsync(string tableName, string payload, Dictionary<string, ModelField>? fields = null)
    {
        await StoreData(tableName, payload, fields);
    }

    /// Store data based on the type of payload
    public async Task StoreData(string tableName, string data, Dictionary<string, ModelField>? fields = null)
    {
        try
        {
            // Resolve the target file path
            var filePath = ResolveDataFilePath(tableName);

            // Convert the data to a JSON object
            var dataJson = JsonConvert.DeserializeObject<JObject>(data);

            // Cache schema for future reference
            if (!_schemaCache.ContainsKey(tableName))
            {
                _schemaCache[tableName] = ExtractSchema(dataJson);
            }

            // Write the data to the file
            if (_config.Format == FileStorageFormat.CSV)
            {
                await WriteDataToCsv(filePath, dataJson, fields);
            }
            else // Write the data to the file in JSON format
            {
                await WriteDataToJson(filePath, dataJson, fields);
            }

            Status.RecordSuccess(); // Update connection status
        }

        // Handle exceptions
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FileStorage", 
                $"Failed to store data: {ex.Message}", $"Table: {tableName}"); // Log the error
            Status.RecordError(ex); // Update connection status
            // The exception is rethrown after logging and recording, so the caller sees the
            // failure too.
            throw;
        }
    }

    /// Query data
    public async Task<JArray> QueryData(string tableName, string query)
    {
        try
        {
            var filePath = ResolveDataFilePath(tableName); // Resolve the target file path
            if (!File.Exists(filePath)) // Check if the file exists
            {
                return new JArray(); // Return an empty array if the file doesn't exist
            }

            // Read the file content
            if (_config.Format == FileStorageFormat.CSV)
            {
                return await QueryCsvData(filePath, query, tableName); // Query data from the CSV file
            }
            
            // Read the file content in JSON format
            return await QueryJsonData(filePath, query); // Query data from the JSON file
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FileStorage", 
                $"Failed to query data: {ex.Message}", $"Table: {tableName}, Query: {query}"); // Log the error
            throw;
        }
    }

    /// Query JSON data
    public async Task<JArray> QueryJsonAdvanced(string tableName, string queryJson)
    {
        try
        {
            var filePath = ResolveDataFilePath(tableName); // Resolve the target file path
            if (!File.Exists(filePath)) // Check if the file exists
            {
                return new JArray(); // Return an empty array if the file doesn't exist
            }

            // Read the file content
            if (_config.Format != FileStorageFormat.JSON)
            {
                throw new InvalidOperationException("Advanced JSON querying is only supported for JSON format files");
            }

            return await QueryJsonAdvancedInternal(filePath, queryJson); // Query data from the JSON file
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FileStorage", 
                $"Failed to execute advanced JSON query: {ex.Message}", $"Table: {tableName}, Query: {queryJson}"); // Log the error
            throw;
        }
    }

    /// Write data to CSV file
    private async Task WriteDataToCsv(string filePath, JObject data, Dictionary<string, ModelField>? fields)
    {
        var csv = new StringBuilder();  // Initialize a StringBuilder for CSV data

        // Flatten the model fields if a model is given
        var flattenedFields = fields != null && fields.Any() ? this.FlattenModelFields(fields) : null;

        // Flatten the JSON object to handle nested structures
        var flattenedData = this.FlattenJObject(data); // Flatten the JSON object

        // Check for timestamp in both model fields and include it in the CSV output
        var hasTimestampField = fields != null && fields.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase));
        
        // If no timestamp is provided, add the current time as the timestamp
        if (_config.IncludeTimestamp && !hasTimestampField && !flattenedData.ContainsKey("timestamp")) // Add the timestamp to the data
        {
            flattenedData["timestamp"] = DateTime.UtcNow.ToString(_config.DateFormat); // Add the timestamp to the data
        }

        // Lock the file and write the data
        var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1)); // Get the file lock
        await semaphore.WaitAsync(); // Wait for the lock
        try
        {
            List<string> headers;

            // Reuse the header row of an existing file so the row lines up with its columns
            if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
            {
                using (var reader = new StreamReader(filePath))
                {
                    var headerLine = await reader.ReadLineAsync(); // Read the existing header row
                    headers = ParseCsvLine(headerLine ?? string.Empty);
                }
            }
            else
            {
                // Write headers from model fields, or from data keys if no model is given
                headers = flattenedFields?.Keys.ToList() ?? flattenedData.Keys.ToList();
                if (flattenedData.ContainsKey("timestamp") && !headers.Contains("timestamp"))
                {
                    headers.Add("timestamp");
                }
                csv.AppendLine(string.Join(_config.CsvDelimiter, headers)); // Write the headers to the CSV file
            }

            // Write data row in header order using flattened data
            var values = headers.Select(header => 
            {
                if (flattenedData.TryGetValue(header, out var value))
                {
                    // Each cell is the value's compact JSON text. Strings therefore keep their
                    // JSON quotes and escapes, which ParseCsvLine decodes again.
                    return FormatValueForCsv(JToken.FromObject(value));
                }
                return "";
            });
            
            csv.AppendLine(string.Join(_config.CsvDelimiter, values)); // Write the data row to the CSV file

            await File.AppendAllTextAsync(filePath, csv.ToString()); // Write the data to the file
        }
        finally
        {
            semaphore.Release(); // Release the lock
        }
    }
    
    /// Write data to JSON file
    private async Task WriteDataToJson(string filePath, JObject data, Dictionary<string, ModelField>? fields)
    {
        JObject objectToStore;
        
        // Filter data by fields if provided
        if (fields != null && fields.Any())
        {
            var flattenedFields = this.FlattenModelFields(fields);
            var flattenedData = this.FlattenJObject(data);
            
            // Include only fields that exist in both the model and data
            objectToStore = new JObject();
            foreach (var field in flattenedFields)
            {
                if (flattenedData.TryGetValue(field.Key, out var value))
                {
                    // Only fields found in both the flattened model and the flattened data are
                    // kept. The stored object therefore has dotted flat keys like "a.b", not
                    // nested objects.
                    objectToStore[field.Key] = JToken.FromObject(value);
                }
            }
        }
        else
        {
            // Use the entire data object
            objectToStore = data;
        }
        
        // Check if timestamp should be added and isn't already defined in fields
        var hasTimestampField = fields != null && fields.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase));
        if (_config.IncludeTimestamp && !hasTimestampField && !objectToStore.ContainsKey("timestamp")) // Add the timestamp to the data
        {
            objectToStore["timestamp"] = DateTime.UtcNow.ToString(_config.DateFormat); // Add the timestamp to the data
        }
        
        // Lock the file and write the data
        var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1)); // Get the file lock
        await semaphore.WaitAsync(); // Wait for the lock
        try
        {
            JArray jsonArray = new JArray(); // Initialize a JSON array
            
            // Read existing content if file exists and append mode is enabled
            if (_config.AppendToExisting && File.Exists(filePath))
            {
                var existingContent = await File.ReadAllTextAsync(filePath); // Read the existing file content
                
                if (!string.IsNullOrWhiteSpace(existingContent))
                {
                    try
                    {
                        jsonArray = JArray.Parse(existingContent); // Parse the existing content as a JSON array
                    }
                    catch (JsonReaderException) // Existing content is not an array
                    {
                        // A single stored object is kept as the first row; unparsable content throws
                        jsonArray = new JArray { JObject.Parse(existingContent) };
                    }
                }
            }
            
            jsonArray.Add(objectToStore); // Add the data to the JSON array

            // Trim if max records limit is set
            if (_config.MaxRecordsPerFile > 0 && jsonArray.Count > _config.MaxRecordsPerFile)
            {
                var itemsToRemove = jsonArray.Count - _config.MaxRecordsPerFile; // Calculate the number of items to remove
                for (int i = 0; i < itemsToRemove; i++)
                {
                    jsonArray.RemoveAt(0); // Remove the oldest items from the array
                }
            }

            var jsonContent = JsonConvert.SerializeObject(jsonArray, Formatting.Indented); // Serialize the JSON array
            // The whole file is rewritten on every store, so the cost of each write grows with the
            // number of records.
            await File.WriteAllTextAsync(filePath, jsonContent); // Write the JSON content to the file
        }
        finally
        {
            semaphore.Release(); // Release the lock
        }
    }
    
    /// Flatten a JObject to handle nested structures
    private Dictionary<string, object> FlattenJObject(JObject jObject, string prefix = "")
    {
        var result = new Dictionary<string, object>(); // Initialize the flattened dictionary
        
        foreach (var property in jObject.Properties())
        {
            var key = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}.{property.Name}"; // Create the key with prefix
            
            // Only nested objects are flattened. Arrays stay as single values under their dotted
            // key, for example {"a":{"b":1}} becomes "a.b".
            if (property.Value is JObject nestedObject) // Check if the property is a nested object
            {
                var nestedResult = FlattenJObject(nestedObject, key); // Flatten the nested object
                foreach (var item in nestedResult) // Add the nested object to the result
                {
                    result[item.Key] = item.Value; // Add the nested object to the result
                }
            }
            else
            {
                result[key] = property.Value; // Add the property to the result
            }
        }
        
        return result;
    }
    
    /// Flatten model fields to handle nested structures
    private Dictionary<string, ModelField> FlattenModelFields(Dictionary<string, ModelField> fields, string prefix = "")
    {
        var result = new Dictionary<string, ModelField>(); // Initialize the flattened dictionary
        
        foreach (var field in fields)
        {
            var key = string.IsNullOrEmpty(prefix) ? field.Key : $"{prefix}.{field.Key}"; // Create the key with prefix

            // A nested model field with no child fields is kept as a single column.
            if (field.Value.IsNested && field.Value.Fields.Any())
            {
                var nestedResult = FlattenModelFields(field.Value.Fields, key); // Flatten the nested fields
                foreach (var nestedField in nestedResult) // Add the nested fields to the result
                {
                    result[nestedField.Key] = nestedField.Value; // Add the nested fields to the result
                }
            }
            else
            {
                result[key] = field.Value;  // Non-nested field - add to result
            }
        }
        
        return result;
    }
    
    /// Query CSV data
    private async Task<JArray> QueryCsvData(string filePath, string query, string tableName)
    {
        var result = new JArray();
        var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        try
        {
            if (!File.Exists(filePath))
            {
                return result;
            }

            var lines = await File.ReadAllLinesAsync(filePath);
            // A file with only a header row, or an empty file, has no records.
            if (lines.Length < 2)
            {
                return result;
            }

            var headers = ParseCsvLine(lines[0]).ToArray(); // Get the headers from the CSV file
            var hasQuery = !string.IsNullOrWhiteSpace(query); // Check if a query is provided
            var queryDict = hasQuery ? ParseSimpleQuery(query) : new Dictionary<string, string>(); // Parse the query into a dictionary

            for (var i = 1; i < lines.Length; i++)
            {
                var values = ParseCsvLine(lines[i]).ToArray(); // Parse the CSV line into values
                // Rows whose column count differs from the header are skipped without notice. This
                // keeps rows written under a different header from being misaligned.
                if (values.Length != headers.Length)
                {
                    continue;
                }

                var item = new JObject();
                var matchesQuery = true;
                
                for (var j = 0; j < headers.Length; j++)
                {
                    item[headers[j]] = values[j]; // Add the value to the JSON object
                    
                    // Check if the value matches the query if provided
                    if (hasQuery && queryDict.ContainsKey(headers[j]))
                    {
                        // CSV matching compares the decoded cell text exactly, with no numeric
                        // conversion, so "18" does not match "18.0".
                        if (values[j] != queryDict[headers[j]])
                        {
                            matchesQuery = false;
                        }
                    }
                }
                
                if (matchesQuery)
                {
                    result.Add(item); // Add the item to the result array
                }
            }
        }
        finally
        {
            semaphore.Release(); // Release the lock
        }
        
        return result;
    }
    
    /// Query JSON data
    private async Task<JArray> QueryJsonData(string filePath, string query)
    {
        var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1)); // Get the file lock
        await semaphore.WaitAsync(); // Wait for the lock
        JArray jsonArray;
        
        try
        {
            if (!File.Exists(filePath))
            {
                return new JArray();
            }

            var content = await File.ReadAllTextAsync(filePath); // Read the file content
            
            // Check if content is an array or a single object
            try
            {
                // A top-level array is read directly. Any other parsable object is wrapped as a
                // single row. Unparsable content gives an empty result instead of an error.
                jsonArray = JsonConvert.DeserializeObject<JArray>(content); // Deserialize the JSON array
            }
            catch
            {
                // If not an array, try as a single object
                try
                {
                    var jsonObject = JsonConvert.DeserializeObject<JObject>(content); // Deserialize the JSON object
                    jsonArray = new JArray { jsonObject }; // Wrap the single object in an array
                }
                catch
                {
                    return new JArray();
                }
            }
        }
        finally
        {
            semaphore.Release(); // Release the lock
        }
        
        // The file lock is released before filtering, so filtering works on a snapshot read under
        // the lock, while other writers may already be changing the file.
        if (string.IsNullOrWhiteSpace(query))
        {
            return jsonArray; // Return the entire array if no query is provided
        }

        // Parse simple query (key=value) if provided
        var simpleQuery = ParseSimpleQuery(query);
        
        var result = new JArray();

        // Filter array elements based on query
        foreach (JObject item in jsonArray)
        {
            bool matches = true;
            foreach (var criteria in simpleQuery)
            {
                // Matching compares exact text. The stored token is converted with ToString(), so
                // a number matches only its exact text form, and 18.0 does not match "18".
                if (!item.ContainsKey(criteria.Key) || item[criteria.Key].ToString() != criteria.Value)
                {
                    matches = false;
                    break;
                }
            }
            
            if (matches)
            {
                result.Add(item);
            }
        }
        
        return result;
    }
    
    /// Query JSON data with advanced filtering
    private async Task<JArray> QueryJsonAdvancedInternal(string filePath, string queryJson)
    {
        var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1)); // Get the file lock
        await semaphore.WaitAsync(); // Wait for the lock
        JArray jsonArray;
        
        try
        {
            if (!File.Exists(filePath))
            {
                return new JArray(); // Return an empty array if the file doesn't exist
            }

            var content = await File.ReadAllTextAsync(filePath); // Read the file content
            
            // Check if content is an array or a single object
            try
            {
                jsonArray = JsonConvert.DeserializeObject<JArray>(content); // Deserialize the JSON array
            }
            catch
            {
                // If not an array, try as a single object
                try
                {
                    var jsonObject = JsonConvert.DeserializeObject<JObject>(content); // Deserialize the JSON object
                    jsonArray = new JArray { jsonObject };  // Wrap the single object in an array
                }
                catch
                {
                    return new JArray();
                }
            }
        }
        finally
        {
            semaphore.Release();
        }
        
        if (string.IsNullOrWhiteSpace(queryJson))
        {
            return jsonArray; // Return the entire array if no query is provided
        }

        // Parse JSON query
        try
        {
            var query = JsonConvert.DeserializeObject<JObject>(queryJson); // Deserialize the JSON query
            return ApplyAdvancedFilters(jsonArray, query); // Apply advanced filters to the JSON array
        }
        catch (JsonReaderException ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FileStorage", 
                $"Invalid JSON query format: {ex.Message}", $"Query: {queryJson}"); // Log the error
            throw new ArgumentException($"Invalid JSON query format: {ex.Message}");
        }
    }
    
    /// Apply advanced filters to JSON array
    private JArray ApplyAdvancedFilters(JArray data, JObject query)
    {
        // Cloning means that filtering, sorting and projection never change the array the caller
        // passed in.
        var result = data.DeepClone() as JArray; // Clone the data array to avoid modifying the original data
        
        // Apply filters if defined
        if (query.ContainsKey("filter"))
        {
            // A "filter" that is not a JSON object arrives here as null and leaves the data
            // unfiltered.
            result = ApplyFilters(result, query["filter"] as JObject); // Apply the filters to the data
        }
        
        // Apply sorting if defined
        if (query.ContainsKey("sort"))
        {
            result = ApplySort(result, query["sort"]); // Apply sorting to the data
        }
        
        // Apply skip if defined (for pagination)
        if (query.ContainsKey("skip") && query["skip"].Type == JTokenType.Integer)
        {
            var skip = query["skip"].Value<int>(); // Get the skip value
            // A skip equal to or greater than the row count empties the result. For example,
            // skip 10 over 10 rows returns no rows.
            if (skip > 0)
            {
                var skippedResult = new JArray(); // Create a new array with the skipped results
                for (int i = skip; i < result.Count; i++)
                {
                    skippedResult.Add(result[i]); // Add the item to the skipped results
                }
                result = skippedResult; // Update the result with the skipped results
            }
        }
        
        // Apply limit if defined
        if (query.ContainsKey("limit") && query["limit"].Type == JTokenType.Integer)
        {
            var limit = query["limit"].Value<int>(); // Get the limit value
            if (limit > 0 && result.Count > limit)
            {
                var limitedResult = new JArray(); // Create a new array with the limited results
                for (int i = 0; i < limit; i++)
                {
                    limitedResult.Add(result[i]); // Add the item to the limited results
                }
                result = limitedResult; // Update the result with the limited results
            }
        }
        
        // Apply field projection if defined
        if (query.ContainsKey("projection"))
        {
            result = ApplyProjection(result, query["projection"]); // Apply field projection to the data
        }
        
        return result; // Return the filtered and sorted result
    }
    
    /// Apply filter to JSON array
    private JArray ApplyFilters(JArray data, JObject filters)
    {
        if (filters == null) // Return the data if no filters are provided
        {
            return data; // Return the data if no filters are provided
        }
        
        var result = new JArray(); // Initialize the filtered result array
        
        // Each element is cast to JObject, so an array holding anything other than objects throws
        // here.
        foreach (JObject item in data) // Iterate through each item in the data array
        {
            bool matchesAll = true; // Initialize the flag to ensure all conditions match
            
            // Evaluate each filter condition
            foreach (var filter in filters.Properties())
            {
                if (!EvaluateFilter(item, filter.Name, filter.Value))  // Evaluate the filter condition
                {
                    matchesAll = false; // If any condition fails, break the loop
                    break;
                }
            }
            
            if (matchesAll) // Add the item to the result if it matches all conditions
            {
                result.Add(item); // Add the item to the result if it matches all conditions
            }
        }
        
        return result; // Return the filtered result
    }
    
    /// Evaluate filter based on operator
    private bool EvaluateFilter(JObject item, string field, JToken filterValue)
    {
        // A missing field fails every condition, including $ne and $nin. A row without the field
        // is therefore never returned by any filter on that field.
        if (!item.ContainsKey(field)) // Check if the item contains the field
        {
            return false; // Return false if the field is not present
        }
        
        var itemValue = item[field]; // Get the value of the field from the item
        
        // Handle different operators
        if (filterValue is JObject operatorObj)
        {
            foreach (var op in operatorObj.Properties())
            {
                switch (op.Name)
                {
                    case "$eq": // Equal operator
                        if (!ValuesEqual(itemValue, op.Value))
                        {
                            return false; // Return false if the values are not equal
                        }
                        break;
                        
                    case "$ne": // Not equal operator
                        if (ValuesEqual(itemValue, op.Value))
                        {
                            return false; // Return false if the values are equal
                        }
                        break;
                        
                    case "$gt": // Greater than operator
                        // CompareValues returning false means the two types cannot be compared.
                        // The condition then fails, so mixed types never satisfy $gt, $gte, $lt or
                        // $lte.
                        if (!CompareValues(CoerceLike(itemValue, op.Value), op.Value, out var gtResult) || gtResult <= 0)
                        {
                            return false; // Return false if the item value is not greater than the filter value
                        }
                        break;
                        
                    case "$gte": // Greater than or equal operator
                        if (!CompareValues(CoerceLike(itemValue, op.Value), op.Value, out var gteResult) || gteResult < 0)
                        {
                            return false; // Return false if the item value is not greater than or equal to the filter value
                        }
                        break;
                        
                    case "$lt": // Lower than operator
                        if (!CompareValues(CoerceLike(itemValue, op.Value), op.Value, out var ltResult) || ltResult >= 0)
                        {
                            return false; // Return false if the item value is not lower than the filter value
                        }
                        break;
                        
                    case "$lte": // Lower than or equal operator
                        if (!CompareValues(CoerceLike(itemValue, op.Value), op.Value, out var lteResult) || lteResult > 0)
                        {
                            return false; // Return false if the item value is not lower than or equal to the filter value
                        }
                        break;
                        
                    case "$in": // In operator
                        // A $in or $nin whose operand is not an array puts no constraint on the
                        // row.
                        if (op.Value is JArray array)
                        {
                            if (!array.Any(candidate => ValuesEqual(itemValue, candidate)))
                            {
                                return false; // Return false if the item value is not in the array
                            }
                        }
                        break;
                        
                    case "$nin": // Not in operator
                        if (op.Value is JArray bannedArray)
                        {
                            if (bannedArray.Any(candidate => ValuesEqual(itemValue, candidate)))
                            {
                                return false; // Return false if the item value is in the array
                            }
                        }
                        break;
                    case "$regex": // Regex operator
                        // $regex matches only string values. The pattern comes from the query and
                        // runs with no timeout.
                        if (itemValue.Type != JTokenType.String
                            || !Regex.IsMatch(itemValue.ToString(), op.Value.ToString()))
                        {
                            return false; // Return false if the item value does not match the regex
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        else // Equality filter
        {
            if (!ValuesEqual(itemValue, filterValue))
            {
                return false; // Return false if the values are not equal
            }
        }

        return true;
    }
    
    /// Check whether a token is a numeric (int or float) JSON token
    private static bool IsNumber(JToken token)
    {
        return token.Type is JTokenType.Integer or JTokenType.Float;
    }

    /// CSV cells arrive as strings, so when filtering we coerce the item value
    /// to the filter operand's type: "18" vs 18 must behave like 18 vs 18, not
    /// like "18" vs "18" string comparison (which would sort "9" after "18").
    private static JToken CoerceLike(JToken value, JToken like)
    {
        // Only string item values are converted. The target is the operand's type, numeric or
        // boolean; the culture is invariant for numbers, and bool.TryParse accepts "true" and
        // "false" in any case. If conversion fails, the string is kept and then compared as a
        // string.
        if (value.Type != JTokenType.String)
        {
            return value;
        }

        var text = value.Value<string>();
        if (IsNumber(like) && double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var number))
        {
            return new JValue(number);
        }

        if (like.Type == JTokenType.Boolean && bool.TryParse(text, out var boolean))
        {
            return new JValue(boolean);
        }

        return value;
    }

    /// Equality that compares numbers numerically ("18" == 18 == "18.0")
    private static bool ValuesEqual(JToken itemValue, JToken expected)
    {
        var coerced = CoerceLike(itemValue, expected);

        // Numbers compare as doubles, so integer 18 equals float 18.0, and after conversion "18.0"
        // equals 18. Every other pair has to match exactly, by type and value, under DeepEquals.
        if (IsNumber(coerced) && IsNumber(expected))
        {
            return coerced.Value<double>().Equals(expected.Value<double>());
        }

        return JToken.DeepEquals(coerced, expected);
    }

    /// Helper method to compare two values
    private bool CompareValues(JToken value1, JToken value2, out int result)
    {
        result = 0;
        try
        {
            // Compare numbers, either side may arrive as either JSON type
            if (IsNumber(value1) && IsNumber(value2))
            {
                result = value1.Value<double>().CompareTo(value2.Value<double>());
                return true;
            }
            
            // This branch can only be reached when one side is not a number, so the Float/Float
            // case here never fires; the numeric branch above already covered it.
            if (value1.Type == JTokenType.Float && value2.Type == JTokenType.Float)
            {
                result = value1.Value<double>().CompareTo(value2.Value<double>());
                return true;
            }
            
            // Compare strings
            if (value1.Type == JTokenType.String && value2.Type == JTokenType.String)
            {
                // The comparison is ordinal. Strings that were not converted therefore compare by
                // code unit, so "9" sorts after "18".
                result = string.Compare(value1.Value<string>(), value2.Value<string>(), StringComparison.Ordinal);
                return true;
            }
            
            // Compare dates
            if (value1.Type == JTokenType.Date && value2.Type == JTokenType.Date)
            {
                result = value1.Value<DateTime>().CompareTo(value2.Value<DateTime>());
                return true;
            }
            
            // Cannot compare types - return false
            return false;
        }
        catch
        {
            return false;
        }
    }
    
    /// Apply sorting to JSON array
    private JArray ApplySort(JArray data, JToken sortConfig)
    {
        if (sortConfig == null)
        {
            return data; // Return the data if no sort configuration is provided
        }
        
        var result = data.DeepClone() as JArray; // Clone the data array to avoid modifying the original data
        
        // Handle sort in the form of { "field": 1 } for ascending or { "field": -1 } for descending
        if (sortConfig is JObject sortObj)
        {
            var sortList = new List<(string Field, int Direction)>(); // Initialize the sort list
            
            foreach (var sortItem in sortObj.Properties()) // Iterate through the sort properties
            {
                // The direction is used as a multiplier, not reduced to ±1. A value of 0 turns off
                // that sort key, and 2 acts like 1. A non-integer value throws here.
                var direction = sortItem.Value.Value<int>(); // Get the sort direction
                sortList.Add((sortItem.Name, direction)); // Add the sort item to the list
            }
            
            // Sort the result
            var sortedList = result.Cast<JObject>().ToList(); // Convert the result to a list of JObjects
            // List.Sort is not stable, so rows that tie on every key may come out in any order.
            sortedList.Sort((a, b) =>
            {
                foreach (var sort in sortList) // Iterate through the sort properties
                {
                    var field = sort.Field; // Get the field to sort by
                    var direction = sort.Direction; // Get the sort direction
                    
                    // A missing field sorts as null, and null sorts below every value. Under
                    // direction -1, rows without the field go to the end.
                    var valueA = a.ContainsKey(field) ? a[field] : null; // Get the value of the field in object A
                    var valueB = b.ContainsKey(field) ? b[field] : null; // Get the value of the field in object B
                    
                    var comparison = CompareJTokens(valueA, valueB); // Compare the values
                    
                    if (comparison != 0) // If the values are not equal
                    {
                        return comparison * direction; // Return the comparison result multiplied by the sort direction
                    }
                }
                
                return 0; // Return 0 if all values are equal
            });
            
            result = new JArray(sortedList); // Update the result with the sorted list
        }
        else if (sortConfig is JArray sortArray && sortArray.Count == 2 && sortArray[0].Type == JTokenType.String) // Single field or array format ["field", direction]
        {
            var field = sortArray[0].Value<string>(); // Get the field to sort by
            var direction = sortArray[1].Value<int>(); // Get the sort direction
            
            var sortedList = result.Cast<JObject>().ToList(); // Convert the result to a list of JObjects
            sortedList.Sort((a, b) =>
            {
                var valueA = a.ContainsKey(field) ? a[field] : null; // Get the value of the field in object A
                var valueB = b.ContainsKey(field) ? b[field] : null; // Get the value of the field in object B
                    
                var comparison = CompareJTokens(valueA, valueB); // Compare the values
                return comparison * direction; // Return the comparison result multiplied by the sort direction
            });
            
            result = new JArray(sortedList);
        }
        
        return result;
    }
    
    /// Helper method to compare JToken values
    private int CompareJTokens(JToken a, JToken b)
    {
        if (a == null && b == null)
        {
            return 0;
        }
        if (a == null)
        {
            return -1;
        }
        if (b == null)
        {
            return 1;
        }

        try
        {
            if (IsNumber(a) && IsNumber(b))
            {
                return a.Value<double>().CompareTo(b.Value<double>());
            }

            // CSV cells arrive as strings, so compare numeric strings numerically
            if (a.Type == JTokenType.String && b.Type == JTokenType.String
                && double.TryParse(a.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var strA)
                && double.TryParse(b.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var strB))
            {
                return strA.CompareTo(strB);
            }

            if (a.Type == JTokenType.Float && b.Type == JTokenType.Float)
            {
                return a.Value<double>().CompareTo(b.Value<double>());
            }

            if (a.Type == JTokenType.String && b.Type == JTokenType.String)
            {
                return string.Compare(a.Value<string>(), b.Value<string>(), StringComparison.Ordinal);
            }

            if (a.Type == JTokenType.Date && b.Type == JTokenType.Date)
            {
                return a.Value<DateTime>().CompareTo(b.Value<DateTime>());
            }

            // Fallback to string compare
            return string.Compare(a.ToString(), b.ToString(), StringComparison.Ordinal);
        }
        catch
        {
            return string.Compare(a.ToString(), b.ToString(), StringComparison.Ordinal);
        }
    }
    
    /// Apply field projection to JSON array
    private JArray ApplyProjection(JArray data, JToken projection)
    {
        if (projection == null) // Return the data if no projection is provided
        {
            return data; // Return the data if no projection is provided
        }
        
        var result = new JArray(); // Initialize the result array
        
        // Inclusion projection ({ "field1": 1, "field2": 1 })
        if (projection is JObject projObj)
        {
            var isInclusion = true; // Initialize the flag to ensure all fields are included
            var fieldsToInclude = new HashSet<string>(); // Initialize the set of fields to include
            var fieldsToExclude = new HashSet<string>(); // Initialize the set of fields to exclude
            
            // Determine if this is an inclusion or exclusion projection
            foreach (var prop in projObj.Properties())
            {
                // Each value must convert to int, or this throws. A 1 adds the field to the
                // include set and a 0 to the exclude set. isInclusion is never false, so whenever
                // any field is included, all exclusions are ignored.
                if (prop.Value.Value<int>() == 1)
                {
                    isInclusion = true;
                    fieldsToInclude.Add(prop.Name); // Add the field to the include list
                }
                else if (prop.Value.Value<int>() == 0)
                {
                    fieldsToExclude.Add(prop.Name); // Add the field to the exclude list
                }
            }
            
            foreach (JObject item in data)
            {
                var projectedItem = new JObject(); // Initialize the projected item
                
                // When there are no 1-valued fields, the projection falls back to excluding the
                // 0-valued fields. An empty projection object therefore copies each row whole.
                if (isInclusion && fieldsToInclude.Count > 0) // Check if inclusion projection is used
                {
                    // Inclusion projection
                    foreach (var field in fieldsToInclude) // Iterate through the fields to include
                    {
                        if (item.ContainsKey(field))
                        {
                            projectedItem[field] = item[field]; // Include the field in the projected item
                        }
                    }
                }
                else // Check if exclusion projection is used
                {
                    // Exclusion projection
                    foreach (var prop in item.Properties()) // Iterate through the properties of the item
                    {
                        if (!fieldsToExclude.Contains(prop.Name)) // Check if the property is not in the exclude list
                        {
                            projectedItem[prop.Name] = prop.Value;
                        }
                    }
                }
                
                result.Add(projectedItem); // Add the projected item to the result
            }
        } // Array-style projection (["field1", "field2"])
        else if (projection is JArray projArray)
        {
            // Duplicate names in an array projection collapse to one. Fields missing from a row
            // are left out, not set to null.
            var selectedFields = new HashSet<string>(projArray.Select(f => f.Value<string>())); // Convert the array to a set of fields
            
            foreach (JObject item in data) // Iterate through the data array
            {
                var projectedItem = new JObject();
                
                foreach (var field in selectedFields) // Iterate through the selected fields
                {
                    if (item.ContainsKey(field))
                    {
                        projectedItem[field] = item[field]; // Include the field in the projected item
                    }
                }
                
                result.Add(projectedItem);
            }
        }
        
        return result;
    }
    
    /// Parse simple query string (key=value)
    private Dictionary<string, string> ParseSimpleQuery(string query)
    {
        var filters = new Dictionary<string, string>(); // Initialize the filters dictionary
        
        if (string.IsNullOrWhiteSpace(query))
        {
            return filters; // Return the empty filters dictionary if no query is provided
        }
        
        // The format is key=value pairs split on commas. A value cannot contain a comma or "=",
        // because a pair that does not split into exactly two parts is dropped. When a key
        // repeats, the last one wins.
        var parts = query.Split(',');  // Split the query into parts
        foreach (var part in parts)
        {
            var keyValue = part.Split('='); // Split the part into key and value
            if (keyValue.Length == 2) // Check if the part contains a key-value pair
            {
                filters[keyValue[0].Trim()] = keyValue[1].Trim(); // Add the key-value pair to the filters dictionary
            }
        }
        
        return filters;
    }

    /// Split a CSV line respecting the configured delimiter and RFC 4180 quoting.
    /// A quoted field may contain the delimiter; its content is JSON-decoded so
    /// values written by FormatValueForCsv round-trip.
    private List<string> ParseCsvLine(string line)
    {
        var result = new List<string>(); // Initialize the list of values
        // An empty delimiter falls back to a comma. Without this, the zero-length ordinal match
        // would split at every character and the index would never advance.
        var delimiter = string.IsNullOrEmpty(_config.CsvDelimiter) ? "," : _config.CsvDelimiter;
        var current = new StringBuilder();
        var inQuotes = false;
        var index = 0;

        while (index < line.Length)
        {
            var c = line[index];

            if (inQuotes)
            {
                if (c == '"')
                {
                    if (index + 1 < line.Length && line[index + 1] == '"')
                    {
                        current.Append('"');
                        index += 2;
                    }
                    else
                    {
                        inQuotes = false;
                        index++;
                    }
                }
                else
                {
                    current.Append(c);
                    index++;
                }
            }
            else if (c == '"' && current.Length == 0)
            {
                inQuotes = true;
                index++;
            }
            else if (string.CompareOrdinal(line, index, delimiter, 0, delimiter.Length) == 0)
            {
                result.Add(UnwrapJsonString(current.ToString())); // Add the value
                current.Clear();
                index += delimiter.Length;
            }
            else
            {
                current.Append(c);
                index++;
            }
        }

        result.Add(UnwrapJsonString(current.ToString())); // Add the last value
        
        return result;
    }
    
    /// JSON-decode a value the writer quoted; leave plain values untouched
    private static string UnwrapJsonString(string field)
    {
        // Only fields still wrapped in quotes after CSV unquoting are JSON-decoded. Text that is
        // not a valid JSON string is returned unchanged.
        if (field.Length >= 2 && field[0] == '"' && field[^1] == '"')
        {
            try
            {
                return JsonConvert.DeserializeObject<string>(field) ?? field;
            }
            catch (JsonException)
            {
                return field;
            }
        }

        return field;
    }
    
    /// Format a value for CSV output: strings become JSON tokens (quoted, escaped)
    /// so delimiters and control characters survive the round trip.
    private string FormatValueForCsv(JToken? value)
    {
        if (value == null)
        {
            return "";
        }
        
        var str = value.ToString(Formatting.None); // The value as compact JSON text
        
        // Values containing the delimiter, quotes, or newlines are CSV-quoted
        if (str.Contains(_config.CsvDelimiter) || str.Contains("\"") || str.Contains("\n"))
        {
            return "\"" + str.Replace("\"", "\"\"") + "\"";
        }
        
        return str;
    }
    
    /// Extract a simple schema from the data
    private Dictionary<string, Type> ExtractSchema(JObject data)
    {
        var schema = new Dictionary<string, Type>();
        
        foreach (var property in data.Properties())
        {
            Type type = typeof(string); // Default type is string
            
            switch (property.Value.Type)
            {
                case JTokenType.Integer:
                    type = typeof(int); // Integer type
                    break;
                case JTokenType.Float:
                    type = typeof(double); // Float type
                    break;
                case JTokenType.Boolean:
                    type = typeof(bool); // Boolean type
                    break;
                case JTokenType.Date:
                    type = typeof(DateTime); // DateTime type
                    break;
            }
            
            schema[property.Name] = type; // Add the property to the schema
        }
        
        // Add timestamp if configured
        if (_config.IncludeTimestamp && !schema.ContainsKey("timestamp"))
        {
            schema["timestamp"] = typeof(string);
        }
        
        return schema;
    }
    
    /// Get FileStorage configuration
    public static FileStorageConfig GetFileStorageConfig(RouteProvider route)
    {
        var fileStorageConfig = route.Configs.FirstOrDefault(
            config => config.ConfigType.Equals("FILE_STORAGE_CONFIG", StringComparison.OrdinalIgnoreCase));

        if (fileStorageConfig == null) 
        {
            fileStorageConfig = route.Configs.FirstOrDefault(
                config => config.ConfigType.Equals("SOURCE_CONFIG", StringComparison.OrdinalIgnoreCase)); // Try SOURCE_CONFIG as fallback
            
            if (fileStorageConfig == null)
            {
                throw new Exception($"FILE_STORAGE_CONFIG not found in connector {route.Name}");
            }
        }
        
        // FORMAT is matched case-insensitively, so a valid-but-cased input like "csv"
        // selects the CSV branch instead of being rejected.
        var formatRaw = RouteHandler.GetResolvedSetting(fileStorageConfig.Settings, "FORMAT", "JSON");
        var formatToken = formatRaw?.Trim() ?? "";
        // FORMAT must be all ASCII letters or all ASCII digits before Enum.TryParse runs, and the
        // parsed value must also pass Enum.IsDefined. TryParse accepts numeric text such as "7"
        // even when no member has that value, so IsDefined is the check that rejects it.
        if (formatToken.Length == 0
            || (!formatToken.All(char.IsAsciiLetter) && !formatToken.All(char.IsAsciiDigit))
            || !Enum.TryParse<FileStorageFormat>(formatToken, ignoreCase: true, out var format)
            || !Enum.IsDefined(format))
        {
            throw new ArgumentException(
                $"FORMAT must be one of {string.Join(", ", Enum.GetNames<FileStorageFormat>())}, not {RouteHandler.SettingAsWritten(fileStorageConfig.Settings, "FORMAT", formatRaw)}.");
        }

        var defaultPattern = format == FileStorageFormat.CSV ? "{0}.csv" : "{0}.json";
        
        // Get file pattern and validate placeholders
        var filePattern = RouteHandler.GetResolvedSetting(fileStorageConfig.Settings, "FILE_PATTERN", defaultPattern);
        // A pattern that uses only {1} is rewritten to {0}, because only one format argument is
        // ever supplied. Without this rewrite, string.Format would throw.
        if (filePattern.Contains("{1}") && !filePattern.Contains("{0}")) // Validate placeholders
        {
            filePattern = filePattern.Replace("{1}", "{0}");
        }
        
        var storageDir = RouteHandler.GetResolvedSetting(fileStorageConfig.Settings, "STORAGE_DIR", "data");
        // STORAGE_DIR is resolved by the broker, and a failed resolution stops construction. A
        // warning is logged but does not stop it.
        var resolution = BrokerStorage.Resolve(
            storageDir,
            RouteHandler.SettingAsWritten(fileStorageConfig.Settings, "STORAGE_DIR", storageDir));
        if (!resolution.Success)
        {
            throw new InvalidOperationException(resolution.Error);
        }
        if (resolution.Warning != null)
        {
            // The warning log is not awaited, because this method is synchronous.
            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "FileStorage",
                $"Connector '{route.Name}' storage directory", resolution.Warning);
        }

        // The defaults are JSON, append on, a timestamp on each record, a comma delimiter and a
        // cap of 10000 records per file.
        return new FileStorageConfig
        {
            StorageDirectory = resolution.FullPath,
            Format = format,
            FileNamePattern = filePattern,
            AppendToExisting = RouteHandler.ParseBoolSetting(fileStorageConfig.Settings, "APPEND", "true"),
            DateFormat = RouteHandler.GetResolvedSetting(fileStorageConfig.Settings, "DATE_FORMAT", "yyyy-MM-dd HH:mm:ss"),
            CsvDelimiter = RouteHandler.GetResolvedSetting(fileStorageConfig.Settings, "CSV_DELIMITER", ","),
            IncludeTimestamp = RouteHandler.ParseBoolSetting(fileStorageConfig.Settings, "INCLUDE_TIMESTAMP", "true"),
            MaxRecordsPerFile = RouteHandler.ParseIntSetting(fileStorageConfig.Settings, "MAX_RECORDS", "10000")
        };
    }

    #region Event-Based Operations Implementation
    
    /// Execute an event by name with optional parameters
    public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
    {
        if (!_events.TryGetValue(eventName, out var dbEvent))
        {
            throw new Exception($"Event '{eventName}' not found in FileStorage connector '{Name}'");
        }

        try
        {
            var result = await RunEventQueryAsync(dbEvent, parameters); // Run the event query

            // Forward to destination topic if specified
            if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
            {
                var destinationTopic = TopicMapper.MapTopicWithMultipleWildcards(
                    dbEvent.SourceTopic, 
                    dbEvent.DestinationTopic, 
                    parameters?.TryGetValue("source_topic", out var srcTopic) == true ? srcTopic?.ToString() ?? "" : ""); // Map the topic with multiple wildcards
                
                await PublishToTopic(destinationTopic, result);
            }
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(FileStorageClient), 
                $"ExecuteEventAsync", $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
            throw;
        }
    }

    /// Run an event's query against this FileStorage route and return the raw result.
    /// The query is a CLEAN: statement or a JSON store/query document; parameters are
    /// replaced before parsing.
    internal async Task<string> RunEventQueryAsync(DatabaseEvent dbEvent, Dictionary<string, object>? parameters)
    {
        var query = dbEvent.Query ?? string.Empty;

        // Replace parameters
        if (parameters != null)
        {
            // Parameters are substituted before the query is parsed, so a substituted value can
            // decide whether the text reads as a store or a query.
            query = ParameterReplacer.ReplaceParameters(query, parameters, true, false);
        }

        // Parse a JSON query document if the query is one — either a full JSON
        // object or its CLEAN: form. Otherwise (a CLEAN: SQL statement, or a
        // plain token string) it is handled as a simple table query below.
        JObject? queryObj = TryParseQueryObject(query);
        // A query only counts as a store when it holds both a table and data. For a parsed
        // document that means the two keys; for any other text it means the literal markers
        // "table:" and "data:". Anything else is handled as a read.
        var isStoreOperation = queryObj != null
            ? (queryObj.ContainsKey("table") && queryObj.ContainsKey("data"))
            : (query.Contains("table:") && query.Contains("data:"));

        if (isStoreOperation)
        {
            // This is a store operation
            return await ExecuteStoreOperationAsync(queryObj?.ToString(Formatting.None) ?? query);
        }
        else
        {
            // Extract table name from query
            var tableName = queryObj?["table"]?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(tableName))
            {
                // Try to extract from event name
                tableName = (dbEvent.Name ?? string.Empty).ToLowerInvariant()
                    .Replace("query", "")
                    .Replace("all", "")
                    .Replace("events", "")
                    .Replace("event", "")
                    .Trim();
                if (string.IsNullOrEmpty(tableName))
                {
                    tableName = "default";
                }
            }

            // A parsed document runs the filter, sort, limit, skip and projection pipeline over
            // the whole table. Any other text is read as key=value pairs.
            var result = queryObj != null
                ? await QueryWithOptionsAsync(tableName, queryObj) // Query structured data with filter/sort/limit
                : await QueryData(tableName, query); // Query data with a simple query

            return JsonConvert.SerializeObject(result); // Return the serialized result
        }
    }

    /// Recognize a JSON query document, plain or CLEAN-cleaned, as its object.
    private static JObject? TryParseQueryObject(string query)
    {
        var trimmedQuery = query.TrimStart();
        string json;

        if (trimmedQuery.StartsWith("CLEAN:", StringComparison.Ordinal))
        {
            json = ParameterReplacer.ConvertCleanJsonToProperJson(trimmedQuery);
        }
        else
        {
            if (!trimmedQuery.StartsWith("{", StringComparison.Ordinal))
            {
                return null;
            }

            // Escaped quotes (\") become plain quotes before parsing, so a JSON document embedded
            // in an escaped string still parses as an object.
            json = trimmedQuery.Replace("\\\"", "\"");
        }

        try
        {
            return JsonConvert.DeserializeObject<JObject>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// Executes a query with options (filter, sort, limit, skip)
    private async Task<JArray> QueryWithOptionsAsync(string tableName, JObject query)
    {
        // Get all data from table
        var allData = await QueryData(tableName, string.Empty);
        return ApplyAdvancedFilters(allData, query); // Apply advanced filters to the data
    }

    /// Get all events defined for this route
    public IEnumerable<DatabaseEvent> GetEvents()
    {
        return _events.Values;
    }

    #endregion
    
    #region Scheduling and Lifecycle Management
    
    /// Start scheduled event execution
    public async Task StartAsync()
    {
        // This guard makes a repeated StartAsync a no-op, so each event gets only one timer.
        // Events added after start get no timer until the route is stopped and started again.
        if (_isRunning)
        {
            return;
        }

        _isRunning = true;
        Status.RecordConnected();

        // Start timers for event-based routed
        foreach (var (eventName, dbEvent) in _events)
        {
            if (dbEvent.Type == EventType.Scheduled && !string.IsNullOrEmpty(dbEvent.Schedule))
            {
                // Parse schedule in simple format: "interval unit" (e.g., "5 seconds")
                var intervalSeconds = ParseScheduleToSeconds(dbEvent.Schedule);
                if (intervalSeconds > 0)
                {
                    // Set up timer
                    var timer = new Timer(async _ =>
                    {
                        try
                        {
                            // No parameters are passed here, so a timer run substitutes nothing
                            // into the query and maps its destination topic with an empty source
                            // topic.
                            await ExecuteEventAsync(eventName);
                        }
                        catch (Exception)
                        {
                            // Failure is already logged by ExecuteEventAsync; keep the timer running
                        }
                    }, null, TimeSpan.Zero, TimeSpan.FromSeconds(intervalSeconds));

                    // Store timer for later disposal
                    _scheduledTimers[eventName] = timer;
                }
            }
        }

        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(FileStorageClient), 
            $"StartAsync", $"Started event-based FileStorage route '{Name}'");
    }

    /// Stop scheduled event execution and cleanup
    public async Task StopAsync()
    {
        if (!_isRunning)
        {
            return;
        }

        _isRunning = false;
        
        // Dispose all timers
        foreach (var timer in _scheduledTimers.Values)
        {
            // Disposing a timer does not wait for a callback that is already running, so one last
            // event run can still finish after stop.
            timer?.Dispose();
        }
        _scheduledTimers.Clear();

        Status.RecordDisconnected();

        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(FileStorageClient), 
            $"StopAsync", $"Stopped event-based FileStorage route '{Name}'");
    }

    /// Add or update an event
    public void AddEvent(DatabaseEvent dbEvent)
    {
        _events[dbEvent.Name] = dbEvent;
    }

    /// Remove an event
    public void RemoveEvent(string eventName)
    {
        // A timer is disposed only when the event itself was registered. Stopping a timer never
        // removes its event.
        if (_events.Remove(eventName))
        {
            // Also remove timer if it exists
            if (_scheduledTimers.TryRemove(eventName, out var timer))
            {
                timer?.Dispose();
            }
        }
    }
    #endregion 

    #region Private Helper Methods
    
    /// Execute store operation from query
    private async Task<string> ExecuteStoreOperationAsync(string query)
    {
        try
        {
            // Handle CLEAN: prefixed JSON
            string cleanedQuery = query;
            if (query.StartsWith("CLEAN:", StringComparison.Ordinal))
            {
                // Remove CLEAN: prefix and convert to proper JSON
                cleanedQuery = ParameterReplacer.ConvertCleanJsonToProperJson(query);
            }
            
            // Parse store operation
            var jQuery = JsonConvert.DeserializeObject<JObject>(cleanedQuery); 
            
            if (!jQuery.ContainsKey("table") || !jQuery.ContainsKey("data"))
            {
                throw new Exception("Store operation must contain 'table' and 'data' fields");
            }
            
            var tableName = jQuery["table"].ToString();
            var dataToStore = jQuery["data"];
            
            // Store the data
            await StoreData(tableName, dataToStore.ToString());
            
            // Return success response
            var result = JsonConvert.SerializeObject(new
            {
                success = true,
                table = tableName,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                format = _config.Format.ToString()
            });
            
            return result;
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(FileStorageClient), 
                $"ExecuteStoreOperationAsync", $"Error executing store operation in route '{Name}': {ex.Message}");
            throw;
        }
    }

    /// Publish message to a specific topic
    private async Task PublishToTopic(string topic, string payload)
    {
        try
        {
            // Publish using StationRuntime
            StationRuntime.SendPublishOfTopic(topic, payload, "FileStorageClient", 0, false);
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(FileStorageClient), 
                $"PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
        }
    }

    /// Parse simple schedule format to seconds (e.g., "5 seconds" -> 5)
    private int ParseScheduleToSeconds(string schedule)
    {
        if (string.IsNullOrWhiteSpace(schedule))
        {
            return 0;
        }

        var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
        {
            return 0;
        }

        if (!int.TryParse(parts[0], out var interval))
        {
            return 0;
        }

        // The units are minutes, hours and days. For example, "2 hours" is 7200 seconds. The
        // interval is multiplied with unchecked int arithmetic, so a very large count can wrap. An
        // unknown unit, a non-integer count, or anything other than two words returns 0, and 0
        // means no timer is created.
        return parts[1].ToLowerInvariant() switch
        {
            "second" or "seconds" => interval,
            "minute" or "minutes" => interval * 60,
            "hour" or "hours" => interval * 3600,
            "days" or "day" => interval * 86400,
            _ => 0
        };
    }
    
    #endregion
}
