/*
 * Runs a full sync for one type by driving four pipelines in order: get, remote-missing push,
 * commit and delete. The pipelines are built once in the constructor. Each phase gets its own
 * fresh SyncOpData that shares the run's timestamp. Each phase's ids and messages are merged into
 * one SyncResult, which is deduplicated at the end and passed to OnSyncResult. Pipeline events
 * reach OnEvents through OnEventForwarder, which turns phase events into steps out of four and
 * drops any step that does not move progress forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.Behaviours;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
using quaritor.Neptune.Sync.Tools;

namespace quaritor.Neptune.Sync.Controller
{
    /// <summary>
    /// This post Authenticated Pull will always pull items of a Type + Service that have been modified since last sync, 
    /// and push up if there are any items out of
    /// sync or missing on the target server. 
    /// </summary>
    public class SyncerController<TStoreDelta> where TStoreDelta : class, IStoreDelta
    {
        /// <summary>
        /// Each table is assigned by SetupPipelines during construction and reused for every sync.
        /// </summary>
        private SyncTable _neptuneCommitTable;
        private SyncTable _neptuneGetTable;
        private SyncTable _neptuneDeleteTable;
        private SyncTable _neptuneForcePushTable;
        private readonly TableOnlineNameMap _tableOnlineNameMap;

        public Action<NeptunePipelineEvent> OnEvents;
        public Action<SyncResult> OnSyncResult;
        /// <summary>
        /// The highest progress step forwarded in the current run. Sync resets it to -1 so the
        /// first phase event passes the check.
        /// </summary>
        private int LastProgressIndex { get; set; } = -1;

        public SyncerController(TableOnlineNameMap tableOnlineNameMap, INeptuneStore store)
        {
            // This must run before the listeners are attached, because the tables are null until
            // it returns.
            SetupPipelines(store);
            _tableOnlineNameMap = tableOnlineNameMap;
            _neptuneCommitTable.Observer.AddOnEventListener(OnEventForwarder);
            _neptuneGetTable.Observer.AddOnEventListener(OnEventForwarder);
            _neptuneDeleteTable.Observer.AddOnEventListener(OnEventForwarder);
            _neptuneForcePushTable.Observer.AddOnEventListener(OnEventForwarder);
        }

        private void OnEventForwarder(NeptunePipelineEvent npe)
        {
            // Get, commit and delete events become steps 1, 2 and 3 of 4. Any other event keeps
            // its own progress values.
            switch (npe.EventId)
            {
                case nameof(IBehaviourGet):
                    npe.CurrentProgress = 1;
                    npe.TotalProgress = 4;
                    break;
                case nameof(IBehaviourCommit):
                    npe.CurrentProgress = 2;
                    npe.TotalProgress = 4;
                    break;
                case nameof(IBehaviourDelete):
                    npe.CurrentProgress = 3;
                    npe.TotalProgress = 4;
                    break;
            }
            // Once step 2 has been forwarded, a later get event (step 1) or another commit event
            // (step 2) is dropped, so listeners only ever see progress rise.
            if (npe.CurrentProgress <= LastProgressIndex) return;
            LastProgressIndex = npe.CurrentProgress;
            OnEvents?.Invoke(npe);
        }


        /// <summary>
        /// `since` defaults to 0 and goes to the get, commit and delete phases. The remote-missing
        /// phase always uses 0.
        /// </summary>
        public async Task<SyncResult> Sync<T>(AccessCredentials serviceCredentials, uint since = 0)
        {
            LastProgressIndex = -1;
            // A single timestamp stamps every phase's op data and SyncedAt, so all four phases
            // share one sync time.
            var syncTimeNowUnix = (uint) DateTimeOffset.Now.ToUnixTimeSeconds();
            var syncResults = new SyncResult()
            {
                ClassType = typeof(T),
                SyncedAt = syncTimeNowUnix,
            };
            // The starting and finishing events are raised directly, which bypasses the progress
            // filter in OnEventForwarder.
            OnEvents?.Invoke(NeptunePipelineEvent.Create<BehaviourGetAttribute>(ProgressType.Starting, 0, 4, new List<object>()));

            await ExecuteGetSync<T>(syncResults, serviceCredentials, syncTimeNowUnix, since);
            //2 force push up Ids missing on the server, but exist locally.
            await ExecuteRemoteMissingSync<T>(syncResults, serviceCredentials, syncTimeNowUnix);
            //3 as part of the commit process. IDs are already retrieved therefore we post the ones we have. 
            await ExecuteCommitSync<T>(syncResults, serviceCredentials, syncTimeNowUnix, since);
            await ExecuteDeleteSync<T>(syncResults, serviceCredentials, syncTimeNowUnix, since);
            OnEvents?.Invoke(NeptunePipelineEvent.Create<BehaviourDeleteAttribute>(ProgressType.Finishing, 4, 4, new List<object>()));
            // The same id can be collected by several phases, for example from both get and commit
            // RemoteDeltas, so each list keeps only its first occurrences.
            syncResults.UpdatedIds = syncResults.UpdatedIds.Distinct().ToList();
            syncResults.DeletedIds = syncResults.DeletedIds.Distinct().ToList();
            syncResults.PushedIds = syncResults.PushedIds.Distinct().ToList();
            OnSyncResult?.Invoke(syncResults);
            return syncResults;
        }

        private async Task ExecuteGetSync<T>(SyncResult syncResults, AccessCredentials serviceCredentials, uint syncTimeNowUnix, uint since)
        {
            var syncOps = CreateSyncOpData<T>(serviceCredentials, ActionType.Get, syncTimeNowUnix, since);
            var getResponse = await _neptuneGetTable.SyncGet(syncOps);
            // RemoteDeltas is null when the pipeline did not set it, and an empty list is added
            // instead.
            syncResults.UpdatedIds.AddRange(syncOps.RemoteDeltas?.Select(x => x.NId) ?? new List<string>());
            syncResults.PipelineMessages.AddRange(getResponse.Messages);
        }

        private async Task ExecuteCommitSync<T>(SyncResult syncResults, AccessCredentials serviceCredentials, uint syncTimeNowUnix, uint since)
        {
            var syncOps = CreateSyncOpData<T>(serviceCredentials, ActionType.Commit, syncTimeNowUnix, since);
            var commitResponse = await _neptuneCommitTable.SyncCommit<T>(syncOps);
            // PushedIds come from the LocalChangedIds that FetchLocalDeltaIdsBehaviour set in the
            // commit pipeline.
            syncResults.PushedIds.AddRange(syncOps.LocalChangedIds);
            syncResults.UpdatedIds.AddRange(syncOps.RemoteDeltas?.Select(x => x.NId) ?? new List<string>());
            syncResults.PipelineMessages.AddRange(commitResponse.Messages);
        }

        private async Task ExecuteDeleteSync<T>(SyncResult syncResults, AccessCredentials serviceCredentials, uint syncTimeNowUnix, uint since)
        {
            var syncOps = CreateSyncOpData<T>(serviceCredentials, ActionType.Delete, syncTimeNowUnix, since);
            var deleteResponse = await _neptuneDeleteTable.SyncDelete(syncOps);
            // Remotely deleted ids are recorded as both deleted and updated.
            syncResults.DeletedIds.AddRange(syncOps.RemoteDeletedIds);
            syncResults.UpdatedIds.AddRange(syncOps.RemoteDeletedIds);
            syncResults.PipelineMessages.AddRange(deleteResponse.Messages);
        }

        private async Task ExecuteRemoteMissingSync<T>(SyncResult syncResults, AccessCredentials serviceCredentials, uint syncTimeNowUnix)
        {
            // No `since` is passed, so SinceTimeStamp stays 0 and the remote changed-id query
            // behind the missing-item filter starts from timestamp 0.
            var syncOps = CreateSyncOpData<T>(serviceCredentials, ActionType.Commit, syncTimeNowUnix);
            var forcePushResponse = await _neptuneForcePushTable.SyncCommit<T>(syncOps);
            syncResults.UpdatedIds.AddRange(syncOps.LocalChangedIds);
            syncResults.PipelineMessages.AddRange(forcePushResponse.Messages);
        }

        public async Task<object> ForceDeltaUpdate<T>()
        {
            // Runs only the remote-missing pipeline, with no credentials and zero timestamps, and
            // always returns null.
            var syncOps = CreateSyncOpData<T>(null, ActionType.Commit, 0, 0);
            await _neptuneForcePushTable.SyncCommit<T>(syncOps);
            return null;
        }


        /// <summary>
        /// The table map is looked up by the type's short name, so types with the same name in
        /// different namespaces share one entry.
        /// </summary>
        private SyncOpData CreateSyncOpData<T>(AccessCredentials serviceCredentials, ActionType actionType, uint syncTimestamp, uint since=0)
        {
            return new SyncOpData(typeof(T))
            {
                Credentials = serviceCredentials,
                SinceTimeStamp = since,
                SyncAtTimestamp = syncTimestamp,
                TableMapInfo = _tableOnlineNameMap[typeof(T).Name],
                ActionType = actionType
            };
        }

        private void SetupPipelines(INeptuneStore store)
        {
            _neptuneCommitTable = new SyncTable(CreateCommitPipeline(store));
            _neptuneGetTable = new SyncTable(CreateGetPipeline(store));
            _neptuneDeleteTable = new SyncTable(CreateDeletePipeline(store));
            _neptuneForcePushTable = new SyncTable(CreateRemoteMissingPipeline(store));
        }
                
        static NeptunePipeline CreateCommitPipeline(INeptuneStore store)
        {
            // Order matters here. The ids and remote changes are gathered first, then local deltas
            // are loaded and sent, the returned deltas are processed and stored, and only then are
            // the local delta records deleted.
            return new NeptunePipeline(new FetchLocalDeltaIdsBehaviour<TStoreDelta>(store),
               new FetchRemoteChangedIdsBehaviour(),
               new FetchLocalDeltasBehaviour<TStoreDelta>(store),
               new SendToServerBehaviour<TStoreDelta>(),
               new ProcessReturnDeltasForCommitBehaviour(),
               new SyncStoreBehaviour(store),
               new DeleteDeltaBehaviour<TStoreDelta>(store))
                {
                    Id = "SyncCommit",
                    TerminateOnException = true,
                    TerminateOnMessageError = true,
                    BatchSize = 25,
                    SequentialBatchSize = 5
                };
        }

        static NeptunePipeline CreateGetPipeline(INeptuneStore store)
        {
            // Uses the same opening steps as commit, but PrepareNoLocalDeltasBehaviour replaces
            // the delta loading, and no delta records are deleted afterwards.
            return new NeptunePipeline(
                new FetchLocalDeltaIdsBehaviour<TStoreDelta>(store),
                new FetchRemoteChangedIdsBehaviour(),
                new PrepareNoLocalDeltasBehaviour(store),
                new SendToServerBehaviour<TStoreDelta>(),
                new ProcessReturnDeltasForCommitBehaviour(),
                new SyncStoreBehaviour(store))
            {
                Id = "SyncGet",
                TerminateOnException = true,
                TerminateOnMessageError = true,
                BatchSize = 50,
                SequentialBatchSize = 5
            };
        }

        static NeptunePipeline CreateDeletePipeline(INeptuneStore store)
        {
            // This is the only pipeline that does not set the terminate flags.
            return new NeptunePipeline(
                    new FetchRemoteChangedIdsBehaviour(),
                    new SyncStoreBehaviour(store))
            {
                Id = "SyncDelete",
                BatchSize = 50
            };
        }

        static NeptunePipeline CreateRemoteMissingPipeline(INeptuneStore store)
        {
            // The remote changed ids fetched first give
            // CreateRemoteMissingItemsWithLocalItemsBehaviour its filter list.
            return new NeptunePipeline(
                    new FetchRemoteChangedIdsBehaviour(),
                    new CreateRemoteMissingItemsWithLocalItemsBehaviour<TStoreDelta>(store))
            {
                Id = "SyncRemoteMissing",
                TerminateOnException = true,
                TerminateOnMessageError = true,
                BatchSize = 25,
                SequentialBatchSize = 5
            };
        }
    }
}
