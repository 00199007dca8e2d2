/*
 * Edits a merchant's list of email contacts in a Radzen data grid that keeps every row in edit
 * mode, and checks each contact with data annotations. The emails list comes from the parent by
 * reference. InsertRow and DeleteRow change the parent's list in place, then reload the grid
 * through the grid0 reference captured during rendering. Each contact's valid flag, set by
 * Validate, drives the red border on its email box and the warning label above the grid.
 * OnPrimaryChange keeps at most one row marked as primary contact whenever a box is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using Microsoft.AspNetCore.Authorization;
using QuadeRio.Shared;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace GarlaTix.Client.Pages.SharedAuth
{
    /// <summary>
    /// The same two roles are checked again at render time by the AuthorizeView in BuildRenderTree,
    /// so keep both role lists in step.
    /// </summary>
    [Authorize(Roles = "Admin, Merchant")]
    public class MerchantEmailsGrid: ComponentBase
    {
        /// <summary>
        /// Supplied by an ancestor component; every handler here sends caught exceptions to it, so
        /// it is expected to be present.
        /// </summary>
        [CascadingParameter] 
        public GarlaTix.Client.Shared.Error error { get; set; }
        /// <summary>
        /// Owned by the parent: rows are added and removed on this same list object, and it must
        /// not be null because Validate, InsertRow and rendering all enumerate it.
        /// </summary>
        [Parameter]
        public List<MerchantEmailContact> emails { get; set; }

        /// <summary>
        /// Stamped on each row created by InsertRow; existing rows keep whatever value they arrived
        /// with.
        /// </summary>
        [Parameter]
        public Guid MerchantUID {get;set;}

        /// <summary>
        /// Set by the reference capture in BuildRenderTree, so it is only usable once the grid has
        /// rendered.
        /// </summary>
        private RadzenDataGrid<MerchantEmailContact> grid0;

        [Inject] DialogService DialogService { get; set; }
        /// <summary>
        /// Context handed to the EditForm; it starts on an empty contact and is replaced inside
        /// Validate.
        /// </summary>
        EditContext editContext;


        protected override async Task OnInitializedAsync()
        {   
            editContext = new EditContext(new MerchantEmailContact());
        }

        /// <summary>
        /// Validates every row with a fresh EditContext per row and stores each outcome in that
        /// row's valid flag. The loop never stops early, so every flag is refreshed. For three rows
        /// where only the second fails, the flags become true, false, true and the result is false.
        /// An empty list returns true. Afterwards editContext holds the last row's context, or is
        /// unchanged if the list was empty.
        /// </summary>
        public async Task<bool> Validate()
        {
            bool allValid = true;
            
            foreach (var x in emails)
            {
                editContext = new EditContext(x);
                editContext.AddDataAnnotationsValidation();
                x.valid = editContext.Validate();
                
                if (!x.valid) {allValid = false;}

            }

            return allValid;
        }

        private async Task OnEmailChange() {
            // Revalidates only when some row is already flagged invalid, so a corrected row can
            // lose its red border. A first bad address is not flagged here until Validate is
            // called from outside.
            if (emails.Where(x => !x.valid).Count() > 0) {await Validate();}
        }

        /// <summary>
        /// The grid calls this for each row it renders. Opening every row for editing, together
        /// with the Multiple edit mode, keeps all visible rows editable at once. Because the
        /// handler is synchronous, the error report is waited on with Wait.
        /// </summary>
        protected void RowRender(RowRenderEventArgs<MerchantEmailContact> args)
        {   
            try
            {
                grid0.EditRow(args.Data);
            }
            catch (Exception ex){error.HandleUnknownError(ex, true).Wait();}
        }
        private async Task InsertRow()
        {
           try 
            {
            
            var newRecord =  new MerchantEmailContact() {MerchantUID = MerchantUID};

            // The first contact added to an empty list becomes primary by default.
            if (emails.Count()==0) {newRecord.primaryContact = true;}

            emails.Add(newRecord);
            // Reload lets the grid pick up the new list item before EditRow opens it for editing.
            await grid0.Reload();
            await grid0.EditRow(newRecord);

            
            }catch (Exception ex) {await error.HandleUnknownError(ex, true);}
            
        }
        private async Task DeleteRow(MerchantEmailContact email) {
            
            try 
            {
                
                // Removes the row by reference from the parent's list. Removing the primary row
                // leaves no row marked primary, and nothing here picks a new one.
                emails.Remove(email);
                await grid0.Reload();

            
            }catch (Exception ex) {await error.HandleUnknownError(ex, true);}
        }
        private async Task OnPrimaryChange(MerchantEmailContact contact, bool value) {
            
            try 
            {
                // Only checking a box clears the other rows; unchecking leaves the rest alone, so
                // there can be zero primaries but never more than one set this way. Example: A is
                // primary and B is not; checking B sets A to false.
                if (value) {
                

                foreach (var x in emails) {
                    if (x != contact && x.primaryContact) {x.primaryContact = false;}
                }
                
                }
            
            }catch (Exception ex) {await error.HandleUnknownError(ex, true);}
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Renders the form only for Admin or Merchant users and plain text for everyone else.
            // The sequence numbers are fixed literals so Blazor's diff can match each frame across
            // renders, and they must stay unique and unchanged.
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Roles", "Admin, Merchant");
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(state => form =>
            {
                form.OpenComponent<EditForm>(3);
                form.AddAttribute(4, "EditContext", editContext);
                form.AddAttribute(5, "ChildContent", (RenderFragment<EditContext>)(context => content =>
                {
                    content.OpenComponent<DataAnnotationsValidator>(6);
                    content.CloseComponent();

                    // Reads the valid flags set by Validate, so the warning appears only after a
                    // validation pass has failed some row.
                    if (emails.Where(x => !x.valid).Count() > 0)
                    {
                        content.OpenComponent<RadzenLabel>(7);
                        content.AddAttribute(8, "Text", "One or more emails is invalid");
                        content.AddAttribute(9, "Style", "color:red;");
                        content.CloseComponent();
                    }

                    content.OpenComponent<RadzenDataGrid<MerchantEmailContact>>(10);
                    content.AddAttribute(11, "Data", emails);
                    content.AddAttribute(12, "PageSize", 5);
                    content.AddAttribute(13, "AllowFiltering", true);
                    content.AddAttribute(14, "AllowColumnResize", true);
                    content.AddAttribute(15, "AllowPaging", true);
                    content.AddAttribute(16, "AllowSorting", true);
                    // Multiple allows several rows to stay open for editing at once, which
                    // RowRender relies on.
                    content.AddAttribute(17, "EditMode", DataGridEditMode.Multiple);
                    content.AddAttribute(18, "RowRender", new Action<RowRenderEventArgs<MerchantEmailContact>>(RowRender));
                    content.AddAttribute(19, "Columns", (RenderFragment)(columns =>
                    {
                        columns.OpenComponent<RadzenDataGridColumn<MerchantEmailContact>>(20);
                        // Names the model member the grid sorts and filters on, so it must match
                        // the property name exactly.
                        columns.AddAttribute(21, "Property", "emailAddress");
                        columns.AddAttribute(22, "Title", "Email");
                        columns.AddAttribute(23, "EditTemplate", (RenderFragment<MerchantEmailContact>)(email => cell =>
                        {
                            cell.OpenComponent<RadzenTextBox>(24);
                            // A red border marks a row whose last validation failed.
                            cell.AddAttribute(25, "Style", "width:100%; display:block;" + (email.valid ? "" : " border:1px solid red;"));
                            // Change hands off to OnEmailChange for revalidation, while
                            // ValueChanged below writes the new text.
                            cell.AddAttribute(26, "Change", EventCallback.Factory.Create<string>(this, args => OnEmailChange()));
                            cell.AddAttribute(27, "Value", email.emailAddress);
                            cell.AddAttribute(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => email.emailAddress = value));
                            // Identifies the bound member so that validation inside the EditForm
                            // can be tied to this field.
                            cell.AddAttribute(29, "ValueExpression", (Expression<Func<string>>)(() => email.emailAddress));
                            cell.CloseComponent();
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<MerchantEmailContact>>(30);
                        columns.AddAttribute(31, "Property", "receiptNotifications");
                        columns.AddAttribute(32, "Title", "Receipt Notifications?");
                        columns.AddAttribute(33, "EditTemplate", (RenderFragment<MerchantEmailContact>)(email => cell =>
                        {
                            cell.OpenComponent<RadzenCheckBox<bool>>(34);
                            cell.AddAttribute(35, "Value", email.receiptNotifications);
                            cell.AddAttribute(36, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => email.receiptNotifications = value));
                            cell.AddAttribute(37, "ValueExpression", (Expression<Func<bool>>)(() => email.receiptNotifications));
                            cell.CloseComponent();
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<MerchantEmailContact>>(38);
                        columns.AddAttribute(39, "Property", "primaryContact");
                        columns.AddAttribute(40, "Title", "Primary Contact");
                        columns.AddAttribute(41, "EditTemplate", (RenderFragment<MerchantEmailContact>)(email => cell =>
                        {
                            cell.OpenComponent<RadzenCheckBox<bool>>(42);
                            // Change runs OnPrimaryChange with the new checked state to clear the
                            // other rows, while ValueChanged writes this row's own flag.
                            cell.AddAttribute(43, "Change", EventCallback.Factory.Create<bool>(this, args => OnPrimaryChange(email, args)));
                            cell.AddAttribute(44, "Value", email.primaryContact);
                            cell.AddAttribute(45, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => email.primaryContact = value));
                            cell.AddAttribute(46, "ValueExpression", (Expression<Func<bool>>)(() => email.primaryContact));
                            cell.CloseComponent();
                        }));
                        columns.CloseComponent();

                        // Action column with sorting and filtering turned off, holding the per-row
                        // delete button.
                        columns.OpenComponent<RadzenDataGridColumn<MerchantEmailContact>>(47);
                        columns.AddAttribute(48, "Filterable", false);
                        columns.AddAttribute(49, "Sortable", false);
                        columns.AddAttribute(50, "TextAlign", TextAlign.Center);
                        columns.AddAttribute(51, "Width", "70px");
                        columns.AddAttribute(52, "EditTemplate", (RenderFragment<MerchantEmailContact>)(email => cell =>
                        {
                            cell.OpenComponent<RadzenButton>(53);
                            cell.AddAttribute(54, "ButtonStyle", ButtonStyle.Danger);
                            cell.AddAttribute(55, "Icon", "close");
                            cell.AddAttribute(56, "Size", ButtonSize.Small);
                            cell.AddAttribute(57, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => DeleteRow(email)));
                            cell.CloseComponent();
                        }));
                        columns.CloseComponent();
                    }));
                    // Stores the grid instance in grid0 for the row handlers to use.
                    content.AddComponentReferenceCapture(58, value => grid0 = (RadzenDataGrid<MerchantEmailContact>)value);
                    content.CloseComponent();

                    content.OpenComponent<RadzenButton>(59);
                    content.AddAttribute(60, "Icon", "add_circle_outline");
                    content.AddAttribute(61, "style", "margin-bottom: 10px");
                    content.AddAttribute(62, "Text", "Add Row");
                    content.AddAttribute(63, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, InsertRow));
                    content.CloseComponent();
                }));
                form.CloseComponent();
            }));
            builder.AddAttribute(64, "NotAuthorized", (RenderFragment<AuthenticationState>)(state => denied =>
            {
                denied.AddContent(65, "Unauthorized");
            }));
            builder.CloseComponent();
        }
    
    }
}
