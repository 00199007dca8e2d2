/*
 * Turns a multi-select of string options into an "in" filter on the property named by PropName and
 * sends it to the parent through OnFilterChange. ListToString renders the chosen values as a
 * quoted, escaped, comma-separated list in parentheses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using QuadeRio.Shared.Models;
using QuadeRio.Shared;

namespace GarlaTix.Client.Pages.SharedAuth
{
    public partial class GridDropDownFilter
    {
        [Parameter] public IEnumerable<string> FilterOptions { get; set; }
        private IEnumerable<string> FilterSelected { get; set; }

        [Parameter] public string PropName { get; set; }
        [Parameter] public EventCallback<GridFilterChangeArgs> OnFilterChange { get; set; }

        protected override async Task OnInitializedAsync()
        {
            return;
        }

        private async Task OnSelectionChange()
        {
            GridFilterChangeArgs gridFilterChangeArgs = new GridFilterChangeArgs();
            gridFilterChangeArgs.PropName = PropName;
            // Only a partial selection filters: if nothing or every option is selected, an empty
            // filter is sent and no rows are excluded.
            if (FilterOptions.Where(x => !FilterSelected.Contains(x)).Count() > 0 && FilterSelected.Count() > 0)
            {
                // With PropName "Status" and selection A and B this gives (it.Status in
                // ("A","B")).
                gridFilterChangeArgs.Filter = @"(it."+PropName+@" in "+ ListToString(FilterSelected.ToList()) + @")";
            }
            else
            {
                gridFilterChangeArgs.Filter = "";
            }
            await OnFilterChange.InvokeAsync(gridFilterChangeArgs);
        }
        private string ListToString(List<string> list)
        {
            var s = "(";
            foreach (var i in list)
            {
                // A null item becomes an empty quoted string, and backslashes are doubled before
                // quotes are escaped.
                s = s + "\"" + (i ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",";
            }
            // Drops the trailing comma; its only caller passes a non-empty list, so the "(" is
            // never cut.
            s = s.Substring(0, s.Length - 1);
            s += ")";
            return s;
        }


    }
}
