using System.Linq;

namespace quaritor.Neptune.Store
{
    /// <summary>
    /// SQL conditions, such as "table_name = 'Note'", that a record must all meet.
    /// </summary>
    public class WhereClauses
    {
        public string[] Clauses { get; }

        public WhereClauses(params string[] clauses)
        {
            Clauses = clauses;
        }

        public override string ToString()
        {
            return string.Join(" AND ", Clauses.Select(clause => $"({clause})"));
        }
    }
}
