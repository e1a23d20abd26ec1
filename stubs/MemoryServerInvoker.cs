// Stand-in for the remote sync server: the SYNC_TABLE_QUERY and SYNC_TABLE_RESOLVER functions that
// LambdaServerInvoker calls as AWS Lambda functions in production, which can't be had here. It keeps
// its tables in memory and computes every answer from its rows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using quaritor.Neptune.Sync;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Delta;
using quaritor.Neptune.Sync.Remote;

namespace quaritor.Neptune.Stubs
{
    /// <summary>
    /// An in-memory sync server. Rows live per table and per user (credentials.IdentityId), keyed by
    /// their nid; a row is kept as a delta whose Updates are its field values and whose timestamps
    /// are each field's time.
    /// </summary>
    public class MemoryServerInvoker : IServerInvoker
    {
        /// <summary>
        /// How many rows one query page holds.
        /// </summary>
        public int PageSize { get; set; } = 100;

        private readonly Dictionary<(string Table, string User), Dictionary<string, StoreDelta>> _tables = new();

        public Task<InvokeResponse> Invoke(string apiFunction, AccessCredentials credentials, string payload)
        {
            var request = JObject.Parse(payload);
            var user = credentials?.IdentityId ?? string.Empty;
            string answer;
            lock (_tables)
            {
                answer = JsonConvert.SerializeObject(request["deltas"] != null ? Resolve(request, user)
                    : request["logIds"] != null ? GetByIds(request, user)
                    : Query(request, user));
            }

            return Task.FromResult(new InvokeResponse { Code = 0, Message = "Success", JsonPayload = answer });
        }

        /// <summary>
        /// Applies each delta to its row, field by field where the delta's time is newer, and
        /// answers with each row as it now stands.
        /// </summary>
        private TableResolverResponse<DeltaDTO> Resolve(JObject request, string user)
        {
            var rows = Rows((string)request["tableName"], user);
            var answer = new TableResolverResponse<DeltaDTO> { Deltas = new List<DeltaDTO>() };
            foreach (var delta in request["deltas"].ToObject<List<StoreDelta>>())
            {
                if (!rows.TryGetValue(delta.NId, out var row))
                {
                    rows[delta.NId] = row = new StoreDelta { NId = delta.NId };
                    row.SetChange((string)request["keyName"], delta.NId);
                    row.SetTimeStamp((string)request["keyName"], long.MinValue);
                    row.SetChange((string)request["userKeyName"], user);
                    row.SetTimeStamp((string)request["userKeyName"], long.MinValue);
                }

                DeltaLib.UpdateSourceDelta(row, delta);
                answer.Deltas.Add(new DeltaDTO { NId = row.NId, Updates = row.Updates, UnixTimeStamps = row.UnixTimeStamps });
            }

            answer.ReturnDeltaCount = answer.Deltas.Count;
            answer.ProcessedIds = answer.Deltas.Select(delta => delta.NId).ToArray();
            return answer;
        }

        private object GetByIds(JObject request, string user)
        {
            var ids = request["logIds"].ToObject<List<string>>();
            var fields = request["selectFields"]?.ToObject<string[]>();
            var rows = _tables.Where(table => table.Key.User == user).SelectMany(table => table.Value.Values)
                .Where(row => ids.Contains(row.NId));
            return new { Datas = rows.Select(row => Select(row, fields)).ToArray(), Code = 0, messages = new string[0] };
        }

        /// <summary>
        /// The rows that meet every condition, one page from nextToken on.
        /// </summary>
        private QueryResponse<Dictionary<string, object>> Query(JObject request, string user)
        {
            var ids = request["ids"]?.ToObject<List<string>>();
            var conditions = request["conditions"]?.ToObject<List<JObject>>() ?? new List<JObject>();
            var matches = Rows((string)request["tableName"], user).Values
                .Where(row => ids == null || ids.Contains(row.NId))
                .Where(row => conditions.All(condition => Meets(row, (string)condition["op"], (JArray)condition["args"])))
                .OrderBy(row => row.NId, StringComparer.Ordinal)
                .ToList();
            var start = string.IsNullOrEmpty((string)request["nextToken"]) ? 0 : int.Parse((string)request["nextToken"]);
            var page = matches.Skip(start).Take(PageSize).ToList();
            var fields = request["selectFields"]?.ToObject<string[]>();
            return new QueryResponse<Dictionary<string, object>>
            {
                Count = page.Count,
                Items = page.Select(row => Select(row, fields)).ToArray(),
                NextToken = start + PageSize < matches.Count ? (start + PageSize).ToString() : null,
            };
        }

        /// <summary>
        /// args are a field name and a value, a list, or the name of another field.
        /// </summary>
        private static bool Meets(StoreDelta row, string op, JArray args)
        {
            var has = row.Updates.TryGetValue((string)args[0], out var left);
            if (op == "NIN")
            {
                return !has || !args[1].ToObject<List<string>>().Contains(left?.ToString());
            }

            var right = args[1].ToObject<object>();
            if (right is string field)
            {
                row.Updates.TryGetValue(field, out right);
            }

            if (!has || right == null)
            {
                return false;
            }

            var compared = Convert.ToDouble(left).CompareTo(Convert.ToDouble(right));
            switch (op)
            {
                case "GT": return compared > 0;
                case "GTE": return compared >= 0;
                case "LT": return compared < 0;
                default: throw new NotSupportedException($"Condition {op}");
            }
        }

        /// <summary>
        /// The row's fields named in fields; all of them when none are named.
        /// </summary>
        private static Dictionary<string, object> Select(StoreDelta row, string[] fields)
        {
            return fields == null || fields.Length == 0
                ? row.Updates
                : fields.Where(row.Updates.ContainsKey).ToDictionary(field => field, field => row.Updates[field]);
        }

        private Dictionary<string, StoreDelta> Rows(string table, string user)
        {
            if (!_tables.TryGetValue((table, user), out var rows))
            {
                _tables[(table, user)] = rows = new Dictionary<string, StoreDelta>();
            }

            return rows;
        }
    }
}
