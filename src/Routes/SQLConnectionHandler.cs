using TalroTix.Routes.DB;

namespace TalroTix.Routes;

/// <summary>
/// <see cref="IConnectionHandler"/> over a SQL route's client: <see cref="SQLData"/> sent through the
/// <see cref="ConnectionManager"/> is stored in its table. The route owns the client's lifetime.
/// </summary>
public class SQLConnectionHandler : IConnectionHandler
{
    private readonly SQLClient _client;

    public SQLConnectionHandler(SQLClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public Task<bool> ConnectAsync() => _client.TestConnectionAsync();

    public Task<bool> IsConnectedAsync() => _client.TestConnectionAsync();

    public async Task<bool> SendDataAsync(object data)
    {
        if (data is not SQLData sqlData)
            return false;
        await _client.StoreAsync(sqlData.TableName, sqlData.Payload, sqlData.Fields).ConfigureAwait(false);
        return true;
    }

    public Task DisconnectAsync() => Task.CompletedTask;
}
