/*
 * Turns edited records into store deltas. Each updated item is diffed against its original,
 * ignored members are dropped, and the changed fields become a delta stamped with the item's
 * ModifiedAt. The result is then merged with deltas already held for the same record. ProcessItems
 * drives this and writes the merged timestamps back onto the items, so item and delta agree.
 * SyncIgnore names are resolved once per type through TypeOpCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using quaritor.Neptune.Sync.DataObjects;

namespace quaritor.Neptune.Sync.Delta;

public static class DeltaProcessUtils
{
    /// <summary>
    /// Generic entry point: boxes both lists and forwards them with typeof(T) as the subject type.
    /// </summary>
    public static List<IStoreDelta> ProcessItems<T>(List<T> updatedItems, List<T> originalItems, List<IStoreDelta>? existingDeltas)
        => ProcessItems(typeof(T),updatedItems.Cast<object>().ToList(), originalItems.Cast<object>().ToList(),existingDeltas);

    
    
    public static List<IStoreDelta> ProcessItems(Type subjectType, List<object> updatedItems, List<object> originalItems, List<IStoreDelta>? existingDeltas)
    {
        var deltaChanges = CreateDeltaList(subjectType, updatedItems, originalItems);
        
        // With no changes the empty list is returned, and neither the items nor the existing
        // deltas are touched.
        if (deltaChanges.Count <= 0) return deltaChanges;
        //for items that were updated, mark them the same as the delta timestamps
        var updateDeltas = MergeDeltas(existingDeltas, deltaChanges);
        updatedItems.ForEach(toUpdate =>
        {
            
            var sItem = toUpdate as ISyncableObject;
            // Items that produced no delta keep their own timestamps.
            var delta = updateDeltas.FirstOrDefault(x => NeptuneId.Value(x) == NeptuneId.Value(sItem));
            if (delta == null) return;
            var ts = TimestampsDelta.Merge(sItem!.UnixTimeStamps, delta.UnixTimeStamps);
            sItem.UnixTimeStamps = ts;
            // The item and the delta now share one TimestampsDelta instance, so a later write to
            // either map shows in both.
            delta.UnixTimeStamps = ts;
        });
        
        return updateDeltas;
    }
    
    private static List<IStoreDelta> CreateDeltaList(Type subjectType, List<object> items, List<object> originalItems)
    {
        var deltas = new List<IStoreDelta>();
        // The output deltas follow the NeptuneId order of the updated items.
        var sortedItems = items.OrderBy(x => NeptuneId.Value(x)).ToList();
        var sortedOriginals = originalItems.OrderBy(x => NeptuneId.Value(x)).ToList();
        
        var syncClassName = SyncClass.GetSyncClassName(subjectType);
        var idField = SyncId.GetSyncIdName(subjectType);
        
        foreach (var nItem in sortedItems)
        {
            var nObject = (ISyncableObject) nItem;
            // A missing original marks a new record; ObjectDiffer then compares against an empty
            // instance, so every set member counts as a change.
            var originalItem = sortedOriginals.FirstOrDefault(x => NeptuneId.Value(x) == NeptuneId.Value(nObject));
            var updates = ObjectDiffer.GetDifferences(originalItem, nItem);            
            updates = RemoveIgnoredFields(updates, GetSyncIgnoreNames(subjectType));
            var ts = nObject.ModifiedAt;
            var delta = DeltaLib.CreateDelta(syncClassName, idField, NeptuneId.Value(nObject), ts);

            if (originalItem == null)
            {
                // New records carry a DELETED_AT entry of -1 in both maps; it is set before the
                // loop below, so a diffed key of the same name would overwrite it.
                delta.UnixTimeStamps[SyncDTOFields.DELETED_AT] = -1;
                delta.Updates[SyncDTOFields.DELETED_AT] = -1L;
            }
            
            foreach (var u in updates)
            {
                delta.Updates[u.Key] = u.Value;
                // Every changed key gets the item's single ModifiedAt rather than a per-field
                // time.
                delta.UnixTimeStamps[u.Key] = ts;
            }

            // Only diffed keys count here, so a change to modified_at alone, or the DELETED_AT
            // marker alone, produces no delta; diffed keys {modified_at, name} do keep the delta.
            var hasDifferentFields =
                updates.Keys.ToList()
                    .Except(IgnoredFields)
                    .Any();
            
            if (hasDifferentFields)
                deltas.Add(delta);
        }
        
        return deltas;
    }

    private static readonly string[] IgnoredFields = new[] { "modified_at", "created_at", "ModifiedAt", "CreatedAt"};
    
    /// <summary>
    /// Names of members marked SyncIgnore, as the diff names them, computed once per type and then
    /// read from TypeOpCache.
    /// </summary>
    private static HashSet<string> GetSyncIgnoreNames(Type subjectType)
    {
        if (!TypeOpCache.SyncIgnoreMembers.TryGetValue(subjectType, out var members))
        {
            var syncIgnoreFields = subjectType.GetMembers(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(x => x.GetCustomAttribute<SyncIgnoreAttribute>() != null);
            members = new HashSet<System.Reflection.MemberInfo>(syncIgnoreFields.ToList());
            TypeOpCache.SyncIgnoreMembers.Add(subjectType, members);
            // Properties are named the way GetPropertyName names them (sync name, then JSON name,
            // then CLR name), which matches the diff's keys; fields keep their CLR name.
            var names = new HashSet<string>(members.Select(x => x is PropertyInfo p ? ObjectDiffer.GetPropertyName(p) : x.Name).ToList());
            TypeOpCache.SyncIgnoreNames.Add(subjectType, names);
        }
     
        return TypeOpCache.SyncIgnoreNames[subjectType];
    }
    
    /// <summary>
    /// Builds a new dictionary and leaves the input unchanged; keys are matched as whole diff
    /// paths, so a nested path such as address.city is kept unless that exact string is in the
    /// ignored set.
    /// </summary>
    private static Dictionary<string, object?> RemoveIgnoredFields(Dictionary<string, object?> updates, HashSet<string> ignoredFields)
    {
        var newUpdates = new Dictionary<string, object?>();
        foreach (var u in updates)
        {
            if (ignoredFields.Contains(u.Key))
                continue;
            newUpdates[u.Key] = u.Value;
        }
        return newUpdates;
    }
    
    /// <summary>
    /// The result has one entry per new delta, in the same order; existing deltas with no new
    /// counterpart by Id are not carried into it.
    /// </summary>
    private static List<IStoreDelta> MergeDeltas(List<IStoreDelta> existingDeltas, List<IStoreDelta> newDeltas)
    {
        var merged = new List<IStoreDelta>();
        foreach (var updateDelta in newDeltas)
        {
            // Existing deltas are matched by Id; with null existing deltas the new delta stands.
            var mergedDelta = MergeDelta(existingDeltas?.FirstOrDefault(x => x.Id == updateDelta.Id), updateDelta);
            merged.Add(mergedDelta);
        }

        return merged;
    }
        
    /// <summary>
    /// Merges the stored delta of a record into its new delta; either may be null.
    /// </summary>
    private static IStoreDelta MergeDelta(IStoreDelta existingDelta, IStoreDelta newDelta)
    {
        if(newDelta == null)
            return existingDelta;
        if(existingDelta == null)
            return newDelta;
        
        // When both are present, the new delta is updated from the existing one and returned.
        DeltaLib.UpdateSourceDelta(newDelta, existingDelta);
        return newDelta;
    }

}
