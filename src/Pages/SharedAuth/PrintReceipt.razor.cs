/*
 * Routed page that shows one transaction's receipt in an empty layout for Admin and Merchant
 * users. OnInitializedAsync loads the transaction once through the named API client, using the
 * transUID taken from the route. The render then passes it to ReceiptView with the email and print
 * buttons hidden.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using QuadeRio.Shared;
using Microsoft.AspNetCore.Authorization;
using GarlaTix.Client.Shared;

namespace GarlaTix.Client.Pages.SharedAuth
{   
    [Authorize(Roles = "Admin, Merchant")]
    [Layout(typeof(EmptyLayout))]
    [Route("/printreceipt/{transUID}")]
    public class PrintReceipt: ComponentBase
    {   
        [CascadingParameter] 
        public GarlaTix.Client.Shared.Error error { get; set; }

        public TransactionPubInfo trans {get;set;}
        [Inject] IHttpClientFactory ClientFactory { get; set; }
        [Parameter]
        public string transUID {get;set;}
        

        protected override async Task OnInitializedAsync()
        {   
            try
            {
                // Loads only while trans is unset. OnInitializedAsync runs once per component
                // instance, so a later change of transUID on the same instance does not trigger a
                // reload.
                if (trans == null)
                {
                    await LoadData();
                }
            } 
            catch (Exception ex){await error.HandleUnknownError(ex, true);}
            
            
        }

        private async Task LoadData()
        {
            try
            {   
                var client =  ClientFactory.CreateClient("QuadeRio.ServerAPI");
                
                // Guid.Parse throws FormatException when the route value is not a GUID. That
                // exception lands in the catch below, and trans stays null.
                var parms = new {
                    TransactionUID = Guid.Parse(transUID)
                    };
                
                trans = await client.GetFromJsonAsync<TransactionPubInfo>($"_api/shared/Transactions/GetByUID?TransactionUID={Uri.EscapeDataString(parms.TransactionUID.ToString())}");
            }
            catch (Exception ex){await error.HandleUnknownError(ex, true);}
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Roles", "Admin, Merchant");
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(state => content =>
            {
                content.OpenComponent<GarlaTix.Client.Shared.Pay.ReceiptView>(3);
                // trans is null on the first render, before the request finishes, and it stays
                // null if loading failed.
                content.AddAttribute(4, "trans", trans);
                content.AddAttribute(5, "showEmailPrintButtons", false);
                content.CloseComponent();
            }));
            builder.AddAttribute(6, "NotAuthorized", (RenderFragment<AuthenticationState>)(state => denied =>
            {
                denied.AddContent(7, "Unauthorized");
            }));
            builder.CloseComponent();
        }

    }
}
