/*
 * Starts the Blazor WebAssembly client: mounts App on the #app element and HeadOutlet after head,
 * registers two named HTTP clients on the host's base address, the Radzen dialog, notification and
 * tooltip services, and API authorization, then builds and runs the host.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using GarlaTix.Client.Services;
using Radzen;

namespace GarlaTix.Client
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var builder = WebAssemblyHostBuilder.CreateDefault(args);
            builder.RootComponents.Add<App>("#app");
            builder.RootComponents.Add<HeadOutlet>("head::after");

            // Signed-in calls carry the access token; the public pages use the anonymous client.
            builder.Services.AddHttpClient("QuadeRio.ServerAPI", client => client.BaseAddress = new Uri(builder.HostEnvironment.BaseAddress))
                .AddHttpMessageHandler<BaseAddressAuthorizationMessageHandler>();
            // Same base address without the token handler, so its calls need no sign-in.
            builder.Services.AddHttpClient("QuadeRio.ServerAPIPub", client => client.BaseAddress = new Uri(builder.HostEnvironment.BaseAddress));
            // An HttpClient injected without a name is the token-carrying one; code that wants the
            // anonymous client gets it from IHttpClientFactory by name.
            builder.Services.AddScoped(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient("QuadeRio.ServerAPI"));

            builder.Services.AddScoped<DialogService>();
            builder.Services.AddScoped<NotificationService>();
            builder.Services.AddScoped<TooltipService>();

            // Roles come from the "role" claim, and RolesClaimsPrincipalFactory builds the
            // signed-in user's principal from the account claims.
            builder.Services.AddApiAuthorization(options => options.UserOptions.RoleClaim = "role")
                .AddAccountClaimsPrincipalFactory<RolesClaimsPrincipalFactory>();

            await builder.Build().RunAsync();
        }
    }
}
