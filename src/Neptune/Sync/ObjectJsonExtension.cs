/*
 * Thin extension wrappers over Newtonsoft.Json serialisation with its default settings.
 */
using Newtonsoft.Json;

namespace quaritor.Neptune.Sync
{
   public static class ObjectJsonExtension
   {
      /// <summary>
      /// Setting pretty gives indented output; the default of false gives a single-line string.
      /// </summary>
      public static string Jsonify(this object obj, bool pretty = false)
      {
         return JsonConvert.SerializeObject(obj, pretty ? Formatting.Indented : Formatting.None);
      }

      public static T FromJson<T>(this string json)
      {
         return JsonConvert.DeserializeObject<T>(json);
      }

      public static object FromJson(this string json, System.Type type)
      {
         return JsonConvert.DeserializeObject(json, type);
      }
   }
}
