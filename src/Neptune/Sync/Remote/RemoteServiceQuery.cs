/*
 * Pages through a remote table query. Each round serializes a RequestQuery carrying the previous
 * page's token, adds basic fields through the payload injector and invokes the function mapped to
 * SYNC_TABLE_QUERY. The page's items are appended until no token remains or a page reports an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace quaritor.Neptune.Sync.Remote
{
	public class RemoteServiceQuery
	{
		public static string SYNC_QUERY_TABLE_ID = "SYNC_TABLE_QUERY";

		public static async Task<QueryResponse<T>> QueryTableDataAsyncTask<T>(string accountName, AccessCredentials credentials, string tableName, string primeKeyName, string sortKeyName, string[] ids = null, string[] selectFields = null, object conditions = null, Action<QueryResponse<T>,int,int,T[]>  onProgressCallback = null)
		{
			var loop = true;
			// An empty token requests the first page.
			var nextToken = "";
			var items = new List<T>();
			var rResponse = new QueryResponse<T>();
			while ( loop )
			{
				var request = new RequestQuery() { tableName = tableName, primeKeyName = primeKeyName, keyName = sortKeyName, ids = ids, selectFields = selectFields, conditions = conditions, nextToken = nextToken };
				var payload = JsonConvert.SerializeObject(request);
				payload = RemoteServiceOp.PayloadInjector.InjectBasics(payload);

				var invokeResponse = await RemoteServiceOp.ServerInvoker.Invoke(
					NeptuneSync.APIFunctionMap[SYNC_QUERY_TABLE_ID], credentials, payload);

				var loopResponse = invokeResponse.JsonPayload.FromJson<QueryResponse<T>>();

				nextToken = loopResponse.NextToken;
				// A page with null Items, for example an error page without an item array, adds
				// nothing.
				items.AddRange(loopResponse.Items ?? new T[0]);
				rResponse = loopResponse;
				
				// The callback sees every page with index 0 and total 1, plus that page's items or
				// null.
				onProgressCallback?.Invoke(loopResponse,0,1,loopResponse.Items?.ToArray());

				// Pages carrying tokens "a", then "b", then none make three requests. A nonzero
				// ErrorCode stops the loop after that page's items are added.
				loop = !string.IsNullOrEmpty(nextToken) && loopResponse.ErrorCode==0;
			}

			// The result keeps the last page's ErrorCode, NextToken and Count but holds the items
			// of every page, so Count is not the total.
			rResponse.Items = items.ToArray();
			return rResponse;
		}
	}

	internal class RequestGetTable
	{
		public string[] logIds { get; set; }
		public string[] selectFields { get; set; }
	}

	internal class RequestQuery
	{
		public string tableName { get; set; }
		public string primeKeyName { get; set; }
		public string keyName { get; set; }
		public string[] ids { get; set; }
		public string[] selectFields { get; set; }
		public object conditions { get; set; }
		public string nextToken { get; set; }
	}
}
