namespace TalroTix.Routes;

/// <summary>
/// What a changed ENV or SECRET setting needs from a running connector (see <see cref="SettingReloadPlan"/>).
/// </summary>
internal enum SettingReloadAction
{
    /// <summary>The connector does not read the changed setting.</summary>
    None,
    /// <summary>The connector is stopped and started again with the new value.</summary>
    Restart,
    /// <summary>The connection is kept; the new credential is taken on the next request.</summary>
    RefreshCredentials,
    /// <summary>Hot reload is off: the connector keeps running with the value it started with.</summary>
    Held
}
