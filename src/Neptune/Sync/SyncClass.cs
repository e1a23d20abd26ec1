/*
 * Class attribute that names a type for sync; a null name makes lookups fall back to the type's
 * own name. The static helpers forward to ReflectionLib.
 */
using System;

namespace quaritor.Neptune.Sync
{
   [AttributeUsage(AttributeTargets.Class)]
   public class SyncClass : Attribute
   {
      public string Name { get; }

      /// <summary>
      /// Name defaults to null, which GetSyncClassName treats as a request to use the type name.
      /// </summary>
      public SyncClass(string name = null)
      {
         Name = name;
      }

      public static string GetSyncClassName<T>()
      {
         return ReflectionLib.GetSyncClassName<T>();
      }

      public static string GetSyncClassName(Type type)
      {
         return ReflectionLib.GetSyncClassName(type);
      }
   }
	
   [AttributeUsage(AttributeTargets.Class)]
   public class SyncChildAttribute : Attribute
   {
      public Type ParrentType { get; }
   }
	
   [AttributeUsage(AttributeTargets.Class)]
   public class SyncParentAttribute : Attribute
   {
      public Type[] ChildTypes { get; }
   }
}
