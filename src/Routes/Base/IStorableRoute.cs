/*
 * A route that writes a payload to a named target, either synchronously or asynchronously,
 * optionally with ModelProvider field definitions.
 */
using TalroTix.LOT;

namespace TalroTix.Routes.Base;

public interface IStorableRoute
{
    string Name { get; }
    void Store(string targetName, string payload, Dictionary<string, ModelProvider.ModelField>? fields = null); // Database name, endpoint URL, or API endpoint
    Task StoreAsync(string tableName, string payload, Dictionary<string, ModelProvider.ModelField>? fields = null);
}
