/*
 * Queries the remote service for changes and deletions since the op data's SinceTimeStamp.
 * RemoteFetchUtil writes the results into RemoteChangedIds or RemoteDeletedIds, which the log
 * lines read after each call returns. A non-zero error code in the response is added to the
 * pipeline as an error, after the count message has been logged.
 */
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
using quaritor.Neptune.Sync.Tools;

namespace quaritor.Neptune.Sync.Behaviours
{
    public class FetchRemoteChangedIdsBehaviour: IBehaviour
    {
        [BehaviourGet]
        [PreBatchBehaviour]
        public async Task GetAsync(SyncOpData context, PipeContext pipeContext)
        {
            QueryResponse<DeltaDTO> response = await GetRemoteChangesSince(context, pipeContext);
            // Takes the NId of each returned delta. Only ids not already in Ids are appended, so
            // ids found locally earlier are not repeated.
            var queriedIds = response.Items.Select(x => x.NId).ToList();
            context.Ids.AddRange(queriedIds.Except(context.Ids));
        }

        [BehaviourCommit]
        [PreBatchBehaviour]
        public async Task CommitAsync(SyncOpData context, PipeContext pipeContext)
        {
            // The response is discarded here. The call matters for filling RemoteChangedIds on the
            // op data and for reporting errors.
            await GetRemoteChangesSince(context, pipeContext);
        }

        [BehaviourDelete]
        [PreBatchBehaviour]
        public async Task DeleteAsync(SyncOpData syncOpData , PipeContext pipeContext)
        {
            // Fills RemoteDeletedIds, which the delete pipeline and the controller read later.
            var response = await RemoteFetchUtil.GetRemoteDeleteChangesSince(syncOpData);
            pipeContext.AddMessage($"Found {syncOpData.RemoteDeletedIds.Count} deleted since[{syncOpData.SinceTimeStamp}]\n[{string.Join(", ", syncOpData.RemoteDeletedIds)}]");
            if (response.ErrorCode != 0)
            {
                pipeContext.AddError(response.ErrorCode, response.ErrorMessage);
            }
        }

        /// <summary>
        /// Shared by the get and commit handlers. It returns the response so the get handler can
        /// read the returned items.
        /// </summary>
        public static async Task<QueryResponse<DeltaDTO>> GetRemoteChangesSince(SyncOpData syncOpData ,PipeContext pipeContext)
        {
            var response = await RemoteFetchUtil.GetRemoteChangesSince(syncOpData);
            pipeContext.AddMessage($"Found {syncOpData.RemoteChangedIds.Count} online since[{syncOpData.SinceTimeStamp}] - [{string.Join(", ", syncOpData.RemoteChangedIds)}]");
            if (response.ErrorCode != 0)
            {
                pipeContext.AddError(response.ErrorCode, response.ErrorMessage);
            }
            return response;
        }
    }
}
