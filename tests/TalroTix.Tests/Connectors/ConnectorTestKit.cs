using TalroTix.Actions;

namespace TalroTix.Tests.Connectors;

internal static class ConnectorTestKit
{
    /// <summary>
    /// Program.Main schedules EverySecondChange (EventController.DispatchTimeEvents) with Coravel once a second;
    /// InProcessBroker does not, so a test that waits on a scheduled connector event ticks it the same way.
    /// </summary>
    public static async Task<T> WithSecondTicks<T>(Func<Task<T>> wait)
    {
        using var stop = new CancellationTokenSource();
        var ticker = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                await EventController.DispatchTimeEvents();
                try { await Task.Delay(1000, stop.Token); } catch (OperationCanceledException) { }
            }
        });
        try { return await wait(); }
        finally { stop.Cancel(); await ticker; }
    }
}
