/*
 * Edits one merchant record as an admin form built directly in C# render-tree code. Initialization
 * loads the merchant by its route id (or starts a blank one when the id is Guid.Empty), then
 * fetches an access token, rates, agents, merchant-role users and user assignments, and only then
 * creates the EditContext that lets the form render. Every input writes straight into the shared
 * merchant object. Save validates the form, the email grid, the short name and the active gateway
 * sub-form, then reconciles user assignments and posts the merchant. It then posts any removed
 * assignments and finally uploads a pending logo or closes the dialog.
 */
namespace GarlaTix.Client.Pages.Admin
{
    using Microsoft.AspNetCore.Components;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Radzen;
    using Radzen.Blazor;

    using QuadeRio.Shared;
    using Microsoft.AspNetCore.Authorization;
    using System;
    using GarlaTix.Client.Pages.SharedAuth;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using System.Linq;
    using System.Linq.Expressions;

    /// <summary>
    /// Only users in the Admin role reach this page, and the route accepts only a GUID segment; the
    /// all-zero GUID is still a valid match and makes initialization build a new merchant.
    /// </summary>
    [Authorize(Roles = "Admin")]
    [Route("/admin/merchants/edit/{merchantUID:guid}")]
    public class EditMerchant : ComponentBase
    {
        [Inject]
        private NotificationService NotificationService { get; set; }
        [Inject]
        private DialogService DialogService { get; set; }
        /// <summary>
        /// Every server call builds a client from this factory under the same name,
        /// "QuadeRio.ServerAPI", rather than holding one client for the page's lifetime.
        /// </summary>
        [Inject]
        private IHttpClientFactory ClientFactory { get; set; }
        /// <summary>
        /// Route value. It picks between loading and creating in OnInitializedAsync, filters the
        /// assignment list in LoadUserAssignments and is passed to the email grid, while the logo
        /// upload, fees grid and short-name check use merchant.MerchantUID instead.
        /// </summary>
        [Parameter]
        public Guid merchantUID { get; set; }
        /// <summary>
        /// The one object that every input binds to and that the EditContext validates; it is also
        /// the body posted on save.
        /// </summary>
        public Merchant merchant { get; set; }
        /// <summary>
        /// Full rate list, used by OnRateChange to look up the selected rate by id whatever its
        /// type.
        /// </summary>
        public List<Rate> rates { get; set; }
        /// <summary>
        /// Rates whose RateType is exactly "Credit", shown in the credit-rate picker.
        /// </summary>
        public List<Rate> creditRates { get; set; }
        /// <summary>
        /// Rates whose RateType is exactly "ACH", shown in the ACH-rate picker.
        /// </summary>
        public List<Rate> achRates { get; set; }
        public List<Agent> agents { get; set; }
        /// <summary>
        /// Users with Role "Merchant" only; these are the choices in the Users grid.
        /// </summary>
        private List<UserInfo> allUsers { get; set; }
        /// <summary>
        /// User ids ticked in the Users grid. Seeded from the server assignments for merchantUID
        /// and turned into merchant.AssignedUsers only when UpdateAssignedUsers runs at save time.
        /// </summary>
        private IEnumerable<string> assignedUserIds { get; set; }
        /// <summary>
        /// Captured during rendering of the logo section; Submit checks it for a chosen file and
        /// retargets its upload URL.
        /// </summary>
        private RadzenUpload uploadControl { get; set; }
        /// <summary>
        /// Blocks saving when false. It is set from whether a short name exists at load, and from
        /// the server's answer after each edit.
        /// </summary>
        private bool shortNameValid { get; set; }
        /// <summary>
        /// True while a short-name check request is in flight; it hides both status icons and shows
        /// the spinner.
        /// </summary>
        private bool checkingShortName { get; set; }
        /// <summary>
        /// Response body of the access-token call, sent as the Authorization header of the logo
        /// upload.
        /// </summary>
        private string authHeader {get; set;}
        /// <summary>
        /// Stays null until OnInitializedAsync finishes, and RenderAuthorized draws nothing while
        /// it is null, so no field is bound before merchant and its sub-objects exist.
        /// </summary>
        private EditContext editContext;
        /// <summary>
        /// Captured when the email section renders; Validate awaits its own validation.
        /// </summary>
        private SharedAuth.MerchantEmailsGrid emailsGrid;

        /// <summary>
        /// Captured only while the Base Commerce sub-form is shown; Validate calls it when that
        /// gateway is selected.
        /// </summary>
        private EditMerchantBaseCommInfo baseCommInfoForm;
        /// <summary>
        /// Captured only while the Nuvei sub-form is shown; Validate calls it when that gateway is
        /// selected.
        /// </summary>
        private EditMerchantNuveiInfo nuveiInfoForm;

        /// <summary>
        /// Country-code half of the phone input, kept apart from merchant.PhoneNumber and joined by
        /// OnPhoneChange.
        /// </summary>
        private string strPhoneCountryCode;
        /// <summary>
        /// Masked local-number half of the phone input, joined with the country code by
        /// OnPhoneChange.
        /// </summary>
        private string strPhoneNumber;

