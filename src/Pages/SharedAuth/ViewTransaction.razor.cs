/*
 * Shows one payment transaction to Merchant or Admin users, building the Blazor render tree by
 * hand instead of from markup. Up to four collapsible fieldsets are drawn: merchant (optional),
 * customer (optional), transaction details (always), and refunds (only when a refund is possible).
 * OnInitializedAsync derives the refund state from the transaction parameter, and BuildRenderTree
 * only reads that state. The refund button swaps in an embedded RefundForm. Cancelling swaps the
 * button back, and success closes the enclosing Radzen dialog with the returned transaction.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using GarlaTix.Client.Shared;
using System.Net.Http;
using Radzen;
using Radzen.Blazor;
using QuadeRio.Shared;
using System.Linq;

namespace GarlaTix.Client.Pages.SharedAuth
{
    /// <summary>
    /// The same role list appears again in the AuthorizeView opened in BuildRenderTree, so a role
    /// change has to be made in both places.
    /// </summary>
    [Authorize(Roles = "Merchant, Admin")]
    public class ViewTransaction : ComponentBase
    {
        [Inject]
        private NotificationService NotificationService { get; set; }
        /// <summary>
        /// Every catch block in this class reports through this cascaded value, so the component
        /// expects an ancestor to supply it.
        /// </summary>
        [CascadingParameter]
        public Error error { get; set; }
        [Inject]
        private DialogService DialogService { get; set; }
        [Inject]
        private HttpClient Http { get; set; }
        /// <summary>
        /// Required: the initializer and every render dereference it without a null check.
        /// </summary>
        [Parameter]
        public TransactionPubInfo transaction { get; set; }
        /// <summary>
        /// The merchant fieldset appears only when this is true and the transaction actually
        /// carries a Merchant.
        /// </summary>
        [Parameter]
        public bool showMerchant { get; set; }
        /// <summary>
        /// Chooses between the embedded RefundForm and the "New Refund/Void" button inside the
        /// refunds fieldset.
        /// </summary>
        private bool showRefundForm { get; set; }

        /// <summary>
        /// Copied once from RefundInfo during initialization and not recomputed afterwards; it
        /// gates both the whole refunds fieldset and IssueRefund.
        /// </summary>
        private bool refundPossible { get;set;}

        /// <summary>
        /// Sum of TotalAmount over related transactions whose type is exactly "REFUND"; other
        /// related types are not added.
        /// </summary>
        private double TotalRefunded { get; set; }

        /// <summary>
        /// Counts every related transaction regardless of type. For example, one REFUND of 5.00
        /// plus one other related entry gives 2 here but 5.00 in TotalRefunded.
        /// </summary>
        private int NumberOfRefunds { get; set; }

        /// <summary>
        /// Passed to RefundForm as its model and rebuilt from the transaction on each IssueRefund,
        /// so every opened form starts from a fresh RefundInfo.
        /// </summary>
        private RefundInfo refund { get; set; }

        /// <summary>
        /// Sequence numbers are literals so the renderer can match frames across renders. Each
        /// RenderFragment lambda has its own numbering that starts again at 0, and numbers inside
        /// conditional blocks stay fixed whether or not the block is emitted.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Roles", "Merchant, Admin");
            // The AuthenticationState argument is not used; this fragment renders purely from the
            // component's own fields.
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(state => content =>
            {
                if (transaction.Merchant != null && showMerchant)
                {
                    content.OpenComponent<RadzenFieldset>(3);
                    content.AddAttribute(4, "Text", "Merchant");
                    content.AddAttribute(5, "AllowCollapse", true);
                    content.AddAttribute(6, "ChildContent", (RenderFragment)(section =>
                    {
                        section.OpenElement(0, "div");
                        section.AddAttribute(1, "class", "row");
                        section.OpenElement(2, "div");
                        section.AddAttribute(3, "class", "col-md-12");
                        // CompanyName is added as text content, so any markup characters in it are
                        // shown literally.
                        section.AddContent(4, transaction.Merchant.CompanyName);
                        section.CloseElement();
                        section.CloseElement();
                    }));
                    content.CloseComponent();
                }

                if (transaction.Customer != null)
                {
                    content.OpenComponent<RadzenFieldset>(7);
                    content.AddAttribute(8, "Text", "Customer");
                    content.AddAttribute(9, "AllowCollapse", true);
                    content.AddAttribute(10, "ChildContent", (RenderFragment)(section =>
                    {
                        var customer = transaction.Customer;
                        section.OpenElement(0, "div");
                        section.AddAttribute(1, "class", "row");
                        section.OpenElement(2, "div");
                        section.AddAttribute(3, "class", "col-md-12");
                        section.OpenElement(4, "ul");
                        section.AddAttribute(5, "class", "list-unstyled");

                        section.OpenElement(6, "li");
                        // A null first or last name simply contributes nothing to the
                        // concatenation, leaving a leading or trailing space.
                        section.AddContent(7, customer.FirstName + " " + customer.LastName);
                        section.AddContent(8, " ");
                        section.CloseElement();

                        section.OpenElement(9, "li");
                        section.AddContent(10, customer.Address1);
                        section.CloseElement();

                        // Only null skips the second address line; an empty string still produces
                        // an empty list item.
                        if (customer.Address2 != null)
                        {
                            section.OpenElement(11, "li");
                            section.AddContent(12, customer.Address2);
                            section.CloseElement();
                        }

                        // City, state and postal code share one line, e.g. "Springfield, IL
                        // 62701".
                        section.OpenElement(13, "li");
                        section.AddContent(14, customer.City);
                        section.AddContent(15, ", ");
                        section.AddContent(16, customer.State);
                        section.AddContent(17, " ");
                        section.AddContent(18, customer.PostalCode);
                        section.AddContent(19, " ");
                        section.CloseElement();

                        section.OpenElement(20, "li");
                        section.AddContent(21, customer.Phone);
                        section.CloseElement();

                        section.OpenElement(22, "li");
                        section.AddContent(23, customer.Email);
                        section.CloseElement();

                        section.CloseElement();
                        section.CloseElement();
                        section.CloseElement();
                    }));
                    content.CloseComponent();
                }

                // This fieldset is emitted unconditionally, unlike the merchant, customer and
                // refund sections.
                content.OpenComponent<RadzenFieldset>(11);
                content.AddAttribute(12, "Text", "Transaction");
                content.AddAttribute(13, "AllowCollapse", true);
                content.AddAttribute(14, "ChildContent", (RenderFragment)(section =>
                {
                    // Exact, case-sensitive match on the gateway name; it decides whether the
                    // settlement/funding dates and AVS/CCV codes are shown.
                    bool baseCommerce = transaction.Gateway == "Base Commerce";

                    // The second argument is the region's sequence number within this fragment, so
                    // 0–20 here do not collide with AddRow's own inner numbers.
                    AddRow(section, 0, "Order ID", transaction.OrderID);
                    AddRow(section, 1, "Payment Method", transaction.PaymentMethod);
                    AddRow(section, 2, "Invoice / Ref Number", transaction.CustomRefNumber);
                    AddRow(section, 3, "Payment Notes", transaction.paymentNotes);
                    AddRow(section, 4, "Type", transaction.TransactionType);
                    AddRow(section, 5, "Status", transaction.TransactionStatus);
                    section.AddMarkupContent(6, "<hr>");
                    // "G" is the culture-dependent general date with long time.
                    AddRow(section, 7, "Transaction Time", transaction.dtTransactionTimeStamp.ToString("G"));
                    if (baseCommerce)
                    {
                        // DateTime.MinValue is treated as "not yet set" and shown as an empty cell
                        // rather than as year 0001.
                        AddRow(section, 8, "Settlement Date",
                            transaction.SettlementDate != DateTime.MinValue ? transaction.SettlementDate.ToString("G") : "");
                        AddRow(section, 9, "Funding Date",
                            transaction.FundingDate != DateTime.MinValue ? transaction.FundingDate.ToString("G") : "");
                    }
                    section.AddMarkupContent(10, "<hr>");
                    // Amounts are passed as objects and rendered with their default ToString, so
                    // no currency formatting is applied here, unlike TotalRefunded below.
                    AddRow(section, 11, "Total Amount", transaction.TotalAmount);
                    AddRow(section, 12, "Convienence Fee", transaction.ConvienenceFee);
                    AddRow(section, 13, "Currency", transaction.Currency);
                    AddRow(section, 14, "Authorized Amount", transaction.AuthorizedAmount);
                    section.AddMarkupContent(15, "<hr>");
                    AddRow(section, 16, "Unique Ref", transaction.UniqueRef);
                    AddRow(section, 17, "Response Code", transaction.ResponseCode);
                    // AVS and CCV codes are shown only for Base Commerce transactions whose
                    // payment method is exactly "Credit".
                    if (baseCommerce && transaction.PaymentMethod == "Credit")
                    {
                        AddRow(section, 18, "AVS Response Code", transaction.AVSResponseCode);
                        AddRow(section, 19, "CCV Response Code", transaction.CCVResponseCode);
                    }
                    AddRow(section, 20, "Approval Code", transaction.ApprovalCode);
                }));
                content.CloseComponent();

                // When no refund is possible, the refund counts and totals are not shown at all.
                if (refundPossible)
                {
                    content.OpenComponent<RadzenFieldset>(15);
                    content.AddAttribute(16, "Text", "Refunds/Credits");
                    content.AddAttribute(17, "AllowCollapse", true);
                    content.AddAttribute(18, "ChildContent", (RenderFragment)(section =>
                    {
                        section.AddMarkupContent(0, "<div class=\"row\"><div class=\"col-md-12\"><h5>Refunds:</h5></div></div>");

                        section.OpenElement(1, "div");
                        section.AddAttribute(2, "class", "row");
                        section.OpenElement(3, "div");
                        section.AddAttribute(4, "class", "col-md-6");
                        section.OpenElement(5, "strong");
                        section.AddContent(6, "Previous Refunds: ");
                        section.AddContent(7, NumberOfRefunds);
                        section.CloseElement();
                        section.CloseElement();
                        section.OpenElement(8, "div");
                        section.AddAttribute(9, "class", "col-md-6");
                        section.OpenElement(10, "strong");
                        section.AddContent(11, "Total Refunded: ");
                        // "C" formats using the current culture's currency symbol and decimals,
                        // not the transaction's Currency field.
                        section.AddContent(12, TotalRefunded.ToString("C"));
                        section.CloseElement();
                        section.CloseElement();
                        section.CloseElement();

                        section.OpenElement(13, "div");
                        section.AddAttribute(14, "class", "row");
                        section.OpenElement(15, "div");
                        section.AddAttribute(16, "class", "col-md-12");
                        // Toggled by IssueRefund (on) and OnRefundCancel (off); each toggle
                        // re-renders through the EventCallback receiver.
                        if (showRefundForm)
                        {
                            section.OpenComponent<RefundForm>(17);
                            section.AddAttribute(18, "refund", refund);
                            // Creating the callbacks with this as receiver makes Blazor re-render
                            // this component after the handler's task completes.
                            section.AddAttribute(19, "OnRefundCancel", EventCallback.Factory.Create<object>(this, OnRefundCancel));
                            section.AddAttribute(20, "OnRefundSuccess", EventCallback.Factory.Create<TransactionPubInfo>(this, OnRefundSucess));
                            section.AddAttribute(21, "isDlg", false);
                            section.CloseComponent();
                        }
                        else
                        {
                            section.OpenComponent<RadzenButton>(22);
                            // This block renders only when refundPossible is true, so the button
                            // is emitted enabled.
                            section.AddAttribute(23, "Disabled", !refundPossible);
                            section.AddAttribute(24, "Text", "New Refund/Void");
                            section.AddAttribute(25, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, IssueRefund));
                            section.AddAttribute(26, "Icon", "keyboard_return");
                            section.CloseComponent();
                        }
                        section.CloseElement();
                        section.CloseElement();
                    }));
                    content.CloseComponent();
                }
            }));
            // Users outside the listed roles see only this plain text instead of any transaction
            // data.
            builder.AddAttribute(19, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => content =>
            {
                content.AddContent(0, "Unauthorized");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The label is spliced into a raw markup string, so callers must pass plain text. The
        /// value goes through AddContent and is rendered as text, and a null value renders an empty
        /// cell.
        /// </summary>
        private static void AddRow(RenderTreeBuilder builder, int sequence, string label, object value)
        {
            // The region gives each row a private sequence space, so the fixed inner numbers 0–5
            // can repeat for every row.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.AddMarkupContent(2, "<div class=\"col-md-6\"><strong>" + label + ":</strong></div>");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-md-6");
            builder.AddContent(5, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Runs once per component instance; if the transaction parameter later changes, the refund
        /// state is not recalculated.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // Built before refundPossible is read, because RefundPossible is taken from this
                // object.
                this.refund = new RefundInfo(transaction);
                this.refundPossible = refund.RefundPossible;
                this.showRefundForm = false;
                // A null or empty related list falls through to the zero values below.
                if (this.transaction.relatedTransactions!=null && this.transaction.relatedTransactions.Count() > 0)
                {
                    this.NumberOfRefunds = this.transaction.relatedTransactions.Count();
                    // If related transactions exist but none is a REFUND, Sum over the empty
                    // sequence yields 0.
                    this.TotalRefunded = this.transaction.relatedTransactions.Where(x => x.TransactionType == "REFUND").Sum(y=> y.TotalAmount);
                }
                else
                {
                    this.NumberOfRefunds = 0;
                    this.TotalRefunded = 0;
                }
            }
            catch(Exception ex)
            {
                // The true argument is passed through to the shared error handler; any failure
                // above leaves the fields at whatever values they had reached.
                await error.HandleUnknownError(ex, true);
            }

        }

        /// <summary>
        /// Re-checks refundPossible, so the form stays hidden even if the handler is invoked while
        /// refunds are not allowed.
        /// </summary>
        async Task IssueRefund()
        {
            try
            {
                if (this.refundPossible)
                {
                    this.refund = new RefundInfo(transaction);
                    this.showRefundForm = true;
                }
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        /// <summary>
        /// Only hides the form; the current refund object is kept until IssueRefund replaces it.
        /// </summary>
        async Task OnRefundCancel(object args)
        {
            try
            {
                this.showRefundForm = false;
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        /// <summary>
        /// Closes the current Radzen dialog and hands trans back as the dialog result, so this path
        /// assumes the view is hosted in a DialogService dialog.
        /// </summary>
        async Task OnRefundSucess(TransactionPubInfo trans)
        {
            try
            {
                DialogService.Close(trans);
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }
    }
}
