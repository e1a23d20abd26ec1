/*
 * Creates and merges per-record change sets for sync. CreateDelta builds an empty delta of the
 * runtime type NeptuneSync.StoreDeltaType. UpdateSourceDelta folds another delta in field by field
 * and keeps whichever value has the later timestamp. CreateMergedDelta combines the two steps to
 * build a delta seeded from source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using quaritor.Neptune.Sync.DataObjects;

namespace quaritor.Neptune.Sync.Delta
{
	public static class DeltaLib
	{
		public static IStoreDelta CreateDelta(string tableName, string tableIdKey, string nid, long modifiedAtUnixTime)
		{
			var delta = (IStoreDelta)Activator.CreateInstance(NeptuneSync.StoreDeltaType);
			// The id joins the table name and the nid, so table "notes" with nid "42" gives
			// "notes-42".
			delta.Id = tableName + "-" + nid;
			delta.TableName = tableName;
			delta.TableIdKey = tableIdKey;
			delta.NId = nid;
			delta.ModifiedAt = modifiedAtUnixTime;
			delta.Updates = new Dictionary<string, object>();
			delta.UnixTimeStamps = new TimestampsDelta();
			return delta;
		}

		public static IStoreDelta CreateMergedDelta(IStoreDelta source, IStoreDelta modified)
		{
			var mergedDelta = CreateDelta(source.TableName, source.TableIdKey, source.NId,
				Math.Max(source.ModifiedAt, modified.ModifiedAt));
			mergedDelta.Updates = source.Updates;
			mergedDelta.UnixTimeStamps = source.UnixTimeStamps;

			UpdateSourceDelta(mergedDelta, modified);

			return mergedDelta;
		}

		public static void UpdateSourceDelta(IStoreDelta source, IStoreDelta updateWith)
		{
			source.ModifiedAt = Math.Max(source.ModifiedAt, updateWith.ModifiedAt);

			foreach ( var update in updateWith.Updates )
			{
				if ( source.Updates.ContainsKey(update.Key) )
				{
					// Only a strictly newer timestamp wins; on a tie, with both at 100, the value
					// already in source stays.
					if ( source.UnixTimeStamps[update.Key] < updateWith.UnixTimeStamps[update.Key] )
					{
						source.SetChange(update.Key, update.Value);
						source.SetTimeStamp(update.Key, updateWith.UnixTimeStamps[update.Key]);
					}
				}
				else
				{
					source.SetChange(update.Key, update.Value);
					source.SetTimeStamp(update.Key, updateWith.UnixTimeStamps[update.Key]);
				}
			}
		}
	}
}
