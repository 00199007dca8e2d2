// Stands in for the missing QuadeRio API server: applies a Radzen grid's LoadDataArgs (Dynamic
// LINQ Filter and OrderBy, Skip and Top) to the store's rows.
using System.Linq.Dynamic.Core;

namespace QuadeRio.Server
{
    /// <summary>The parts of Radzen's LoadDataArgs the server reads (the body's other members are ignored).</summary>
    public class GridArgs
    {
        public int? Skip { get; set; }
        public int? Top { get; set; }
        public string OrderBy { get; set; }
        public string Filter { get; set; }
    }

    public static class GridQuery
    {
        /// <summary>The rows that match the filter, in no particular order.</summary>
        public static IQueryable<T> Filtered<T>(IEnumerable<T> rows, GridArgs args)
        {
            var q = rows.AsQueryable();
            return string.IsNullOrWhiteSpace(args?.Filter) ? q : q.Where(args.Filter);
        }

        /// <summary>The filtered rows, ordered, then one page of them.</summary>
        public static List<T> Page<T>(IEnumerable<T> rows, GridArgs args, string defaultOrder = null)
        {
            var q = Filtered(rows, args);
            string order = string.IsNullOrWhiteSpace(args?.OrderBy) ? defaultOrder : args.OrderBy;
            if (!string.IsNullOrWhiteSpace(order))
            {
                q = q.OrderBy(order);
            }
            if (args?.Skip > 0)
            {
                q = q.Skip(args.Skip.Value);
            }
            if (args?.Top > 0)
            {
                q = q.Take(args.Top.Value);
            }
            return q.ToList();
        }
    }
}
