/*
 * Renders an admin-only dialog body in which a Radzen date-time picker edits a nullable lockout
 * end, and two buttons close the dialog through the injected DialogService. The picker writes each
 * change back into lockoutEnd, so Lockout returns whatever the picker last held, while Cancel
 * returns null. The code that opened the dialog receives that value as the dialog result.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;

namespace GarlaTix.Client.Pages.Admin
{
    /// <summary>
    /// The AuthorizeView built below repeats this Admin role check when the component is rendered
    /// inside a dialog.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public class DialogLockout : ComponentBase
    {
        [Inject]
        private DialogService DialogService { get; set; }

        [Parameter]
        public DateTime? lockoutEnd { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Roles", "Admin");
            // The AuthenticationState argument is not used, and sequence numbers 3 to 21 stay
            // fixed so the renderer can match elements between renders.
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(state => content =>
            {
                content.AddMarkupContent(3, "\r\n        ");
                content.AddMarkupContent(4, "<p>Lockout User Until:</p>\r\n        ");
                content.OpenComponent<RadzenDatePicker<DateTime?>>(5);
                content.AddAttribute(6, "ShowTime", true);
                content.AddAttribute(7, "HourFormat", "12");
                content.AddAttribute(8, "DateFormat", "MM/dd/yyyy h:mm tt");
                content.AddAttribute(9, "Value", lockoutEnd);
                // Two-way binding: each pick is stored in lockoutEnd, and ValueExpression names
                // the same member for the picker.
                content.AddAttribute(10, "ValueChanged",
                    EventCallback.Factory.Create<DateTime?>(this, value => lockoutEnd = value));
                content.AddAttribute(11, "ValueExpression", (Expression<Func<DateTime?>>)(() => lockoutEnd));
                content.CloseComponent();
                content.AddMarkupContent(12, "\r\n        ");
                content.AddMarkupContent(13, "<p>Note: To unlock this user select a time in the past</p>\r\n        ");
                content.OpenComponent<RadzenButton>(14);
                content.AddAttribute(15, "Text", "Lockout");
                content.AddAttribute(16, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Lockout));
                content.CloseComponent();
                content.AddMarkupContent(17, "\r\n        ");
                content.OpenComponent<RadzenButton>(18);
                content.AddAttribute(19, "Text", "Cancel");
                content.AddAttribute(20, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                content.CloseComponent();
                content.AddMarkupContent(21, "\r\n    ");
            }));
            builder.AddAttribute(22, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => content =>
            {
                content.AddMarkupContent(23, "\r\n            Unauthorized\r\n        ");
            }));
            builder.CloseComponent();
        }

        protected void Lockout()
        {
            // If nothing was picked this passes null, which the caller cannot tell apart from
            // Cancel.
            DialogService.Close(lockoutEnd);
        }

        protected void Cancel()
        {
            // A null result means no change was confirmed.
            DialogService.Close(null);
        }
    }
}
