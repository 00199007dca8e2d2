/*
 * Terms page at /terms, open without sign-in; its code-behind holds only injected services:
 * HttpClient, Radzen DialogService and the authentication state provider.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Radzen;


namespace GarlaTix.Client.Pages
{
    [AllowAnonymous]
    [Route("/terms")]
    public partial class Terms
    {
        [Inject] private HttpClient Http { get; set; }
        [Inject] private DialogService DialogService { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
    }
}
