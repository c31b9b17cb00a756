/*
 * Stores JSON records in one file per table under a configured directory and reads them back. CSV
 * tables get rows appended under a header line, while JSON tables hold an indented array that is
 * rewritten on each store. Reads take comma-separated key=value filters or, for JSON files only, a
 * query object with filter, sort, skip, limit and projection. Every store and query first resolves
 * the table to a path, then waits on a semaphore keyed by that path string in a static map shared
 * by all instances, so file work on one path runs one call at a time within the process. Named
 * events added with AddEvent use the same paths: ExecuteEventAsync runs each event's query as a
 * store or a read and publishes the outcome to a mapped topic, and StartAsync/StopAsync create and
 * dispose timers for time-based events.
 */
using System.Collections.Concurrent;
using System.Text;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModelField = TalroTix.LOT.ModelProvider.ModelField;

namespace TalroTix.Routes.DB;

/// <summary>
/// One instance owns one configuration, its own event table and its own timers; instances writing
/// to the same file coordinate only through the static lock map.
/// </summary>
public class FileStorageClient : IStorableRoute, IEventBasedRoute, IMonitoredRoute
{
    /// <summary>
    /// Set once in the constructor and used in the event, start and stop log messages to tell
    /// routes apart.
    /// </summary>
    public string Name { get; private set; }

    public RouteStatus Status { get; } = new(20);
    private readonly FileStorageConfig _config;
    /// <summary>
    /// Makes repeated StartAsync or StopAsync calls return without doing anything, so timers are
    /// neither created twice nor disposed twice.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Keyed by event name; AddEvent overwrites an entry with the same name, and StopAsync leaves
    /// entries in place so a later StartAsync builds their timers again.
    /// </summary>
    private readonly Dictionary<string, DatabaseEvent> _events = new();
    /// <summary>
    /// Column-to-type map per table, built from the first record stored for that table; later
    /// records never change it.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Type>> _schemaCache = new();

    // File access locks to prevent concurrent file operations issues
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new();

    // Scheduled execution timers
    private readonly ConcurrentDictionary<string, System.Threading.Timer> _scheduledTimers = new();

    /// <summary>
    /// Creates the storage directory before any write so the writers never have to check for it;
    /// the route is marked connected here, before StartAsync runs.
    /// </summary>
    public FileStorageClient(FileStorageConfig config, string name)
    {
        _config = config;
        Name = name;

        // Create storage directory if it doesn't exist
        if (!Directory.Exists(_config.StorageDirectory))
        {
            Directory.CreateDirectory(_config.StorageDirectory);
        }

        Status.RecordConnected();
    }

    /// <summary>
    /// Blocks the caller until the async store finishes; because it goes through Task.Wait, a
    /// failure arrives wrapped in an AggregateException after StoreData has already logged it.
    /// </summary>
    public void Store(string tableName, string data, Dictionary<string, ModelField> fields = null)
    {
        StoreAsync(tableName, data, fields).Wait();
    }

    public async Task StoreAsync(string tableName, string payload, Dictionary<string, ModelField> fields = null)
    {
        await StoreData(tableName, payload, fields);
    }

