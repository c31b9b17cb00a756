namespace TalroTix.Station
{
    /// <summary>
    /// Configuration for the audit subsystem.
    /// </summary>
    public class AuditConfig
    {
        /// <summary>Master toggle for the audit subsystem.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Directory where encrypted audit files are stored.</summary>
        public string AuditDirectory { get; set; } = "logs/audit";

        /// <summary>Retention period in days.</summary>
        public int RetentionDays { get; set; } = 90;

        /// <summary>Encryption configuration.</summary>
        public AuditEncryptionConfig Encryption { get; set; } = new AuditEncryptionConfig();
        #region Audit Finaliser For Streams

        /// <summary>When true, finalised blocks are published to MQTT.
        /// When false, disabled entirely.</summary>
        public bool MqttStreamingEnabled { get; set; } = true;

        /// <summary>MQTT topic for audit blocks</summary>
        public string MqttTopic { get; set; } = "$SYS/Calrorel/Audit";

        /// <summary>Per-operation-category toggles.</summary>
        public AuditCategories Categories { get; set; } = new AuditCategories();

        // Whether finalised audit blocks published to MQTT are encrypted;
        // false by default.
        public bool MqttEncrypted { get; set; }
        #endregion Audit Finaliser For Streams
    }

    /// <summary>
    /// Encryption configuration for audit logs.
    /// </summary>
    public class AuditEncryptionConfig
    {
        /// <summary>Enable audit log encryption at rest (AES-256-GCM).</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Encryption algorithm. Only AES-256-GCM supported.</summary>
        public string Algorithm { get; set; } = "AES-256-GCM";

        /// <summary>Environment variable name for the audit encryption key (base64-encoded, 32 bytes).</summary>
        public string KeyEnvironmentVariable { get; set; } = "CALROREL_AUDIT_KEY";

        /// <summary>Path to key file.</summary>
        public string KeyFilePath { get; set; } = "audit.key";

        /// <summary>If no key is configured, allow a derived key.</summary>
        public bool AllowDerivedKey { get; set; } = true;

        /// <summary>Log a warning when using a derived key.</summary>
        public bool WarnOnDerivedKey { get; set; } = true;

        /// <summary>Seconds between periodic disk flushes (if buffer not full).</summary>
        public int FlushIntervalSeconds { get; set; } = 5;

        /// <summary>Maximum records in buffer before encrypt-and-flush.</summary>
        public int MaxBufferRecords { get; set; } = 100;
    }

    /// <summary>
    /// Per-operation-category toggles for audit.
    /// </summary>
    public class AuditCategories
    {
        /// <summary>Log commands, create routes, sync actions, start/stop, config changes.</summary>
        public bool Commands { get; set; } = true;

        /// <summary>Log authentication failures, successful logins, logouts, lockouts.</summary>
        public bool Authentication { get; set; } = true;

        /// <summary>Log access denied, insufficient permissions, role violations.</summary>
        public bool Authorization { get; set; } = true;

        /// <summary>Log route create, update, delete, status change.</summary>
        public bool Routes { get; set; } = true;

        /// <summary>Log model load, replay, snapshot, reset.</summary>
        public bool Models { get; set; } = true;

        /// <summary>Log action exec, script_rule change.</summary>
        public bool Actions { get; set; } = true;

        /// <summary>Log set, unset, role/password change, TOTP enable, passkey register.</summary>
        public bool Users { get; set; } = true;

        /// <summary>Log changes to environment settings.</summary>
        public bool Env { get; set; } = true;

        /// <summary>Log changes to secrets.</summary>
        public bool Secrets { get; set; } = true;

        /// <summary>Log MQTT publish attempts.</summary>
        public bool MqttPublish { get; set; } = false;

        /// <summary>Log MQTT subscribe attempts.</summary>
        public bool MqttSubscribe { get; set; } = false; // Very high volume
    }
}
