namespace TalroTix.Clustering.Lot
{

    //==========================================================================
    // Liveness (A.13): "which nodes may own work", derived from the observed
    // membership and debounced in both directions. A link that is down for a
    // second is not a dead node, and a node that came back a moment ago is
    // not yet worth handing work to.
    //==========================================================================

    // Two delays, deliberately separate:
    //
    //   SETTLE  flap protection. A node must be alive continuously for this
    //           long before it becomes eligible to own work.
    //
    //   GRACE   release decision. Once a node has been missing for this long
    //           it stops being eligible and its work moves.
    public sealed class LotLiveNodeTracker
    {
        private sealed class NodeState
        {
            public DateTime? AliveSince;   // null = not currently alive
            public DateTime LastAlive;     // last time this node proved itself
            public bool Eligible;          // alive continuously for the whole settle window
        }

        private readonly TimeSpan _settle;
        private readonly TimeSpan _grace;
        private readonly Dictionary<string, NodeState> _nodes = new(StringComparer.Ordinal);

        public LotLiveNodeTracker(TimeSpan settle, TimeSpan grace)
        {
            _settle = settle;
            _grace = grace;
        }

        /// <summary>
        /// True once <see cref="Seed"/> has run, until <see cref="Unseed"/>.
        /// </summary>
        public bool Seeded { get; private set; }

        // Output is sorted because tracker state lives in a Dictionary and no
        // hash structure promises an order.
        public IReadOnlyCollection<string> Eligible =>
            [.. _nodes.Where(kv => kv.Value.Eligible).Select(kv => kv.Key)
                .OrderBy(n => n, StringComparer.Ordinal)];

        /// <summary>
        /// Start the settle window from now, and treat every node alive at
        /// this instant as eligible from it. A node that joins later on does
        /// not get that head start until it has been alive for a full settle
        /// window.
        ///
        /// <paramref name="ownersInMap"/> that are not alive are kept eligible
        /// until the grace period runs out, so their work does not move at
        /// once.
        /// </summary>
        public void Seed(IEnumerable<string> aliveNow,
            IEnumerable<string> ownersInMap, DateTime now)
        {
            _nodes.Clear();
            foreach (var n in aliveNow)
                _nodes[n] = new NodeState { AliveSince = now - _settle, LastAlive = now, Eligible = true };
            foreach (var n in ownersInMap.Where(o => !string.IsNullOrEmpty(o) && !_nodes.ContainsKey(o)))
                _nodes[n] = new NodeState { AliveSince = null, LastAlive = now, Eligible = true };
            Seeded = true;
        }

        /// <summary>
        /// Stand down: drop every judgement about the peers. The next
        /// <see cref="Seed"/> starts over.
        /// </summary>
        public void Unseed()
        {
            _nodes.Clear();
            Seeded = false;
        }

        public void Observe(IEnumerable<(string node, bool alive)> members, DateTime now)
        {
            var present = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (node, alive) in members)
            {
                present.Add(node);
                // A first-seen node starts ineligible with AliveSince null, so an alive report
                // starts its settle window and a dead report does nothing.
                if (!_nodes.TryGetValue(node, out var state))
                    _nodes[node] = state = new NodeState();
                Update(state, alive, now);
            }

            // Anyone no longer in the table ages toward ineligible.
            foreach (var (node, state) in _nodes.Where(kv => !present.Contains(kv.Key)).ToList())
                Update(state, alive: false, now);

            // A node unseen for well over the grace period is forgotten.
            foreach (var node in _nodes
                         .Where(kv => !kv.Value.Eligible && kv.Value.AliveSince == null
                             && now - kv.Value.LastAlive > _grace + _grace)
                         .Select(kv => kv.Key)
                         .ToList())
                _nodes.Remove(node);
        }

        private void Update(NodeState state, bool alive, DateTime now)
        {
            if (alive)
            {
                // ??= keeps the start of an unbroken alive run; it is reset only by a dead
                // observation.
                state.AliveSince ??= now;
                state.LastAlive = now;
                // With a zero settle a node becomes eligible on its first alive observation.
                if (!state.Eligible && now - state.AliveSince.Value >= _settle)
                    state.Eligible = true;
            }
            else
            {
                // Any single missed observation restarts the settle window, even though
                // eligibility itself survives until GRACE.
                state.AliveSince = null;
                // Eligibility is lost only after GRACE without a sign of life;
                // a returning node has to sit out SETTLE again.
                if (state.Eligible && now - state.LastAlive >= _grace)
                    state.Eligible = false;
            }
        }
    }

}
