namespace TalroTix.Routes;

/// <summary>
/// Handles external system connections and data transfer
/// </summary>
public interface IConnectionHandler
{
    /// <summary>
    /// Connect to the external endpoint
    /// </summary>
    /// <returns>True if connection successful</returns>
    Task<bool> ConnectAsync();
    
    /// <summary>
    /// Check if connected to the endpoint
    /// </summary>
    /// <returns>Current connection status</returns>
    Task<bool> IsConnectedAsync();
    
    /// <summary>
    /// Send data to the external system
    /// </summary>
    /// <param name="data">Data to send</param>
    /// <returns>True if data was sent successfully</returns>
    Task<bool> SendDataAsync(object data);
    
    /// <summary>
    /// Disconnect from the external endpoint
    /// </summary>
    Task DisconnectAsync();
}
