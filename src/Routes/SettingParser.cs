namespace TalroTix.Routes;

/// <summary>
/// Parses one resolved setting value, in the shape of the TryParse methods (int.TryParse, bool.TryParse, ...).
/// </summary>
public delegate bool SettingParser<T>(string value, out T result);
