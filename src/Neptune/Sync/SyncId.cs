/*
 * Marks the field or property that identifies a synced object and resolves its id name: the
 * attribute's Name if set, otherwise the name of the marked member.
 */
using System;

namespace quaritor.Neptune.Sync
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
        public class SyncIdAttribute : Attribute
        {
            public string Name { get; }

            public SyncIdAttribute(string name = null)
            {
                Name = name;
            }
        }

        public class SyncId
        {
            public static string GetSyncIdName<T>() => GetSyncIdName(typeof(T));

            public static string GetSyncIdName(Type type)
            {
                var attr = ReflectionLib.GetSyncIdAttribute(type);
                if (string.IsNullOrEmpty(attr?.Name))
                {
                    var member = ReflectionLib.GetAttributeMemberInfo<SyncIdAttribute>(type);
                    if (member != null) return member.Name;
                    // Reached when no property or field carries the attribute; if more than one
                    // member is marked, GetSyncIdAttribute has already thrown.
                    throw new Exception($"No SyncIdAttribute found on {type}");
                }

                return attr.Name;
            }
        }
}
