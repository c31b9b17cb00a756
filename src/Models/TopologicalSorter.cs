/*
 * Orders LoT model and action definition texts so each comes after what it depends on, using
 * Kahn's algorithm over names pulled out by DependencyExtractor. Models are ordered by the models
 * they reference. Actions are first split by whether all their model references already exist, and
 * then the ready ones are ordered by the actions they call. Items that cannot be placed, because
 * they are unnamed or sit in or behind a cycle, are appended in input order or, in the detection
 * variant, returned separately. The class has no fields, so nothing carries over between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Models
{
    /// <summary>
    /// Provides topological sorting for dependency resolution
    /// Ensures that items are processed in the correct order based on their dependencies
    /// </summary>
    public static class TopologicalSorter
    {
        /// <summary>
        /// One model in the graph: its extracted name, the original text that gets emitted, the
        /// names it references, and how many of those references are still unresolved.
        /// </summary>
        private class DependencyNode
        {
            public string Name { get; set; }
            public string ItemText { get; set; }
            public List<string> Dependencies { get; set; } = new();
            /// <summary>
            /// Counts only dependencies that are themselves in the input batch; references to
            /// models outside it never hold a node back.
            /// </summary>
            public int InDegree { get; set; }
        }

        /// <summary>
        /// Sorts items by their dependencies using topological sort (Kahn's algorithm)
        /// </summary>
        public static List<string> SortModelsByDependencies(List<string> modelTexts)
        {
            if (modelTexts == null || modelTexts.Count == 0)
                return new List<string>();

            var nodes = new Dictionary<string, DependencyNode>();
            var modelNameMapping = new Dictionary<string, string>();

            // Parse each model and extract metadata
            foreach (var modelText in modelTexts)
            {
                // Texts with no extractable name never become nodes and only reappear through the
                // fallback loop at the end.
                var modelName = DependencyExtractor.ExtractModelName(modelText);
                if (string.IsNullOrWhiteSpace(modelName))
                    continue;

                var dependencies = DependencyExtractor.GetModelDependencies(modelText);

                var node = new DependencyNode
                {
                    Name = modelName,
                    ItemText = modelText,
                    Dependencies = dependencies
                };

                // A repeated model name overwrites the earlier node, so only the last text with
                // that name takes part in the sort, and earlier copies are appended by the
                // fallback loop.
                nodes[modelName] = node;
                modelNameMapping[modelName] = modelText;
            }

            // Calculate in-degree (number of dependencies each node has)
            foreach (var node in nodes.Values)
            {
                foreach (var dep in node.Dependencies)
                {
                    if (nodes.ContainsKey(dep))
                    {
                        // Example: if A depends on B and X, B depends on nothing, and X is not in
                        // the batch, then A gets in-degree 1 and B gets 0.
                        node.InDegree++;
                    }
                }
            }

            // Find nodes with no dependencies
            var result = new List<string>();
            var queue = new Queue<DependencyNode>();

            foreach (var node in nodes.Values.Where(n => n.InDegree == 0))
            {
                queue.Enqueue(node);
            }

            // Process nodes with no dependencies first
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                result.Add(current.ItemText);

                // Find dependents and update their in-degree
                foreach (var node in nodes.Values)
                {
                    // Every dequeue rescans all nodes, making the sort quadratic in the number of
                    // models. Continuing the example, B is dequeued first, A drops to 0, and the
                    // result is [B, A].
                    if (node.Dependencies.Contains(current.Name))
                    {
                        node.InDegree--;
                        if (node.InDegree == 0)
                        {
                            queue.Enqueue(node);
                        }
                    }
                }
            }

            // Add any models that were not sorted (unnamed or circular)
            foreach (var modelText in modelTexts)
            {
                // Membership is by text equality, which picks up unnamed models, models held back
                // by a cycle or a self-reference, and overwritten duplicates, all in input order.
                if (!result.Contains(modelText))
                {
                    result.Add(modelText);
                }
            }

            return result;
        }

        /// <summary>
        /// Sorts actions by their model dependencies
        /// </summary>
        public static List<string> SortActionsByDependencies(List<string> actionTexts, List<TalroTix.LOT.ModelProvider> availableModels)
        {
            if (actionTexts == null || actionTexts.Count == 0)
                return new List<string>();

            // availableModels must not be null because Select is called on it directly; its names
            // form the set that decides readiness.
            var availableModelNames = availableModels.Select(m => m.Name).ToHashSet();
            var readyActions = new List<string>();
            var waitingActions = new List<string>();

            foreach (var actionText in actionTexts)
            {
                var dependencies = DependencyExtractor.GetActionDependencies(actionText);

                // If all of the action's model dependencies already exist, it is ready.
                if (dependencies.All(dep => availableModelNames.Contains(dep)))
                {
                    readyActions.Add(actionText);
                }
                else
                {
                    waitingActions.Add(actionText);
                }
            }

            // Only ready actions are reordered by the actions they call; waiting actions follow in
            // their original order, unsorted among themselves.
            var orderedReadyActions = OrderActionsByCallableDependencies(readyActions);
            var sorted = new List<string>(orderedReadyActions.Count + waitingActions.Count);
            sorted.AddRange(orderedReadyActions);
            sorted.AddRange(waitingActions);

            return sorted;
        }

        private static List<string> OrderActionsByCallableDependencies(List<string> actionTexts)
        {
            // Zero or one action needs no ordering, so the same list instance comes back; null
            // becomes a new empty list.
            if (actionTexts == null || actionTexts.Count <= 1)
                return actionTexts ?? new List<string>();

            // Action names match case-insensitively, and when two actions share a name the first
            // index keeps it.
            var nameToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var actionNames = new string[actionTexts.Count];
            var dependencies = new List<HashSet<string>>(actionTexts.Count);

            for (var i = 0; i < actionTexts.Count; i++)
            {
                var actionName = DependencyExtractor.ExtractActionName(actionTexts[i]);
                actionNames[i] = actionName;

                if (!string.IsNullOrWhiteSpace(actionName) && !nameToIndex.ContainsKey(actionName))
                {
                    nameToIndex[actionName] = i;
                }

                dependencies.Add(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            }

            for (var i = 0; i < actionTexts.Count; i++)
            {
                foreach (var dependency in DependencyExtractor.ExtractReferencedCallableActions(actionTexts[i]))
                {
                    // A call counts as an edge only if it names an action in this batch other than
                    // itself, so self-calls and calls to actions elsewhere never block an action.
                    if (!string.IsNullOrWhiteSpace(dependency) &&
                        nameToIndex.ContainsKey(dependency) &&
                        !string.Equals(dependency, actionNames[i], StringComparison.OrdinalIgnoreCase))
                    {
                        dependencies[i].Add(dependency);
                    }
                }
            }

            var inDegree = new int[actionTexts.Count];
            for (var i = 0; i < actionTexts.Count; i++)
            {
                // Because dependencies are a set, calling the same action twice adds only one.
                // Example: A calls B twice and B calls nothing, so A gets 1 and B gets 0.
                inDegree[i] = dependencies[i].Count;
            }

            var queue = new Queue<int>();
            for (var i = 0; i < actionTexts.Count; i++)
            {
                if (inDegree[i] == 0)
                {
                    queue.Enqueue(i);
                }
            }

            var ordered = new List<string>(actionTexts.Count);
            var emitted = new bool[actionTexts.Count];

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                ordered.Add(actionTexts[current]);
                emitted[current] = true;

                // Release the actions that call the action just emitted.
                var currentName = actionNames[current];
                // An unnamed action cannot be referenced by any other, so there is nothing to
                // release.
                if (string.IsNullOrWhiteSpace(currentName))
                    continue;

                for (var i = 0; i < actionTexts.Count; i++)
                {
                    // Emitted actions are skipped so their counts are not touched again.
                    if (emitted[i])
                        continue;

                    // Continuing the example, emitting B drops A to 0, and the order becomes [B,
                    // A].
                    if (dependencies[i].Contains(currentName))
                    {
                        inDegree[i]--;
                        if (inDegree[i] == 0)
                        {
                            queue.Enqueue(i);
                        }
                    }
                }
            }

            // If an invalid/cyclic dependency is declared, keep remaining actions in their original relative order.
            for (var i = 0; i < actionTexts.Count; i++)
            {
                if (!emitted[i])
                {
                    ordered.Add(actionTexts[i]);
                }
            }

            return ordered;
        }

        /// <summary>
        /// Performs topological sort with circular dependency detection
        /// </summary>
        public static (List<string> sorted, List<string> circular) SortModelsWithCircularDetection(List<string> modelTexts)
        {
            // Builds the same graph as SortModelsByDependencies but keeps counts in a separate
            // dictionary and records processed names, so unplaced models are reported rather than
            // mixed into the sorted list.
            if (modelTexts == null || modelTexts.Count == 0)
                return (new List<string>(), new List<string>());

            var nodes = new Dictionary<string, DependencyNode>();

            // Build dependency graph
            foreach (var modelText in modelTexts)
            {
                var modelName = DependencyExtractor.ExtractModelName(modelText);
                if (string.IsNullOrWhiteSpace(modelName))
                    continue;

                var dependencies = DependencyExtractor.GetModelDependencies(modelText);

                var node = new DependencyNode
                {
                    Name = modelName,
                    ItemText = modelText,
                    Dependencies = dependencies
                };

                // As in the other model sort, a later text with the same name replaces the earlier
                // node.
                nodes[modelName] = node;
            }

            // Calculate in-degrees
            var inDegree = new Dictionary<string, int>();
            foreach (var node in nodes.Values)
            {
                inDegree[node.Name] = 0;
            }

            foreach (var node in nodes.Values)
            {
                foreach (var dep in node.Dependencies)
                {
                    if (nodes.ContainsKey(dep))
                    {
                        inDegree[node.Name]++;
                    }
                }
            }

            // Topological sort using Kahn's algorithm
            var sorted = new List<string>();
            var queue = new Queue<string>();
            var processed = new HashSet<string>();

            // Find nodes with no dependencies
            foreach (var kvp in inDegree.Where(kvp => kvp.Value == 0))
            {
                queue.Enqueue(kvp.Key);
            }

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var node = nodes[current];
                sorted.Add(node.ItemText);
                // processed records names, not texts, and the classification loop below depends on
                // that.
                processed.Add(current);

                // Update in-degrees
                foreach (var n in nodes.Values)
                {
                    if (n.Dependencies.Contains(current))
                    {
                        inDegree[n.Name]--;
                        if (inDegree[n.Name] == 0)
                        {
                            queue.Enqueue(n.Name);
                        }
                    }
                }
            }

            // Identify circular dependencies (nodes that were never processed)
            var circular = new List<string>();
            foreach (var modelText in modelTexts)
            {
                var modelName = DependencyExtractor.ExtractModelName(modelText);
                // A named model that was never processed goes to circular, including one that only
                // depends on a cycle, e.g. C depending on A where A and B depend on each other.
                // Two texts sharing an unprocessed name both land here. If the later duplicate was
                // processed, the earlier one appears in neither list.
                if (!string.IsNullOrWhiteSpace(modelName) && !processed.Contains(modelName) && nodes.ContainsKey(modelName))
                {
                    circular.Add(modelText);
                }
                // Add unmatched items at the end
                else if (string.IsNullOrWhiteSpace(modelName) || !nodes.ContainsKey(modelName))
                {
                    // In practice only unnamed texts reach this branch, and they are appended
                    // unless an identical text is already in sorted.
                    if (!sorted.Contains(modelText))
                    {
                        sorted.Add(modelText);
                    }
                }
            }

            return (sorted, circular);
        }
    }
}
