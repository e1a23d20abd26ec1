using System;
using System.Reflection;
using quaritor.Neptune.Sync;

namespace quaritor.Neptune
{
    /// <summary>
    /// Marks the field or property that holds an object's Neptune id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class NeptuneIdAttribute : Attribute
    {
    }

    public static class NeptuneId
    {
        /// <summary>
        /// The value of the object's [NeptuneId] member as a string; a string is its own id.
        /// </summary>
        public static string Value(object obj)
        {
            if (obj is string id)
            {
                return id;
            }

            var member = Member(obj);
            var value = member is PropertyInfo property ? property.GetValue(obj) : ((FieldInfo)member).GetValue(obj);
            return value?.ToString();
        }

        public static void SetValue(object obj, string id)
        {
            var member = Member(obj);
            if (member is PropertyInfo property)
            {
                property.SetValue(obj, id);
            }
            else
            {
                ((FieldInfo)member).SetValue(obj, id);
            }
        }

        private static MemberInfo Member(object obj)
        {
            return ReflectionLib.GetAttributeMemberInfo<NeptuneIdAttribute>(obj.GetType());
        }
    }
}
