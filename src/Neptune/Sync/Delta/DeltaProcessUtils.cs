using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using quaritor.Neptune.Sync.DataObjects;

namespace quaritor.Neptune.Sync.Delta;

/// <summary>
/// Builds per-record change deltas from an updated and an original list, matching records by their
/// NeptuneId value.
/// </summary>
public static class DeltaProcessUtils
{
    /// <summary>
    /// Generic convenience overload; boxes both lists and forwards with typeof(T) as the subject
    /// type.
    /// </summary>
    public static List<IStoreDelta> ProcessItems<T>(List<T> updatedItems, List<T> originalItems, List<IStoreDelta>? existingDeltas)
        => ProcessItems(typeof(T),updatedItems.Cast<object>().ToList(), originalItems.Cast<object>().ToList(),existingDeltas);

    
    
    /// <summary>
    /// Returns an empty list when nothing changed; otherwise returns the merged deltas, with each
    /// updated item's timestamps aligned to its delta's timestamps.
    /// </summary>
    public static List<IStoreDelta> ProcessItems(Type subjectType, List<object> updatedItems, List<object> originalItems, List<IStoreDelta>? existingDeltas)
    {
        var deltaChanges = CreateDeltaList(subjectType, updatedItems, originalItems);
        
        // Returning early skips the merge and leaves the items' timestamps untouched when no field
        // changed.
        if (deltaChanges.Count <= 0) return deltaChanges;
        //for items that were updated, mark them the same as the delta timestamps
        var updateDeltas = MergeDeltas(existingDeltas, deltaChanges);
        // Every updated item must be an ISyncableObject, or the cast and the dereference below
        // fail.
        updatedItems.ForEach(toUpdate =>
        {
            
            var sItem = toUpdate as ISyncableObject;
            // Items that produced no delta keep their own timestamps.
            var tableResolver = updateDeltas.FirstOrDefault(x => NeptuneId.Value(x) == NeptuneId.Value(sItem));
            if (tableResolver == null) return;
            // Taking the per-key maximum means neither the item nor the delta loses a newer field
            // time; both then hold the same merged dictionary.
            var ts = TimestampsDelta.Merge(sItem!.UnixTimeStamps, tableResolver.UnixTimeStamps);
            sItem.UnixTimeStamps = ts;
            tableResolver.UnixTimeStamps = ts;
        });
        
        return updateDeltas;
    }
    
    private static List<IStoreDelta> CreateDeltaList(Type subjectType, List<object> items, List<object> originalItems)
    {
        var createResolvers = new List<IStoreDelta>();
        // Sorting by id only fixes the processing order, and so the order of the returned deltas.
        var mId = items.OrderBy(x => NeptuneId.Value(x)).ToList();
        var oId = originalItems.OrderBy(x => NeptuneId.Value(x)).ToList();
        
        var syncClassName = SyncClass.GetSyncClassName(subjectType);
        var idField = SyncId.GetSyncIdName(subjectType);
        
        foreach (var nItem in mId)
        {
            var nObject = (ISyncableObject) nItem;
            var oItem = oId.FirstOrDefault(x => NeptuneId.Value(x) == NeptuneId.Value(nObject));
            var nJson = ObjectJsonExtension.Jsonify(nObject, false) ?? "{}";
            // With no matching original, the differ compares against a freshly created empty
            // instance, so every non-default field counts as changed.
            var updates = ObjectDiffer.GetDifferences(oItem, nItem);            
            updates = RemoveIgnoredFields(updates, GetSyncIgnoreNames(subjectType));
            var ts = nObject.ModifiedAt;
            var delta = DeltaLib.CreateDelta(syncClassName, idField, NeptuneId.Value(nObject), ts);

            var originalItem = originalItems.FirstOrDefault(x => NeptuneId.Value(x) == NeptuneId.Value(nObject));
            // A record with no original counts as new and carries a -1 deletion marker with a -1
            // timestamp.
            if (originalItem == null)
            {
                delta.UnixTimeStamps["_deleted_at"] = -1;
                delta.Updates["_deleted_at"] = -1L;
            }
            
            foreach (var u in updates)
            {
                delta.Updates[u.Key] = u.Value;
                delta.UnixTimeStamps[u.Key] = ts;
            }

            // A delta whose only changes are the modified or created fields is dropped, even for a
            // new record.
            var hasDifferentFields =
                updates.Keys.ToList()
                    .Except(IgnoredFields)
                    .Any();
            
            if (hasDifferentFields)
                createResolvers.Add(delta);
        }
        
        return createResolvers;
    }

    /// <summary>
    /// Both the snake_case and the property spellings are listed because keys come from sync or
    /// JSON names when present, otherwise from CLR names.
    /// </summary>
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
            var names = new HashSet<string>(members.Select(x => x is PropertyInfo p ? ObjectDiffer.GetPropertyName(p) : x.Name).ToList());
            TypeOpCache.SyncIgnoreNames.Add(subjectType, names);
        }
     
        return TypeOpCache.SyncIgnoreNames[subjectType];
    }
    
    /// <summary>
    /// Builds a new dictionary and leaves the input unchanged.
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
    
    private static List<IStoreDelta> MergeDeltas(List<IStoreDelta> existingDeltas, List<IStoreDelta> newDeltas)
    {
        var merged = new List<IStoreDelta>();
        foreach (var updateDelta in newDeltas)
        {
            // Existing deltas are matched by Id; with null existing deltas the new delta stands.
            var mergedResolver = MergeDelta(existingDeltas?.FirstOrDefault(x => x.Id == updateDelta.Id), updateDelta);
            merged.Add(mergedResolver);
        }

        return merged;
    }
        
    /// <summary>
    /// The parameter names are the reverse of the call order: the first argument is the existing
    /// delta and the second is the new one.
    /// </summary>
    private static IStoreDelta MergeDelta(IStoreDelta delta, IStoreDelta existingDelta)
    {
        if(existingDelta == null)
            return delta;
        if(delta == null)
            return existingDelta;
        
        // When both are present, the second delta is updated from the first and returned.
        DeltaLib.UpdateSourceDelta(existingDelta, delta);
        return existingDelta;
    }

}
