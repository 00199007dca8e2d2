/*
 * Backs the admin-only page for creating a fee, opened as a dialog. On initialization, a merchant
 * id taken from the route is copied onto the new fee. Without one, the merchant list is fetched so
 * the user can choose a merchant. Submit posts the component's fee, not its argument, and closes
 * the dialog with the returned id. Cancel closes it with null.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using Radzen;
using Radzen.Blazor;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Threading.Tasks;
using QuadeRio.Shared;
using System.Text.Json;

namespace GarlaTix.Client.Pages.Admin
{
    using Merchant = QuadeRio.Shared.Merchant;
    
    [Authorize(Roles = "Admin")]
    [Route("/admin/fees/new")]
    [Route("/admin/fees/new/{merchantUID:guid}")]
    
    public partial class AddFee
    {
        public Fee fee { get; set; }
        [Parameter]
        public Guid MerchantUID { get; set; }

        public bool merchantKnown { get; set; }

        public List<Merchant> MerchantList { get; set; }
        protected override async Task OnInitializedAsync()
        {
            
            fee = new Fee();
            // The route constraint fills MerchantUID only with a valid guid, so Guid.Empty means
            // the plain route was used.
            if (MerchantUID != Guid.Empty)
            {
                fee.MerchantUID = MerchantUID;
                merchantKnown = true;
            }
            else 
            { 
                merchantKnown = false;
                var merchants = await Http.GetFromJsonAsync<IEnumerable<Merchant>>("_api/Admin/GetMerchants/");
                // MerchantList is filled only on this branch and stays null when the merchant is
                // known.
                MerchantList = merchants.ToList();
            }
            
        }
        protected async Task Submit(Fee args)
        {
            try
            {
                var result = await Http.PostAsJsonAsync("_api/Admin/AddFee/", fee);
                // The response body is read as a Guid and becomes the dialog's result for its
                // opener.
                DialogService.Close(await result.Content.ReadFromJsonAsync<Guid>());
            }
            catch (Exception ex)
            {
                // Any exception, including a body that is not a Guid, only raises a notification
                // and leaves the dialog open.
                NotificationService.Notify(new NotificationMessage { Severity = NotificationSeverity.Error, Summary = $"Error", Detail = $"Unable to create new Fee!" });
            }
        }

        protected async Task Cancel(Microsoft.AspNetCore.Components.Web.MouseEventArgs args)
        {
            DialogService.Close(null);
        }

        [Inject]
        NotificationService NotificationService { get; set; }

        [Inject]
        DialogService DialogService { get; set; }

        [Inject]
        HttpClient Http { get; set; }
    }
}
