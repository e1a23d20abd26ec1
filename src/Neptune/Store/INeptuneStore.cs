using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quaritor.Neptune.Store
{
    public interface ICommit
    {
        /// <summary>
        /// Inserts new records of the type and replaces stored ones that have the same key.
        /// </summary>
        Task<StoreResult> CommitAsync(Type type, List<object> items, object propData = null);
    }

    public interface IGet
    {
        /// <summary>
        /// The records whose key is in ids (null: any key) that meet the where clauses.
        /// </summary>
        Task<StoreResult> GetAsync(Type type, List<string> ids, WhereClauses where = null);
    }

    public interface IDelete
    {
        /// <summary>
        /// Deletes the records whose key is in ids; the result's Items holds what was deleted.
        /// </summary>
        Task<StoreResult> DeleteAsync(Type type, List<string> ids);
    }

    public interface IGetNIds
    {
        /// <summary>
        /// The [NeptuneId] values of the type's records.
        /// </summary>
        Task<List<string>> GetNIds(Type type);
        Task<List<string>> GetNIds(Type type, WhereClauses where);
        Task<List<string>> GetNIds<T>(WhereClauses where);
    }

    /// <summary>
    /// A local store. A record's key is its member named Id where its type has one, else its
    /// [NeptuneId] member.
    /// </summary>
    public interface INeptuneStore : ICommit, IGet, IDelete, IGetNIds
    {
    }
}
