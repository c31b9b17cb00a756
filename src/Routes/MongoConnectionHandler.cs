using TalroTix.Routes.DB;

namespace TalroTix.Routes;

/// <summary>
/// <see cref="IConnectionHandler"/> over a MongoDB route's client: <see cref="SQLData"/> sent through
/// the <see cref="ConnectionManager"/> is stored in the collection named by its TableName. The route
/// owns the client's lifetime.
/// </summary>
public class MongoConnectionHandler : IConnectionHandler
{
    private readonly MongoDBClient _client;

    public MongoConnectionHandler(MongoDBClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public Task<bool> ConnectAsync() => _client.IsConnectedAsync();

    public Task<bool> IsConnectedAsync() => _client.IsConnectedAsync();

    public async Task<bool> SendDataAsync(object data)
    {
        if (data is not SQLData mongoData)
            return false;
        await _client.StoreAsync(mongoData.TableName, mongoData.Payload, mongoData.Fields).ConfigureAwait(false);
        return true;
    }

    public Task DisconnectAsync() => Task.CompletedTask;
}
