// Stand-in for an OpenSearch server, for runs and tests on this machine: the REST calls the OPENSEARCH route makes.
// GET / answers the version banner. PUT /<index>/_doc/<id> stores the JSON document (201 "created", or 200
// "updated" with the next _version). POST /<index>/_search and POST /_search search the stored documents with
// "query" match_all, term ({"term": {"f": v}} or {"f": {"value": v}}: an equal value) or match ({"match": {"f": text}}
// or {"f": {"query": text}}: a word of the text, in any case, among the field's words; other values must be equal),
// and "size" (default 10). A dotted field reaches into objects, arrays match by any element, "f.keyword" is "f".
// Hits come in the order stored, each scoring 1 (no relevance ranking), with their _source. An index list ("a,b")
// and "*" wildcards are searched together; a named index that holds nothing answers 404; other query kinds and
// search keys answer 400. Documents are kept in memory only. Binds 127.0.0.1 on the port given as argument, else 9200.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var port = args.Length > 0 ? int.Parse(args[0]) : 9200;
var indices = new Dictionary<string, OrderedDictionary<string, Doc>>(); // locked while read or written

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapGet("/", () => Results.Json(new JsonObject
{
    ["name"] = "opensearch-stub", ["cluster_name"] = "opensearch-stub",
    ["version"] = new JsonObject { ["distribution"] = "opensearch", ["number"] = "2.11.0" },
}));

app.MapPut("/{index}/_doc/{id}", async (string index, string id, HttpRequest request) =>
{
    if (await BodyOf(request) is not JsonObject source)
        return Error(400, "mapper_parsing_exception", "the document is not a JSON object");
    Doc doc;
    lock (indices)
    {
        var docs = indices.TryGetValue(index, out var found) ? found : indices[index] = new();
        docs[id] = doc = new Doc(source, docs.TryGetValue(id, out var old) ? old.Version + 1 : 1);
    }
    return Results.Json(new JsonObject
    {
        ["_index"] = index, ["_id"] = id, ["_version"] = doc.Version, ["result"] = doc.Version == 1 ? "created" : "updated",
        ["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 },
    }, statusCode: doc.Version == 1 ? 201 : 200);
});

app.MapPost("/_search", (HttpRequest request) => Search(request, "*"));
app.MapPost("/{index}/_search", (string index, HttpRequest request) => Search(request, index));

await app.StartAsync();
Console.WriteLine($"OpenSearch stand-in on http://127.0.0.1:{port}");
await app.WaitForShutdownAsync();

async Task<IResult> Search(HttpRequest request, string names)
{
    if (await BodyOf(request) is not JsonObject search)
        return Error(400, "parsing_exception", "the search body is not a JSON object");
    if (search.Select(p => p.Key).FirstOrDefault(k => k is not ("query" or "size")) is { } key)
        return Error(400, "parsing_exception", $"[{key}] is not supported by this stand-in");
    var query = search["query"] ?? new JsonObject { ["match_all"] = new JsonObject() };
    if (query is not JsonObject { Count: 1 } clause || clause.First().Key is not ("match_all" or "term" or "match"))
        return Error(400, "parsing_exception", "this stand-in knows match_all, term and match, not " + query.ToJsonString());
    var (kind, spec) = clause.First();
    Func<JsonObject, bool> matches = _ => true;
    if (kind != "match_all")
    {
        if (spec is not JsonObject { Count: 1 } on)
            return Error(400, "parsing_exception", $"[{kind}] query takes one field");
        var (field, given) = on.First();
        var wanted = given is JsonObject inner ? inner[kind == "term" ? "value" : "query"] : given;
        var path = (field.EndsWith(".keyword") ? field[..^8] : field).Split('.');
        matches = source => ValuesAt(source, path, 0).Any(v => kind == "term" ? Same(v, wanted) : Matches(v, wanted));
    }

    var pattern = new Regex("^(" + string.Join("|", names.Split(',').Select(n => Regex.Escape(n).Replace(@"\*", ".*"))) + ")$");
    List<JsonNode> hits;
    lock (indices)
    {
        if (names.Split(',').FirstOrDefault(n => !n.Contains('*') && !indices.ContainsKey(n)) is { } missing)
            return Error(404, "index_not_found_exception", $"no such index [{missing}]");
        hits = indices.Where(i => pattern.IsMatch(i.Key))
            .SelectMany(i => i.Value.Where(d => matches(d.Value.Source)).Select(d => (JsonNode)new JsonObject
            {
                ["_index"] = i.Key, ["_id"] = d.Key, ["_score"] = 1.0, ["_source"] = d.Value.Source.DeepClone(),
            })).ToList();
    }
    return Results.Json(new JsonObject
    {
        ["took"] = 0, ["timed_out"] = false,
        ["hits"] = new JsonObject
        {
            ["total"] = new JsonObject { ["value"] = hits.Count, ["relation"] = "eq" },
            ["hits"] = new JsonArray(hits.Take((int?)search["size"] ?? 10).ToArray()),
        },
    });
}

static async Task<JsonNode?> BodyOf(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body); }
    catch (JsonException) { return null; }
}

// The values at a dotted path; an array on the way gives each of its elements.
static IEnumerable<JsonNode?> ValuesAt(JsonNode? node, string[] path, int at)
{
    if (node is JsonArray list) return list.SelectMany(n => ValuesAt(n, path, at));
    if (at == path.Length) return [node];
    return node is JsonObject o && o.TryGetPropertyValue(path[at], out var next) ? ValuesAt(next, path, at + 1) : [];
}

static bool Same(JsonNode? a, JsonNode? b) =>
    a?.GetValueKind() == JsonValueKind.Number && b?.GetValueKind() == JsonValueKind.Number
        ? a.GetValue<double>() == b.GetValue<double>()
        : JsonNode.DeepEquals(a, b);

static bool Matches(JsonNode? value, JsonNode? text) =>
    value?.GetValueKind() == JsonValueKind.String && text?.GetValueKind() == JsonValueKind.String
        ? Words(text).Intersect(Words(value)).Any()
        : Same(value, text);

static IEnumerable<string> Words(JsonNode text) =>
    Regex.Split(text.GetValue<string>().ToLowerInvariant(), @"\W+").Where(w => w.Length > 0);

static IResult Error(int status, string type, string reason) => Results.Json(new JsonObject
{
    ["error"] = new JsonObject { ["type"] = type, ["reason"] = reason }, ["status"] = status,
}, statusCode: status);

record Doc(JsonObject Source, long Version);
