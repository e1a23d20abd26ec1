/*
 * Mutable context that a sync pipeline carries for one subject type: the ids and items in play,
 * the ids and deltas found changed locally or remotely, the time window of the sync, credentials
 * and the table mapping.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.Remote;

namespace quaritor.Neptune.Sync.DataObjects;

public class SyncOpData : BasePipelineContext, IItems
{
    /// <summary>
    /// Type of the records being synced; the one-argument constructor sets it and the parameterless
    /// one leaves it null.
    /// </summary>
    public Type SubjectType { get; set; }
    
    public List<string> Ids { get; set; } = new();
    public List<object> Items { get; set; } = new();

    public List<string> LocalChangedIds { get; set; } = new();
    public List<string> RemoteChangedIds { get; set; } = new();
    public List<string> RemoteDeletedIds { get; set; } = new();
    public List<IStoreDelta> SendToServerDeltas { get; set; } = new();
    public List<IStoreDelta> RemoteDeltas { get; set; } = new();
    
    public long SinceTimeStamp { get; set; }
    public long SyncAtTimestamp { get; set; }

    public string IdentityId { get; set; }
    public AccessCredentials Credentials { get; set; }
    
    public TableMapInfo TableMapInfo { get; set; }
    
    public List<ISyncableObject> LocalSyncableObjects { get; set; }
    
    public ActionType ActionType { get; set; }

    public SyncOpData()
    {
    }

    public SyncOpData(Type type)
    {
        SubjectType = type;
    }

}
