using System.Collections.Generic;

namespace TalroTix.Sparkplug
{
    /// <summary>
    /// The *talker's own* state: the aliases it has assigned and its seq and
    /// bdSeq counters, both cycling 0-255. All access is locked, since the birth
    /// routine and the publish loop may run on different threads.
    /// </summary>
    public sealed class SparkplugOutboundState
    {
        private readonly object _lock = new();
        private readonly Dictionary<string, ulong> _aliases = new();
        /// <summary>
        /// Alias 0 is never handed out, since counting starts at 1.
        /// </summary>
        private ulong _nextAlias = 1;
        private ulong _seq;
        private ulong _bdSeq;

        /// <summary>
        /// Assigns (first use) or recalls the alias for a metric key. Aliases
        /// count from 1.
        /// </summary>
        public ulong AliasFor(string metricKey)
        {
            lock (_lock)
            {
                if (_aliases.TryGetValue(metricKey, out var alias)) return alias;
                // Aliases are never reused or reset, including across rebirths, so a key keeps its
                // alias for the life of this object.
                alias = _nextAlias++;
                _aliases[metricKey] = alias;
                return alias;
            }
        }

        /// <summary>Returns the current seq and advances it, wrapping after 255.</summary>
        public ulong NextSeq()
        {
            lock (_lock)
            {
                var s = _seq;
                // Wraps after 255: 254, 255, 0, 1.
                _seq = _seq == 255 ? 0UL : _seq + 1;
                return s;
            }
        }

        /// <summary>
        /// Resets seq to <c>0</c>; called at the top of the birth routine.
        /// </summary>
        public void ResetSeq()
        {
            // Only seq resets; bdSeq and aliases survive a rebirth.
            lock (_lock) _seq = 0;
        }

        /// <summary>The current bdSeq, carried by NBIRTH and NDEATH.</summary>
        public ulong CurrentBdSeq { get { lock (_lock) return _bdSeq; } }

        /// <summary>Advances bdSeq, wrapping after 255, and returns the new value.</summary>
        public ulong NextBdSeq()
        {
            lock (_lock)
            {
                // Wraps after 255; unlike NextSeq this returns the value after advancing, so from
                // 0 the first call returns 1.
                _bdSeq = _bdSeq == 255 ? 0UL : _bdSeq + 1;
                return _bdSeq;
            }
        }
    }
}
