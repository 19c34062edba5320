/*
 * Internal asynchronous contract to send one usage record, send or save a history record, or send
 * all at once.
 */
using Led.Common.Model.Manager;
using System.Threading.Tasks;

namespace Led.Common.Interfaces
{
    interface IUsageDataRemoteService
    {
        Task<bool> Send(UsageDataModel usageData);

        Task<bool> SendOrSave(UsageDataHistoryModel historyData);

        Task SendAll();
    }
}
