/*
 * Admin-only page at /admin/rates that shows rates in a Radzen data grid and sends add, update and
 * delete requests to the admin API. The `rates` list is filled by loadData when the page starts,
 * and again after a dialog add, an inline create or a cancelled edit. InsertRow, EditRow, SaveRow
 * and CancelEdit drive inline editing through the grid. OnCreateRow and OnUpdateRow post the row
 * to the server.
 */
using QuadeRio.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages.Admin
{
    [Authorize(Roles = "Admin")]
    [Route("/admin/rates")]
    public partial class AdminRates
    {
        private List<Rate> rates;

        [Inject] private DialogService DialogService { get; set; }

        [Inject] private HttpClient Http { get; set; }

        RadzenDataGrid<Rate> ratesGrid;

        protected override async Task OnInitializedAsync()
        {
            await loadData();
        }

        protected async Task loadData()
        {
            var result = await Http.GetFromJsonAsync<IEnumerable<Rate>>("_api/Admin/GetRates/");
            // Kept as a List so DeleteRow can remove a row locally without fetching again.
            rates = result.ToList();
        }

        protected async Task AddPopup(MouseEventArgs args)
        {
            await DialogService.OpenAsync<AddRate>("Add Rate", null);

            // Refresh grid state
            await ratesGrid.Reload();

            // Fetches again after the dialog closes so a rate added there shows up.
            await loadData();
        }

        // For inline use
        void InsertRow()
        {
            ratesGrid.InsertRow(new Rate());
        }

        async Task OnCreateRow(Rate rate)
        {
            var response = await Http.PostAsJsonAsync<Rate>("_api/Admin/AddRate/", rate);
            await loadData();
        }

        void EditRow(Rate rate)
        {
            ratesGrid.EditRow(rate);
        }

        async Task OnUpdateRow(Rate rate)
        {
            var response = await Http.PostAsJsonAsync<Rate>("_api/Admin/UpdateRate/", rate);
        }

        protected async Task SaveRow(Rate rate)
        {
            ratesGrid.UpdateRow(rate);
        }

        protected async Task CancelEdit(Rate rate)
        {
            ratesGrid.CancelEditRow(rate);

            // Fetching again throws away changes the grid already wrote into the bound object
            // during editing.
            await loadData();
        }

        protected async Task DeleteRow(Rate rate)
        {
            // A row not in rates, such as one started by InsertRow and not yet created, only
            // leaves edit mode and is never posted for deletion.
            if (rates.Contains(rate))
            {
                if (await DialogService.Confirm("Are you sure you want to delete this record?") == true)
                {

                    var response = await Http.PostAsJsonAsync<Rate>("_api/Admin/DeleteRate/", rate);


                    rates.Remove(rate);

                    await ratesGrid.Reload();
                }
            }
            else
            {
                ratesGrid.CancelEditRow(rate);
            }
        }
    }
}
