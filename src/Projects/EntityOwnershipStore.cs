/*
 * Keeps a process-wide, in-memory index that maps "type:name" keys to the project, file and cell
 * that last claimed each entity, and saves or restores it as an indented JSON object. Every read
 * and write of the dictionary happens under the Gate lock. LoadOrMigrate holds that lock while it
 * calls TryGet and Set, which works because a C# lock can be re-entered by the same thread. At
 * startup LoadOrMigrate rebuilds the index in one of three ways: from the index file, from a
 * legacy array of rule names, or by crediting running entities to the persisted active project.
 * Persist writes the index back to disk, and OriginFor turns a lookup into the origin label used
 * by the catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TalroTix.Commands;

namespace TalroTix.Projects
{
    /// <summary>One entity's ownership/origin recorded by the last applied configuration.</summary>
    internal sealed class EntityOwnershipEntry
    {
        /// <summary>
        /// These lower-case JSON names set the on-disk shape that LoadOrMigrate deserializes on the
        /// next start.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("project")]
        public string Project { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("file")]
        public string File { get; set; } = "";

        /// <summary>
        /// Migrated and attributed entries get Cell 0 because they came from no notebook cell.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("cell")]
        public int Cell { get; set; }
    }

    /// <summary>
    /// Durable ownership index: "entity type:entity name" → origin.
    /// </summary>
    internal static class EntityOwnershipStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
        private static readonly object Gate = new object();
        /// <summary>
        /// Keys are compared ignoring case, so "Rule:Foo" and "rule:foo" are the same entry. Values
        /// are mutable entry objects held by reference.
        /// </summary>
        private static readonly Dictionary<string, EntityOwnershipEntry> Entries =
            new Dictionary<string, EntityOwnershipEntry>(StringComparer.OrdinalIgnoreCase);

        public static void Reset()
        {
            lock (Gate)
                Entries.Clear();
        }

        /// <summary>
        /// Builds the key without trimming or checking anything. Set, TryGet and Remove trim the
        /// name but not the type, so "rule" and " rule" produce different keys.
        /// </summary>
        public static string Key(string type, string name) => $"{type}:{name}";

        public static void Set(string type, string name, EntityOwnershipEntry entry)
        {
            // A blank type or name, or a null entry, is silently ignored. An existing key is
            // overwritten, so the last claim wins.
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name) || entry == null)
                return;
            lock (Gate)
                Entries[Key(type, name.Trim())] = entry;
        }

        public static bool TryGet(string type, string name, out EntityOwnershipEntry entry)
        {
            entry = null;
            // On blank input the out value stays null and the method returns false without taking
            // the lock.
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name))
                return false;
            lock (Gate)
                return Entries.TryGetValue(Key(type, name.Trim()), out entry);
        }

        public static bool Remove(string type, string name)
        {
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name))
                return false;
            lock (Gate)
                return Entries.Remove(Key(type, name.Trim()));
        }

        /// <summary>Deactivate: remove every entity this project claimed.</summary>
        public static void RemoveProject(string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName))
                return;
            lock (Gate)
            {
                // The matching keys are copied into a list first, because removing from a
                // Dictionary while enumerating it throws.
                var gone = Entries.Where(kv => string.Equals(kv.Value.Project, projectName, StringComparison.OrdinalIgnoreCase))
                                  .Select(kv => kv.Key).ToList();
                foreach (var k in gone)
                    Entries.Remove(k);
            }
        }

        /// <summary>All (type, name, entry) this project owns.</summary>
        public static IReadOnlyList<(string Type, string Name, EntityOwnershipEntry Entry)> OwnedBy(string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName))
                return Array.Empty<(string, string, EntityOwnershipEntry)>();
            lock (Gate)
            {
                return Entries
                    .Where(kv => string.Equals(kv.Value.Project, projectName, StringComparison.OrdinalIgnoreCase))
                    .Select(kv =>
                    {
                        // Splits at the first colon only: the key "rule:a:b" gives type "rule" and
                        // name "a:b". A key with no colon gives the whole key as the type and an
                        // empty name.
                        var idx = kv.Key.IndexOf(':');
                        var type = idx < 0 ? kv.Key : kv.Key.Substring(0, idx);
                        var name = idx < 0 ? "" : kv.Key.Substring(idx + 1);
                        return (type, name, kv.Value);
                    })
                    .ToList();
            }
        }

        /// <summary>Names (case-insensitive) of entities of one type a project owns.</summary>
        public static IReadOnlyCollection<string> OwnedNames(string projectName, string type)
        {
            if (string.IsNullOrWhiteSpace(projectName) || string.IsNullOrWhiteSpace(type))
                return Array.Empty<string>();
            // Prefix matching ignores case and returns the name part exactly as stored, e.g.
            // prefix "rule:" on the key "Rule:Alarm" gives "Alarm".
            var prefix = type + ":";
            lock (Gate)
            {
                return Entries
                    .Where(kv => kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(kv.Value.Project, projectName, StringComparison.OrdinalIgnoreCase))
                    .Select(kv => kv.Key.Substring(prefix.Length))
                    .ToList();
            }
        }

        /// <summary>Origin label for a catalog entry: the owning project, or "adhoc".</summary>
        public static object OriginFor(string type, string name)
        {
            // An unknown key, or a blank type or name, falls through to "adhoc". The anonymous
            // objects' property names become the serialized field names.
            if (TryGet(type, name, out var entry) && entry != null)
                return new { scope = "project", owner = entry.Project, file = entry.File, cell = entry.Cell };
            return new { scope = "adhoc" };
        }

        public static Dictionary<string, EntityOwnershipEntry> Snapshot()
        {
            // The copy is shallow: the entry objects are the same instances, so changing one
            // through the snapshot also changes the store.
            lock (Gate)
                return new Dictionary<string, EntityOwnershipEntry>(Entries, StringComparer.OrdinalIgnoreCase);
        }

        public static string ToJson()
        {
            Dictionary<string, EntityOwnershipEntry> snapshot;
            // The dictionary is copied under the lock and serialized outside it, so serialization
            // never holds Gate.
            lock (Gate)
                snapshot = new Dictionary<string, EntityOwnershipEntry>(Entries, StringComparer.OrdinalIgnoreCase);
            return JsonSerializer.Serialize(snapshot, JsonOptions);
        }

        /// <summary>Atomic persist: temp file in the same directory, then move over the target.</summary>
        public static bool Persist(string path)
        {
            string tmp = null;
            try
            {
                var dir = Path.GetDirectoryName(path);
                Directory.CreateDirectory(dir);
                // The temp file is hidden, sits beside the target and is unique per call, e.g.
                // ".ownership.json.tmp-" followed by 32 hex digits. Keeping it in the same
                // directory lets the move replace the target in one step instead of leaving a
                // half-written index.
                tmp = Path.Combine(dir, $".{Path.GetFileName(path)}.tmp-{Guid.NewGuid():N}");
                File.WriteAllText(tmp, ToJson());
                File.Move(tmp, path, overwrite: true);
                return true;
            }
            catch
            {
                // Cleanup is best effort. Its own failure is swallowed so the caller only ever
                // sees false.
                try
                {
                    if (!string.IsNullOrEmpty(tmp) && File.Exists(tmp))
                        File.Delete(tmp);
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Startup: load the durable index (or migrate the legacy rule-only array and the persisted active
        /// project). <paramref name="runningEntities"/> lets attribution happen even without an index file.
        /// </summary>
        public static void LoadOrMigrate(string path, string persistedActiveProject,
                                         IEnumerable<(string Type, string Name)> runningEntities)
        {
            lock (Gate)
            {
                // The index is cleared first so that a reload replaces the current contents
                // instead of merging into them.
                Entries.Clear();
                // A null runningEntities is treated as none, so the attribution loops can
                // enumerate it unconditionally.
                runningEntities ??= Array.Empty<(string, string)>();
                if (!File.Exists(path))
                {
                    // No ownership file yet — attribute anything running to the active project.
                    AttributeRunningIfActive(persistedActiveProject, runningEntities);
                    return;
                }

                try
                {
                    var json = File.ReadAllText(path);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        // Legacy pre-ownership file: a bare rule-name array → attribute those rules.
                        MigrateLegacyRuleArray(doc.RootElement, persistedActiveProject);
                        // After the legacy rules are migrated, running entities that are not among
                        // them are credited to the active project as well.
                        AttributeRunningIfActive(persistedActiveProject, runningEntities);
                        return;
                    }

                    // Only an object root is loaded. Keys that differ only by case collapse into
                    // one entry, and the last one wins. Running entities are not attributed in
                    // this branch. Any other root kind, such as a number or a string, leaves the
                    // index empty.
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        var loaded = JsonSerializer.Deserialize<Dictionary<string, EntityOwnershipEntry>>(json);
                        if (loaded != null)
                            foreach (var kv in loaded)
                                if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null)
                                    Entries[kv.Key] = kv.Value;
                    }
                }
                catch
                {
                    // Corrupt index: start empty and attribute what is running.
                    Entries.Clear();
                    // Entries is cleared again so anything copied before the failure is discarded.
                    // The result is then the same as having no file at all.
                    AttributeRunningIfActive(persistedActiveProject, runningEntities);
                }
            }
        }

        private static void MigrateLegacyRuleArray(JsonElement array, string persistedActiveProject)
        {
            // With no active project, the legacy array is dropped and the index stays empty.
            if (string.IsNullOrEmpty(persistedActiveProject))
                return;
            foreach (var item in array.EnumerateArray())
            {
                // Non-string items and blank names are skipped. Migrated rules get an empty File.
                var name = item.ValueKind == JsonValueKind.String ? item.GetString()?.Trim() : null;
                if (!string.IsNullOrEmpty(name))
                    Set("rule", name, new EntityOwnershipEntry { Project = persistedActiveProject, Cell = 0 });
            }
        }

        private static void AttributeRunningIfActive(string persistedActiveProject,
                                                     IEnumerable<(string Type, string Name)> runningEntities)
        {
            if (string.IsNullOrEmpty(persistedActiveProject))
                return;
            // Entries that already exist win, so ownership loaded from the file or migrated is
            // never reassigned to the active project.
            foreach (var (type, name) in runningEntities)
            {
                if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name))
                    continue;
                // Only attribute names the index doesn't already own.
                if (!TryGet(type, name, out _))
                    Set(type, name, new EntityOwnershipEntry { Project = persistedActiveProject, Cell = 0 });
            }
        }
    }
}
