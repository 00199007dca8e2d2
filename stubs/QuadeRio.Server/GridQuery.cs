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
        /// <summary>
        /// Radzen's own filter text names CultureInfo, DateTimeStyles and DateTimeKind (date columns),
        /// and its OrderBy may wrap a nested property in np(...), which the default config refuses.
        /// </summary>
        private static readonly ParsingConfig Config = NewConfig();

        private static ParsingConfig NewConfig()
        {
            var config = new ParsingConfig { RestrictOrderByToPropertyOrField = false };
            config.CustomTypeProvider = new System.Linq.Dynamic.Core.CustomTypeProviders.DefaultDynamicLinqCustomTypeProvider(config,
                new List<Type> { typeof(System.Globalization.CultureInfo), typeof(System.Globalization.DateTimeStyles), typeof(DateTimeKind) });
            return config;
        }

        /// <summary>The rows that match the filter, in no particular order.</summary>
        public static IQueryable<T> Filtered<T>(IEnumerable<T> rows, GridArgs args)
        {
            var q = rows.AsQueryable();
            // Named in full: the client's Radzen package brings a Where(string) extension of its own.
            return string.IsNullOrWhiteSpace(args?.Filter) ? q : DynamicQueryableExtensions.Where(q, Config, args.Filter);
        }

        /// <summary>The filtered rows, ordered, then one page of them.</summary>
        public static List<T> Page<T>(IEnumerable<T> rows, GridArgs args, string defaultOrder = null)
        {
            var q = Filtered(rows, args);
            string order = string.IsNullOrWhiteSpace(args?.OrderBy) ? defaultOrder : args.OrderBy;
            if (!string.IsNullOrWhiteSpace(order))
            {
                q = DynamicQueryableExtensions.OrderBy(q, Config, order);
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
