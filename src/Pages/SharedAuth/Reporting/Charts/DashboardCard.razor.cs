/*
 * Shows one titled figure as a small reporting card, with the title as a header and the value
 * large and centred below it. Nothing is rendered until both parameters are set. The value is
 * drawn exactly as the caller passes it, so any number formatting has to happen before it arrives
 * here.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Json;
using System.Text.Json;
using Radzen;
using Radzen.Blazor;
using System.ComponentModel.Design;
using GarlaTix.Client.Layout;
using GarlaTix.Client.Services;

namespace GarlaTix.Client.Pages.SharedAuth.Reporting.Charts
{
    public class DashboardCard : ComponentBase
    {
        [Parameter] public string Title { get; set; }

        /// <summary>
        /// The value is a string rather than a number, so "0" still renders, while an unset value
        /// hides the whole card.
        /// </summary>
        [Parameter] public string value { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // If either parameter is null the render is empty rather than a half-filled card. An
            // empty string still counts as set and produces a card with blank text.
            if (Title != null && value != null)
            {
                builder.OpenComponent<RadzenCard>(0);
                builder.AddAttribute(1, "Style", "padding:0;margin:5px");
                builder.AddAttribute(2, "ChildContent", (RenderFragment)(cardBuilder =>
                {
                    cardBuilder.OpenElement(3, "div");
                    cardBuilder.AddAttribute(4, "class", "card ZentelixReportingCard");
                    cardBuilder.OpenElement(5, "div");
                    cardBuilder.AddAttribute(6, "class", "card-header");
                    cardBuilder.AddContent(7, Title);
                    cardBuilder.CloseElement();
                    cardBuilder.OpenElement(8, "div");
                    cardBuilder.AddAttribute(9, "class", "card-body");
                    cardBuilder.AddAttribute(10, "style", "text-align: center;");
                    cardBuilder.OpenElement(11, "span");
                    cardBuilder.AddAttribute(12, "style", "font-size: 2rem;");
                    // AddContent writes the string as text, so any markup inside the value is
                    // shown literally rather than interpreted.
                    cardBuilder.AddContent(13, value);
                    cardBuilder.CloseElement();
                    cardBuilder.CloseElement();
                    cardBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }
        }
    }
}
