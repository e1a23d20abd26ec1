/*
 * Implements commit, get, delete and id listing over one ADO.NET connection. Each operation hands
 * its work to Run, which queues it through Queue.AddAndRun under _queueLock, opens the connection
 * if needed, logs counts, notifies StoreObserver and completes the returned task. Table layout
 * follows Json.NET's default contract: one column per non-ignored member under its JSON name, plus
 * RECORD_COLUMN. Reads rebuild objects only from RECORD_COLUMN, so member columns serve keys and
 * where clauses. _createdTables limits CREATE TABLE to each type's first use per instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using quaritor.Neptune.Store;

namespace quaritor.Neptune.Stores.Database.SQLLite
{
    /// <summary>
    /// The store over SQL: a table for each stored type, named after it, with a column for each
    /// member under its JSON name and the whole record as JSON in RECORD_COLUMN, which is what is
    /// read back. Every operation runs as a command on the Queue.
    /// </summary>
    public partial class NeptuneSQL<T> where T : DbConnection
    {
        private const string RECORD_COLUMN = "_record";
        /// <summary>
        /// A new instance starts empty and issues CREATE TABLE IF NOT EXISTS again, which leaves an
        /// existing table as it is.
        /// </summary>
        private readonly HashSet<Type> _createdTables = new HashSet<Type>();

        public NeptuneSQL(IConnectionReference<T> connectionReference)
        {
            _connectionReference = connectionReference;
            StoreObserver = new EventSubjectController<StoreResult>();
            Queue.ErrorNotifier = OnError;
        }

        public Task<StoreResult> CommitAsync(Type type, List<object> items, object propData = null)
        {
            return Run($"CommitAsync {type.Name}", () =>
            {
                var result = new StoreResult();
                // One column list feeds both the names and the values below, so the two stay in
                // the same order.
                var columns = CreateTable(type);
                var keyColumn = KeyColumn(type);
                foreach (var item in items)
                {
                    var record = JObject.FromObject(item);
                    // This existence check decides Added or Updated before the row is replaced.
                    // For example, committing nid "milk" when "milk" is stored lands in Updated.
                    // The key is bound as a string, matching the TEXT key column.
                    using (var count = Command($"SELECT COUNT(*) FROM \"{type.Name}\" WHERE \"{keyColumn}\" = @p0", record[keyColumn]?.ToString()))
                    {
                        (Convert.ToInt64(count.ExecuteScalar()) > 0 ? result.Updated : result.Added).Add(item);
                    }

                    // Scalar JSON values are bound as their raw value. Objects and arrays, such as
                    // the timestamps member, are bound as compact JSON text. A missing member
                    // becomes null and then DBNull.
                    var values = columns.Select(column => record[column] is JValue value ? value.Value : record[column]?.ToString(Formatting.None))
                        .Append(record.ToString(Formatting.None)).ToArray();
                    var names = string.Join(", ", columns.Select(column => $"\"{column}\"").Append(RECORD_COLUMN));
                    using (var insert = Command($"INSERT OR REPLACE INTO \"{type.Name}\" ({names}) VALUES ({Parameters(values.Length)})", values))
                    {
                        insert.ExecuteNonQuery();
                    }
                }

                // Items stays empty for a commit; only Added and Updated are filled.
                return result;
            });
        }

        public Task<StoreResult> GetAsync(Type type, List<string> ids, WhereClauses where = null)
        {
            return Run($"GetAsync {type.Name}", () => new StoreResult { Items = Select(type, ids, where) });
        }

        public Task<StoreResult> DeleteAsync(Type type, List<string> ids)
        {
            return Run($"DeleteAsync {type.Name}", () =>
            {
                // The rows are read before the DELETE so the result can hand back what was
                // removed.
                var deleted = Select(type, ids, null);
                // ids must not be null here, since its Count sizes the parameter list.
                using (var delete = Command($"DELETE FROM \"{type.Name}\" WHERE \"{KeyColumn(type)}\" IN ({Parameters(ids.Count)})", ids.ToArray()))
                {
                    delete.ExecuteNonQuery();
                }

                return new StoreResult { Items = deleted };
            });
        }

        public Task<List<string>> GetNIds(Type type)
        {
            return GetNIds(type, null);
        }

        public async Task<List<string>> GetNIds(Type type, WhereClauses where)
        {
            // The ids are read from the deserialized records via their [NeptuneId] member, not
            // from the key column.
            var result = await GetAsync(type, null, where);
            return result.Items.Select(NeptuneId.Value).ToList();
        }

        public Task<List<string>> GetNIds<TItem>(WhereClauses where)
        {
            return GetNIds(typeof(TItem), where);
        }

        /// <summary>
        /// Adds the operation to the Queue and completes with its result. A failure completes
        /// the task with the exception and is thrown on, so the Queue reports it to OnError.
        /// </summary>
        private Task<StoreResult> Run(string name, Func<StoreResult> operation)
        {
            // Continuations are not run inline by SetResult, so awaiting callers resume off the
            // queue's work.
            var completion = new TaskCompletionSource<StoreResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_queueLock)
            {
                Queue.AddAndRun(name, () =>
                {
                    try
                    {
                        if (Connection.State != ConnectionState.Open)
                        {
                            _connectionReference.Open();
                        }

                        var result = operation();
                        Log($"{name} Items[{result.Items.Count}] Added[{result.Added.Count}] Updated[{result.Updated.Count}]");
                        // Listeners hear every successful operation, gets included.
                        StoreObserver.Invoke(result);
                        completion.SetResult(result);
                    }
                    catch (Exception e)
                    {
                        // TrySetException is used because the task may already be complete. The
                        // rethrow lets the Queue report the failure to OnError.
                        completion.TrySetException(e);
                        throw;
                    }
                });
            }

            return completion.Task;
        }

        private List<object> Select(Type type, List<string> ids, WhereClauses where)
        {
            CreateTable(type);
            var conditions = new List<string>();
            if (ids != null)
            {
                // Only ids are parameters, numbered from @p0. Ids ["a", "b"] with where "done = 1"
                // give WHERE "nid" IN (@p0, @p1) AND ((done = 1)).
                conditions.Add($"\"{KeyColumn(type)}\" IN ({Parameters(ids.Count)})");
            }

            if (where != null)
            {
                // The where clauses are spliced into the SQL as text, not bound as parameters.
                conditions.Add(where.ToString());
            }

            var sql = $"SELECT {RECORD_COLUMN} FROM \"{type.Name}\"" + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "");
            var items = new List<object>();
            using (var select = Command(sql, ids?.ToArray() ?? new object[0]))
            using (var reader = select.ExecuteReader())
            {
                while (reader.Read())
                {
                    items.Add(JsonConvert.DeserializeObject(reader.GetString(0), type));
                }
            }

            return items;
        }

        /// <summary>
        /// Creates the type's table once; gives its member columns. The key column is TEXT, so
        /// numeric keys compare with the ids given as strings.
        /// </summary>
        private List<string> CreateTable(Type type)
        {
            // Json.NET's contract supplies the JSON names and drops ignored members, so the column
            // names match the keys of the serialized record.
            var columns = Contract(type).Properties.Where(p => !p.Ignored).Select(p => p.PropertyName).ToList();
            if (_createdTables.Add(type))
            {
                var keyColumn = KeyColumn(type);
                // Only the key column gets a declared type; the other member columns have none.
                var definitions = columns.Select(column => column == keyColumn ? $"\"{column}\" TEXT PRIMARY KEY" : $"\"{column}\"");
                using (var create = Command($"CREATE TABLE IF NOT EXISTS \"{type.Name}\" ({string.Join(", ", definitions)}, {RECORD_COLUMN} TEXT)"))
                {
                    create.ExecuteNonQuery();
                }
            }

            return columns;
        }

        /// <summary>
        /// The JSON name of the member named Id where the type has one, else of its [NeptuneId]
        /// member.
        /// </summary>
        private static string KeyColumn(Type type)
        {
            var member = type.GetMember("Id").FirstOrDefault() ?? Sync.ReflectionLib.GetAttributeMemberInfo<NeptuneIdAttribute>(type);
            // First throws when the key member has no property in the contract.
            return Contract(type).Properties.First(p => p.UnderlyingName == member.Name).PropertyName;
        }

        private static JsonObjectContract Contract(Type type)
        {
            return (JsonObjectContract)JsonSerializer.CreateDefault().ContractResolver.ResolveContract(type);
        }

        private DbCommand Command(string sql, params object[] values)
        {
            var command = Connection.CreateCommand();
            command.CommandText = sql;
            for (var i = 0; i < values.Length; i++)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                // ADO.NET needs DBNull.Value rather than null to bind SQL NULL.
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            return command;
        }

        private static string Parameters(int count)
        {
            // A count of 3 gives "@p0, @p1, @p2"; a count of 0 gives an empty string.
            return string.Join(", ", Enumerable.Range(0, count).Select(i => "@p" + i));
        }
    }
}
