/*
 * Builds a filter expression that searches a single text across many customer fields and hands it
 * to the parent through OnFilterChange. OnTextChange ORs a Contains test for each listed field of
 * it.Customer, with quotes and backslashes in the text escaped, or sends an empty filter when the
 * text is empty.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using QuadeRio.Shared;


namespace GarlaTix.Client.Pages.SharedAuth
{
    public partial class GridCustomerFilter
    {
        [Parameter] public EventCallback<GridFilterChangeArgs> OnFilterChange { get; set; }

        private string filterText = "";

        private async Task OnTextChange()
        {
            GridFilterChangeArgs gridFilterChangeArgs = new GridFilterChangeArgs();
            gridFilterChangeArgs.PropName = "Customer";
            if (!String.IsNullOrEmpty(filterText))
            {
                // Backslashes are doubled before quotes are escaped; the other order would double
                // the backslash added in front of each quote.
                var escapedText = filterText.Replace("\\", "\\\\").Replace("\"", "\\\"");
                var list = new List<string>() { "FirstName", "LastName", "Email", "Phone", "Address1", "Address2", "City", "State", "Country", "PostalCode", "ipAddress" };
                gridFilterChangeArgs.Filter = "(";
                foreach (var prop in list)
                {
                    // Each pass appends " || ", so for "ab" the result is
                    // ((it.Customer.FirstName.Contains("ab")) || ...
                    // (it.Customer.ipAddress.Contains("ab"))).
                    gridFilterChangeArgs.Filter = gridFilterChangeArgs.Filter + @"(it.Customer." + prop + @".Contains(""" + escapedText + @""")) || ";
                }
                // Cuts the final four-character " || " so the expression ends on a complete test.
                gridFilterChangeArgs.Filter = gridFilterChangeArgs.Filter.Substring(0, gridFilterChangeArgs.Filter.Length - 4);
                gridFilterChangeArgs.Filter = gridFilterChangeArgs.Filter + ")";
            }
            else
            {
                gridFilterChangeArgs.Filter = "";
            }
            await OnFilterChange.InvokeAsync(gridFilterChangeArgs);
        }
    }
}
