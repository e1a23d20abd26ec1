using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace quaritor.Neptune.Sync.Behaviours
{
	public static class JsonPathPopulator
	{
		public static void PopulateObjectWithJsonPaths( Dictionary<string, object> jsonPaths, object target )
		{
			// The target is round-tripped through a JObject so that each key can be used as a JSON
			// path such as "$.name".
			var jObject = JObject.FromObject( target );

			foreach ( var keyValuePair in jsonPaths )
			{
				try
				{
					if ( keyValuePair.Value == null )
					{
						continue;
					}

					// Null values are skipped, and paths that match nothing are ignored, so
					// neither can clear a field. A failure on one path is logged and the rest
					// still apply.
					jObject.SelectToken( keyValuePair.Key )?.Replace( JToken.FromObject( keyValuePair.Value ) );
				}
				catch ( Exception e )
				{
					var errorString =
						$"JsonPathPopulator.PopulateObjectWithJsonPaths.Unabled To Process {target.GetType().Name}\n{keyValuePair.Key} {keyValuePair.Value}\n{e.Message}";
					Logger.Error( errorString );
				}
			}

			// The edited tree is written back onto the same instance instead of a new object;
			// its members are replaced, so collections are not appended to.
			JsonConvert.PopulateObject( jObject.ToString(), target,
				new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace } );
		}
	}
}
