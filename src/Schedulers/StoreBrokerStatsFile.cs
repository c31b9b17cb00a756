/*
 * A scheduled job that, on each run, awaits BrokerStatsAccumulator.UpdateStatsFileAsync and adds
 * no other logic.
 */
using System.Threading.Tasks;
using TalroTix.Station;
using Coravel.Invocable;

namespace TalroTix.Schedulers;
public class StoreBrokerStatsFile : IInvocable
{
    #region PRIVATE MEMBERS

    private bool toSend;

    #endregion

    public StoreBrokerStatsFile()
    {
        
    }

    public async Task Invoke()
    {
        await BrokerStatsAccumulator.UpdateStatsFileAsync();
    }
}
