/*
 * Talks to the function mapped to SYNC_TABLE_RESOLVER for table sync. GetTableDataAsyncTask
 * fetches stored data by id and turns each outcome, including invoke and parse failures, into a
 * Response entry. SendToResolveTable sends a batch of deltas with the sync time and table keys and
 * returns the parsed TableResolverResponse. Both serialize a request, pass it through the payload
 * injector and invoke through RemoteServiceOp, while ParseTableResponse catches JSON failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using quaritor.Neptune.Sync.DataObjects;

namespace quaritor.Neptune.Sync.Remote
{
	public class Response
	{
		public object[] Datas { get; set; }
		public int Code { get; set; }
		public string Message { get; set; }
	}

	public class RemoteServiceResolver<TStoreDelta> where TStoreDelta : class, IStoreDelta
	{
		public static string SYNC_TABLE_RESOLVER_ID = "SYNC_TABLE_RESOLVER";

		public const int CAPACITY_DELAY_MS = 100;

		/// <summary>
		/// Flattens every page's Datas into one list, each item converted to T; entries without
		/// Datas, such as errors, add nothing.
		/// </summary>
		public static async Task<List<T>> GetTableDataAsyncTask<T>(AccessCredentials credentials, List<string> ids,
			Action<Response, int, int, T[]> onProgressCallback = null)
		{
			// Passes an empty selectFields array rather than null.
			var responses = await GetTableDataAsyncTask<T>(credentials, ids, new string[] { },onProgressCallback);
			return responses.SelectMany(x => x.Datas ?? new object[0]).Select(x => JToken.FromObject(x).ToObject<T>()).ToList();
		}
		
		public static async Task<List<Response>> GetTableDataAsyncTask<T>(AccessCredentials credentials, List<string> itemids,
			string[] selectFields, Action<Response,int, int, T[]> onProgressCallback = null)
		{
			var responses = new List<Response>();

			var count = 0;
			// Each batch is sent once; an invoke, parse or failure response is recorded and the
			// loop moves on.
			while (count < itemids.Count)
			{
				// Skip(count) takes all remaining ids, so with 5 ids the first request carries all
				// 5, count becomes 5 and the loop ends. An empty list sends no request and returns
				// an empty list.
				var ids = itemids.Skip(count).ToArray();

				var request = new RequestGetTable() { logIds = ids, selectFields = selectFields};
				var payload = JsonConvert.SerializeObject(request);
				payload = RemoteServiceOp.PayloadInjector.InjectBasics(payload);

				var invokeResponse = await RemoteServiceOp.ServerInvoker.Invoke(
					NeptuneSync.APIFunctionMap[SYNC_TABLE_RESOLVER_ID], credentials, payload);

				// An invoke failure records the code and message, and the progress callback is not
				// called for it.
				if ( invokeResponse.Code != 0 )
				{
					responses.Add(new Response()
					{
						Code = invokeResponse.Code,
						Message = "LAMBDA_INVOKE_ERROR(" + invokeResponse.Message + ")",
					});
				}
				else
				{
					// The payload is read twice: first as a TableResolverResponse to check
					// Success, then, when that succeeds, as a Response for its Datas.
					var ex = ParseTableResponse(invokeResponse.JsonPayload, out TableResolverResponse<TStoreDelta> result);

					if ( ex != null )
					{
						responses.Add(new Response()
						{
							Code = 790531, Message = "JSON_PARSE_ERROR(" + ex.Message + ")",
						});
					}
					else if ( !result.Success)
					{
						// An unsuccessful result adds a Response with Code 0 and no Datas, so it
						// contributes nothing when flattened.
						responses.Add(new Response());
					}
					else
					{
						try
						{
							var gdResponse = JsonConvert.DeserializeObject<Response>(invokeResponse.JsonPayload);
							responses.Add(gdResponse);
							// count is the number of ids sent before this batch, and the item
							// array passed is always null.
							onProgressCallback?.Invoke(gdResponse,count,itemids.Count,null);
						}
						catch ( Exception exception )
						{
							responses.Add(new Response() { Code = 790531, Message = "GETLOGDATA_PARSE_ERROR[" + exception.Message + "]"});
						}
					}
				}

				count += ids.Length;
			}

			return responses;
		}

		public static async Task<TableResolverResponse<TStoreDelta>> SendToResolveTable(string accountName,
			AccessCredentials credentials,
			TableMapInfo tableMapInfo,
			long syncTimeNowUnix,
			List<DeltaDTO> deltas)
		{
			TableResolverResponse<TStoreDelta> response = null;
			
			var request = new RequestResolve()
			{
				syncedAt = syncTimeNowUnix,
				tableName = tableMapInfo.TableName,
				userKeyName = tableMapInfo.PrimaryKey,
				keyName = tableMapInfo.SortKey,
				deltas = deltas,
			};

			// Indentation only changes the whitespace in the sent JSON.
			var payload = JsonConvert.SerializeObject(request, Formatting.Indented);
			payload = RemoteServiceOp.PayloadInjector.InjectBasics(payload);

			var invokeResponse = await RemoteServiceOp.ServerInvoker.Invoke(
				NeptuneSync.APIFunctionMap[SYNC_TABLE_RESOLVER_ID], credentials, payload);

			if ( invokeResponse.Code != 0 )
			{
				response = new TableResolverResponse<TStoreDelta>();
				response.Messages.Add("LAMBDA_INVOKE_ERROR(" + invokeResponse.Message + ")");
				return response;
			}

			// A parse failure still returns a response, which carries the error message; the
			// exception itself is dropped here.
			ParseTableResponse(invokeResponse.JsonPayload, out response);

			return response;
		}

		internal class RequestResolve
		{
			public long syncedAt { get; set; }
			public string tableName { get; set; }
			public string userKeyName { get; set; }
			public string keyName { get; set; }
			public List<DeltaDTO> deltas { get; set; }
		}

		/// <summary>
		/// Returns the caught exception, or null on success. The out response is set on both paths,
		/// and on failure it carries the error message.
		/// </summary>
		private static Exception ParseTableResponse(string json, out TableResolverResponse<TStoreDelta> response)
		{
			try
			{
				response = JsonConvert.DeserializeObject<TableResolverResponse<TStoreDelta>>(json);
				return null;
			}
			catch ( Exception e )
			{
				response = new TableResolverResponse<TStoreDelta>();
				response.Messages.Add("JSON Parse Error: " + e.Message);
				return e;
			}
		}
	}
}
