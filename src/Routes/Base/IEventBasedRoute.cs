namespace TalroTix.Routes.Base;

/// <summary>
/// Routes whose named database events can be managed and run at runtime.
/// </summary>
public interface IEventBasedRoute : IMonitoredRoute
{
    /// <summary>
    /// Execute a specific event by name
    /// </summary>
    /// <param name="eventName">Name of the event to execute</param>
    /// <param name="parameters">Optional parameters to pass to the event</param>
    /// <returns>Task</returns>
    Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null);
    
    /// <summary>
    /// Get all events for this route
    /// </summary>
    /// <returns>Collection of database events</returns>
    IEnumerable<DatabaseEvent> GetEvents();
    
    /// <summary>
    /// Add a new event to this route
    /// </summary>
    /// <param name="dbEvent">The event to add</param>
    void AddEvent(DatabaseEvent dbEvent);
    
    /// <summary>
    /// Remove an event from this route
    /// </summary>
    /// <param name="eventName">Name of the event to remove</param>
    void RemoveEvent(string eventName);
    
    /// <summary>
    /// Start event processing for scheduled events
    /// </summary>
    /// <returns>Task</returns>
    Task StartAsync();
    
    /// <summary>
    /// Stop event processing
    /// </summary>
    /// <returns>Task</returns>
    Task StopAsync();
}