        /// <summary>
        /// Wraps the whole page in an AuthorizeView for the Admin role. Authorized ignores the
        /// authentication state and renders RenderAuthorized; everyone else sees the plain text
        /// "Unauthorized".
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Roles", "Admin");
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(authState => RenderAuthorized));
            builder.AddAttribute(3, "NotAuthorized", (RenderFragment<AuthenticationState>)(authState => notAuthorizedBuilder =>
            {
                notAuthorizedBuilder.AddContent(0, "Unauthorized");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out the form row and the EditForm, but only once the EditContext exists.
        /// </summary>
        private void RenderAuthorized(RenderTreeBuilder builder)
        {
            if (editContext != null)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "row");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "col-md-12");
                builder.OpenComponent<EditForm>(4);
                builder.AddAttribute(5, "EditContext", editContext);
                // The form context argument goes unused; the body always renders through
                // RenderFormContent, which binds to the page's own merchant.
                builder.AddAttribute(6, "ChildContent", (RenderFragment<EditContext>)(formContext => RenderFormContent));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Draws the validation summary, two columns of fieldsets and the Save and Cancel buttons.
        /// Each fieldset is given its own outer sequence number because AddFieldset opens a region,
        /// inside which the section's own numbers restart at 0.
        /// </summary>
        private void RenderFormContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-12");
            // Attaches data-annotation rules on Merchant to the EditContext, which is what makes
            // editContext.Validate in Validate meaningful.
            builder.OpenComponent<DataAnnotationsValidator>(2);
            builder.CloseComponent();
            builder.OpenComponent<ValidationSummary>(3);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col-md-6");
            // Left column: basic, logo, system, fraud-prevention and email sections, in that
            // order.
            AddFieldset(builder, 8, "Basic Info", RenderBasicInfo);
            AddFieldset(builder, 9, "Logo", RenderLogo);
            AddFieldset(builder, 10, "System Info", RenderSystemInfo);
            AddFieldset(builder, 11, "Fraud Prevention", RenderFraudPrevention);
            AddFieldset(builder, 12, "Email Contacts", RenderEmailContacts);
            builder.CloseElement();
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "col-md-6");
            // Right column: gateway, rates, fees and users sections.
            AddFieldset(builder, 15, "Gateway Info", RenderGatewayInfo);
            AddFieldset(builder, 16, "Rates", RenderRates);
            AddFieldset(builder, 17, "Fees", RenderFees);
            AddFieldset(builder, 18, "Users", RenderUsers);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "row");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "col offset-sm-3");
            builder.OpenComponent<RadzenButton>(23);
            builder.AddAttribute(24, "Icon", "save");
            builder.AddAttribute(25, "Text", "Save");
            builder.AddAttribute(26, "ButtonStyle", ButtonStyle.Primary);
            // Save is a plain click handler rather than a form submit, so all checking runs
            // through Submit and Validate.
            builder.AddAttribute(27, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            builder.CloseComponent();
            builder.OpenComponent<RadzenButton>(28);
            builder.AddAttribute(29, "ButtonStyle", ButtonStyle.Light);
            builder.AddAttribute(30, "style", "margin-left: 1rem");
            builder.AddAttribute(31, "Text", "Cancel");
            // Cancel closes the hosting dialog with a false result and saves nothing.
            builder.AddAttribute(32, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the company, phone and address inputs. Phone is the one field not bound straight
        /// to merchant: two controls edit the local halves and their Change handlers rebuild
        /// merchant.PhoneNumber.
        /// </summary>
        private void RenderBasicInfo(RenderTreeBuilder builder)
        {
            // Each text row passes the current value, a setter and an expression; the expression
            // names the model field that validation messages attach to.
            AddTextBoxRow(builder, 0, "Company Name", "CompanyName", merchant.CompanyName, value => merchant.CompanyName = value, () => merchant.CompanyName);

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "style", "margin-bottom: 1rem");
            builder.AddAttribute(3, "class", "row");
            AddFormLabel(builder, 4, "Phone Number", "PhoneNumber");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col-md-9");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "row");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-md-3");
            builder.AddAttribute(11, "style", "min-width:60px;");
            builder.OpenComponent<RadzenDropDown<string>>(12);
            builder.AddAttribute(13, "Data", FieldEnums.PhoneCountryCodes);
            // Picking a country code rebuilds the combined number from both halves.
            builder.AddAttribute(14, "Change", EventCallback.Factory.Create<object>(this, args => OnPhoneChange()));
            builder.AddAttribute(15, "Style", "min-width:60px;width:100%;");
            builder.AddAttribute(16, "Value", strPhoneCountryCode);
            builder.AddAttribute(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => strPhoneCountryCode = value));
            builder.AddAttribute(18, "ValueExpression", (Expression<Func<string>>)(() => strPhoneCountryCode));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "col-md-9");
            builder.OpenComponent<RadzenMask>(21);
            // Each asterisk in the mask takes one typed character, giving the "(555) 123-4567"
            // shape that initialization later splits on the first "(".
            builder.AddAttribute(22, "Mask", "(***) ***-****");
            builder.AddAttribute(23, "Pattern", "[^0-9]");
            builder.AddAttribute(24, "Placeholder", "(000) 000-0000");
            builder.AddAttribute(25, "Name", "Phone");
            // Editing the local number also rebuilds the combined merchant.PhoneNumber.
            builder.AddAttribute(26, "Change", EventCallback.Factory.Create<string>(this, args => OnPhoneChange()));
            builder.AddAttribute(27, "Style", "width:100%");
            builder.AddAttribute(28, "Value", strPhoneNumber);
            builder.AddAttribute(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => strPhoneNumber = value));
            builder.AddAttribute(30, "ValueExpression", (Expression<Func<string>>)(() => strPhoneNumber));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            // The message is tied to merchant.PhoneNumber, the combined value, not to either half.
            builder.OpenComponent<ValidationMessage<string>>(31);
            builder.AddAttribute(32, "For", (Expression<Func<string>>)(() => merchant.PhoneNumber));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            AddTextBoxRow(builder, 33, "Address Line 1", "AddressLine1", merchant.AddressLine1, value => merchant.AddressLine1 = value, () => merchant.AddressLine1);
            AddTextBoxRow(builder, 34, "Address Line 2", "AddressLine2", merchant.AddressLine2, value => merchant.AddressLine2 = value, () => merchant.AddressLine2);
            AddTextBoxRow(builder, 35, "City", "City", merchant.City, value => merchant.City = value, () => merchant.City);
            AddTextBoxRow(builder, 36, "State", "State", merchant.State, value => merchant.State = value, () => merchant.State);
            AddTextBoxRow(builder, 37, "Postal Code", "PostalCode", merchant.PostalCode, value => merchant.PostalCode = value, () => merchant.PostalCode);
        }

        /// <summary>
        /// Shows the stored logo, if any, and an upload control that only sends when told to. Auto
        /// is false, so choosing a file does nothing until Submit calls Upload. The initial URL
        /// uses merchant.MerchantUID, and Submit replaces it with the id the save returns.
        /// </summary>
        private void RenderLogo(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-md-12");
            // Both the logo object and its byte array must be present; either being null shows the
            // placeholder text instead.
            if (merchant.Logo != null && merchant.Logo.Logo != null)
            {
                builder.OpenElement(4, "img");
                // The bytes are inlined as a base64 data URL declared as PNG, so no extra request
                // is made to show the image.
                builder.AddAttribute(5, "src", $"data:image/png;base64,{Convert.ToBase64String(merchant.Logo.Logo)}");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(6, "<p>No Logo Uploaded Yet</p>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "row");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-md-12");
            builder.OpenComponent<RadzenUpload>(11);
            builder.AddAttribute(12, "Multiple", false);
            // Manual mode: the file waits in the control and HasValue reports whether one is
            // chosen.
            builder.AddAttribute(13, "Auto", false);
            builder.AddAttribute(14, "Accept", "image/*");
            builder.AddAttribute(15, "Url", $"/_api/shared/Merchant/UploadLogo/{merchant.MerchantUID}");
            builder.AddAttribute(16, "Style", "margin-bottom: 20px;");
            builder.AddAttribute(17, "Progress", EventCallback.Factory.Create<UploadProgressArgs>(this, LogoUploadProgress));
            builder.AddAttribute(18, "Complete", EventCallback.Factory.Create<UploadCompleteEventArgs>(this, LogoUploadComplete));
            builder.AddAttribute(19, "ChooseText", "Upload New");
            // Adds the token fetched by SetAuthHeader as an Authorization header on the upload
            // request.
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(headerBuilder =>
            {
                headerBuilder.OpenComponent<RadzenUploadHeader>(21);
                headerBuilder.AddAttribute(22, "Name", "Authorization");
                headerBuilder.AddAttribute(23, "Value", authHeader);
                headerBuilder.CloseComponent();
            }));
            // Stores the live control in uploadControl each time it renders.
            builder.AddComponentReferenceCapture(24, value => uploadControl = (RadzenUpload)value);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the short name with its availability indicator, private notes, status, creation
        /// date and agent picker.
        /// </summary>
        private void RenderSystemInfo(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "margin-bottom: 1rem");
            builder.AddAttribute(2, "class", "row");
            AddFormLabel(builder, 3, "Short Name", "ShortName");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-md-8");
            builder.OpenComponent<RadzenTextBox>(6);
            builder.AddAttribute(7, "style", "display: block; width: 100%");
            builder.AddAttribute(8, "Name", "ShortName");
            // Change runs CheckShortName against the server, while ValueChanged keeps
            // merchant.ShortName current.
            builder.AddAttribute(9, "Change", EventCallback.Factory.Create<string>(this, CheckShortName));
            builder.AddAttribute(10, "Value", merchant.ShortName);
            builder.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => merchant.ShortName = value));
            builder.AddAttribute(12, "ValueExpression", (Expression<Func<string>>)(() => merchant.ShortName));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", " col-md-1");
            builder.OpenComponent<RadzenIcon>(15);
            builder.AddAttribute(16, "Icon", "check_circle_outline");
            // Only one of the two icons and the spinner shows at a time: while a check runs only
            // the spinner is visible; afterwards green means valid and red means invalid.
            builder.AddAttribute(17, "Visible", shortNameValid && !checkingShortName);
            builder.AddAttribute(18, "Style", "color:green");
            builder.CloseComponent();
            builder.OpenComponent<RadzenIcon>(19);
            builder.AddAttribute(20, "Icon", "error_outline");
            builder.AddAttribute(21, "Visible", !shortNameValid && !checkingShortName);
            builder.AddAttribute(22, "Style", "color:red");
            builder.CloseComponent();
            builder.OpenComponent<GarlaTix.Client.Shared.LoadingSpinner>(23);
            builder.AddAttribute(24, "Visible", checkingShortName);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "style", "margin-bottom: 1rem");
            builder.AddAttribute(27, "class", "row");
            AddFormLabel(builder, 28, "Private Notes", "PrivateNotes");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "col-md-9");
            builder.OpenComponent<RadzenTextArea>(31);
            builder.AddAttribute(32, "style", "width: 100%");
            builder.AddAttribute(33, "Name", "PrivateNotes");
            builder.AddAttribute(34, "Value", merchant.PrivateNotes);
            builder.AddAttribute(35, "ValueChanged", EventCallback.Factory.Create<string>(this, value => merchant.PrivateNotes = value));
            builder.AddAttribute(36, "ValueExpression", (Expression<Func<string>>)(() => merchant.PrivateNotes));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "style", "margin-bottom: 1rem");
            builder.AddAttribute(39, "class", "row");
            AddFormLabel(builder, 40, "Merchant Status", "MerchantStatus");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "col-md-9");
            builder.OpenComponent<RadzenDropDown<string>>(43);
            builder.AddAttribute(44, "style", "width: 100%");
            builder.AddAttribute(45, "Data", FieldEnums.MerchantStatus);
            builder.AddAttribute(46, "Name", "MerchantStatus");
            builder.AddAttribute(47, "Value", merchant.MerchantStatus);
            builder.AddAttribute(48, "ValueChanged", EventCallback.Factory.Create<string>(this, value => merchant.MerchantStatus = value));
            builder.AddAttribute(49, "ValueExpression", (Expression<Func<string>>)(() => merchant.MerchantStatus));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "style", "margin-bottom: 1rem");
            builder.AddAttribute(52, "class", "row");
            AddFormLabel(builder, 53, "Merchant Create Date", "MerchantCreateDate");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "col-md-9");
            // Bound to a non-nullable DateTime, so the field always holds a date; new merchants
            // start at the current local time.
            builder.OpenComponent<RadzenDatePicker<DateTime>>(56);
            builder.AddAttribute(57, "DateFormat", "MM/dd/yyyy");
            builder.AddAttribute(58, "style", "display: block; width: 100%");
            builder.AddAttribute(59, "Name", "MerchantCreateDate");
            builder.AddAttribute(60, "Value", merchant.MerchantCreateDate);
            builder.AddAttribute(61, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => merchant.MerchantCreateDate = value));
            builder.AddAttribute(62, "ValueExpression", (Expression<Func<DateTime>>)(() => merchant.MerchantCreateDate));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "style", "margin-bottom: 1rem");
            builder.AddAttribute(65, "class", "row");
            AddFormLabel(builder, 66, "Agent", "AgentUID");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "col-md-9");
            // Lists the agents loaded at startup, showing AgentName and storing AgentUID into
            // merchant.AgentUID.
            builder.OpenComponent<RadzenDropDown<Guid>>(69);
            builder.AddAttribute(70, "Data", agents);
            builder.AddAttribute(71, "TextProperty", "AgentName");
            builder.AddAttribute(72, "ValueProperty", "AgentUID");
            builder.AddAttribute(73, "Placeholder", "Choose Agent");
            builder.AddAttribute(74, "style", "display: block; width: 100%");
            builder.AddAttribute(75, "Name", "AgentUID");
            builder.AddAttribute(76, "Value", merchant.AgentUID);
            builder.AddAttribute(77, "ValueChanged", EventCallback.Factory.Create<Guid>(this, value => merchant.AgentUID = value));
            builder.AddAttribute(78, "ValueExpression", (Expression<Func<Guid>>)(() => merchant.AgentUID));
            builder.CloseComponent();
            builder.OpenComponent<ValidationMessage<Guid>>(79);
            builder.AddAttribute(80, "For", (Expression<Func<Guid>>)(() => merchant.AgentUID));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the minimum charge and three lookup checkboxes. All of them write into
        /// merchant.MerchantFPInfo, which initialization guarantees is not null.
        /// </summary>
        private void RenderFraudPrevention(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "margin-bottom: 1rem");
            builder.AddAttribute(2, "class", "row");
            AddFormLabel(builder, 3, "Minimum Charge", "minChargeAmount");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-md-9");
            builder.OpenComponent<RadzenNumeric<double>>(6);
            builder.AddAttribute(7, "Format", "0.00");
            builder.AddAttribute(8, "style", "width: 100%");
            builder.AddAttribute(9, "Name", "minChargeAmount");
            // Two decimal places are shown; new fraud info starts at 15.
            builder.AddAttribute(10, "Value", merchant.MerchantFPInfo.minChargeAmount);
            builder.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<double>(this, value => merchant.MerchantFPInfo.minChargeAmount = value));
            builder.AddAttribute(12, "ValueExpression", (Expression<Func<double>>)(() => merchant.MerchantFPInfo.minChargeAmount));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            AddCheckBoxRow(builder, 13, "Allow Lookup by Short Name", "allowLookupShortName", merchant.MerchantFPInfo.allowLookupShortName, value => merchant.MerchantFPInfo.allowLookupShortName = value, () => merchant.MerchantFPInfo.allowLookupShortName);
            AddCheckBoxRow(builder, 14, "Allow Lookup by Company Name", "allowLookupName", merchant.MerchantFPInfo.allowLookupName, value => merchant.MerchantFPInfo.allowLookupName = value, () => merchant.MerchantFPInfo.allowLookupName);
            AddCheckBoxRow(builder, 15, "Allow Lookup by Phone Number", "allowLookupPhone", merchant.MerchantFPInfo.allowLookupPhone, value => merchant.MerchantFPInfo.allowLookupPhone = value, () => merchant.MerchantFPInfo.allowLookupPhone);
        }

        /// <summary>
        /// Hands the merchant's email list to the email grid, which edits that list. The grid
        /// reference is captured so Validate can ask it to check the entries.
        /// </summary>
        private void RenderEmailContacts(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MerchantEmailsGrid>(0);
            builder.AddAttribute(1, "emails", merchant.EmailContacts);
            builder.AddAttribute(2, "MerchantUID", merchantUID);
            builder.AddComponentReferenceCapture(3, value => emailsGrid = (MerchantEmailsGrid)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders the gateway picker and, below it, the sub-form for the chosen gateway's
        /// settings.
        /// </summary>
        private void RenderGatewayInfo(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "margin-bottom: 1rem");
            builder.AddAttribute(2, "class", "row");
            AddFormLabel(builder, 3, "Gateway", "Gateway");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-md-9");
            builder.OpenComponent<RadzenDropDown<string>>(6);
            builder.AddAttribute(7, "style", "width: 100%");
            builder.AddAttribute(8, "Data", FieldEnums.Gateways);
            builder.AddAttribute(9, "Name", "Gateway");
            // Changing the gateway runs OnGatewayChange first, which creates the matching settings
            // object if it is missing, so the sub-form below can appear on the next render.
            builder.AddAttribute(10, "Change", EventCallback.Factory.Create<object>(this, args => OnGatewayChange(args)));
            builder.AddAttribute(11, "Value", merchant.Gateway);
            builder.AddAttribute(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => merchant.Gateway = value));
            builder.AddAttribute(13, "ValueExpression", (Expression<Func<string>>)(() => merchant.Gateway));
            builder.CloseComponent();
            builder.OpenComponent<ValidationMessage<string>>(14);
            builder.AddAttribute(15, "For", (Expression<Func<string>>)(() => merchant.Gateway));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // A sub-form appears only when its gateway is chosen and its settings object exists;
            // any other gateway shows none, and Validate then has no sub-form to confirm.
            if (merchant.Gateway == "Nuvei" && merchant.NuveiInfo != null)
            {
                builder.OpenComponent<EditMerchantNuveiInfo>(16);
                builder.AddAttribute(17, "nuveiInfo", merchant.NuveiInfo);
                builder.AddComponentReferenceCapture(18, value => nuveiInfoForm = (EditMerchantNuveiInfo)value);
                builder.CloseComponent();
            }
            else if (merchant.Gateway == "Base Commerce" && merchant.BaseCommInfo != null)
            {
                builder.OpenComponent<EditMerchantBaseCommInfo>(19);
                builder.AddAttribute(20, "baseCommInfo", merchant.BaseCommInfo);
                builder.AddComponentReferenceCapture(21, value => baseCommInfoForm = (EditMerchantBaseCommInfo)value);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Builds the credit and ACH rate pickers through AddRateRow, each with its filtered list,
        /// a setter for its own id field and the add-rate handler for its type.
        /// </summary>
        private void RenderRates(RenderTreeBuilder builder)
        {
            // "Credit" is passed on to OnRateChange so a selection only updates
            // merchant.CreditRate when the chosen rate is also of that type.
            AddRateRow(builder, 0, "Credit Card Rate", "CreditRateUID", creditRates, "Credit", merchant.CreditRateUID, value => merchant.CreditRateUID = value, () => merchant.CreditRateUID, addCreditRate);
            AddRateRow(builder, 1, "ACH Rate", "ACHRateUID", achRates, "ACH", merchant.ACHRateUID, value => merchant.ACHRateUID = value, () => merchant.ACHRateUID, addACHRate);

            // Both rate validation messages share one row under the two pickers.
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "row col-md-12");
            builder.OpenComponent<ValidationMessage<Guid>>(4);
            builder.AddAttribute(5, "For", (Expression<Func<Guid>>)(() => merchant.CreditRateUID));
            builder.CloseComponent();
            builder.OpenComponent<ValidationMessage<Guid>>(6);
            builder.AddAttribute(7, "For", (Expression<Func<Guid>>)(() => merchant.ACHRateUID));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Embeds the fees grid, giving it the merchant's id and its fee list, which initialization
        /// guarantees is not null.
        /// </summary>
        private void RenderFees(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            AddFormLabel(builder, 2, "Fees", null);
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-md-9");
            builder.OpenComponent<FeesGrid>(5);
            builder.AddAttribute(6, "MerchantUID", merchant.MerchantUID);
            builder.AddAttribute(7, "fees", merchant.Fees);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders a filterable multi-select of merchant users whose selection lives in
        /// assignedUserIds until save.
        /// </summary>
        private void RenderUsers(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            AddFormLabel(builder, 2, "Users", null);
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-md-9");
            builder.OpenComponent<RadzenDropDownDataGrid<IEnumerable<string>>>(5);
            builder.AddAttribute(6, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            builder.AddAttribute(7, "AllowFiltering", true);
            builder.AddAttribute(8, "AllowClear", true);
            builder.AddAttribute(9, "Data", allUsers);
            builder.AddAttribute(10, "TextProperty", "UserName");
            builder.AddAttribute(11, "ValueProperty", "UserID");
            builder.AddAttribute(12, "Multiple", true);
            builder.AddAttribute(13, "Style", "width:100%");
            builder.AddAttribute(14, "Value", assignedUserIds);
            builder.AddAttribute(15, "ValueChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, value => assignedUserIds = value));
            builder.AddAttribute(16, "ValueExpression", (Expression<Func<IEnumerable<string>>>)(() => assignedUserIds));
            builder.AddAttribute(17, "Columns", (RenderFragment)(columnsBuilder =>
            {
                columnsBuilder.OpenComponent<RadzenDropDownDataGridColumn>(18);
                columnsBuilder.AddAttribute(19, "Width", "40px");
                columnsBuilder.AddAttribute(20, "Sortable", false);
                // Checkbox column that mirrors membership in assignedUserIds for each row. It has
                // no change handler, so ticking goes through the grid's own multi-select.
                columnsBuilder.AddAttribute(21, "Template", (RenderFragment<object>)(data => templateBuilder =>
                {
                    templateBuilder.OpenComponent<RadzenCheckBox<bool>>(22);
                    templateBuilder.AddAttribute(23, "TriState", false);
                    // Each row's data is cast to UserInfo, the item type of allUsers, to read its
                    // UserID.
                    templateBuilder.AddAttribute(24, "Value", assignedUserIds != null && assignedUserIds.Contains(((UserInfo)data).UserID));
                    templateBuilder.CloseComponent();
                }));
                columnsBuilder.CloseComponent();
                AddColumn(columnsBuilder, 25, "UserName", "User Name", "150px");
                AddColumn(columnsBuilder, 26, "Role", "Role", "75px");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps a section in a titled fieldset inside a region, so the caller's sequence number
        /// covers the whole section and the section's own numbers start again at 0.
        /// </summary>
        private static void AddFieldset(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<RadzenFieldset>(0);
            builder.AddAttribute(1, "Text", text);
            builder.AddAttribute(2, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders the left-hand label column. A non-null component name links the label to the
        /// input with that Name; null, as for Fees and Users, leaves the link off.
        /// </summary>
        private static void AddFormLabel(RenderTreeBuilder builder, int sequence, string text, string component)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-3");
            builder.OpenComponent<RadzenLabel>(2);
            builder.AddAttribute(3, "Text", text);
            if (component != null)
            {
                builder.AddAttribute(4, "Component", component);
            }
            builder.AddAttribute(5, "style", "width: 100%");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shared shape for a labelled text row. The caller supplies the current value, a setter
        /// used as ValueChanged and the expression that identifies the field for validation.
        /// </summary>
        private void AddTextBoxRow(RenderTreeBuilder builder, int sequence, string label, string name, string value, Action<string> valueChanged, Expression<Func<string>> valueExpression)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "margin-bottom: 1rem");
            builder.AddAttribute(2, "class", "row");
            AddFormLabel(builder, 3, label, name);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-md-9");
            builder.OpenComponent<RadzenTextBox>(6);
            builder.AddAttribute(7, "style", "width: 100%");
            builder.AddAttribute(8, "Name", name);
            builder.AddAttribute(9, "Value", value);
            builder.AddAttribute(10, "ValueChanged", EventCallback.Factory.Create<string>(this, valueChanged));
            builder.AddAttribute(11, "ValueExpression", valueExpression);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Same row shape as AddTextBoxRow, for a bool bound to a checkbox.
        /// </summary>
        private void AddCheckBoxRow(RenderTreeBuilder builder, int sequence, string label, string name, bool value, Action<bool> valueChanged, Expression<Func<bool>> valueExpression)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "margin-bottom: 1rem");
            builder.AddAttribute(2, "class", "row");
            AddFormLabel(builder, 3, label, name);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-md-9");
            builder.OpenComponent<RadzenCheckBox<bool>>(6);
            builder.AddAttribute(7, "Name", name);
            builder.AddAttribute(8, "Value", value);
            builder.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<bool>(this, valueChanged));
            builder.AddAttribute(10, "ValueExpression", valueExpression);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders a rate picker with a columned dropdown and an add button beside it. Change
        /// forwards the chosen id and rateType to OnRateChange, and the button runs addRate, which
        /// opens the add-rate dialog for that type.
        /// </summary>
        private void AddRateRow(RenderTreeBuilder builder, int sequence, string label, string name, List<Rate> data, string rateType, Guid value, Action<Guid> valueChanged, Expression<Func<Guid>> valueExpression, Func<Task> addRate)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "margin-bottom: 1rem");
            builder.AddAttribute(2, "class", "row");
            AddFormLabel(builder, 3, label, name);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-md-9");
            builder.AddAttribute(6, "style", "display:flex");
            builder.OpenComponent<RadzenDropDownDataGrid<Guid>>(7);
            builder.AddAttribute(8, "Data", data);
            builder.AddAttribute(9, "TextProperty", "RateName");
            builder.AddAttribute(10, "ValueProperty", "RateUID");
            builder.AddAttribute(11, "Placeholder", "Choose Rate");
            builder.AddAttribute(12, "style", "display: block; width: 100%; margin-right:1rem;");
            builder.AddAttribute(13, "Name", name);
            builder.AddAttribute(14, "Change", EventCallback.Factory.Create<object>(this, args => OnRateChange(args, rateType)));
            builder.AddAttribute(15, "Value", value);
            builder.AddAttribute(16, "ValueChanged", EventCallback.Factory.Create<Guid>(this, valueChanged));
            builder.AddAttribute(17, "ValueExpression", valueExpression);
            // The static AddRateColumns method group is used directly as the column
            // RenderFragment.
            builder.AddAttribute(18, "Columns", (RenderFragment)AddRateColumns);
            builder.CloseComponent();
            builder.OpenComponent<RadzenButton>(19);
            builder.AddAttribute(20, "Icon", "add_circle_outline");
            builder.AddAttribute(21, "style", "margin-bottom: 10px");
            // Text is empty so the button shows only its icon.
            builder.AddAttribute(22, "Text", "");
            builder.AddAttribute(23, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, addRate));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Columns shown in each rate dropdown: name, description, fixed fee and percent fee.
        /// </summary>
        private static void AddRateColumns(RenderTreeBuilder builder)
        {
            AddColumn(builder, 0, "RateName", "Name", "75px");
            AddColumn(builder, 1, "Desc", "Description", "150px");
            AddColumn(builder, 2, "transFixedFee", "Fixed Fee", "50px");
            AddColumn(builder, 3, "transPerFee", "Percent Fee", "50px");
        }

        /// <summary>
        /// One dropdown-grid column in its own region, so each call uses a single outer sequence
        /// number.
        /// </summary>
        private static void AddColumn(RenderTreeBuilder builder, int sequence, string property, string title, string width)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<RadzenDropDownDataGridColumn>(0);
            builder.AddAttribute(1, "Property", property);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Width", width);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Loads or creates the merchant, fills in empty sub-objects, runs the five loaders one
        /// after another, sets the initial short-name state and creates the EditContext last. A
        /// failure in any await throws out of this method before the EditContext exists, so the
        /// form stays hidden.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {

            HttpClient httpClient = ClientFactory.CreateClient(
                name: "QuadeRio.ServerAPI");
            // A non-empty id loads the stored merchant; Guid.Empty starts a blank one instead.
            if (merchantUID != Guid.Empty)
            {
                merchant = await httpClient.GetFromJsonAsync<Merchant>(
                    requestUri: "_api/Admin/GetMerchant?merchantUID=" + merchantUID.ToString());

                // The part after the first "(" is taken as the number. OnPhoneChange builds this
                // form, so "+1 (555) 123-4567" splits into "+1" and "(555) 123-4567"; a stored
                // number that is null or has no "(" leaves the number box empty.
                strPhoneCountryCode = merchant.PhoneNumber?.Split("(")[0].Trim();
                strPhoneNumber = merchant.PhoneNumber?.Contains("(") == true ? "(" + merchant.PhoneNumber.Split("(")[1] : null;

            }
            else
            {
                // Defaults for a new merchant: created now, status "Active" and a "+1" country
                // code with an empty local number.
                merchant = new Merchant();
                merchant.MerchantCreateDate = DateTime.Now;
                merchant.MerchantStatus = "Active";
                strPhoneCountryCode = "+1";

            }

            // Lists are made non-null here because the email grid, the fees grid and Validate read
            // them directly.
            if(merchant.EmailContacts == null)
            {
                merchant.EmailContacts = new List<MerchantEmailContact>();
            }

            if(merchant.Fees == null)
            {
                merchant.Fees = new List<Fee>();
            }

            // A merchant without fraud settings gets a fresh object with a minimum charge of 15,
            // as the fraud section binds to its fields.
            if(merchant.MerchantFPInfo == null)
            {
                merchant.MerchantFPInfo = new MerchantFPInfo();
                merchant.MerchantFPInfo.minChargeAmount = 15;
            }


            // The auth token must be in place before the logo section first renders, because the
            // upload header is read from it.
            await SetAuthHeader();
            await LoadRates();
            await LoadAgents();
            await LoadUsers();
            await LoadUserAssignments();

            // At load, a non-empty short name counts as valid without asking the server; only
            // later edits trigger a real check.
            if(string.IsNullOrEmpty(merchant.ShortName))
            {
                shortNameValid = false;
            }
            else
            {
                shortNameValid = true;
            }

            
            checkingShortName = false;

            // Bound to the same merchant instance the controls write to, so validation sees every
            // edit.
            editContext = new EditContext(merchant);
        }

        /// <summary>
        /// Fetches the access token as raw response text; the body is stored as-is without checking
        /// the status code.
        /// </summary>
        protected async Task SetAuthHeader()
        {
            HttpClient httpClient = ClientFactory.CreateClient("QuadeRio.ServerAPI");
            HttpResponseMessage responseMessage = await httpClient.GetAsync("/_api/shared/GetAccessToken");
            authHeader = await responseMessage.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Fetches all rates once and derives the three lists from the same result. Rates of any
        /// other RateType stay only in rates.
        /// </summary>
        protected async Task LoadRates()
        {
            HttpClient httpClient = ClientFactory.CreateClient("QuadeRio.ServerAPI");
            IEnumerable<Rate> ratesFromServer = await httpClient.GetFromJsonAsync<IEnumerable<Rate>>("_api/Admin/GetRates/");
            rates = ratesFromServer.ToList();
            creditRates = ratesFromServer.Where(x => x.RateType == "Credit" ).ToList();
            achRates = ratesFromServer.Where(x => x.RateType == "ACH").ToList();
        }

        /// <summary>
        /// Replaces the agent list with the server's full set.
        /// </summary>
        protected async Task LoadAgents()
        {
            HttpClient httpClient = ClientFactory.CreateClient("QuadeRio.ServerAPI");
            IEnumerable<Agent> agentsFromServer = await httpClient.GetFromJsonAsync<IEnumerable<Agent>>("_api/Admin/GetAgents/");
            agents = agentsFromServer.ToList();
        }

        /// <summary>
        /// Keeps only users whose Role is exactly "Merchant"; the comparison is case-sensitive.
        /// </summary>
        protected async Task LoadUsers()
        {
            HttpClient httpClient = ClientFactory.CreateClient("QuadeRio.ServerAPI");

            List<UserInfo> usersFromServer = await httpClient.GetFromJsonAsync<List<UserInfo>>("_api/Admin/GetUsers/");
            allUsers = usersFromServer.Where(x => x.Role == "Merchant").ToList();
        }

        /// <summary>
        /// Fetches every merchant-user assignment and keeps the user ids whose MerchantUID equals
        /// the route id.
        /// </summary>
        protected async Task LoadUserAssignments()
        {
            HttpClient httpClient = ClientFactory.CreateClient("QuadeRio.ServerAPI");

            List<MerchantUsers> result = await httpClient.GetFromJsonAsync<List<MerchantUsers>>("_api/Admin/GetMerchantUsers/");

            assignedUserIds = result
            .Where(x => x.MerchantUID == merchantUID)
            .Select(y=> y.UserId)
            .ToList();

        }

        /// <summary>
        /// Makes merchant.AssignedUsers match assignedUserIds and returns the entries it dropped.
        /// Example: stored {a, b} and selected {b, c} adds c, removes a and returns [a], leaving
        /// {b, c}. When assignedUserIds is null, nothing is changed and the whole current list is
        /// returned.
        /// </summary>
        public async Task<List<MerchantUsers>> UpdateAssignedUsers()
        {
            if(merchant.AssignedUsers == null)
            {
                merchant.AssignedUsers = new List<MerchantUsers>();
            }

            if(assignedUserIds != null)
            {
                foreach(string userId in assignedUserIds)
                {
                    // An id already present is not added again, so repeated saves do not duplicate
                    // entries.
                    if(merchant.AssignedUsers.Where(x => x.UserId == userId).Count() == 0)
                    {
                        merchant.AssignedUsers.Add(new MerchantUsers(){ UserId = userId });
                    }
                }

                // The list of removals is copied with ToList before removing, because removing
                // from a List while a LINQ query still enumerates it throws.
                List<MerchantUsers> removedAssignments = merchant.AssignedUsers.Where(x => !assignedUserIds.Contains(x.UserId)).ToList();
                foreach(MerchantUsers removedAssignment in removedAssignments)
                {
                    merchant.AssignedUsers.Remove(removedAssignment);
                }

                return removedAssignments.ToList();

            }

            return merchant.AssignedUsers;
        }

        /// <summary>
        /// Creates an empty settings object for the newly chosen gateway when none exists. Settings
        /// for the other gateway are kept here and only cleared by Submit.
        /// </summary>
        private void OnGatewayChange(object value)
        {
            string gateway = value.ToString();
            if(gateway == "Base Commerce" && merchant.BaseCommInfo == null)
            {
                merchant.BaseCommInfo = new MerchantBaseCommInfo();
            }
            else if(gateway == "Nuvei" && merchant.NuveiInfo == null)
            {
                merchant.NuveiInfo = new MerchantNuveiInfo();
            }
        }

        /// <summary>
        /// Joins the two phone halves with one space; "+1" and "(555) 123-4567" give "+1 (555)
        /// 123-4567", and a null local part gives "+1 ".
        /// </summary>
        private void OnPhoneChange()
        {
            merchant.PhoneNumber = strPhoneCountryCode + " " + strPhoneNumber;

        }

        /// <summary>
        /// Looks the id up in the full rate list and stores the rate object on the merchant. The
        /// argument must be a boxed Guid, and First throws when no loaded rate has that id. The
        /// rate is stored only when the picker's type and the rate's own type agree.
        /// </summary>
        private void OnRateChange(object RateID, string RateType)
        {

            Rate selectedRate = rates.Where(x => x.RateUID == (Guid)RateID).First();

            if(RateType == "Credit" && selectedRate.RateType == "Credit")
            {
                merchant.CreditRate = selectedRate; 
            }
            else if(RateType == "ACH" && selectedRate.RateType == "ACH")
            {
                merchant.ACHRate = selectedRate;
            }

        }

        /// <summary>
        /// Validates, clears the unused gateway settings, reconciles assignments and posts the
        /// merchant. On success it posts removed assignments, then either uploads the logo to the
        /// returned id or reports success and closes. Any exception along the way shows one generic
        /// error notification.
        /// </summary>
        protected async Task Submit()
        {
            try
            {
                if(await Validate())
                {

                    // Only the chosen gateway's settings are sent; the other gateway's object is
                    // set to null.
                    if(merchant.Gateway == "Base Commerce")
                    {
                        merchant.NuveiInfo = null;
                    }
                    else if(merchant.Gateway == "Nuvei")
                    {
                        merchant.BaseCommInfo = null;
                    }

                    HttpClient adminHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");
                    // Reconciliation runs before the post so the saved merchant carries the new
                    // assignment set.
                    List<MerchantUsers> removedUsers = await UpdateAssignedUsers();
                    HttpResponseMessage res = await adminHttp.PostAsJsonAsync<Merchant>(
                        requestUri: "_api/Admin/UpdateMerchant/",
                        value: merchant);
                    // A refused save ends here, in the catch, before any deletion is posted. The
                    // removed assignments go back on the merchant, so a retry removes them again.
                    if (!res.IsSuccessStatusCode)
                    {
                        merchant.AssignedUsers = merchant.AssignedUsers.Union(removedUsers).ToList();
                    }
                    // A failed save throws here into the catch below.
                    res.EnsureSuccessStatusCode();

                    // Removed assignments are sent in a separate call; its response is not
                    // checked.
                    if(removedUsers.Count() > 0)
                    {
                        HttpResponseMessage res3 = await adminHttp.PostAsJsonAsync<List<MerchantUsers>>(
                        requestUri: "_api/Admin/DeleteMerchantUsers/",
                        value: removedUsers);
                    }


                    // The save response body is read as the merchant's id, needed to target the
                    // logo upload, especially for a newly created merchant.
                    Guid createdMerchantUID = await res.Content.ReadFromJsonAsync<Guid>();
                    
                    // With a file chosen, success is reported and the dialog closed by
                    // LogoUploadComplete once the upload finishes; without one, both happen right
                    // away.
                    if (uploadControl.HasValue)
                    {
                        
                        uploadControl.Url = "/_api/shared/Merchant/UploadLogo/" + createdMerchantUID.ToString();
                        await uploadControl.Upload();
                    }
                    else
                    {
                        NotificationService.Notify(new NotificationMessage{Severity = NotificationSeverity.Success, Summary = "Saved", Detail = "Merchant Updated!"});
                        DialogService.Close(true);
                    }

                }

            } catch (Exception){
                // Covers failed HTTP status codes, network errors and body-parsing errors alike
                // with a single message; the dialog stays open.
                NotificationService.Notify(new NotificationMessage{Severity = NotificationSeverity.Error, Summary = "Error", Detail = "Unable to Update Merchant!"});
            }
        }

        /// <summary>
        /// Runs every check before reporting, so the user sees one notification for each failing
        /// area at once. The primary-contact rule is checked only after everything else passes.
        /// </summary>
        private async Task<bool> Validate()
        {
            bool validForm = editContext.Validate();
            bool validEmails = await emailsGrid.Validate();
            // Starts false, so a gateway other than the two handled here always fails this check.
            bool validGatewayInfo = false;

            if(merchant.Gateway == "Base Commerce")
            {
                validGatewayInfo = baseCommInfoForm.Validate();
            }
            else if(merchant.Gateway == "Nuvei")
            {
                validGatewayInfo = nuveiInfoForm.Validate();
            }

            // Any single failure blocks saving, and each failing area posts its own message.
            if(!validForm || !validEmails || !shortNameValid || !validGatewayInfo)
            {
                if(!validForm)
                {
                    NotificationService.Notify(new NotificationMessage{Severity = NotificationSeverity.Error, Summary = "Unable to Save", Detail = "See the form to fix validation errors"});
                }
                if(!validGatewayInfo)
                {
                    NotificationService.Notify(new NotificationMessage{Severity = NotificationSeverity.Error, Summary = "Unable to Save", Detail = "Invalid Gateway Details"});
                }
                if(!validEmails)
                {
                    NotificationService.Notify(new NotificationMessage{Severity = NotificationSeverity.Error, Summary = "Unable to Save", Detail = "Please check emails are valid"});
                }
                if(!shortNameValid)
                {
                    NotificationService.Notify(new NotificationMessage{Severity = NotificationSeverity.Error, Summary = "Unable to Save", Detail = "Short Name is Invalid"});
                }

                return false;
            }
            else
            {
                // Exactly one primary contact is required; zero contacts, none marked primary or
                // two marked primary all give the same message.
                if(merchant.EmailContacts == null || merchant.EmailContacts.Count == 0 || (merchant.EmailContacts.Where(x => x.primaryContact == true).Count() != 1))
                {
                    NotificationService.Notify(new NotificationMessage{Severity = NotificationSeverity.Error, Summary = "Unable to Save", Detail = "At least one primary email contact required"});
                    return false;
                }

            }

            return true;

        }

        /// <summary>
        /// Closes the hosting dialog with false; successful saves close it with true.
        /// </summary>
        private void Cancel()
        {
            DialogService.Close(false);
        }

        /// <summary>
        /// Opens the add-rate dialog for credit rates and reloads all rates afterwards, so the
        /// pickers include anything newly added even if the dialog was cancelled. A non-null result
        /// is used as the new rate id, stored on the merchant and resolved to a rate object through
        /// OnRateChange.
        /// </summary>
        public async Task addCreditRate()
        {
            dynamic dialogResult = await DialogService.OpenAsync<AddRate>("Add Rate",
               new Dictionary<string, object>() { { "rateType", "Credit" } });
            await LoadRates();

            if(dialogResult != null)
            {
                merchant.CreditRateUID = dialogResult;
                OnRateChange(dialogResult, "Credit");
            }

        }
        /// <summary>
        /// ACH counterpart of addCreditRate: same dialog with rateType "ACH", same reload, and the
        /// result stored in ACHRateUID and ACHRate.
        /// </summary>
        public async Task addACHRate()
        {
            dynamic dialogResult = await DialogService.OpenAsync<AddRate>("Add Rate",
               new Dictionary<string, object>() { { "rateType", "ACH" } });
            await LoadRates();

            if(dialogResult != null)
            {
                merchant.ACHRateUID = dialogResult;
                OnRateChange(dialogResult, "ACH");
            }
        }

        /// <summary>
        /// Asks the server whether a short name is acceptable and shows the spinner meanwhile. The
        /// name is lowercased and URL-escaped, and the merchant's id (Guid.Empty when it is null)
        /// goes with it. The response body must read as "true" or "false", because bool.Parse
        /// throws on anything else.
        /// </summary>
        private async Task CheckShortName(string ShortName)
        {
            checkingShortName = true;
            HttpClient httpClient = ClientFactory.CreateClient("QuadeRio.ServerAPI");
            Guid MerchantUID = Guid.Empty;
            if(merchant.MerchantUID != null)
            {
                MerchantUID = (Guid)merchant.MerchantUID;
            }

            HttpResponseMessage responseMessage = await httpClient.GetAsync("_api/shared/Merchants/CheckShortName?ShortName=" + Uri.EscapeDataString(ShortName.ToLower()) + "&MerchantUID=" + Uri.EscapeDataString(MerchantUID.ToString()));
            shortNameValid = bool.Parse(await responseMessage.Content.ReadAsStringAsync());

            checkingShortName = false;
        }

        /// <summary>
        /// Posts an info notification for each progress event with the reported percentage.
        /// </summary>
        private async Task LogoUploadProgress(UploadProgressArgs progress)
        {
            NotificationService.Notify(new NotificationMessage{Severity = NotificationSeverity.Info, Summary = "Uploading Logo..", Detail = "Uploaded " + progress.Progress + "%"});
        }

        /// <summary>
        /// Ends the save when a logo was chosen: reports success and closes the dialog with true,
        /// just as Submit does when no file is pending.
        /// </summary>
        private async Task LogoUploadComplete(UploadCompleteEventArgs args)
        {
            NotificationService.Notify(new NotificationMessage{Severity = NotificationSeverity.Success, Summary = "Saved", Detail = "Merchant Updated!"});
            DialogService.Close(true);
        }

    }
}
