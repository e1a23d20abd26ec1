/*
 * One page of a remote table query: error code and message, count, typed items, exception text and
 * a next-page token.
 */
namespace quaritor.Neptune.Sync.Remote
{
    public class QueryResponse<T>
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public int Count { get; set; }
        public T[] Items { get; set; } 
        public string Exception { get; set; }
        public string NextToken { get; set; }
    }
}
