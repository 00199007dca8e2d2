/*
 * Carries grid data between client and server: the transaction grid's total row count with the
 * choices for its column filters, and one column's new filter text. Each filter list starts empty
 * rather than null.
 */
using System.Collections.Generic;

namespace QuadeRio.Shared
{
    public class TransactionGridInitData
    {
        public int totTransCount { get; set; }
        public List<string> MerchantsFilterOptions { get; set; } = new List<string>();
        public List<string> PaymentMethodFilterOptions { get; set; } = new List<string>();
        public List<string> TransTypeFilterOptions { get; set; } = new List<string>();
        public List<string> TransStatusFilterOptions { get; set; } = new List<string>();
    }

    /// <summary>A grid column filter's new Dynamic LINQ clause, or "" to clear it.</summary>
    public class GridFilterChangeArgs
    {
        public string PropName { get; set; }
        public string Filter { get; set; }
    }
}
