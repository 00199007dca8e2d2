/*
 * Admin transactions page: it sets up options for the transactions grid, and when a transaction
 * UID arrives as a parameter it fetches that transaction and opens it in a dialog.
 */
using QuadeRio.Shared;
using GarlaTix.Client.Pages.SharedAuth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Radzen;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages.Admin
{
    public partial class AdminTransactions : ComponentBase
    {
        [Inject] private NotificationService NotificationService { get; set; }
        [Inject] private DialogService DialogService { get; set; }
        [Inject] private IHttpClientFactory ClientFactory { get; set; }

        [Parameter] public string transactionUID { get; set; }

        /// <summary>
        /// Ten rows per page, with transactions grouped.
        /// </summary>
        public TransactionsGrid.TransGridOptions gridOptions = new TransactionsGrid.TransGridOptions()
        {
            pageSize = 10
            , groupTransactions = true
        };

        protected override async Task OnInitializedAsync()
        {
            //view specific transaction
            if (!string.IsNullOrEmpty(transactionUID))
            {
                HttpClient http = ClientFactory.CreateClient("QuadeRio.ServerAPI");

                // The UID is escaped so characters such as & or spaces stay inside the query value
                // instead of breaking up the query string.
                TransactionPubInfo trans = await http.GetFromJsonAsync<TransactionPubInfo>("/_api/shared/Transactions/GetByUID?TransactionUID=" + System.Uri.EscapeDataString(transactionUID));

                // The fetched transaction and a showMerchant flag set to true are passed to the
                // dialog as named parameters.
                await DialogService.OpenAsync<ViewTransaction>("View Transaction", new Dictionary<string, object>() { { "transaction", trans}, { "showMerchant", true } });
            }
        }
    }
}
