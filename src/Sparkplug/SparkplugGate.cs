namespace TalroTix.Sparkplug
{
    /// <summary>What the talker should do on an MQTT event. Pure data, so the gate is testable.</summary>
    public readonly struct SparkplugGateDecision
    {
        public SparkplugGateDecision(bool publishBirths, bool dataAllowed)
        {
            PublishBirths = publishBirths;
            DataAllowed = dataAllowed;
        }

        /// <summary>Publish NBIRTH/DBIRTHs now.</summary>
        public bool PublishBirths { get; }

        /// <summary>May DATA be published right now?</summary>
        public bool DataAllowed { get; }
    }

    /// <summary>
    /// An Edge Node must not publish DATA until it has sent an NBIRTH and
    /// confirmed that the Host is online.
    ///
    /// <para>
    /// With no Host configured there is no STATE to wait for, so births go out
    /// on connect and data is always allowed.
    /// </para>
    ///
    /// <para>
    /// The gate re-opens on every offline-to-online edge of the Host's STATE.
    /// A duplicate online value is not an edge and does not re-birth.
    /// </para>
    /// </summary>
    public sealed class SparkplugGate
    {
        private readonly bool _hostConfigured;
        private bool _online;
        private bool _birthed;

        public SparkplugGate(bool hostConfigured) => _hostConfigured = hostConfigured;

        /// <summary>
        /// Without a Host this is always true; with one, only after an online STATE since the last
        /// connect or offline.
        /// </summary>
        public bool DataAllowed => !_hostConfigured || _online;

        public SparkplugGateDecision OnConnect()
        {
            // A reconnect forgets any earlier Host state, so data stays blocked until a fresh
            // online STATE arrives.
            _online = false;
            _birthed = false;
            if (!_hostConfigured) { _birthed = true; return new(true, true); }
            return new(false, false);
        }

        public SparkplugGateDecision OnHostState(bool online)
        {
            // STATE is ignored without a Host; births already went out on connect.
            if (!_hostConfigured) return new(false, true);

            _online = online;
            // Going offline clears _birthed so the next online re-births.
            if (!online) { _birthed = false; return new(false, false); }
            if (!_birthed) { _birthed = true; return new(true, true); }
            // Repeated online with births already sent: data continues, no new births.
            return new(false, true);
        }
    }
}
