using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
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

					// Null values are skipped, so they can't clear a field, and a path that the
					// target lacks is created first. A failure on one path is logged and the rest
					// still apply.
					( jObject.SelectToken( keyValuePair.Key ) ?? CreatePath( jObject, keyValuePair.Key ) )
						.Replace( JToken.FromObject( keyValuePair.Value ) );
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

		/// <summary>
		/// Walks a path such as "tags[0]" or "place.city", adding each missing or null step: an
		/// object member, or a list element at the end of its list. Gives the placeholder at the
		/// path's end.
		/// </summary>
		private static JToken CreatePath( JToken token, string path )
		{
			var steps = Regex.Matches( path, @"\[(\d+)\]|[^.\[\]]+" );
			for ( var i = 0; i < steps.Count; i++ )
			{
				var index = steps[i].Groups[1].Success ? int.Parse( steps[i].Groups[1].Value ) : -1;
				var child = index >= 0 ? ( (JArray) token ).ElementAtOrDefault( index ) : token[steps[i].Value];
				if ( child == null || child.Type == JTokenType.Null )
				{
					JToken created = i == steps.Count - 1 ? JValue.CreateNull() : steps[i + 1].Groups[1].Success ? new JArray() : new JObject();
					if ( child != null ) child.Replace( created );
					else if ( index >= 0 ) ( (JArray) token ).Add( created );
					else token[steps[i].Value] = created;
					child = created;
				}

				token = child;
			}

			return token;
		}
	}
}
