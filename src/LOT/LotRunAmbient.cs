namespace TalroTix.LOT
{
    /// <summary>
    /// The running <see cref="LOTGlobals"/> for the current async flow, so a
    /// route-event construct dispatched on another thread (the per-node processing
    /// worker, 1.9) still reaches the live <c>table(...)</c> store — not the
    /// process-static fallback, which is empty after a config reload. Flows across
    /// awaits and into thread-pool work items.
    /// </summary>
    public static class LotRunAmbient
    {
        /// <summary>
        /// AsyncLocal keeps each async flow's value separate, so concurrent runs on different flows
        /// do not see each other's globals.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<LOTGlobals?> CurrentSlot = new();

        /// <summary>
        /// Null when no run has set it on this flow; setting it inside an awaited method does not
        /// change the caller's value after the await returns.
        /// </summary>
        public static LOTGlobals? Current
        {
            get => CurrentSlot.Value;
            set => CurrentSlot.Value = value;
        }
    }
}
