/*
 * A merchant lookup widget for a payment page. While no merchant is known it renders a name box, a
 * phone country code picker, a masked phone box and a Search button. Once a lookup succeeds it
 * renders the merchant's address card with a button to change it. Either box's Change event or the
 * button sends a GET to the public merchant API through a named HttpClient; a 200 reply fills
 * merchantInfo, sets merchantKnown and reaches the parent through OnMerchantSet, a 204 shows a
 * not-found message, and other failures go to the cascading Error. Typed values live in the
 * parent-supplied searchInfo, so the boxes and the button share the same state.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using QuadeRio.Shared;

namespace GarlaTix.Client.Shared.Pay
{
    /// <summary>
    /// Renders through a hand-written BuildRenderTree, so the literal sequence numbers are the
    /// identities Blazor diffs between renders; each position keeps a fixed, unique number, and the
    /// two branches use separate ranges (0–44 and 45–67).
    /// </summary>
    public class MerchantSearchForm: ComponentBase
    {        
        /// <summary>
        /// Shown under the buttons. A 204 reply sets it to the not-found text, and a reply that
        /// falls to the default case clears it; otherwise it keeps its last value.
        /// </summary>
        private string searchErrorMsg = "";

        // Inputs
        [Parameter]
        public MerchantSearchInfo searchInfo { get; set; }

        // Outputs
        [Parameter]
        public bool merchantKnown { get; set; }

        [Parameter]
        public MerchantPubInfo merchantInfo { get; set; }

        [Parameter]
        public EventCallback<MerchantPubInfo> OnMerchantSet { get; set; }

        [Parameter]
        public EventCallback<MerchantPubInfo> OnMerchantReset { get; set; }

        /// <summary>
        /// Receives 429 replies and every caught exception from the handlers below.
        /// </summary>
        [CascadingParameter]
        public Error error { get; set; }
        
        /// <summary>
        /// True while a name or phone request is in flight. It drives the spinner and makes Search
        /// ignore clicks until the running request ends.
        /// </summary>
        private bool isSearching;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The search form branch. It returns early, so the merchant card below is built only
            // once merchantKnown is true.
            if (!merchantKnown)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "row");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "form-group");

                builder.OpenComponent<RadzenLabel>(4);
                builder.AddAttribute(5, "Text", "Merchant Lookup");
                builder.CloseComponent();
                builder.AddMarkupContent(6, "<p>Enter the merchant name or phone to search:</p>");

                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "input-group");

                // Name search
                builder.OpenComponent<RadzenTextBox>(9);
                builder.AddAttribute(10, "Id", "nameSearch");
                builder.AddAttribute(11, "Placeholder", "Merchant Name Search");
                // Change runs a name search with the new text as soon as the box reports it,
                // independently of the Search button.
                builder.AddAttribute(12, "Change", EventCallback.Factory.Create<string>(this, SearchByName));
                builder.AddAttribute(13, "Value", searchInfo.strSearch);
                // Value, ValueChanged and ValueExpression together form the two-way binding. The
                // callback writes each edit into searchInfo, so Search later reads the current
                // text.
                builder.AddAttribute(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => searchInfo.strSearch = value));
                builder.AddAttribute(15, "ValueExpression", (Expression<Func<string>>)(() => searchInfo.strSearch));
                builder.CloseComponent();

                builder.AddMarkupContent(16, "<div class=\"input-group-append\">\r\n                    <span class=\"rz-textbox\" style=\"background-color: #D5D5D5; border: 1px solid #d5d5d5;\">or</span>\r\n                </div>");

                // Phone country code
                builder.OpenComponent<RadzenDropDown<string>>(17);
                // The chosen code is never sent alone; SearchByPhone puts it in front of the phone
                // number.
                builder.AddAttribute(18, "Data", FieldEnums.PhoneCountryCodes);
                builder.AddAttribute(19, "Style", "width:60px");
                builder.AddAttribute(20, "Value", searchInfo.strPhoneCountryCode);
                builder.AddAttribute(21, "ValueChanged", EventCallback.Factory.Create<string>(this, value => searchInfo.strPhoneCountryCode = value));
                builder.AddAttribute(22, "ValueExpression", (Expression<Func<string>>)(() => searchInfo.strPhoneCountryCode));
                builder.CloseComponent();

                // Phone search
                builder.OpenComponent<RadzenMask>(23);
                builder.AddAttribute(24, "Mask", "(***) ***-****");
                builder.AddAttribute(25, "Id", "phoneSearch");
                builder.AddAttribute(26, "Pattern", "[^0-9]");
                builder.AddAttribute(27, "Placeholder", "Phone Search (000) 000-0000");
                builder.AddAttribute(28, "Name", "Phone");
                // As with the name box, a changed phone value starts a phone search directly.
                builder.AddAttribute(29, "Change", EventCallback.Factory.Create<string>(this, SearchByPhone));
                builder.AddAttribute(30, "Value", searchInfo.strPhone);
                builder.AddAttribute(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => searchInfo.strPhone = value));
                builder.AddAttribute(32, "ValueExpression", (Expression<Func<string>>)(() => searchInfo.strPhone));
                builder.CloseComponent();

                builder.CloseElement();

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "style", "padding-top:3px");

                builder.OpenComponent<RadzenButton>(35);
                builder.AddAttribute(36, "Id", "searchBtn");
                builder.AddAttribute(37, "Text", "Search");
                builder.AddAttribute(38, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Search));
                builder.CloseComponent();

                builder.OpenComponent<LoadingSpinner>(39);
                builder.AddAttribute(40, "Visible", isSearching);
                builder.CloseComponent();

                builder.OpenComponent<RadzenLabel>(41);
                builder.AddAttribute(42, "Name", "searchErrors");
                builder.AddAttribute(43, "Text", searchErrorMsg);
                builder.AddAttribute(44, "class", "text-warning");
                builder.CloseComponent();

                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                // Every element opened in this branch (row, form-group, input-group, button row)
                // is closed before returning, which keeps the tree balanced.
                return;
            }

            // Merchant card branch. merchantInfo must be non-null here, because its fields are
            // read directly.
            builder.AddMarkupContent(45, "<div class=\"row\">\r\n        <input type=\"hidden\" asp-for=\"merchantInfo.ShortName\">\r\n        <h5 class=\"card-title\">Merchant Information</h5>\r\n    </div>");

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "row");
            builder.OpenElement(48, "ul");
            builder.AddAttribute(49, "class", "list-unstyled");

            builder.OpenElement(50, "li");
            builder.AddContent(51, merchantInfo.CompanyName);
            builder.CloseElement();

            builder.OpenElement(52, "li");
            builder.AddContent(53, merchantInfo.AddressLine1);
            builder.CloseElement();

            // A null second address line gets no list item; an empty string would still render an
            // empty one.
            if (merchantInfo.AddressLine2 != null)
            {
                builder.OpenElement(54, "li");
                builder.AddContent(55, merchantInfo.AddressLine2);
                builder.CloseElement();
            }

            builder.OpenElement(56, "li");
            builder.AddContent(57, merchantInfo.City);
            builder.AddContent(58, ", ");
            builder.AddContent(59, merchantInfo.State);
            builder.AddContent(60, " ");
            builder.AddContent(61, merchantInfo.PostalCode);
            builder.AddContent(62, " ");
            builder.CloseElement();

            builder.OpenElement(63, "li");
            builder.AddContent(64, merchantInfo.PhoneNumber);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<RadzenButton>(65);
            builder.AddAttribute(66, "Text", "Change Merchant");
            builder.AddAttribute(67, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetSearch));
            builder.CloseComponent();
        }
        
        /// <summary>
        /// Queries the name endpoint. The text is URL-escaped, so spaces and symbols in a name stay
        /// inside the strSearch query value.
        /// </summary>
        private async Task SearchByName(string strSearch)
        {
            // An empty name sends no request, as for the phone search.
            if (String.IsNullOrEmpty(strSearch))
            {
                return;
            }

            // Set before the request so Search skips overlapping calls. It is reset once the
            // try/catch completes, so a miss or a caught exception also clears it.
            isSearching = true;

            try
            {
                var client = ClientFactory.CreateClient("QuadeRio.ServerAPIPub");
                var result = await client.GetAsync("_api/pub/Merchant/SearchByName?strSearch=" + Uri.EscapeDataString(strSearch));
                // Only 200, 204 and 429 are handled by name; every other status goes to the
                // default case.
                switch (result.StatusCode)
                {
                    case System.Net.HttpStatusCode.OK:
                        // After this the next render switches to the merchant card, and the parent
                        // receives this same object through OnMerchantSet.
                        merchantInfo = await result.ReadAsync<MerchantPubInfo>();
                        merchantKnown = true;
                        await OnMerchantSet.InvokeAsync(merchantInfo);
                        break;
                    case System.Net.HttpStatusCode.NoContent:
                        searchErrorMsg = "Merchant not found, please try again";
                        break;
                    case System.Net.HttpStatusCode.TooManyRequests:
                        await error.HandleTooManyRequests();
                        break;
                    // The message of an earlier search is cleared and the failure reported.
                    default: //   serve error or maintenance
                        searchErrorMsg = "";
                        result.EnsureSuccessStatusCode();
                        break;
                }

            }
            catch (Exception e)
            {
                // Network failures, an unreadable reply body and the exception from
                // EnsureSuccessStatusCode all end here.
                await error.HandleUnknownError(e, true);
            }

            isSearching = false;
        }

        /// <summary>
        /// Follows the same flow as SearchByName, but for the phone endpoint. An empty value
        /// returns without touching isSearching or the message.
        /// </summary>
        private async Task SearchByPhone(string strPhone)
        {
            if (!String.IsNullOrEmpty(strPhone))
            {
                isSearching = true;

                try
                {
                    var client = ClientFactory.CreateClient("QuadeRio.ServerAPIPub");
                    // The query value is the country code, a space and the masked number, escaped
                    // as one string: code "+1" with "(000) 000-0000" becomes
                    // "%2B1%20%28000%29%20000-0000".
                    var result = await client.GetAsync("_api/pub/Merchant/SearchByPhone?strPhone=" + Uri.EscapeDataString(searchInfo.strPhoneCountryCode + " " + strPhone));
                    switch (result.StatusCode)
                    {
                        case System.Net.HttpStatusCode.OK:
                            merchantInfo = await result.ReadAsync<MerchantPubInfo>();
                            merchantKnown = true;
                            await OnMerchantSet.InvokeAsync(merchantInfo);
                            break;
                        case System.Net.HttpStatusCode.NoContent:
                            searchErrorMsg = "Merchant not found, please try again";
                            break;
                        case System.Net.HttpStatusCode.TooManyRequests:
                            await error.HandleTooManyRequests();
                            break;
                        default: //   serve error or maintenance
                            searchErrorMsg = "";
                            result.EnsureSuccessStatusCode();
                            break;
                    }
                }
                catch (Exception e)
                {
                    await error.HandleUnknownError(e, true);
                }

                isSearching = false;
            }
        }

        /// <summary>
        /// Returns the component to the search form. Setting merchantKnown to false makes the next
        /// render take the first branch, and both text inputs are blanked so an old query is not
        /// sent again.
        /// </summary>
        private async Task ResetSearch()
        {
            try
            {
                merchantKnown = false;
                searchInfo.strPhone = "";
                searchInfo.strSearch = "";
                merchantInfo = new MerchantPubInfo();
                // The parent receives the fresh empty MerchantPubInfo just assigned, not null.
                await this.OnMerchantReset.InvokeAsync(merchantInfo);
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }

        /// <summary>
        /// Handler for the Search button. It tries the name first and the phone only as a fallback.
        /// </summary>
        private async Task Search()
        {
            try
            {
                // Search for merchant
                if (!this.isSearching)
                {
                    // A name search runs first whenever name text is present.
                    if (!String.IsNullOrEmpty(searchInfo.strSearch))
                    {
                        await SearchByName(searchInfo.strSearch);
                    }
                    // The phone is tried only while no merchant is known, so a name hit skips it,
                    // and with both boxes empty nothing is sent. For example, if name "x" gets a
                    // 204 and a phone is filled in, the phone search runs next.
                    if (!merchantKnown && !String.IsNullOrEmpty(searchInfo.strPhone))
                    {
                        await SearchByPhone(searchInfo.strPhone);
                    }
                }
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }

        /// <summary>
        /// Supplies the named client "QuadeRio.ServerAPIPub" used by both searches. The relative
        /// "_api/pub/..." paths resolve against whatever base address that name is configured with
        /// in the factory.
        /// </summary>
        [Inject]
        private IHttpClientFactory ClientFactory { get; set; }
    }
}
