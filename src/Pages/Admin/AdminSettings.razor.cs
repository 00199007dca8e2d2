/*
 * Admin settings page state: on initialization it loads the notification and receipt email lists
 * from the server API, and Save posts both lists back, so edits made to these lists are what gets
 * sent.
 */
using GarlaTix.Client.Pages.SharedAuth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Radzen;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Forms;
using Radzen.Blazor;
using System.Text.Json;

namespace GarlaTix.Client.Pages.Admin
{
    public partial class AdminSettings : ComponentBase
    {
        [Inject] private DialogService DialogService { get; set; }
        [Inject] private IHttpClientFactory ClientFactory { get; set; }

        public List<string> NotificationEmails;
        public List<string> ReceiptEmails { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // Both lists are fetched through the same named client, one after the other, so the
            // receipt list is requested only after the notification list has arrived.
            HttpClient adminHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");

            NotificationEmails = await adminHttp.GetFromJsonAsync<List<string>>("/_api/admin/Settings/GetNotificationEmails/");

            ReceiptEmails = await adminHttp.GetFromJsonAsync<List<string>>("/_api/admin/Settings/GetReceiptEmails/");
        }

        protected async Task Save()
        {
            HttpClient adminHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");

            // Each list goes to its own update endpoint, notification emails first, and the second
            // post starts only after the first has completed.
            await adminHttp.PostAsJsonAsync<List<string>>("/_api/admin/Settings/UpdateNotificationEmails/", NotificationEmails);
            await adminHttp.PostAsJsonAsync<List<string>>("/_api/admin/Settings/UpdateReceiptEmails/", ReceiptEmails);
        }
    }
}
