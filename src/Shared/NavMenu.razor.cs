/*
 * Renders the app's navigation as a hand-built render tree: a top bar with a brand link and a
 * toggler button, then a collapsible Radzen panel menu whose entries depend on the signed-in
 * user's roles. The toggler and the menu container both call ToggleNavMenu, which flips one shared
 * flag that NavMenuCssClass reads on the next render. Menu entries and groups come from two static
 * helpers, each taking a base sequence number and using the next three after it.
 */
namespace GarlaTix.Client.Shared
{
    using System;
    using System.Net.Http;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using Radzen;
    using Radzen.Blazor;
    public class NavMenu : ComponentBase
    {
        /// <summary>
        /// Supplied by an ancestor that cascades an Error; it is read only in ToggleNavMenu's catch
        /// block.
        /// </summary>
        [CascadingParameter] public Error error { get; set; }
        /// <summary>
        /// Starts true, so the menu is hidden until the toggler is first clicked.
        /// </summary>
        private bool collapseNavMenu = true;

        /// <summary>
        /// A null string attribute value makes the builder leave the class attribute out, so the
        /// expanded menu div has no class at all.
        /// </summary>
        private string NavMenuCssClass => collapseNavMenu ? "collapse" : null;

        /// <summary>
        /// Sequence numbers are tied to source positions so Blazor's diff can match frames between
        /// renders; they stay constant and increasing, and gaps such as 2 or 8 are allowed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "top-row pl-4 navbar navbar-dark ZentelixDarkBG");
            builder.AddMarkupContent(3, "<a class=\"navbar-brand\" href=\"/\" style=\"font-style:italic;font-variant:small-caps;\"><img src=\"/logo.png\" style=\"height:1.5rem; padding:0 5px 0 0;\">GarlaTix</a>");
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "class", "navbar-toggler");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
            builder.AddMarkupContent(7, "<span class=\"navbar-toggler-icon\"></span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", NavMenuCssClass);
            // The toggle also sits on the container, so a click on any link bubbles up and
            // collapses the menu: starting true, a toggler click gives false (shown), then a link
            // click gives true (hidden).
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
            builder.OpenComponent<RadzenPanelMenu>(14);
            builder.AddAttribute(15, "class", "ZentelixMenu");
            // BuildMenuItems runs with the panel menu's own builder when the panel renders its
            // child content.
            builder.AddAttribute(16, "ChildContent", (RenderFragment)BuildMenuItems);
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void BuildMenuItems(RenderTreeBuilder builder)
        {
            AddMenuItem(builder, 18, "Home", "/", "home");

            builder.OpenComponent<AuthorizeView>(23);
            // AuthorizeView treats comma-separated roles as any-of, so an Admin sees this block as
            // well as the admin block below.
            builder.AddAttribute(24, "Roles", "Admin, Merchant");
            // The authentication state passed as context is ignored; the lambda only returns the
            // method group as the fragment.
            builder.AddAttribute(25, "ChildContent", (RenderFragment<AuthenticationState>)(context => BuildMerchantItems));
            builder.CloseComponent();

            builder.OpenComponent<AuthorizeView>(65);
            builder.AddAttribute(66, "Roles", "Admin");
            builder.AddAttribute(67, "ChildContent", (RenderFragment<AuthenticationState>)(context => BuildAdminItems));
            builder.CloseComponent();
        }

        private void BuildMerchantItems(RenderTreeBuilder builder)
        {
            AddMenuGroup(builder, 27, "Reporting", "insights", group =>
            {
                AddMenuItem(group, 32, "Dashboard", "/reporting/dashboard", "dashboard");
                AddMenuItem(group, 37, "Statements", "/reporting/statements", "dashboard");
            });
            AddMenuItem(builder, 43, "Virtual Terminal", "/terminal", "payment");
            AddMenuGroup(builder, 48, "Manage", "admin_panel_settings", group =>
            {
                AddMenuItem(group, 53, "Transactions", "/merchant/transactions", "payments");
                AddMenuItem(group, 58, "Settings", "/merchant/paysettings", "settings");
            });
        }

        private void BuildAdminItems(RenderTreeBuilder builder)
        {
            AddMenuGroup(builder, 69, "Admin", "admin_panel_settings", group =>
            {
                AddMenuItem(group, 74, "Merchants", "/admin/merchants", "shopping_cart");
                AddMenuItem(group, 79, "Agents", "/admin/agents", "support_agent");
                AddMenuItem(group, 84, "Rates", "/admin/rates", "attach_money");
                AddMenuItem(group, 89, "Fees", "/admin/fees", "request_quote");
                AddMenuItem(group, 94, "Users", "/admin/users", "people");
                AddMenuItem(group, 99, "Transactions", "/admin/transactions", "payments");
                AddMenuItem(group, 104, "Settings", "/admin/settings", "settings");
                AddMenuItem(group, 109, "IP Rate Limit", "/admin/ipratelimits", "stoplights");
                AddMenuItem(group, 114, "Debug", "/admin/debug", "settings");
            });
        }

        /// <summary>
        /// Uses sequence through sequence+3, which is why callers space their calls five apart, as
        /// in 32 then 37.
        /// </summary>
        private static void AddMenuItem(RenderTreeBuilder builder, int sequence, string text, string path, string icon)
        {
            builder.OpenComponent<RadzenPanelMenuItem>(sequence);
            builder.AddAttribute(sequence + 1, "Text", text);
            builder.AddAttribute(sequence + 2, "Path", path);
            builder.AddAttribute(sequence + 3, "Icon", icon);
            builder.CloseComponent();
        }

        /// <summary>
        /// Takes ChildContent instead of Path, so the entry expands to show nested items; callers
        /// start those items at sequence+5, as with group 27 and items 32 and 37.
        /// </summary>
        private static void AddMenuGroup(RenderTreeBuilder builder, int sequence, string text, string icon, RenderFragment items)
        {
            builder.OpenComponent<RadzenPanelMenuItem>(sequence);
            builder.AddAttribute(sequence + 1, "Text", text);
            builder.AddAttribute(sequence + 2, "Icon", icon);
            builder.AddAttribute(sequence + 3, "ChildContent", items);
            builder.CloseComponent();
        }

        private void ToggleNavMenu()
        {
            try
            {
                collapseNavMenu = !collapseNavMenu;
            }
            catch (Exception ex)
            {
                // Wait blocks this synchronous handler until the returned task completes.
                error.HandleUnknownError(ex, true).Wait();
            }
        }
    }
}
