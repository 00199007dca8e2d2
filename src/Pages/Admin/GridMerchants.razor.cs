/*
 * Backs an admin grid of merchants whose rows come from the server. LoadData takes the grid's load
 * arguments, posts them to a query endpoint for the rows and fetches the total count with the same
 * filter. Selecting a row, adding, and deleting (after confirmation) each end by re-rendering and
 * reloading grid0, so the list shows the change once the dialog or request finishes.
 */
using QuadeRio.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages.Admin
{
    using Merchant = QuadeRio.Shared.Merchant;
    public partial class GridMerchants
    {
        [Inject]
        NotificationService NotificationService { get; set; }

        [Inject] IJSRuntime JSRuntime { get; set; }

        [Inject] IHttpClientFactory ClientFactory { get; set; }

        [Inject] DialogService DialogService { get; set; }

        public List<Merchant> merchants { get; set; }

        RadzenDataGrid<Merchant> grid0;
        int merchantCount;

        private async Task LoadData(LoadDataArgs args)
        {
            var adminHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");

            // The whole LoadDataArgs object is posted as JSON, so paging, sorting and filtering
            // are applied on the server and only the requested page comes back.
            var response = await adminHttp.PostAsJsonAsync("/_api/Admin/Merchants/Query", args);

            merchants = await response.Content.ReadFromJsonAsync<List<Merchant>>();

            // Count drives the pager. It is fetched with the grid's filter, so it counts the
            // filtered rows.
            merchantCount = await adminHttp.GetFromJsonAsync<int>("_api/Admin/Merchants/Count?filter=" + System.Uri.EscapeDataString(args.Filter ?? ""));
        }

        protected async System.Threading.Tasks.Task RowSelect(Merchant args)
        {
            // Awaiting OpenAsync waits until the dialog closes, so the reload below runs after the
            // edit rather than while the dialog is open.
            await DialogService.OpenAsync<EditMerchant>("Edit Merchant",
                new Dictionary<string, object> { { "MerchantUID", args.MerchantUID } },
                new DialogOptions() { Width = "85%" });

            await InvokeAsync(() => { StateHasChanged(); });

            await grid0.Reload();
        }

        protected async System.Threading.Tasks.Task GridDeleteButtonClick(MouseEventArgs args, Merchant data)
        {
            try
            {
                // Confirm returns a nullable bool, so comparing with true treats a dismissed
                // dialog the same as No.
                if (await DialogService.Confirm("Are you sure you want to delete this record?") == true)
                {
                    var adminHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");

                    // A failure status is thrown, so it shows the error notice too.
                    var response = await adminHttp.PostAsJsonAsync<Merchant>("_api/Admin/DeleteMerchant/", data);
                    response.EnsureSuccessStatusCode();

                    await InvokeAsync(() => { StateHasChanged(); });

                    await grid0.Reload();
                }
            }
            catch (System.Exception)
            {
                // Any exception in the block, including a failed request or a non-success status,
                // ends here and shows this notice.
                NotificationService.Notify(new NotificationMessage { Severity = NotificationSeverity.Error, Summary = $"Error", Detail = $"Unable to delete Merchant" });
            }
        }

        protected async System.Threading.Tasks.Task AddMerchant(MouseEventArgs args)
        {
            // No parameters are passed, so the dialog gets no MerchantUID.
            await DialogService.OpenAsync<EditMerchant>("Add Merchant", null,
                 new DialogOptions() { Width = "85%" });

            await InvokeAsync(() => { StateHasChanged(); });

            await grid0.Reload();
        }
    }
}
