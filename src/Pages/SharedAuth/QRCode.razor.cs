/*
 * Shows a QR code image for a text payload. Each time parameters are set, it asks the server API
 * for the encoded image, keeps the response text, and renders it as a PNG data URI at the given
 * width.
 */
using GarlaTix.Client.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages.SharedAuth
{   
    [Authorize(Roles = "Merchant, Admin")]
    public class QRCode: ComponentBase
    {   
        [CascadingParameter] 
        public GarlaTix.Client.Shared.Error error { get; set; }

        [Parameter]
        public string QRPayload {get;set;}

        [Parameter]
        public string width {get;set;}

        private string base64QRCode {get;set;}
        
        [Inject] IHttpClientFactory ClientFactory { get; set; }
        [Inject]
        AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        protected override async Task OnParametersSetAsync()
        {
            try
            {   
                // Runs on every parameter set, so each change of QRPayload or width sends a new
                // request.
                base64QRCode = await GetQRCode(QRPayload);
            }
            catch (Exception ex){await error.HandleUnknownError(ex, true);}
        }

        private async Task<string> GetQRCode(string url) 
        {
            try
            {
                // A null payload makes Uri.EscapeDataString throw, and that exception is reported
                // through the catch.
                var client =  ClientFactory.CreateClient("QuadeRio.ServerAPI");

                // An error status is reported through the catch, so its body never becomes the
                // image data.
                var response = await client.GetAsync("/_api/shared/GetQRCode?payload="+Uri.EscapeDataString(url));
                response.EnsureSuccessStatusCode();
                // The body text goes into the data URI verbatim, so it is treated as plain base64
                // with no wrapping.
                return await response.Content.ReadAsStringAsync();
            }
                catch (Exception ex) {
                await error.HandleUnknownError(ex, true);
                // On failure the image source becomes a data URI that carries no image data.
                return string.Empty;
            }
           
            
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "src", $"data:image/png;base64,{base64QRCode}");
            builder.AddAttribute(2, "width", width);
            builder.CloseElement();
        }
    }
}
