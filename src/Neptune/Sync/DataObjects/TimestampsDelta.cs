/*
 * Maps each sync field name to a Unix timestamp. It offers a key-wise merge that keeps the later
 * time and a factory that seeds one entry for each member of a type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace quaritor.Neptune.Sync.DataObjects;

public class TimestampsDelta : Dictionary<string, long>
{
    public TimestampsDelta Merge(TimestampsDelta other) => Merge(this, other);
    
    /// <summary>
    /// Returns a new map and leaves both inputs untouched; the keys are the union of both, and a
    /// shared key takes the larger value, so {a:5,b:2} merged with {a:7,c:1} gives {a:7,b:2,c:1}.
    /// </summary>
    public static TimestampsDelta Merge(TimestampsDelta left, TimestampsDelta right)
    {
        var result = new TimestampsDelta();

        // Add all items from the first dictionary
        foreach (var item in left)
        {
            if (right.TryGetValue(item.Key, out var value))
            {
                // Item exists in both dictionaries, use max value
                result[item.Key] = item.Value > value ? item.Value : value;
            }
            else
            {
                // Item exists only in the first dictionary, use its value
                result[item.Key] = item.Value;
            }
        }

        // Add items that exist only in the second dictionary
        foreach (var item in right)
        {
            if (!left.ContainsKey(item.Key))
            {
                result[item.Key] = item.Value;
            }
        }

        return result;
    }
    
    public static TimestampsDelta Create<T>(long ts)
    {
        return Create(typeof(T), ts);
    }

    /// <summary>
    /// Names come from SyncProperty for each public property and field, and Add throws if two
    /// members map to the same name; the default of long.MinValue loses to any real time in Merge.
    /// </summary>
    public static TimestampsDelta Create(Type subjectType, long ts = long.MinValue)
    {
        var timestamps = new TimestampsDelta();
        
        var syncableProperties = subjectType.GetProperties();
        foreach (var prop in syncableProperties)
        {
            timestamps.Add(SyncProperty.GetSyncPropertyName(prop), ts);
        }
        
        var syncableFields = subjectType.GetFields();
        foreach (var fld in syncableFields)
        {
            timestamps.Add(SyncProperty.GetSyncPropertyName(fld), ts);
        }
        
        return timestamps;
    }
}
