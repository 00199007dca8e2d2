/*
 * Sends the browser to the login route as soon as the component initializes, carrying the current
 * address in the returnUrl query value.
 */
namespace GarlaTix.Client.Shared
{
    using System;
    using System.Net.Http;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;

    public class RedirectToLogin : ComponentBase
    {
        [CascadingParameter] public Error error { get; set; }
        [Inject] NavigationManager Navigation { get; set; }

        protected override void OnInitialized()
        {
            try
            {
                Navigation.NavigateTo("authentication/login?returnUrl=" + Uri.EscapeDataString(Navigation.Uri));
            }
            catch (Exception ex)
            {
                error.HandleUnknownError(ex, true).Wait();
            }
        }
    }
}
