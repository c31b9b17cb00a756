namespace TalroTix.Clustering.Lot
{

    //==========================================================================
    // Lot of ownership (A.13): the fenced record of who may run what.
    //
    // A <see cref="LotOwnership"/> row is one <see cref="LotOwnedEntity"/>'s
    // owner under an election epoch. The set of rows is the cluster's ownership
    // map; the epoch is the fencing token - it only moves forward, so any row a
    // node applied is provably at least as new as every earlier decision, and
    // the applier drops anything older.
    //
    // This file is the data + the pure, deterministic algorithm that turns the
    // live members and the current map into the next map - nothing else. No I/O,
    // no raft, no storage, no cluster object, so this whole rule can be
    // exercised in a test by handing it a map and a member list.
    //==========================================================================

    /// <summary>
    /// One fenced entry of the cluster ownership map: this task (a route, a
    /// route-event, or an action) runs on <see cref="Owner"/>, with
    /// <see cref="Candidate"/> as its successor.
    ///
    /// <para>
    /// <see cref="Owner"/> and <see cref="Candidate"/> are two different
    /// instructions. <b>Owner is the only node that runs the work.</b>
    /// Candidate is the one that takes it over the moment Owner leaves.
    /// </para>
    ///
    /// <para>
    /// Candidate never runs the task. When Owner leaves, Candidate is promoted
    /// and a new candidate is chosen for it.
    /// </para>
    ///
    /// <para>
    /// Either may be <c>null</c> - Owner when there is no live node for this
    /// entity yet, Candidate when there is no node to spare. None of that is
    /// an error: it resolves as soon as a node joins.
    /// </para>
    ///
    /// <para>
    /// <see cref="Epoch"/> is the election epoch under which this row was
    /// decided, and it is the fence. It rises whenever Owner actually changes,
    /// and is copied unchanged when it does not - which is what makes every
    /// node's computation comparable to a committed row. No wall clock
    /// anywhere.
    /// </para>
    /// </summary>
    public sealed record LotOwnership(
        LotEntityKey Key,
        string Owner,
        string Candidate,
        long Epoch);

    /// <summary>
    /// The ownership map as one node sees it: a row per owned entity, each
    /// stamped with the epoch it was decided under.
    ///
    /// <para>
    /// Rows are kept ordered by kind, then name (ordinal), so two maps of the
    /// same membership are positionally identical. A lookup on an absent row
    /// returns null: no owner means nothing runs there, which is the
    /// fail-safe answer.
    /// </para>
    ///
    /// <para>
    /// Immutable and comparable, so "the map is epoch e" has a single meaning
    /// on every node and the applier never has to reason about a partial map.
    /// </para>
    /// </summary>
    public sealed class LotOwnershipMap
    {
        public static readonly LotOwnershipMap Empty = new(Array.Empty<LotOwnership>());

        private readonly Dictionary<LotEntityKey, LotOwnership> _byKey;

        public LotOwnershipMap(IEnumerable<LotOwnership> entries)
        {
            // Kind then name, ordinal, makes the row order independent of input order, so SameAs
            // can compare positionally.
            Entries = [.. entries.OrderBy(e => e.Key.Kind, StringComparer.Ordinal)
                                 .ThenBy(e => e.Key.Name, StringComparer.Ordinal)];
            // ToDictionary throws on a duplicate key, so callers must pass at most one row per
            // entity; Assign dedupes before building.
            _byKey = Entries.ToDictionary(e => e.Key);
        }

        public IReadOnlyList<LotOwnership> Entries { get; }

        public bool TryGet(LotEntityKey key, out LotOwnership entry) => _byKey.TryGetValue(key, out entry);

        /// <summary>
        /// The node that owns <paramref name="key"/>, or null when the map has
        /// no owner for it. Null is not "run it anyway": every caller treats it
        /// as "runs nowhere", which is the safe reading of an unwritten map.
        /// </summary>
        public string OwnerOf(LotEntityKey key) => _byKey.TryGetValue(key, out var entry) ? entry.Owner : null;

        /// <summary>
        /// An absent row reads as epoch 0, the same value Assign uses as the base for a never-seen
        /// entity, so the first placement lands on epoch 1.
        /// </summary>
        public long EpochOf(LotEntityKey key) => _byKey.TryGetValue(key, out var entry) ? entry.Epoch : 0;

        /// <summary>True when both maps place every entity on the same owner and epoch.</summary>
        public bool SameAs(LotOwnershipMap other) =>
            Entries.Count == other.Entries.Count
            && Entries.Zip(other.Entries).All(p => p.First == p.Second);
    }

    /// <summary>
    /// The placement rule: current map + entities + live members &#8594; next
    /// map.
    ///
    /// <para>
    /// <b>Inputs are liveness and hosting, never wall-clock time.</b> The only
    /// membership facts consulted are which node an entity is bound to and
    /// which nodes are live - never how long one has been missing. The next
    /// owner of a dead node's work is therefore the same on every node
    /// regardless of what time it is.
    /// </para>
    ///
    /// <para>
    /// <b>Owner and candidate.</b> Every row names two nodes. Owner is the only
    /// one that runs the work: for a host-bound entity it is the host itself,
    /// so the entity migrates the instant the host does. For any other entity
    /// it is the current owner while it stays live, else its candidate, else
    /// the least-loaded live node. Candidate is the least-loaded live node
    /// other than the owner.
    /// </para>
    ///
    /// <para>
    /// <b>No-one-spare is not an error.</b> In a single-node cluster there is
    /// no other node, so the candidate is null. The moment a second node
    /// joins, it is recomputed with no operator action.
    /// </para>
    ///
    /// <para>
    /// <b>Idempotent.</b> Hysteresis falls out of one rule: when an entity is
    /// already owned - or already candidated - by a live node, the answer
    /// is that node and the epoch stays put. A stable cluster therefore never
    /// proposes anything, and two consecutive computations over the same inputs
    /// are the same map. A node leaving bumps only the epochs of the entities
    /// actually moved.
    /// </para>
    ///
    /// <para>
    /// <b>Deterministic tie-breaks.</b> Choices are broken (least loaded
    /// &#8594; name, ordinal), so two nodes promoting in the same instant
    /// choose the same successor without any coordination between them. Load
    /// here is the summed weight of the entities already given to a node, so a
    /// dead node's work is spread rather than dumped on its nearest neighbour.
    /// </para>
    /// </summary>
    public static class LotOwnershipAssigner
    {
        /// <summary>
        /// Every live node running this over the same map, entities and live set gets the same
        /// result; nothing here reads a clock or an unordered collection.
        /// </summary>
        public static LotOwnershipMap Assign(
            LotOwnershipMap current,
            IEnumerable<LotOwnedEntity> entities,
            IEnumerable<string> liveNodes)
        {
            // Null and empty names are dropped so they can never own or be candidate; the
            // SortedSet also removes duplicates and fixes the ordinal order that LeastLoaded
            // walks.
            var live = new SortedSet<string>(liveNodes.Where(n => !string.IsNullOrEmpty(n)),
                StringComparer.Ordinal);

            // Order is fixed first (heaviest first, then kind, then name) so the
            // load accounting below is a pure function of the membership, not
            // of the backend's enumeration order.
            var ordered = entities
                .GroupBy(e => e.Key)
                .Select(g => g.First())
                .OrderByDescending(e => e.Weight)
                .ThenBy(e => e.Key.Kind, StringComparer.Ordinal)
                .ThenBy(e => e.Key.Name, StringComparer.Ordinal)
                .ToList();

            var owner = new Dictionary<LotEntityKey, string>();
            var epoch = new Dictionary<LotEntityKey, long>();
            // Load is weighted: one slow entity outweighs several light
            // peers on the same node, so entities spread by weight not count.
            var load = live.ToDictionary(n => n, _ => 0L, StringComparer.Ordinal);
            var unplaced = new List<LotOwnedEntity>();

            // Pass 1: every entity whose current owner is still a live node
            // stays put, and its epoch stays put with it. This is the
            // hysteresis, and it is why a stable cluster writes nothing.
            foreach (var entity in ordered)
            {
                // A missing row leaves then null, so prev, candidate and thenEpoch fall back to
                // null and 0 below.
                current.TryGet(entity.Key, out var then);
                var thenEpoch = then?.Epoch ?? 0;

                if (entity.Affinity != null)
                {
                    // Host-bound: owner is wherever the host is RIGHT NOW. No
                    // history, no grace, no hysteresis - that is the whole
                    // contract (especially route-time-trigger following a
                    // route). A host that is not live owns nothing for this
                    // cycle: these entities do not fail over, they wait for
                    // the host.
                    var host = live.Contains(entity.Affinity) ? entity.Affinity : null;
                    // A null host is stored, not skipped, because Pass 3 reads owner[entity.Key]
                    // for every entity.
                    owner[entity.Key] = host;
                    // The epoch advances whenever the owner changes, so a host
                    // that leaves and comes back does so under a higher epoch.
                    epoch[entity.Key] = string.Equals(host, then?.Owner, StringComparison.Ordinal)
                        ? thenEpoch
                        : thenEpoch + 1;
                    // Host-bound weight still counts toward load, so floating work avoids a node
                    // already carrying heavy host-bound entities.
                    if (host != null) load[host] += entity.Weight;
                    continue;
                }

                var prev = then?.Owner;
                if (prev != null && live.Contains(prev))
                {
                    owner[entity.Key] = prev;
                    // Keeping the epoch unchanged here is what makes a stable cluster produce a
                    // map SameAs the current one.
                    epoch[entity.Key] = thenEpoch;
                    load[prev] += entity.Weight;
                    continue;
                }
                // Pre-committed candidate: an orphan takes its successor. The
                // epoch advances - it is a genuine change.
                var candidate = then?.Candidate;
                if (candidate != null && live.Contains(candidate))
                {
                    owner[entity.Key] = candidate;
                    // Only epoch is bumped, not reset: with a committed epoch of 4 the promoted
                    // row carries 5.
                    epoch[entity.Key] = thenEpoch + 1;
                    load[candidate] += entity.Weight;
                    continue;
                }
                // Deferred rather than placed now so that every kept and promoted owner has
                // already added its weight to load before any least-loaded choice is made.
                unplaced.Add(entity);
            }

            // Pass 2: place whatever was left - a fresh entity, or one whose
            // owner and candidate both left - on the least-loaded live node.
            // Location does not exist for these: any live node will do, and
            // load is the tie-break. Ties keep breaking on name (the
            // SortedSet order) so two nodes computing the same map reach the
            // same answer.
            foreach (var entity in unplaced)
            {
                current.TryGet(entity.Key, out var then);
                var thenEpoch = then?.Epoch ?? 0;
                var prev = then?.Owner;

                // Null only when no node is live; the row is then written with no owner and
                // nothing runs it.
                var pick = LeastLoaded(live, load, exclude: null);
                owner[entity.Key] = pick;
                // Load is updated before the next unplaced entity, so heaviest-first placement
                // spreads: weights 5, 3, 3 onto two idle nodes A and B give A 5, B 3, then B 6.
                if (pick != null) load[pick] += entity.Weight;
                // The epoch advances only when the owner changed.
                epoch[entity.Key] = string.Equals(pick, prev, StringComparison.Ordinal)
                    ? thenEpoch
                    : thenEpoch + 1;
            }

            // Pass 3: candidates, after every owner is settled. Owner load
            // decides; the number of candidacies already handed out breaks
            // ties.
            var candidateLoad = live.ToDictionary(n => n, _ => 0, StringComparer.Ordinal);
            // Rows are built in the ordered sequence, but the map constructor resorts them by kind
            // and name anyway.
            var result = new List<LotOwnership>(ordered.Count);
            foreach (var entity in ordered)
            {
                current.TryGet(entity.Key, out var then);
                var own = owner[entity.Key];

                // Stays null for host-bound entities and for entities with no owner.
                string cand = null;
                if (own != null && entity.Affinity == null)
                {
                    // Kept when it is still live and distinct from the owner,
                    // and when the current owner is still that owner (if the
                    // owner just changed, the old candidate is the new owner's
                    // replacement and must not be double-listed). Otherwise
                    // the least-loaded live node other than the owner.
                    var prev = then?.Candidate;
                    // then is non-null whenever prev is, so then.Owner cannot throw here.
                    if (prev != null && live.Contains(prev)
                        && !string.Equals(prev, own, StringComparison.Ordinal)
                        && string.Equals(then.Owner, own, StringComparison.Ordinal))
                        cand = prev;
                    else
                        cand = LeastLoaded(live, load, exclude: own, candidateLoad: candidateLoad);
                }
                // Host-bound entities get no candidate: they wait for their host.

                if (cand != null) candidateLoad[cand] += 1;

                // Every ordered entity gets a row, even with no owner, so entities that disappear
                // from the input are the only rows that leave the map.
                result.Add(new LotOwnership(entity.Key, own, cand, epoch[entity.Key]));
            }

            return new LotOwnershipMap(result);
        }

        // Least owner load wins; ties break on candidate load when given, then
        // on node name (the set's order), so two nodes computing the same
        // promotion at the same instant reach the same answer.
        private static string LeastLoaded(
            SortedSet<string> live,
            Dictionary<string, long> load,
            string exclude,
            Dictionary<string, int> candidateLoad = null)
        {
            string best = null;
            foreach (var n in live)
            {
                // A null exclude matches no live name, since null names were filtered out.
                if (string.Equals(n, exclude, StringComparison.Ordinal)) continue;
                // Strict less-than keeps the first node in ordinal order on a full tie, which is
                // the name tie-break.
                if (best == null
                    || load[n] < load[best]
                    || (load[n] == load[best] && candidateLoad != null && candidateLoad[n] < candidateLoad[best]))
                    best = n;
            }
            // Null when every live node was excluded, such as a single-node cluster asking for a
            // candidate.
            return best;
        }
    }
}