    /// <summary>
    /// The payload must be the text of a JSON object. The path is resolved, the object parsed, the
    /// schema cached on first sight, and the format-specific writer called. Any failure is logged,
    /// counted in Status and rethrown, so the error counters track failed writes while the caller
    /// still gets the exception.
    /// </summary>
    public async Task StoreData(string tableName, string data, Dictionary<string, ModelField> fields = null)
    {
        try
        {
            // Resolving before parsing makes a table name that points outside the storage
            // directory fail before the payload is even read.
            string filePath = ResolveTableFilePath(tableName);
            var jsonData = JsonConvert.DeserializeObject<JObject>(data);

            // Extract and cache schema if not already done
            if (!_schemaCache.ContainsKey(tableName))
            {
                _schemaCache[tableName] = ExtractSchema(jsonData);
            }

            // The format belongs to the route, not to the table, so every table of one route is
            // either CSV or JSON.
            if (_config.Format == FileStorageFormat.CSV)
            {
                await WriteDataToCsv(filePath, jsonData, fields);
            }
            else
            {
                await WriteDataToJson(filePath, jsonData, fields);
            }

            Status.RecordSuccess();
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FileStorage",
                $"Failed to store data: {ex.Message}", $"Table: {tableName}");
            Status.RecordError(ex);
            throw;
        }
    }

    /// <summary>
    /// A table whose file does not exist yields an empty array rather than an error. The query is
    /// the simple comma-separated key=value form. Failures are logged and rethrown but, unlike
    /// store failures, are not recorded in Status.
    /// </summary>
    public async Task<JArray> QueryData(string tableName, string query)
    {
        try
        {
            string filePath = ResolveTableFilePath(tableName);

            if (!File.Exists(filePath))
            {
                return new JArray();
            }

            if (_config.Format == FileStorageFormat.CSV)
            {
                return await QueryCsvData(filePath, query, tableName);
            }
            else
            {
                return await QueryJsonData(filePath, query);
            }
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FileStorage",
                $"Failed to query data: {ex.Message}", $"Table: {tableName}, Query: {query}");
            throw;
        }
    }

    /// <summary>
    /// The file-existence check comes before the format check, so on a CSV route a table with no
    /// file returns an empty array instead of throwing InvalidOperationException.
    /// </summary>
    public async Task<JArray> QueryJsonAdvanced(string tableName, string queryJson)
    {
        try
        {
            string filePath = ResolveTableFilePath(tableName);

            if (!File.Exists(filePath))
            {
                return new JArray();
            }

            if (_config.Format != FileStorageFormat.JSON)
            {
                throw new InvalidOperationException("Advanced JSON querying is only supported for JSON format files");
            }

            return await QueryJsonAdvancedInternal(filePath, queryJson);
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FileStorage",
                $"Failed to execute advanced JSON query: {ex.Message}", $"Table: {tableName}, Query: {queryJson}");
            throw;
        }
    }

    /// <summary>
    /// Builds the file name by putting the table name into FileNamePattern, then makes sure the
    /// result stays inside the storage directory. With pattern "{0}.json", table "orders" gives
    /// "orders.json", which is accepted, while table "../x" gives "../x.json", whose relative path
    /// starts with ".." and is rejected.
    /// </summary>
    private string ResolveTableFilePath(string tableName)
    {
        string fileName = string.Format(_config.FileNamePattern, tableName);
        string filePath = Path.Combine(_config.StorageDirectory ?? string.Empty, fileName);

        string baseFull = Path.GetFullPath(string.IsNullOrEmpty(_config.StorageDirectory) ? "." : _config.StorageDirectory);
        string fileFull = Path.GetFullPath(Path.Combine(baseFull, fileName));
        string relative = Path.GetRelativePath(baseFull, fileFull);
        // The relative path from the base to the normalized file catches names that climb out with
        // "..", absolute names that replace the base in Path.Combine, and names that resolve to
        // the directory itself ("."); both separator characters are tested because either can
        // appear in the name.
        if (relative == "." || relative == ".." || Path.IsPathRooted(relative) ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar))
        {
            throw new ArgumentException($"Invalid table name '{tableName}'");
        }

        // Returns the combined path, not the normalized one, and this exact string is what keys
        // the lock map and is passed to the file calls.
        return filePath;
    }

    /// <summary>
    /// Appends one CSV line for the record, plus a header line first when the file is new or empty.
    /// Nested objects are flattened to dotted keys, so {"a":1,"b":{"c":2}} gives columns a and b.c,
    /// and a timestamp column is added to new headers when configured.
    /// </summary>
    private async Task WriteDataToCsv(string filePath, JObject data, Dictionary<string, ModelField> fields)
    {
        // Prepare CSV content
        StringBuilder csvLine = new StringBuilder();

        // Flatten model fields and JSON data to handle nested structures
        var flattenedFields = fields != null && fields.Any() ? FlattenModelFields(fields) : null;
        var flattenedData = FlattenJObject(data);
        // For a new file, headers come from the model fields when given, otherwise from the
        // flattened record; an existing file keeps its header line. Every row is written in this
        // header order, and keys not in the header are dropped.
        List<string> headers = flattenedFields?.Keys.ToList() ?? flattenedData.Keys.ToList();

        // Get or create file lock
        var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
        // The lock covers the header check, the header read and the append together, so two first
        // writers cannot both write a header line and no row lands between a header read and its
        // append.
        await semaphore.WaitAsync();
        try
        {
            // Add headers if file is new or empty
            if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0)
            {
                // The timestamp column is added only when the header is created; an existing file
                // keeps whatever columns its first line has.
                if (_config.IncludeTimestamp && !headers.Any(h => h.Equals("timestamp", StringComparison.OrdinalIgnoreCase)))
                {
                    headers.Add("timestamp");
                }
                csvLine.AppendLine(string.Join(_config.CsvDelimiter, headers));
            }
            else
            {
                // The existing header is split on the delimiter and values are matched to it by
                // name, so the model field order passed in is not used for files that already have
                // a header.
                headers = File.ReadLines(filePath).First().Split(_config.CsvDelimiter).ToList();
            }

            // Add timestamp if configured and not already present in fields
            bool timestampInFields = fields != null && fields.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase));
            // A timestamp already in the model fields or in the record is kept as is; otherwise
            // the current UTC time is formatted with DateFormat.
            if (_config.IncludeTimestamp && !timestampInFields && !flattenedData.ContainsKey("timestamp"))
            {
                flattenedData["timestamp"] = DateTime.UtcNow.ToString(_config.DateFormat);
            }

            // Extract values in header order
            var values = headers.Select(header => 
            {
                if (flattenedData.TryGetValue(header, out var value))
                {
                    return FormatValueForCsv(JToken.FromObject(value));
                }
                // A header column with no value in the record becomes an empty cell, which keeps
                // the cell count of the row equal to the header count.
                return "";
            });

            csvLine.AppendLine(string.Join(_config.CsvDelimiter, values));

            // The header, when present, and the row go out in one append call.
            await File.AppendAllTextAsync(filePath, csvLine.ToString());
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Adds the record to the table's JSON array. With model fields, only values whose flattened
    /// key matches a flattened field are kept, under that dotted key: {"a":{"b":1,"c":2}} with
    /// field a.b stores {"a.b":1}.
    /// </summary>
    private async Task WriteDataToJson(string filePath, JObject data, Dictionary<string, ModelField> fields)
    {
        // Apply field mapping/filtering using existing field information
        JObject objectToStore;
        if (fields != null && fields.Any())
        {
            // Flatten model fields to handle nested structures properly
            var flattenedFields = FlattenModelFields(fields);
            var flattenedData = FlattenJObject(data);
            objectToStore = new JObject();

            foreach (var field in flattenedFields)
            {
                if (flattenedData.TryGetValue(field.Key, out var value))
                {
                    objectToStore[field.Key] = JToken.FromObject(value);
                }
            }
        }
        else
        {
            // Without model fields the record is stored as received, nested objects included,
            // which makes the JSON file's shape differ from the mapped case.
            objectToStore = data;
        }

        // Add timestamp if configured and not already present in fields
        bool timestampInFields = fields != null && fields.Any(f => f.Key.Equals("timestamp", StringComparison.OrdinalIgnoreCase));
        // The timestamp is added after mapping, so it is stored even when the model fields would
        // not have kept it.
        if (_config.IncludeTimestamp && !timestampInFields && !objectToStore.ContainsKey("timestamp"))
        {
            objectToStore["timestamp"] = DateTime.UtcNow.ToString(_config.DateFormat);
        }

        // Get or create file lock
        var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
        // The lock spans the read, the change and the full rewrite, so two stores to one path
        // cannot each read the old array and lose the other's record.
        await semaphore.WaitAsync();
        try
        {
            // Read existing data or create new array
            JArray jsonArray = new JArray();
            // When appending is off, or the file is missing or blank, the file is replaced by an
            // array holding only the new record.
            if (_config.AppendToExisting && File.Exists(filePath))
            {
                string existingContent = await File.ReadAllTextAsync(filePath);
                if (!string.IsNullOrWhiteSpace(existingContent))
                {
                    try
                    {
                        jsonArray = JArray.Parse(existingContent);
                    }
                    catch (JsonReaderException)
                    {
                        // A single stored object is kept as the first row; unparsable content throws
                        jsonArray = new JArray { JObject.Parse(existingContent) };
                    }
                }
            }

            // Add new data
            jsonArray.Add(objectToStore);

            // Limit records if configured
            if (_config.MaxRecordsPerFile > 0 && jsonArray.Count > _config.MaxRecordsPerFile)
            {
                // Remove oldest records
                int recordsToRemove = jsonArray.Count - _config.MaxRecordsPerFile;
                for (int i = 0; i < recordsToRemove; i++)
                {
                    jsonArray.RemoveAt(0);
                }
            }

            // Write updated array
            string jsonContent = JsonConvert.SerializeObject(jsonArray, Formatting.Indented);
            // The whole array is serialized and written back on every store, so the cost of a
            // store grows with the number of records in the file.
            await File.WriteAllTextAsync(filePath, jsonContent);
        }
        finally
        {
            semaphore.Release();
        }
    }


    /// <summary>
    /// Turns nested objects into dotted keys and keeps arrays and primitive values whole:
    /// {"a":{"b":1},"c":[1,2]} becomes a.b = 1 and c = [1,2]. An empty nested object adds no key at
    /// all.
    /// </summary>
    private Dictionary<string, object> FlattenJObject(JObject jObject, string prefix = "")
    {
        var result = new Dictionary<string, object>();

        foreach (var property in jObject.Properties())
        {
            string key = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}.{property.Name}";

            if (property.Value is JObject nestedObject)
            {
                // Recursively flatten nested objects
                var nestedFlattened = FlattenJObject(nestedObject, key);
                foreach (var nestedPair in nestedFlattened)
                {
                    // A literal property named "a.b" and a nested a.b produce the same key; the
                    // one met later overwrites the earlier value.
                    result[nestedPair.Key] = nestedPair.Value;
                }
            }
            else
            {
                // Store the value (arrays, primitives, etc.)
                result[key] = property.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// Flattens model fields the same way FlattenJObject flattens data, so the dotted keys of the
    /// two line up for mapping and CSV headers.
    /// </summary>
    private Dictionary<string, ModelField> FlattenModelFields(Dictionary<string, ModelField> fields, string prefix = "")
    {
        var result = new Dictionary<string, ModelField>();

        foreach (var field in fields)
        {
            string key = string.IsNullOrEmpty(prefix) ? field.Key : $"{prefix}.{field.Key}";

            // A nested field with no subfields is kept as a single column under its own name
            // instead of disappearing.
            if (field.Value.IsNested && field.Value.Fields.Any())
            {
                // Recursively flatten nested fields
                var nestedFlattened = FlattenModelFields(field.Value.Fields, key);
                foreach (var nestedPair in nestedFlattened)
                {
                    result[nestedPair.Key] = nestedPair.Value;
                }
            }
            else
            {
                // Store the field (including arrays as single fields)
                result[key] = field.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// Reads a CSV table into objects whose values are all strings, keyed by the header names. Only
    /// rows that match every simple filter on a header column are returned.
    /// </summary>
    private async Task<JArray> QueryCsvData(string filePath, string query, string tableName)
    {
        JArray result = new JArray();

        var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        try
        {
            // Checked again under the lock because the file may be gone by the time the lock is
            // taken.
            if (!File.Exists(filePath))
            {
                return result;
            }

            string[] lines = await File.ReadAllLinesAsync(filePath);
            if (lines.Length < 2) // Need at least header and one data line
            {
                return result;
            }

            // Both the header and each row are split on the plain delimiter, with no handling of
            // quoted cells.
            string[] headers = lines[0].Split(_config.CsvDelimiter);

            bool hasQuery = !string.IsNullOrWhiteSpace(query);
            Dictionary<string, string> queryFilters = hasQuery ? ParseSimpleQuery(query) : new Dictionary<string, string>();

            for (int i = 1; i < lines.Length; i++)
            {
                string[] values = lines[i].Split(_config.CsvDelimiter);
                // Rows whose cell count differs from the header count are skipped rather than
                // partly mapped.
                if (values.Length != headers.Length) continue;

                JObject row = new JObject();
                bool includeRow = true;

                for (int j = 0; j < headers.Length; j++)
                {
                    row[headers[j]] = values[j];

                    // Simple filter check
                    if (hasQuery && queryFilters.ContainsKey(headers[j]) && values[j] != queryFilters[headers[j]])
                    {
                        includeRow = false;
                    }
                }

                if (includeRow)
                {
                    result.Add(row);
                }
            }
        }
        finally
        {
            semaphore.Release();
        }

        return result;
    }

    /// <summary>
    /// Reads a JSON table as an array, or as a one-element array if the file holds a single object,
    /// and keeps objects matching every simple filter. Content that is neither array nor object
    /// gives an empty result.
    /// </summary>
    private async Task<JArray> QueryJsonData(string filePath, string query)
    {
        var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        try
        {
            if (!File.Exists(filePath))
            {
                return new JArray();
            }

            string content = await File.ReadAllTextAsync(filePath);

            // Try parsing as JSON array first
            JArray jsonArray;
            try
            {
                // Deserializing object text as a JArray throws, which sends the read into the
                // single-object branch below.
                jsonArray = JsonConvert.DeserializeObject<JArray>(content);
            }
            catch
            {
                // If not an array, try single object
                try
                {
                    var singleObject = JsonConvert.DeserializeObject<JObject>(content);
                    jsonArray = new JArray { singleObject };
                }
                catch
                {
                    // Neither valid JSON array nor object
                    return new JArray();
                }
            }

            if (string.IsNullOrWhiteSpace(query))
            {
                return jsonArray;
            }

            Dictionary<string, string> queryFilters = ParseSimpleQuery(query);
            JArray result = new JArray();

            // Each element is cast to JObject by the foreach, so an array holding any other kind
            // of token throws here.
            foreach (JObject obj in jsonArray)
            {
                bool includeObject = true;

                foreach (var filter in queryFilters)
                {
                    // Values are compared through their text form, so a number matches its digits:
                    // {"id":5} passes "id=5". A missing key or any mismatch rejects the object.
                    if (!obj.ContainsKey(filter.Key) || obj[filter.Key].ToString() != filter.Value)
                    {
                        includeObject = false;
                        break;
                    }
                }

                if (includeObject)
                {
                    result.Add(obj);
                }
            }

            return result;
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Loads the array the same way as QueryJsonData, under the same per-path lock, then runs the
    /// query object through ApplyAdvancedFilters. A blank query returns every record.
    /// </summary>
    private async Task<JArray> QueryJsonAdvancedInternal(string filePath, string queryJson)
    {
        var semaphore = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        try
        {
            if (!File.Exists(filePath))
            {
                return new JArray();
            }

            string content = await File.ReadAllTextAsync(filePath);

            // Parse the JSON data first
            JArray jsonArray;
            try
            {
                jsonArray = JsonConvert.DeserializeObject<JArray>(content);
            }
            catch
            {
                // If not an array, try single object
                try
                {
                    var singleObject = JsonConvert.DeserializeObject<JObject>(content);
                    jsonArray = new JArray { singleObject };
                }
                catch
                {
                    // Neither valid JSON array nor object
                    return new JArray();
                }
            }

            if (string.IsNullOrWhiteSpace(queryJson))
            {
                return jsonArray;
            }

            // Parse the query JSON
            try
            {
                var queryObject = JsonConvert.DeserializeObject<JObject>(queryJson);
                return ApplyAdvancedFilters(jsonArray, queryObject);
            }
            catch (JsonReaderException ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FileStorage",
                    $"Invalid JSON query format: {ex.Message}", $"Query: {queryJson}");
                // Bad query JSON is logged here and then again by QueryJsonAdvanced, which catches
                // the ArgumentException; the finally block releases the lock either way.
                throw new ArgumentException($"Invalid JSON query format: {ex.Message}");
            }
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Applies the stages in a fixed order: filter, sort, skip, limit, projection. For example
    /// {"filter":{"age":{"$gte":18}},"sort":{"name":1},"skip":10,"limit":5,"projection":["name"]}
    /// keeps adults, orders them by name, drops the first ten and returns the names of the next
    /// five.
    /// </summary>
    private JArray ApplyAdvancedFilters(JArray data, JObject query)
    {
        JArray result = (JArray)data.DeepClone();

        // Apply filters
        if (query.ContainsKey("filter"))
        {
            // A "filter" that is not an object becomes null through the "as" cast, and
            // ApplyFilters then returns the data unchanged.
            result = ApplyFilters(result, query["filter"] as JObject);
        }

        // Apply sorting
        if (query.ContainsKey("sort"))
        {
            result = ApplySort(result, query["sort"]);
        }

        // Apply skip
        if (query.ContainsKey("skip") && query["skip"].Type == JTokenType.Integer)
        {
            // Skip counts from the start of the filtered and sorted list: 10 items with skip 3
            // leave items 3 through 9, seven in all.
            int skip = query["skip"].Value<int>();
            if (skip > 0 && skip < result.Count)
            {
                JArray skipped = new JArray();
                for (int i = skip; i < result.Count; i++)
                {
                    skipped.Add(result[i]);
                }
                result = skipped;
            }
        }

        // Apply limit
        if (query.ContainsKey("limit") && query["limit"].Type == JTokenType.Integer)
        {
            // Limit keeps the first items of what is left: 7 items with limit 5 keep the first 5,
            // and a limit at or above the count changes nothing.
            int limit = query["limit"].Value<int>();
            if (limit > 0 && result.Count > limit)
            {
                JArray limited = new JArray();
                for (int i = 0; i < limit; i++)
                {
                    limited.Add(result[i]);
                }
                result = limited;
            }
        }

        // Apply projection (fields selection)
        if (query.ContainsKey("projection"))
        {
            result = ApplyProjection(result, query["projection"]);
        }

        return result;
    }

    /// <summary>
    /// Keeps items for which every property of the filter object passes EvaluateFilter, so the
    /// conditions are joined with AND and checking stops at the first failure.
    /// </summary>
    private JArray ApplyFilters(JArray data, JObject filters)
    {
        if (filters == null) return data;

        JArray result = new JArray();

        foreach (JObject item in data)
        {
            bool includeItem = true;

            foreach (var filter in filters.Properties())
            {
                if (!EvaluateFilter(item, filter.Name, filter.Value))
                {
                    includeItem = false;
                    break;
                }
            }

            if (includeItem)
            {
                result.Add(item);
            }
        }

        return result;
    }

    /// <summary>
    /// A plain value must equal the field's value deeply. An object value holds operators that must
    /// all pass; an operator name it doesn't know is ignored.
    /// </summary>
    private bool EvaluateFilter(JObject item, string field, JToken filterValue)
    {
        // A missing field fails every condition, including $ne, so {"x":{"$ne":1}} drops items
        // that have no x.
        if (!item.ContainsKey(field))
            return false;

        JToken itemValue = item[field];

        // Handle different filter types
        if (filterValue is JObject operatorFilter)
        {
            // Handle operators like $gt, $lt, $eq, $ne, $in, $nin
            foreach (var op in operatorFilter.Properties())
            {
                switch (op.Name)
                {
                    case "$eq":
                        if (!JToken.DeepEquals(itemValue, op.Value))
                            return false;
                        break;
                    case "$ne":
                        if (JToken.DeepEquals(itemValue, op.Value))
                            return false;
                        break;
                    case "$gt":
                        // A failed comparison counts as not passing, so $gt, $gte, $lt and $lte
                        // drop items whose value cannot be compared with the operand.
                        if (!CompareValues(itemValue, op.Value, out int gtResult) || gtResult <= 0)
                            return false;
                        break;
                    case "$gte":
                        if (!CompareValues(itemValue, op.Value, out int gteResult) || gteResult < 0)
                            return false;
                        break;
                    case "$lt":
                        if (!CompareValues(itemValue, op.Value, out int ltResult) || ltResult >= 0)
                            return false;
                        break;
                    case "$lte":
                        if (!CompareValues(itemValue, op.Value, out int lteResult) || lteResult > 0)
                            return false;
                        break;
                    case "$in":
                        if (op.Value is JArray inArray && !inArray.Contains(itemValue))
                            return false;
                        break;
                    case "$nin":
                        if (op.Value is JArray ninArray && ninArray.Contains(itemValue))
                            return false;
                        break;
                    case "$regex":
                        // The operand's text is used as the pattern and only string values can
                        // match: {"name":{"$regex":"^A"}} keeps names starting with A and drops
                        // items whose name is a number.
                        if (itemValue.Type != JTokenType.String || !System.Text.RegularExpressions.Regex.IsMatch(itemValue.ToString(), op.Value.ToString()))
                            return false;
                        break;
                }
            }
        }
        else
        {
            // Simple equality check
            if (!JToken.DeepEquals(itemValue, filterValue))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Compares only when both tokens share one of four types: integer, float, string or date. The
    /// out value is negative, zero or positive, and false is returned for mixed types, so 3 against
    /// 2.5 (integer against float) cannot be compared. An integer outside the int range makes
    /// Value&lt;int&gt; throw, and the catch also returns false.
    /// </summary>
    private bool CompareValues(JToken value1, JToken value2, out int result)
    {
        result = 0;
        try
        {
            if (value1.Type == JTokenType.Integer && value2.Type == JTokenType.Integer)
            {
                result = value1.Value<int>().CompareTo(value2.Value<int>());
                return true;
            }
            else if (value1.Type == JTokenType.Float && value2.Type == JTokenType.Float)
            {
                result = value1.Value<double>().CompareTo(value2.Value<double>());
                return true;
            }
            else if (value1.Type == JTokenType.String && value2.Type == JTokenType.String)
            {
                result = string.Compare(value1.Value<string>(), value2.Value<string>());
                return true;
            }
            else if (value1.Type == JTokenType.Date && value2.Type == JTokenType.Date)
            {
                result = value1.Value<DateTime>().CompareTo(value2.Value<DateTime>());
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sorts a copy by an object of field-to-direction pairs, tried in property order, or by a
    /// two-element array of field and direction. Any other shape returns the copy unsorted.
    /// </summary>
    private JArray ApplySort(JArray data, JToken sortConfig)
    {
        if (sortConfig == null) return data;

        JArray result = (JArray)data.DeepClone();

        if (sortConfig is JObject sortObject)
        {
            // Handle sorting by multiple fields
            var sortFields = new List<(string field, int direction)>();
            foreach (var sort in sortObject.Properties())
            {
                // 1 sorts ascending and -1 descending; the comparison result is multiplied by this
                // number.
                int direction = sort.Value.Value<int>(); // 1 for ascending, -1 for descending
                sortFields.Add((sort.Name, direction));
            }

            // Sort by fields in specified order
            var sorted = result.Cast<JObject>().ToList();
            // Later fields break ties on earlier ones; items equal on all fields compare as 0, and
            // since List.Sort is not stable, such items may change order.
            sorted.Sort((a, b) =>
            {
                foreach (var (field, direction) in sortFields)
                {
                    JToken aValue = a.ContainsKey(field) ? a[field] : null;
                    JToken bValue = b.ContainsKey(field) ? b[field] : null;

                    int compareResult = CompareJTokens(aValue, bValue);
                    if (compareResult != 0)
                    {
                        return compareResult * direction;
                    }
                }
                return 0;
            });

            result = new JArray(sorted);
        }
        else if (sortConfig is JArray sortArray && sortArray.Count == 2 && sortArray[0].Type == JTokenType.String)
        {
            // Single sort: [field, direction]
            string field = sortArray[0].Value<string>();
            int direction = sortArray[1].Value<int>();

            var sorted = result.Cast<JObject>().ToList();
            sorted.Sort((a, b) =>
            {
                JToken aValue = a.ContainsKey(field) ? a[field] : null;
                JToken bValue = b.ContainsKey(field) ? b[field] : null;

                return CompareJTokens(aValue, bValue) * direction;
            });

            result = new JArray(sorted);
        }

        return result;
    }

    /// <summary>
    /// Orders tokens for sorting. A missing value sorts before any present value when ascending,
    /// and tokens of the same supported type compare by value.
    /// </summary>
    private int CompareJTokens(JToken a, JToken b)
    {
        if (a == null && b == null) return 0;
        if (a == null) return -1;
        if (b == null) return 1;

        try
        {
            if (a.Type == JTokenType.Integer && b.Type == JTokenType.Integer)
            {
                return a.Value<int>().CompareTo(b.Value<int>());
            }
            else if (a.Type == JTokenType.Float && b.Type == JTokenType.Float)
            {
                return a.Value<double>().CompareTo(b.Value<double>());
            }
            else if (a.Type == JTokenType.String && b.Type == JTokenType.String)
            {
                return string.Compare(a.Value<string>(), b.Value<string>());
            }
            else if (a.Type == JTokenType.Date && b.Type == JTokenType.Date)
            {
                return a.Value<DateTime>().CompareTo(b.Value<DateTime>());
            }
            else
            {
                // Fallback to string comparison
                return string.Compare(a.ToString(), b.ToString());
            }
        }
        catch
        {
            // Fallback to string comparison
            return string.Compare(a.ToString(), b.ToString());
        }
    }

    /// <summary>
    /// An object projection keeps only the fields marked 1 if any are marked, otherwise every field
    /// except those marked 0. An array projection keeps the named fields. Any other token gives an
    /// empty array.
    /// </summary>
    private JArray ApplyProjection(JArray data, JToken projection)
    {
        if (projection == null) return data;

        JArray result = new JArray();

        if (projection is JObject projectionObj)
        {
            // Format: {"field1": 1, "field2": 0}
            bool includeAll = true;
            HashSet<string> includedFields = new HashSet<string>();
            HashSet<string> excludedFields = new HashSet<string>();

            foreach (var field in projectionObj.Properties())
            {
                // A value of 1 adds the field to the kept set and 0 adds it to the dropped set;
                // other numbers are ignored. Once any field is marked 1, exclusions have no
                // effect: {"name":1,"_id":0} returns objects holding only name.
                if (field.Value.Value<int>() == 1)
                {
                    includeAll = true;
                    includedFields.Add(field.Name);
                }
                else if (field.Value.Value<int>() == 0)
                {
                    excludedFields.Add(field.Name);
                }
            }

            foreach (JObject item in data)
            {
                JObject projectedItem = new JObject();

                if (includeAll && includedFields.Count > 0)
                {
                    // Include only specified fields
                    foreach (string field in includedFields)
                    {
                        if (item.ContainsKey(field))
                        {
                            projectedItem[field] = item[field];
                        }
                    }
                }
                else
                {
                    // Include all except excluded fields
                    foreach (var prop in item.Properties())
                    {
                        if (!excludedFields.Contains(prop.Name))
                        {
                            projectedItem[prop.Name] = prop.Value;
                        }
                    }
                }

                result.Add(projectedItem);
            }
        }
        else if (projection is JArray fieldArray)
        {
            // Format: ["field1", "field2"]
            HashSet<string> fields = fieldArray.Select(f => f.Value<string>()).ToHashSet();

            foreach (JObject item in data)
            {
                JObject projectedItem = new JObject();
                foreach (string field in fields)
                {
                    if (item.ContainsKey(field))
                    {
                        projectedItem[field] = item[field];
                    }
                }
                result.Add(projectedItem);
            }
        }

        return result;
    }

    /// <summary>
    /// Splits on commas, then each part on '=', and keeps only parts with exactly one '=', trimmed
    /// on both sides: "a=1, b = 2, c=x=y" gives a = 1 and b = 2. A repeated key keeps its last
    /// value.
    /// </summary>
    private Dictionary<string, string> ParseSimpleQuery(string query)
    {
        Dictionary<string, string> filters = new Dictionary<string, string>();

        if (string.IsNullOrWhiteSpace(query))
        {
            return filters;
        }

        // Simple implementation for key=value pairs separated by commas
        string[] pairs = query.Split(',');
        foreach (string pair in pairs)
        {
            string[] keyValue = pair.Split('=');
            if (keyValue.Length ==2)
            {
                filters[keyValue[0].Trim()] = keyValue[1].Trim();
            }
        }

        return filters;
    }

    private string FormatValueForCsv(JToken value)
    {
        // A missing value becomes an empty cell.
        if (value == null)
        {
            return "";
        }

        // If the value contains the delimiter or quotes, we need to escape it
        string strValue = value.Type == JTokenType.String ? value.ToString() : value.ToString(Formatting.None);
        // Values are quoted when they hold the delimiter, a quote or a newline. Example: a"b
        // becomes "a""b"; string tokens are written without their JSON quotes.
        if (strValue.Contains(_config.CsvDelimiter) || strValue.Contains("\"") || strValue.Contains("\n"))
        {
            // Escape quotes by doubling them and wrap the entire value in quotes
            return $"\"{strValue.Replace("\"", "\"\"")}\"";
        }

        return strValue;
    }

    /// <summary>
    /// Maps each top-level property to int, double, bool or DateTime by its token type, with string
    /// for everything else, including nested objects and arrays. Timestamp is added as string when
    /// timestamps are configured.
    /// </summary>
    private Dictionary<string, Type> ExtractSchema(JObject data)
    {
        var schema = new Dictionary<string, Type>();
        foreach (var property in data.Properties())
        {
            Type type = typeof(string); // Default to string

            if (property.Value.Type == JTokenType.Integer)
                type = typeof(int);
            else if (property.Value.Type == JTokenType.Float)
                type = typeof(double);
            else if (property.Value.Type == JTokenType.Boolean)
                type = typeof(bool);
            else if (property.Value.Type == JTokenType.Date)
                type = typeof(DateTime);

            schema[property.Name] = type;
        }

        // Add timestamp if configured
        if (_config.IncludeTimestamp && !schema.ContainsKey("timestamp"))
            schema["timestamp"] = typeof(string);

        return schema;
    }

    /// <summary>
    /// Builds the configuration from the route's FILE_STORAGE_CONFIG entry, or from its
    /// SOURCE_CONFIG entry when the first is absent, and throws when neither exists. Text settings
    /// go through bool.Parse, int.Parse and Enum.Parse, so a malformed value throws here rather
    /// than later.
    /// </summary>
    public static FileStorageConfig GetFileStorageConfig(RouteProvider route)
    {
        // Try FILE_STORAGE_CONFIG first (generic)
        var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("FILE_STORAGE_CONFIG", StringComparison.OrdinalIgnoreCase));

        // Fallback to SOURCE_CONFIG (when used as source)
        if (config == null) {
            config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("SOURCE_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (config == null) {
                throw new Exception($"FILE_STORAGE_CONFIG not found in connector {route.Name}");
            }
        }

        var formatStr = RouteHandler.GetResolvedSetting(config.Settings, "FORMAT", "JSON");
        // Format names match without regard to case, so "csv" selects CSV, and an unknown name
        // throws.
        var fileStorageFormat = Enum.Parse<FileStorageFormat>(formatStr, true);

        // The default file pattern follows the format, so with no FILE_PATTERN setting table
        // "orders" maps to orders.csv or orders.json.
        string defaultPattern = fileStorageFormat == FileStorageFormat.CSV ? "{0}.csv" : "{0}.json";

        // Get file pattern
        string filePattern = RouteHandler.GetResolvedSetting(config.Settings, "FILE_PATTERN", defaultPattern);

        // Use {0} when the pattern only holds {1}
        if (filePattern.Contains("{1}") && !filePattern.Contains("{0}"))
        {
            // For example "{1}_data.json" becomes "{0}_data.json", so the table name still fills
            // the slot.
            filePattern = filePattern.Replace("{1}", "{0}");
        }

        // Defaults: directory "data", appending on, timestamps on, comma delimiter, and at most
        // 10000 records per JSON file.
        return new FileStorageConfig
        {
            StorageDirectory = RouteHandler.GetResolvedSetting(config.Settings, "STORAGE_DIR", "data"),
            Format = fileStorageFormat,
            FileNamePattern = filePattern,
            AppendToExisting = bool.Parse(RouteHandler.GetResolvedSetting(config.Settings, "APPEND", "true")),
            DateFormat = RouteHandler.GetResolvedSetting(config.Settings, "DATE_FORMAT", "yyyy-MM-dd HH:mm:ss"),
            CsvDelimiter = RouteHandler.GetResolvedSetting(config.Settings, "CSV_DELIMITER", ","),
            IncludeTimestamp = bool.Parse(RouteHandler.GetResolvedSetting(config.Settings, "INCLUDE_TIMESTAMP", "true")),
            MaxRecordsPerFile = int.Parse(RouteHandler.GetResolvedSetting(config.Settings, "MAX_RECORDS", "10000"))
        };
    }

    // IEventBasedRoute implementation
    public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
    {
        // An unknown event name throws before the try block, so this failure is not logged here.
        if (!_events.TryGetValue(eventName, out var dbEvent))
        {
            throw new Exception($"Event '{eventName}' not found in FileStorage connector '{Name}'");
        }

        try
        {
            string query = dbEvent.Query;

            // Replace parameters if provided
            if (parameters != null)
            {
                // Parameters are substituted first and the result is then sorted: text holding
                // both "table:" and "data:" is run as a store, and anything else is run as a
                // query.
                query = ParameterReplacer.ReplaceParameters(query, parameters);
            }

            // Handle store type operations
            if (query.Contains("table:") && query.Contains("data:"))
            {
                // This is a store operation
                string result = await ExecuteStoreOperationAsync(query);

                // Publish result to destination topic if specified
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // Map destination topic: replace wildcards with matched values from source topic
                    var sourceTopic = dbEvent.SourceTopic;
                    var destinationTopic = dbEvent.DestinationTopic;
                    // Without a source_topic parameter the mapping gets an empty source value, as
                    // it does for timer-driven runs, which pass no parameters.
                    var sourceTopicValue = parameters?.TryGetValue("source_topic", out var st) == true ? st?.ToString() : "";
                    var sourceTopicForMapping = sourceTopicValue ?? "";
                    var mappedDestinationTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, sourceTopicForMapping);
                    // PublishToTopic logs its own failures and does not rethrow, so a failed
                    // publish does not fail the event.
                    await PublishToTopic(mappedDestinationTopic, result);
                }
            }
            else
            {
                // Handle query operations
                string tableName = "";

                // Try to parse CLEAN format JSON first
                if (query.StartsWith("CLEAN:"))
                {
                    // CLEAN text is converted to standard JSON only to read the table name; if
                    // that fails, the warning is logged and the table name comes from the event
                    // name.
                    var properJson = ParameterReplacer.ConvertCleanJsonToProperJson(query);
                    try
                    {
                        var queryObj = JsonConvert.DeserializeObject<JObject>(properJson);
                        if (queryObj.ContainsKey("table"))
                        {
                            tableName = queryObj["table"].ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        // If JSON parsing fails, continue with empty tableName and let fallback logic handle it
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "FileStorageClient",
                            "ExecuteEventAsync", $"CLEAN query parsing failed: {ex.Message}");
                    }
                }
                // Try to parse as regular JSON
                else if (query.TrimStart().StartsWith("{"))
                {
                    try
                    {
                        // Remove any escape characters that might be present
                        var cleanedQuery = query.Replace("\\\"", "\"");
                        // Escaped quotes are turned into plain quotes before parsing, for queries
                        // that arrive with their quotes still escaped.
                        var queryObj = JsonConvert.DeserializeObject<JObject>(cleanedQuery);
                        if (queryObj.ContainsKey("table"))
                        {
                            tableName = queryObj["table"].ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        // If JSON parsing fails, continue with empty tableName and let fallback logic handle it
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "FileStorageClient",
                            "ExecuteEventAsync", $"JSON parsing failed: {ex.Message}. Query: {query}");
                    }
                }

                // If still no table name, try to extract from event name
                // Convert EVENT names to lowercase table names
                if (string.IsNullOrEmpty(tableName))
                {
                    // The event name is lowercased and the words query, all, events and event are
                    // removed: "SensorQuery" gives "sensorquery" and then "sensor". Trim removes
                    // whitespace only, so other separators stay.
                    tableName = eventName.ToLowerInvariant()
                        .Replace("query", "")
                        .Replace("all", "")
                        .Replace("events", "")
                        .Replace("event", "")
                        .Trim();

                    // Use default table name if still empty
                    if (string.IsNullOrEmpty(tableName))
                    {
                        // A name made only of the removed words, such as "QueryAll", ends up empty
                        // and maps to the table "default".
                        tableName = "default";
                    }
                }

                // The full query text also goes to QueryData as its key=value filter text, where
                // only comma-separated parts with exactly one '=' become filters.
                JArray result = await QueryData(tableName, query);

                // Publish result to destination topic if specified
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // Map destination topic: replace wildcards with matched values from source topic
                    var sourceTopic = dbEvent.SourceTopic;
                    var destinationTopic = dbEvent.DestinationTopic;
                    var sourceTopicValue = parameters?.TryGetValue("source_topic", out var st2) == true ? st2?.ToString() : "";
                    var sourceTopicForMapping = sourceTopicValue ?? "";
                    var mappedDestinationTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, sourceTopicForMapping);
                    // The matching records are published as one serialized JSON array.
                    await PublishToTopic(mappedDestinationTopic, JsonConvert.SerializeObject(result));
                }
            }
        }
        catch (Exception ex)
        {
            // Every failure after the lookup is logged with the event and route names and then
            // rethrown; the timer callback in StartAsync catches and drops the rethrown exception.
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FileStorageClient", "ExecuteEventAsync",
                $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
            throw;
        }
    }

    public IEnumerable<DatabaseEvent> GetEvents()
    {
        // Returns a live view of the dictionary values, so AddEvent or RemoveEvent during
        // enumeration makes the enumerator throw.
        return _events.Values;
    }

    /// <summary>
    /// Marks the route running and creates one timer for each time-based event that has a schedule
    /// it can read. Events added after this call get no timer until the route is stopped and
    /// started again.
    /// </summary>
    public async Task StartAsync()
    {
        if (_isRunning)
        {
            return;
        }

        _isRunning = true;
        Status.RecordConnected();

        // Initialize scheduled execution for BASED_ON_TIME events
        foreach (var kvp in _events)
        {
            string eventName = kvp.Key;
            DatabaseEvent dbEvent = kvp.Value;

            // A schedule that reads as zero seconds, has the wrong shape or uses an unknown unit
            // gives 0, so its event gets no timer at all.
            if (dbEvent.Type == DatabaseEvent.EventType.BASED_ON_TIME && !string.IsNullOrEmpty(dbEvent.Schedule))
            {
                int scheduleSeconds = ParseScheduleToSeconds(dbEvent.Schedule);
                if (scheduleSeconds > 0)
                {
                    // Due time is zero, so the first run happens immediately on start, then every
                    // scheduleSeconds. The callback is async void through the lambda, so an
                    // exception from the event is caught here; ExecuteEventAsync logs it.
                    var timer = new System.Threading.Timer(
                        async _ =>
                        {
                            try
                            {
                                await ExecuteEventAsync(eventName);
                            }
                            catch (Exception)
                            {
                            }
                        },
                        null,
                        TimeSpan.Zero,
                        TimeSpan.FromSeconds(scheduleSeconds)
                    );
                    // Timers are stored by event name so RemoveEvent can dispose the timer of a
                    // single event.
                    _scheduledTimers[eventName] = timer;
                }
            }
        }

        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FileStorageClient",
            "StartAsync", $"Started event-based FileStorage route '{Name}'");
    }

    /// <summary>
    /// Disposes every timer and marks the route disconnected; registered events stay, so calling
    /// StartAsync again restores their schedules.
    /// </summary>
    public async Task StopAsync()
    {
        if (!_isRunning)
        {
            return;
        }

        _isRunning = false;

        // Dispose all scheduled timers
        foreach (var timer in _scheduledTimers.Values)
        {
            timer?.Dispose();
        }
        // Clearing the map leaves no disposed timers behind for RemoveEvent or the next StartAsync
        // to meet.
        _scheduledTimers.Clear();

        Status.RecordDisconnected();
        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FileStorageClient",
            "StopAsync", $"Stopped event-based FileStorage route '{Name}'");
    }

    public void AddEvent(DatabaseEvent dbEvent)
    {
        // Replaces any event with the same name; the new event's schedule takes effect only at the
        // next StartAsync.
        _events[dbEvent.Name] = dbEvent;
    }

    public void RemoveEvent(string eventName)
    {
        // The timer is disposed only when the event existed, so removing an unknown name does
        // nothing.
        if (_events.Remove(eventName))
        {
            // Remove scheduled timer if exists
            if (_scheduledTimers.TryRemove(eventName, out var timer))
            {
                timer?.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads table and data from the event query, converting CLEAN text first, and stores the data
    /// through StoreData without model fields, so the whole record is written. Returns a small JSON
    /// object that reports success, the table, a UTC time and the format.
    /// </summary>
    private async Task<string> ExecuteStoreOperationAsync(string query)
    {
        try
        {
            // Parse the query to extract table and data
            var queryToParse = query;

            // Convert CLEAN format if needed
            if (query.StartsWith("CLEAN:"))
            {
                queryToParse = ParameterReplacer.ConvertCleanJsonToProperJson(query);
            }

            var storeObj = JsonConvert.DeserializeObject<JObject>(queryToParse);

            if (!storeObj.ContainsKey("table") || !storeObj.ContainsKey("data"))
            {
                throw new Exception("Store operation must contain 'table' and 'data' fields");
            }

            string tableName = storeObj["table"].ToString();
            // The data token is turned back into text for StoreData to parse again, so it must be
            // a JSON object; an array or a plain value makes the store throw.
            JToken data = storeObj["data"];

            // Store the data using the existing method
            await StoreData(tableName, data.ToString());

            // Return success response
            var response = new
            {
                success = true,
                table = tableName,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                format = _config.Format.ToString()
            };

            return JsonConvert.SerializeObject(response);
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FileStorageClient",
                "ExecuteStoreOperationAsync", $"Error executing store operation in route '{Name}': {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Queues the payload on the station runtime with QoS 0 and no priority; an exception from
    /// queueing is logged and not passed on to the caller.
    /// </summary>
    private async Task PublishToTopic(string topic, string payload)
    {
        try
        {
            // Use the StationRuntime queue system
            StationRuntime.SendPublishOfTopic(
                topic: topic,
                payload: payload,
                origin: "FileStorageClient",
                qos: 0,
                priority: false
            );
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FileStorageClient",
                "PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
        }
    }

    /// <summary>
    /// Reads schedules of the form "&lt;integer&gt; &lt;unit&gt;" in seconds, minutes, hours or
    /// days, singular or plural and in any case: "5 minutes" gives 300 and "2 Hours" gives 7200.
    /// "5min", "five minutes" and an empty string give 0.
    /// </summary>
    private int ParseScheduleToSeconds(string schedule)
    {
        if (string.IsNullOrWhiteSpace(schedule))
            return 0;

        var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
            return 0;

        if (!int.TryParse(parts[0], out int value))
            return 0;

        var unit = parts[1].ToLowerInvariant();
        return unit switch
        {
            "second" or "seconds" => value,
            "minute" or "minutes" => value * 60,
            "hour" or "hours" => value * 3600,
            "days" or "day" => value * 86400,
            _ => 0
        };
    }
}

/// <summary>
/// Chooses both the writer and the reader for every table of a route; the advanced JSON query works
/// only with JSON.
/// </summary>
public enum FileStorageFormat
{
    CSV,
    JSON
}

/// <summary>
/// Settings built by GetFileStorageConfig and read throughout FileStorageClient; the client keeps a
/// reference to the object it was given at construction.
/// </summary>
public class FileStorageConfig
{
    public string StorageDirectory { get; set; }
    public FileStorageFormat Format { get; set; }
    public string FileNamePattern { get; set; } // e.g., "{0}_data.json" where {0} is table name
    /// <summary>
    /// Read only by the JSON writer; CSV stores always append a line to the file.
    /// </summary>
    public bool AppendToExisting { get; set; }
    /// <summary>
    /// Format used for the timestamp added to stored records.
    /// </summary>
    public string DateFormat { get; set; }
    /// <summary>
    /// May be longer than one character, and is used both to join cells on write and to split lines
    /// on read.
    /// </summary>
    public string CsvDelimiter { get; set; }
    public bool IncludeTimestamp { get; set; }
    /// <summary>
    /// Zero or a negative value turns trimming off; only JSON writes trim, so CSV files are never
    /// cut.
    /// </summary>
    public int MaxRecordsPerFile { get; set; }
}
