/*
 * Lets a field or property carry a sync name, and resolves that name from a PropertyInfo or
 * FieldInfo, falling back to the CLR member name.
 */
using System;
using System.Reflection;

namespace quaritor.Neptune.Sync
{
   // Used to set a custom name on prop
   [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
   public class SyncPropertyAttribute : Attribute
   {
      public string Name { get; }

      public SyncPropertyAttribute(string name)
      {
         Name = name;
      }
   }

   public class SyncProperty
   {
      public static string GetSyncPropertyName(PropertyInfo info)
      {
         var attr = info.GetCustomAttribute<SyncPropertyAttribute>();
         // Example: [SyncProperty("first_name")] on FirstName gives first_name; without the
         // attribute the result is FirstName.
         return attr?.Name ?? info.Name;
      }
      
      public static string GetSyncPropertyName(FieldInfo info)
      {
         var attr = info.GetCustomAttribute<SyncPropertyAttribute>();
         return attr?.Name ?? info.Name;
      }
   }
}
