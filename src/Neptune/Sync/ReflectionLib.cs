/*
 * Reflection helpers that resolve sync names from attributes: class names from SyncClass, id
 * members from SyncIdAttribute and member names from SyncPropertyAttribute. Each name lookup falls
 * back to the CLR name of the type or member when the attribute is absent or, for class names,
 * when the attribute has no name.
 */
using System;
using System.Linq;
using System.Reflection;

namespace quaritor.Neptune.Sync
{
   public static class ReflectionLib
   {
      public static string GetSyncClassName<T>()
      {
         var attr = GetSyncClassType<T>();
         // Example: [SyncClass] on Note yields Note, and [SyncClass("notes")] yields notes.
         return attr?.Name ?? typeof(T).Name;
      }

      public static string GetSyncClassName(Type type)
      {
         var attr = GetSyncClassType(type);
         return attr?.Name ?? type.Name;
      }

      public static SyncClass GetSyncClassType<T>()
      {
          return typeof(T).GetCustomAttributes(typeof(SyncClass), true).FirstOrDefault() as SyncClass;
      }

      public static SyncClass GetSyncClassType(Type type)
      {
          return type.GetCustomAttributes(typeof(SyncClass), true).FirstOrDefault() as SyncClass;
      }

      public static SyncIdAttribute GetSyncIdAttribute(Type type)
      {
          // Scans instance members of any visibility; static members are not considered.
          var allMembers = type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                .Where(x => x.GetCustomAttributes(typeof(SyncIdAttribute), true).Any());
          var matches = allMembers.Select(x => x.GetCustomAttributes(typeof(SyncIdAttribute), true).FirstOrDefault())
                                  .ToArray();
          // This counts members, not attributes, so two members that each carry SyncIdAttribute
          // throw here.
          if (matches.Length > 1)
          {
              throw new Exception($"Multiple SyncIdAttributes found on {type}");
          }

          return matches.FirstOrDefault() as SyncIdAttribute;
      }

      public static MemberInfo GetAttributeMemberInfo<TAttribute>(Type type) where TAttribute : Attribute
      {
          // Only properties and fields qualify, and the first marked one in reflection order is
          // returned, or null if none is marked.
          return type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                     .Where(m => m.MemberType == MemberTypes.Property || m.MemberType == MemberTypes.Field)
                     .FirstOrDefault(m => m.IsDefined(typeof(TAttribute), true));
      }

      public static string GetSyncTargetName(MemberInfo member)
      {
         var attr = GetSyncTargetAttribute(member);
         return attr?.Name ?? member.Name;
      }

      public static SyncPropertyAttribute GetSyncTargetAttribute(MemberInfo member)
      {
         if (member == null)
         {
            return null;
         }
         return member.GetCustomAttributes(typeof(SyncPropertyAttribute), true).FirstOrDefault() as SyncPropertyAttribute;
      }

      public static string GetSyncTargetName<T>(string member)
      {
         var type = typeof(T);
         // Uses the default GetMember binding, so only public members are found by this name.
         var memberInfo = type.GetMember(member).FirstOrDefault();
         return GetSyncTargetName(memberInfo);
      }
   }
}
