/*
 * Dialog content that lists the customers the server returns for the ipAddress parameter, fetched
 * once when the component initializes. Cancel closes the dialog without a result.
 */
using QuadeRio.Shared;
using Microsoft.AspNetCore.Components;
using Radzen;
using Radzen.Blazor;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages.Admin
{
    public partial class IPLookup
    {
        [Inject]
        DialogService DialogService { get; set; }
        [Inject] IHttpClientFactory ClientFactory { get; set; }

        [Parameter]
        public String ipAddress { get; set; }

        private List<Customer> Customers { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await LoadData();
        }

        private async Task LoadData()
        {
            var adminHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");

            // Customers stays null until this request completes.
            Customers = await adminHttp.GetFromJsonAsync<List<Customer>>("_api/Admin/Customers/GetByIp?IpAddress=" + ipAddress);
        }

        protected void Cancel()
        {
            // A null result tells the opener that nothing was chosen.
            DialogService.Close(null);
        }
    }
}
