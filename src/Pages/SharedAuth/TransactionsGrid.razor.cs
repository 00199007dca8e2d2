/*
 * Renders a filterable, paged transaction grid for merchant and admin users and fetches all of its
 * data from server API calls. At start the component reads whether the user is an admin and
 * fetches init data: a total count and the choices for the dropdown filters. Nothing inside the
 * authorized view renders until that data has arrived. The grid's LoadData callback builds one
 * filter string from the parent's permission filter, the per-column filters and the options panel,
 * then posts it to get a page of rows and a matching count. Option switches either reload the grid
 * or first refetch init data and then reload. Per-row split buttons open details, receipts, email
 * sends, refunds and terminal refreshes, and some of these reload the grid afterwards through its
 * captured component reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using GarlaTix.Client.Shared;
using QuadeRio.Shared;
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using GarlaTix.Client.Shared.Pay;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;

namespace GarlaTix.Client.Pages.SharedAuth
{
    /// <summary>
    /// The roles are a comma-separated list, and a user in either role passes. The same list is
    /// repeated in the AuthorizeView below, which decides what gets rendered.
    /// </summary>
    [Authorize(Roles = "Merchant, Admin")]
    public class TransactionsGrid : ComponentBase
    {

        /// <summary>
        /// This is the cascaded error handler. Every catch block in this class passes its exception
        /// here, always with true as the second argument.
        /// </summary>
        [CascadingParameter]
        public Error error { get; set; }

        /// <summary>
        /// This is awaited once, in OnInitializedAsync, only to learn whether the user is in the
        /// Admin role.
        /// </summary>
        [CascadingParameter]
        private Task<AuthenticationState> authenticationStateTask { get; set; }

        [Inject]
        AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject]
        Microsoft.AspNetCore.Components.NavigationManager Navigation { get; set; }
        [Inject]
        Radzen.NotificationService NotificationService { get; set; }
        [Inject]
        private IJSRuntime JSRuntime { get; set; }
        [Inject]
        private IHttpClientFactory ClientFactory { get; set; }
        [Inject]
        DialogService DialogService { get; set; }

        /// <summary>
        /// The parent supplies this object and it is changed in place. The switches, the page-size
        /// dropdown and OnInitializedAsync all write into this same instance, so the parent's
        /// reference sees every change.
        /// </summary>
        [Parameter]
        public TransGridOptions options { get; set; }
        /// <summary>
        /// These are the choices for the per-page dropdown. The value the user picks is written
        /// into options.pageSize and is not checked against this list.
        /// </summary>
        private List<int> pageSizes = new List<int>() { 10, 20, 50 };

        /// <summary>
        /// Holds the rows of the current page, as returned by the most recent LoadData call that
        /// was not superseded by a later one.
        /// </summary>
        public IEnumerable<TransactionPubInfo> transactions { get; set; }
        /// <summary>
        /// Counts the rows that match the current combined filter, as returned by the QueryCount
        /// call. The pager uses it and the timestamp column footer shows it.
        /// </summary>
        private int transCount;
        /// <summary>
        /// Holds the totals and dropdown filter choices fetched by InitGrid. While this is null the
        /// authorized content renders nothing, so the grid only appears once a fetch has succeeded.
        /// </summary>
        private TransactionGridInitData InitData { get; set; }

        /// <summary>
        /// The parent supplies this filter expression. It is placed in front of every query filter
        /// and the init filter, so it limits all data this component asks the server for.
        /// </summary>
        [Parameter]
        public string PermFilterString { get; set; }
        private string localFilterString { get; set; }
        /// <summary>
        /// Holds the arguments of the latest LoadData call, after the extra clauses were folded
        /// into their filter. LoadData compares against it to drop stale answers, and ExportCSV
        /// reads its filter.
        /// </summary>
        private LoadDataArgs currentArgs { get; set; } = null;

        /// <summary>
        /// Captured during render and null until the grid first renders. Every reload, page change
        /// and row expansion goes through this reference.
        /// </summary>
        private RadzenDataGrid<TransactionPubInfo> grid0;
        /// <summary>
        /// Holds one filter clause per column, keyed by the PropName that the column's filter
        /// component reports. It is created at the end of OnInitializedAsync.
        /// </summary>
        private Dictionary<string, string> PropFilterStrings = null;

        /// <summary>
        /// The render tree is built by hand. Every sequence number is a fixed literal that appears
        /// once in this method. Blazor matches frames between renders by these numbers, so when
        /// editing, keep them constant and never compute or reuse them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Roles", "Merchant, Admin");
            // This is the content for authorized users. The toolbar, options panel and grid all
            // sit inside the InitData check, so if init fails the authorized area stays empty.
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(authState => content =>
            {
                if (InitData != null)
                {
                    // toolbar:
                    content.OpenElement(3, "div");
                    content.AddAttribute(4, "class", "row");
                    content.AddAttribute(5, "style", "padding-bottom:5px;");

                    content.OpenElement(6, "div");
                    content.AddAttribute(7, "class", "col-md-6");
                    content.OpenComponent<RadzenButton>(8);
                    content.AddAttribute(9, "ButtonStyle", ButtonStyle.Light);
                    content.AddAttribute(10, "Icon", "file_download");
                    content.AddAttribute(11, "Text", "Export");
                    content.AddAttribute(12, "Style", "");
                    // Export leaves the client router and navigates to an export address, passing
                    // the filter of the last query; see ExportCSV.
                    content.AddAttribute(13, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCSV));
                    content.CloseComponent();
                    content.CloseElement();

                    content.OpenElement(14, "div");
                    content.AddAttribute(15, "class", "col-md-6");
                    content.AddAttribute(16, "style", "text-align:end;");
                    content.AddMarkupContent(17, "<span style=\"padding-right:5px;\">Per Page:</span>");
                    content.OpenComponent<RadzenDropDown<int>>(18);
                    content.AddAttribute(19, "Data", pageSizes);
                    content.AddAttribute(20, "Style", "width: 75px; vertical-align: middle;padding-right:10px;");
                    // OnPageSizeChange takes no argument. The selected size is read from
                    // options.pageSize, which the ValueChanged callback below keeps current.
                    content.AddAttribute(21, "Change", EventCallback.Factory.Create<object>(this, OnPageSizeChange));
                    // The page size is bound two ways to options.pageSize, and the Change handler
                    // reloads the grid from its first page.
                    content.AddAttribute(22, "Value", options.pageSize);
                    content.AddAttribute(23, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { options.pageSize = value; }));
                    content.AddAttribute(24, "ValueExpression", (Expression<Func<int>>)(() => options.pageSize));
                    content.CloseComponent();
                    content.OpenComponent<RadzenButton>(25);
                    content.AddAttribute(26, "ButtonStyle", ButtonStyle.Light);
                    content.AddAttribute(27, "Icon", "settings");
                    content.AddAttribute(28, "Text", "Settings");
                    content.AddAttribute(29, "Style", "");
                    // This uses the same handler as the panel's X button. Each click flips
                    // showOptions, and the next render adds or removes the panel.
                    content.AddAttribute(30, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOptionsDialog));
                    content.CloseComponent();
                    content.CloseElement();

                    content.CloseElement();

                    // options panel:
                    if (showOptions)
                    {
                        // The panel sits in an absolutely positioned, raised block inside the
                        // right-hand column. It therefore overlays the grid instead of pushing it
                        // down.
                        content.OpenElement(31, "div");
                        content.AddAttribute(32, "class", "row");
                        content.AddMarkupContent(33, "<div class=\"col-md-9\"></div>");
                        content.OpenElement(34, "div");
                        content.AddAttribute(35, "class", "col-md-3");
                        content.OpenElement(36, "div");
                        content.AddAttribute(37, "style", "position:absolute; z-index:3;width:100%;padding-right:20px;");
                        content.OpenComponent<RadzenCard>(38);
                        content.AddAttribute(39, "ChildContent", (RenderFragment)(panel =>
                        {
                            panel.OpenElement(40, "div");
                            panel.AddAttribute(41, "class", "row");
                            panel.AddAttribute(42, "style", "justify-content: end;");
                            panel.OpenComponent<RadzenButton>(43);
                            panel.AddAttribute(44, "ButtonStyle", ButtonStyle.Danger);
                            panel.AddAttribute(45, "Text", "X");
                            panel.AddAttribute(46, "Style", "padding-left:6px;padding-right:6px;");
                            // Closing goes through the same toggle, so the X button and the
                            // Settings button stay in step.
                            panel.AddAttribute(47, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOptionsDialog));
                            panel.CloseComponent();
                            panel.CloseElement();

                            panel.OpenElement(48, "div");
                            panel.AddAttribute(49, "class", "row");
                            panel.AddAttribute(50, "style", "padding-bottom:5px;");
                            panel.AddMarkupContent(51, "<div class=\"col-sm-9\"><span style=\"padding-right:5px;\">Group Related Transactions:</span></div>");
                            panel.OpenElement(52, "div");
                            panel.AddAttribute(53, "class", "col-sm-3");
                            panel.OpenComponent<RadzenSwitch>(54);
                            // Grouping changes what the server returns and counts. This switch
                            // therefore passes reInit true, so init data is refetched before the
                            // grid reloads.
                            panel.AddAttribute(55, "Change", EventCallback.Factory.Create<bool>(this, args => OnSettingsChange(true)));
                            panel.AddAttribute(56, "style", "vertical-align: middle;");
                            panel.AddAttribute(57, "Value", options.groupTransactions);
                            panel.AddAttribute(58, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { options.groupTransactions = value; }));
                            panel.AddAttribute(59, "ValueExpression", (Expression<Func<bool>>)(() => options.groupTransactions));
                            panel.CloseComponent();
                            panel.CloseElement();
                            panel.CloseElement();

                            // The merchant-column switch is offered only when OnInitializedAsync
                            // set allowMerchantInfo. That happens when there is more than one
                            // merchant filter choice or the user is an admin.
                            if (options.allowMerchantInfo)
                            {
                                panel.OpenElement(60, "div");
                                panel.AddAttribute(61, "class", "row");
                                panel.AddAttribute(62, "style", "padding-bottom:5px;");
                                panel.AddMarkupContent(63, "<div class=\"col-sm-9\"><span style=\"padding-right:5px;\">Show Merchant Column:</span></div>");
                                panel.OpenElement(64, "div");
                                panel.AddAttribute(65, "class", "col-sm-3");
                                panel.OpenComponent<RadzenSwitch>(66);
                                // This switch only changes column visibility, so reInit is false
                                // and the grid just reloads.
                                panel.AddAttribute(67, "Change", EventCallback.Factory.Create<bool>(this, args => OnSettingsChange(false)));
                                panel.AddAttribute(68, "style", "vertical-align: middle;");
                                panel.AddAttribute(69, "Value", options.showMerchantInfo);
                                panel.AddAttribute(70, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { options.showMerchantInfo = value; }));
                                panel.AddAttribute(71, "ValueExpression", (Expression<Func<bool>>)(() => options.showMerchantInfo));
                                panel.CloseComponent();
                                panel.CloseElement();
                                panel.CloseElement();
                            }

                            panel.OpenElement(72, "div");
                            panel.AddAttribute(73, "class", "row");
                            panel.AddAttribute(74, "style", "padding-bottom:5px;");
                            panel.AddMarkupContent(75, "<div class=\"col-sm-9\"><span style=\"padding-right:5px;\">Show Customer Column:</span></div>");
                            panel.OpenElement(76, "div");
                            panel.AddAttribute(77, "class", "col-sm-3");
                            panel.OpenComponent<RadzenSwitch>(78);
                            panel.AddAttribute(79, "Change", EventCallback.Factory.Create<bool>(this, args => OnSettingsChange(false)));
                            panel.AddAttribute(80, "style", "vertical-align: middle;");
                            panel.AddAttribute(81, "Value", options.showCustomerNameCol);
                            panel.AddAttribute(82, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { options.showCustomerNameCol = value; }));
                            panel.AddAttribute(83, "ValueExpression", (Expression<Func<bool>>)(() => options.showCustomerNameCol));
                            panel.CloseComponent();
                            panel.CloseElement();
                            panel.CloseElement();

                            panel.OpenElement(84, "div");
                            panel.AddAttribute(85, "class", "row");
                            panel.AddAttribute(86, "style", "padding-bottom:5px;");
                            panel.AddMarkupContent(87, "<div class=\"col-sm-9\"><span style=\"padding-right:5px;\">Include ERROR:</span></div>");
                            panel.OpenElement(88, "div");
                            panel.AddAttribute(89, "class", "col-sm-3");
                            panel.OpenComponent<RadzenSwitch>(90);
                            // Including or excluding ERROR rows also changes the filter InitGrid
                            // sends, so init data is refetched to keep the footer total in step.
                            panel.AddAttribute(91, "Change", EventCallback.Factory.Create<bool>(this, args => OnSettingsChange(true)));
                            panel.AddAttribute(92, "style", "vertical-align: middle;");
                            panel.AddAttribute(93, "Value", options.showErrorTrans);
                            panel.AddAttribute(94, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { options.showErrorTrans = value; }));
                            panel.AddAttribute(95, "ValueExpression", (Expression<Func<bool>>)(() => options.showErrorTrans));
                            panel.CloseComponent();
                            panel.CloseElement();
                            panel.CloseElement();

                            // Only admins get this switch. For everyone else includeInactiveMerch
                            // keeps its default of false, so LoadData and InitGrid always add the
                            // active-merchant clause.
                            if (isAdmin)
                            {
                                panel.OpenElement(96, "div");
                                panel.AddAttribute(97, "class", "row");
                                panel.AddAttribute(98, "style", "padding-bottom:5px;");
                                panel.AddMarkupContent(99, "<div class=\"col-sm-9\"><span style=\"padding-right:5px;\">Include Inactive Merchants:</span></div>");
                                panel.OpenElement(100, "div");
                                panel.AddAttribute(101, "class", "col-sm-3");
                                panel.OpenComponent<RadzenSwitch>(102);
                                panel.AddAttribute(103, "Change", EventCallback.Factory.Create<bool>(this, args => OnSettingsChange(true)));
                                panel.AddAttribute(104, "style", "vertical-align: middle;");
                                panel.AddAttribute(105, "Value", options.includeInactiveMerch);
                                panel.AddAttribute(106, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { options.includeInactiveMerch = value; }));
                                panel.AddAttribute(107, "ValueExpression", (Expression<Func<bool>>)(() => options.includeInactiveMerch));
                                panel.CloseComponent();
                                panel.CloseElement();
                                panel.CloseElement();
                            }
                        }));
                        content.CloseComponent();
                        content.CloseElement();
                        content.CloseElement();
                        content.CloseElement();
                    }

                    // transactions grid:
                    content.OpenComponent<RadzenDataGrid<TransactionPubInfo>>(108);
                    content.AddAttribute(109, "AllowFiltering", true);
                    content.AddAttribute(110, "AllowPaging", true);
                    content.AddAttribute(111, "AllowSorting", true);
                    // Data, Count and LoadData make the grid server-driven. LoadData fetches each
                    // page, and Count tells the pager how many rows exist in total. PageSize is
                    // re-read from options.pageSize on every render.
                    content.AddAttribute(112, "Data", transactions);
                    content.AddAttribute(113, "FilterMode", FilterMode.Simple);
                    content.AddAttribute(114, "PageSize", options.pageSize);
                    // CellRender colours three columns by transaction outcome. RowRender turns off
                    // the grid's built-in row expander.
                    content.AddAttribute(115, "CellRender", new Action<DataGridCellRenderEventArgs<TransactionPubInfo>>(CellRender));
                    content.AddAttribute(116, "Count", transCount);
                    content.AddAttribute(117, "LoadData", EventCallback.Factory.Create<LoadDataArgs>(this, LoadData));
                    // Single mode allows at most one expanded row at a time.
                    content.AddAttribute(118, "ExpandMode", DataGridExpandMode.Single);
                    content.AddAttribute(119, "RowRender", new Action<RowRenderEventArgs<TransactionPubInfo>>(RowRender));
                    content.AddAttribute(120, "RowDoubleClick", EventCallback.Factory.Create<DataGridRowMouseEventArgs<TransactionPubInfo>>(this, OnRowClick));
                    content.AddAttribute(121, "AllowColumnResize", true);

                    // related transactions:
                    content.AddAttribute(122, "Template", (RenderFragment<TransactionPubInfo>)(parentTrans => related =>
                    {
                        // This row template shows a nested, plain grid of the parent row's related
                        // transactions, with the same action menu as the main rows. It opens only
                        // through ExpandRow.
                        related.OpenComponent<RadzenDataGrid<TransactionPubInfo>>(123);
                        related.AddAttribute(124, "AllowFiltering", false);
                        related.AddAttribute(125, "AllowPaging", false);
                        related.AddAttribute(126, "AllowSorting", false);
                        related.AddAttribute(127, "Data", parentTrans.relatedTransactions);
                        related.AddAttribute(128, "Columns", (RenderFragment)(subColumns =>
                        {
                            subColumns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(129);
                            subColumns.AddAttribute(130, "Property", "dtTransactionTimeStamp");
                            subColumns.AddAttribute(131, "Title", "Timestamp");
                            // Related rows are ordered by timestamp, newest first. Sorting, paging
                            // and filtering are switched off for this inner grid.
                            subColumns.AddAttribute(132, "SortOrder", (SortOrder?)SortOrder.Descending);
                            subColumns.AddAttribute(133, "Template", (RenderFragment<TransactionPubInfo>)(subtrans => cell =>
                            {
                                // "G" is the current culture's general date and time pattern, the
                                // same format the main grid uses.
                                cell.AddContent(134, subtrans.dtTransactionTimeStamp.ToString("G"));
                            }));
                            subColumns.CloseComponent();

                            subColumns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(135);
                            subColumns.AddAttribute(136, "Property", "OrderID");
                            subColumns.AddAttribute(137, "Title", "Order ID");
                            subColumns.AddAttribute(138, "Width", "120px");
                            subColumns.CloseComponent();

                            subColumns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(139);
                            subColumns.AddAttribute(140, "Property", "PaymentMethod");
                            subColumns.AddAttribute(141, "Title", "Payment Method");
                            subColumns.AddAttribute(142, "Width", "175px");
                            subColumns.CloseComponent();

                            subColumns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(143);
                            subColumns.AddAttribute(144, "Property", "TransactionType");
                            subColumns.AddAttribute(145, "Title", "Type");
                            subColumns.AddAttribute(146, "Width", "100px");
                            subColumns.CloseComponent();

                            subColumns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(147);
                            subColumns.AddAttribute(148, "Property", "TransactionStatus");
                            subColumns.AddAttribute(149, "Title", "Status");
                            subColumns.AddAttribute(150, "Width", "100px");
                            subColumns.CloseComponent();

                            subColumns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(151);
                            subColumns.AddAttribute(152, "Property", "TotalAmount");
                            subColumns.AddAttribute(153, "Title", "Total");
                            subColumns.AddAttribute(154, "Width", "125px");
                            subColumns.AddAttribute(155, "Template", (RenderFragment<TransactionPubInfo>)(subtrans => cell =>
                            {
                                // An inner row shows only its own amount. The main grid's Total
                                // column is the one that adds up a group.
                                cell.AddContent(156, subtrans.TotalAmount.ToString("C"));
                            }));
                            subColumns.CloseComponent();

                            subColumns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(157);
                            subColumns.AddAttribute(158, "Filterable", false);
                            subColumns.AddAttribute(159, "Sortable", false);
                            subColumns.AddAttribute(160, "TextAlign", TextAlign.Center);
                            subColumns.AddAttribute(161, "Width", "125px");
                            subColumns.AddAttribute(162, "Template", (RenderFragment<TransactionPubInfo>)(subtrans => cell =>
                            {
                                cell.OpenComponent<RadzenSplitButton>(163);
                                // An action on a related row acts on that related transaction, not
                                // on its parent.
                                cell.AddAttribute(164, "Click", EventCallback.Factory.Create<RadzenSplitButtonItem>(this, args => ActionClick(args, subtrans)));
                                cell.AddAttribute(165, "Icon", "visibility");
                                cell.AddAttribute(166, "ChildContent", (RenderFragment)(items =>
                                {
                                    items.OpenComponent<RadzenSplitButtonItem>(167);
                                    items.AddAttribute(168, "Text", "View Details");
                                    // Each item's Value must match a case label in ActionClick
                                    // exactly. A value that matches no label makes the click do
                                    // nothing.
                                    items.AddAttribute(169, "Value", "OpenDetails");
                                    items.AddAttribute(170, "Icon", "visibility");
                                    items.CloseComponent();
                                    items.OpenComponent<RadzenSplitButtonItem>(171);
                                    items.AddAttribute(172, "Text", "View Receipt");
                                    items.AddAttribute(173, "Value", "ViewReceipt");
                                    items.AddAttribute(174, "Icon", "receipt_long");
                                    items.CloseComponent();
                                    items.OpenComponent<RadzenSplitButtonItem>(175);
                                    items.AddAttribute(176, "Text", "Print Receipt");
                                    items.AddAttribute(177, "Value", "PrintReceipt");
                                    items.AddAttribute(178, "Icon", "visibility");
                                    items.CloseComponent();
                                    items.OpenComponent<RadzenSplitButtonItem>(179);
                                    items.AddAttribute(180, "Text", "Send Customer Receipt");
                                    items.AddAttribute(181, "Value", "CustomerEmail");
                                    items.AddAttribute(182, "Icon", "contact_mail");
                                    items.CloseComponent();
                                    items.OpenComponent<RadzenSplitButtonItem>(183);
                                    items.AddAttribute(184, "Text", "Send Merchant Receipt");
                                    items.AddAttribute(185, "Value", "MerchantEmail");
                                    items.AddAttribute(186, "Icon", "email");
                                    items.CloseComponent();
                                    items.OpenComponent<RadzenSplitButtonItem>(187);
                                    items.AddAttribute(188, "Text", "Issue Refund");
                                    items.AddAttribute(189, "Value", "IssueRefund");
                                    items.AddAttribute(190, "Icon", "money_off");
                                    // The item is hidden when SharedFunctions.refundPossible
                                    // returns false. OpenRefundDialog checks again, through
                                    // RefundInfo, before it opens the form.
                                    items.AddAttribute(191, "Visible", SharedFunctions.refundPossible(subtrans));
                                    items.CloseComponent();
                                    items.OpenComponent<RadzenSplitButtonItem>(192);
                                    items.AddAttribute(193, "Text", "Refresh From Terminal");
                                    items.AddAttribute(194, "Value", "RefreshFromTerminal");
                                    items.AddAttribute(195, "Icon", "email");
                                    items.CloseComponent();
                                }));
                                cell.CloseComponent();
                            }));
                            subColumns.CloseComponent();
                        }));
                        related.CloseComponent();
                    }));

                    content.AddAttribute(196, "Columns", (RenderFragment)(columns =>
                    {
                        // expand button:
                        columns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(197);
                        columns.AddAttribute(198, "Filterable", false);
                        columns.AddAttribute(199, "Sortable", false);
                        columns.AddAttribute(200, "TextAlign", TextAlign.Center);
                        columns.AddAttribute(201, "Width", "75px");
                        // The expand column is shown only while grouping is on. Its button is
                        // further limited per row, as set below.
                        columns.AddAttribute(202, "Visible", options.groupTransactions);
                        columns.AddAttribute(203, "Template", (RenderFragment<TransactionPubInfo>)(trans => cell =>
                        {
                            cell.OpenComponent<RadzenButton>(204);
                            cell.AddAttribute(205, "Icon", "expand_more");
                            cell.AddAttribute(206, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => ExpandRow(trans)));
                            // The button appears only for rows with at least one related
                            // transaction. For any other row the cell stays empty.
                            cell.AddAttribute(207, "Visible", trans.relatedTransactions != null && trans.relatedTransactions.Count() > 0);
                            cell.AddAttribute(208, "ButtonStyle", ButtonStyle.Light);
                            cell.CloseComponent();
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(209);
                        columns.AddAttribute(210, "Property", "dtTransactionTimeStamp");
                        columns.AddAttribute(211, "Title", "Timestamp");
                        // The initial sort is by timestamp, newest first.
                        columns.AddAttribute(212, "SortOrder", (SortOrder?)SortOrder.Descending);
                        columns.AddAttribute(213, "Width", "175px");
                        columns.AddAttribute(214, "Template", (RenderFragment<TransactionPubInfo>)(data => cell =>
                        {
                            cell.AddContent(215, data.dtTransactionTimeStamp.ToString("G"));
                        }));
                        // The footer reads "Displayed: X of Y". X is the filtered count from
                        // LoadData. Y is the total from init data, which InitGrid computes with
                        // the option and permission filters but without any column filters.
                        columns.AddAttribute(216, "FooterTemplate", (RenderFragment)(footer =>
                        {
                            footer.AddMarkupContent(217, "Displayed: ");
                            footer.OpenElement(218, "b");
                            footer.AddContent(219, transCount);
                            footer.CloseElement();
                            footer.AddContent(220, " of ");
                            footer.OpenElement(221, "b");
                            footer.AddContent(222, InitData.totTransCount);
                            footer.CloseElement();
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(223);
                        // Filtering, sorting and display all use the merchant's company name. The
                        // dropdown filter reports its changes under this same name as its PropName
                        // key.
                        columns.AddAttribute(224, "FilterProperty", "Merchant.CompanyName");
                        columns.AddAttribute(225, "Property", "Merchant.CompanyName");
                        columns.AddAttribute(226, "SortProperty", "Merchant.CompanyName");
                        columns.AddAttribute(227, "Title", "Merchant");
                        columns.AddAttribute(228, "Visible", options.showMerchantInfo);
                        columns.AddAttribute(229, "Width", "200px");
                        columns.AddAttribute(230, "Template", (RenderFragment<TransactionPubInfo>)(data => cell =>
                        {
                            // This reads the company name straight off each row's Merchant object.
                            cell.AddContent(231, data.Merchant.CompanyName);
                        }));
                        columns.AddAttribute(232, "FilterTemplate", (RenderFragment<RadzenDataGridColumn<TransactionPubInfo>>)(column => filter =>
                        {
                            filter.OpenComponent<GridDropDownFilter>(233);
                            // The choices come from init data, so they change only when InitGrid
                            // runs again.
                            filter.AddAttribute(234, "FilterOptions", InitData.MerchantsFilterOptions);
                            filter.AddAttribute(235, "PropName", "Merchant.CompanyName");
                            // The custom filter components bypass the grid's own filter handling.
                            // They report a ready-made clause, FilterChanged stores it, and
                            // LoadData puts it in front of the query filter.
                            filter.AddAttribute(236, "OnFilterChange", EventCallback.Factory.Create<GridFilterChangeArgs>(this, args => FilterChanged(args)));
                            filter.CloseComponent();
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(237);
                        columns.AddAttribute(238, "FilterProperty", "Customer.LastName");
                        columns.AddAttribute(239, "Property", "Customer.LastName");
                        columns.AddAttribute(240, "SortProperty", "Customer.LastName");
                        columns.AddAttribute(241, "Title", "Customer");
                        columns.AddAttribute(242, "Visible", options.showCustomerNameCol);
                        columns.AddAttribute(243, "Width", "200px");
                        columns.AddAttribute(244, "Template", (RenderFragment<TransactionPubInfo>)(data => cell =>
                        {
                            // The cell shows the full name, but sorting and filtering act on the
                            // last name only.
                            cell.AddContent(245, data.Customer.FirstName + " " + data.Customer.LastName);
                        }));
                        columns.AddAttribute(246, "FilterTemplate", (RenderFragment<RadzenDataGridColumn<TransactionPubInfo>>)(column => filter =>
                        {
                            filter.OpenComponent<GridCustomerFilter>(247);
                            // Unlike the dropdown filters, this one is given no PropName. The key
                            // FilterChanged stores under comes from the change arguments the
                            // component reports.
                            filter.AddAttribute(248, "OnFilterChange", EventCallback.Factory.Create<GridFilterChangeArgs>(this, args => FilterChanged(args)));
                            filter.CloseComponent();
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(249);
                        columns.AddAttribute(250, "Property", "OrderID");
                        columns.AddAttribute(251, "Title", "Order ID");
                        columns.AddAttribute(252, "Width", "120px");
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(253);
                        columns.AddAttribute(254, "Property", "PaymentMethod");
                        columns.AddAttribute(255, "Title", "Payment Method");
                        columns.AddAttribute(256, "Width", "150px");
                        columns.AddAttribute(257, "TextAlign", TextAlign.Center);
                        columns.AddAttribute(258, "FilterTemplate", (RenderFragment<RadzenDataGridColumn<TransactionPubInfo>>)(column => filter =>
                        {
                            filter.OpenComponent<GridDropDownFilter>(259);
                            // The payment-method choices also come from init data and are keyed
                            // under PaymentMethod.
                            filter.AddAttribute(260, "FilterOptions", InitData.PaymentMethodFilterOptions);
                            filter.AddAttribute(261, "PropName", "PaymentMethod");
                            filter.AddAttribute(262, "OnFilterChange", EventCallback.Factory.Create<GridFilterChangeArgs>(this, args => FilterChanged(args)));
                            filter.CloseComponent();
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(263);
                        columns.AddAttribute(264, "Property", "TransactionType");
                        columns.AddAttribute(265, "Title", "Type");
                        columns.AddAttribute(266, "Width", "135px");
                        columns.AddAttribute(267, "TextAlign", TextAlign.Center);
                        columns.AddAttribute(268, "FilterTemplate", (RenderFragment<RadzenDataGridColumn<TransactionPubInfo>>)(column => filter =>
                        {
                            filter.OpenComponent<GridDropDownFilter>(269);
                            filter.AddAttribute(270, "FilterOptions", InitData.TransTypeFilterOptions);
                            filter.AddAttribute(271, "PropName", "TransactionType");
                            filter.AddAttribute(272, "OnFilterChange", EventCallback.Factory.Create<GridFilterChangeArgs>(this, args => FilterChanged(args)));
                            filter.CloseComponent();
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(273);
                        columns.AddAttribute(274, "Property", "TransactionStatus");
                        columns.AddAttribute(275, "Title", "Status");
                        columns.AddAttribute(276, "Width", "175px");
                        columns.AddAttribute(277, "TextAlign", TextAlign.Center);
                        columns.AddAttribute(278, "FilterTemplate", (RenderFragment<RadzenDataGridColumn<TransactionPubInfo>>)(column => filter =>
                        {
                            filter.OpenComponent<GridDropDownFilter>(279);
                            filter.AddAttribute(280, "FilterOptions", InitData.TransStatusFilterOptions);
                            filter.AddAttribute(281, "PropName", "TransactionStatus");
                            filter.AddAttribute(282, "OnFilterChange", EventCallback.Factory.Create<GridFilterChangeArgs>(this, args => FilterChanged(args)));
                            filter.CloseComponent();
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(283);
                        columns.AddAttribute(284, "Property", "TotalAmount");
                        columns.AddAttribute(285, "Title", "Total");
                        columns.AddAttribute(286, "Width", "125px");
                        columns.AddAttribute(287, "Template", (RenderFragment<TransactionPubInfo>)(data => cell =>
                        {
                            // When a row has related transactions, the cell shows two amounts: the
                            // row's own total, then that total plus the sum of the related totals.
                            // For example, 50 with related amounts of -20 and 5 shows 50 | 35,
                            // each in the current culture's currency format.
                            if (data.relatedTransactions != null && data.relatedTransactions.Count() > 0)
                            {
                                cell.AddContent(288, data.TotalAmount.ToString("C") + " | " + (data.TotalAmount + data.relatedTransactions.Sum(y => y.TotalAmount)).ToString("C"));
                            }
                            else
                            {
                                cell.AddContent(289, data.TotalAmount.ToString("C"));
                            }
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<TransactionPubInfo>>(290);
                        columns.AddAttribute(291, "Filterable", false);
                        columns.AddAttribute(292, "Sortable", false);
                        columns.AddAttribute(293, "TextAlign", TextAlign.Center);
                        columns.AddAttribute(294, "Width", "125px");
                        columns.AddAttribute(295, "Template", (RenderFragment<TransactionPubInfo>)(trans => cell =>
                        {
                            cell.OpenComponent<RadzenSplitButton>(296);
                            // This is the main-row action menu. Its Value strings are the same as
                            // in the related grid; only the refund item's label differs.
                            cell.AddAttribute(297, "Click", EventCallback.Factory.Create<RadzenSplitButtonItem>(this, args => ActionClick(args, trans)));
                            cell.AddAttribute(298, "Icon", "visibility");
                            cell.AddAttribute(299, "ChildContent", (RenderFragment)(items =>
                            {
                                items.OpenComponent<RadzenSplitButtonItem>(300);
                                items.AddAttribute(301, "Text", "View Details");
                                items.AddAttribute(302, "Value", "OpenDetails");
                                items.AddAttribute(303, "Icon", "visibility");
                                items.CloseComponent();
                                items.OpenComponent<RadzenSplitButtonItem>(304);
                                items.AddAttribute(305, "Text", "View Receipt");
                                items.AddAttribute(306, "Value", "ViewReceipt");
                                items.AddAttribute(307, "Icon", "receipt_long");
                                items.CloseComponent();
                                items.OpenComponent<RadzenSplitButtonItem>(308);
                                items.AddAttribute(309, "Text", "Print Receipt");
                                items.AddAttribute(310, "Value", "PrintReceipt");
                                items.AddAttribute(311, "Icon", "visibility");
                                items.CloseComponent();
                                items.OpenComponent<RadzenSplitButtonItem>(312);
                                items.AddAttribute(313, "Text", "Send Customer Receipt");
                                items.AddAttribute(314, "Value", "CustomerEmail");
                                items.AddAttribute(315, "Icon", "contact_mail");
                                items.CloseComponent();
                                items.OpenComponent<RadzenSplitButtonItem>(316);
                                items.AddAttribute(317, "Text", "Send Merchant Receipt");
                                items.AddAttribute(318, "Value", "MerchantEmail");
                                items.AddAttribute(319, "Icon", "email");
                                items.CloseComponent();
                                items.OpenComponent<RadzenSplitButtonItem>(320);
                                items.AddAttribute(321, "Text", "Refund/Void");
                                items.AddAttribute(322, "Value", "IssueRefund");
                                items.AddAttribute(323, "Icon", "money_off");
                                items.AddAttribute(324, "Visible", SharedFunctions.refundPossible(trans));
                                items.CloseComponent();
                                items.OpenComponent<RadzenSplitButtonItem>(325);
                                items.AddAttribute(326, "Text", "Refresh From Terminal");
                                items.AddAttribute(327, "Value", "RefreshFromTerminal");
                                items.AddAttribute(328, "Icon", "email");
                                items.CloseComponent();
                            }));
                            cell.CloseComponent();
                        }));
                        columns.CloseComponent();
                    }));
                    // Stores the grid instance for the methods below. The capture runs again on
                    // each render of this subtree.
                    content.AddComponentReferenceCapture(329, value => grid0 = (RadzenDataGrid<TransactionPubInfo>)value);
                    content.CloseComponent();
                }
            }));
            // Users in neither role see only a short text.
            builder.AddAttribute(330, "NotAuthorized", (RenderFragment<AuthenticationState>)(authState => content =>
            {
                content.AddMarkupContent(331, "Unauthorized");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The grid calls this for every page, sort and filter change and on each Reload. Each
        /// extra clause is put in front of the current filter, joined with " and ". Example: grid
        /// filter F, permission P, one column clause M, with errors hidden and inactive merchants
        /// excluded, gives (active clause) and (not-ERROR clause) and M and P and F.
        /// </summary>
        async Task LoadData(Radzen.LoadDataArgs args)
        {
            try
            {
                // The loading indicator stays on until fresh rows have been stored.
                grid0.IsLoading = true;
                // apply permission filters:
                if (!string.IsNullOrEmpty(PermFilterString))
                {
                    // When the grid sends no filter of its own, the permission filter becomes the
                    // whole filter and no trailing "and" is added.
                    args.Filter = PermFilterString + (!string.IsNullOrEmpty(args.Filter) ? " and " + args.Filter : "");
                }
                // apply column grid filters:
                if (PropFilterStrings != null && PropFilterStrings.Count() > 0)
                {
                    foreach (string filterString in PropFilterStrings.Values)
                    {
                        // Clauses from different columns are all joined with "and", so the order
                        // in which the dictionary yields them does not change what is matched.
                        args.Filter = filterString + (!string.IsNullOrEmpty(args.Filter) ? " and " + args.Filter : "");
                    }
                }
                // apply exclude error transactions filter:
                if (!options.showErrorTrans)
                {
                    // The status value is compared as the literal text ERROR, the same clause
                    // InitGrid uses.
                    args.Filter = "(it.TransactionStatus != \"ERROR\")" + (!string.IsNullOrEmpty(args.Filter) ? " and " + args.Filter : "");
                }
                // apply exclude inactive merchants option:
                if (!options.includeInactiveMerch)
                {
                    args.Filter = "(it.Merchant.MerchantStatus == \"Active\")" + (!string.IsNullOrEmpty(args.Filter) ? " and " + args.Filter : "");
                }

                // The arguments are recorded before the awaits, so a later call can replace them
                // while this call is still waiting.
                currentArgs = args;

                // A client is taken by name from the factory. Both posts below put the grouping
                // flag into the path as True or False and send the whole arguments object,
                // including filter, paging and sort, as the JSON body.
                HttpClient sharedHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");

                // load transactions from API:
                var response = await sharedHttp.PostAsJsonAsync("/_api/shared/Transactions/Query/" + options.groupTransactions.ToString(), args);
                var loaded = await response.Content.ReadFromJsonAsync<List<TransactionPubInfo>>();

                // load count from API:
                response = await sharedHttp.PostAsJsonAsync("_api/shared/Transactions/QueryCount/" + options.groupTransactions.ToString(), args);
                // The same arguments are posted again so that the count matches the filter of the
                // page just fetched.
                var count = await response.ReadAsync<int>();

                // A new page size starts a second load while the first may still be under way.
                // Only the load started last shows its rows, whichever answer comes back first.
                if (currentArgs != args) return;
                // Rows and count are stored together so the pager and the footer stay consistent
                // with the visible page.
                transactions = loaded;
                transCount = count;

                grid0.IsLoading = false;

            }
            catch (Exception ex)
            {
                // Any failure, including an unreadable response body, goes to the shared error
                // handler.
                await error.HandleUnknownError(ex, true);
            }
        }

        /// <summary>
        /// The column filter components call this. An empty filter removes that column's clause;
        /// otherwise the clause is added or replaced. Reload then runs LoadData, which folds every
        /// stored clause into the query. Sending the same clause again still triggers a reload.
        /// </summary>
        private async Task FilterChanged(GridFilterChangeArgs args)
        {
            try
            {
                if (string.IsNullOrEmpty(args.Filter))
                {
                    if (PropFilterStrings.ContainsKey(args.PropName))
                    {
                        PropFilterStrings.Remove(args.PropName);
                    }
                }
                else
                {
                    if (PropFilterStrings.ContainsKey(args.PropName))
                    {
                        PropFilterStrings[args.PropName] = args.Filter;
                    }
                    else
                    {
                        PropFilterStrings.Add(args.PropName, args.Filter);
                    }
                }

                await grid0.Reload();
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        // options panel state
        bool showOptions = false;

        /// <summary>
        /// Holds the grid settings shared with the parent. Defaults: ERROR rows hidden, inactive
        /// merchants excluded, customer column shown. OnInitializedAsync sets both merchant flags
        /// whatever the parent passed, and pageSize comes from the parent.
        /// </summary>
        public class TransGridOptions
        {
            public bool allowMerchantInfo { get; set; }
            public bool showMerchantInfo { get; set; }
            public bool showErrorTrans = false;
            public bool groupTransactions { get; set; }
            public bool includeInactiveMerch = false;
            public int pageSize { get; set; }
            public bool showCustomerNameCol = true;
        }

        // Method to toggle the options panel
        private void ToggleOptionsDialog()
        {
            // No StateHasChanged call is needed here, because handlers wired through
            // EventCallback.Factory re-render this component after they return.
            showOptions = !showOptions;
        }

        /// <summary>
        /// The switches call this after their ValueChanged callback has stored the new setting.
        /// With reInit true, init data is refetched first so the footer total and filter choices
        /// match the new options. Reload then runs LoadData with those options.
        /// </summary>
        private async Task OnSettingsChange(bool reInit = false)
        {
            if (reInit)
            {
                await InitGrid();
            }
            await grid0.Reload();
        }

        private async Task ExportCSV()
        {
            // Sends the filter of the last load, URL-escaped as f, with the permission, option and
            // column clauses already folded in. The filter is empty if no load has happened yet.
            // forceLoad makes a full browser navigation, so the server handles the request. Paging
            // and sort are not passed.
            Navigation.NavigateTo("Identity/Account/export?o=transactions&t=csv&f=" + Uri.EscapeDataString(currentArgs?.Filter ?? ""), forceLoad: true);
        }

        /// <summary>
        /// Fetches InitData for the current options. The filter is built in a fixed order: the
        /// not-ERROR clause first, then the active clause in front of it, then the permission
        /// filter in front of both. With both options off and permission P, the result is P and
        /// (active clause) and (not-ERROR clause). Column filters are not included.
        /// </summary>
        private async Task InitGrid()
        {
            try
            {
                HttpClient sharedHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");

                LoadDataArgs args = new LoadDataArgs();
                if (!options.showErrorTrans)
                {
                    args.Filter = "(it.TransactionStatus != \"ERROR\")";
                }
                if (!options.includeInactiveMerch)
                {
                    args.Filter = "(it.Merchant.MerchantStatus == \"Active\")" + (!string.IsNullOrEmpty(args.Filter) ? " and " + args.Filter : "");
                }
                if (!string.IsNullOrEmpty(PermFilterString))
                {
                    args.Filter = PermFilterString + (!string.IsNullOrEmpty(args.Filter) ? " and " + args.Filter : "");
                }

                //request GridInitData from API:
                var response = await sharedHttp.PostAsJsonAsync("_api/shared/Transactions/GridInitData/" + options.groupTransactions.ToString(), args);
                // Replacing InitData changes the footer total and the dropdown choices on the next
                // render.
                InitData = await response.Content.ReadFromJsonAsync<TransactionGridInitData>();
            }
            catch (Exception ex)
            {
                // If the fetch fails, InitData keeps whatever value it had before.
                await error.HandleUnknownError(ex, true);
            }
        }

        /// <summary>
        /// Set from the authentication state. It decides whether the inactive-merchants switch
        /// appears and forces the merchant column on.
        /// </summary>
        bool isAdmin = false;
        /// <summary>
        /// Runs once. The order matters: isAdmin must be known and InitData loaded before the
        /// merchant flags are decided, because that decision reads both.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                var authState = await authenticationStateTask;
                isAdmin = authState.User.IsInRole("Admin");

                await InitGrid();

                // Example: a merchant user with a single merchant choice gets neither the merchant
                // column nor its switch. An admin always gets both.
                if (InitData.MerchantsFilterOptions.Count() > 1 || isAdmin)
                {
                    options.showMerchantInfo = true;
                    options.allowMerchantInfo = true;
                }
                else
                {
                    options.showMerchantInfo = false;
                    options.allowMerchantInfo = false;
                }
                // Initialize the filters:
                PropFilterStrings = new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }


        /// <summary>
        /// The grid calls this through a synchronous Action, which is why the catch blocks on Wait
        /// instead of awaiting.
        /// </summary>
        void CellRender(DataGridCellRenderEventArgs<TransactionPubInfo> args)
        {
            try
            {
                // Only the total, type and status cells are coloured. All other columns keep the
                // default look.
                if (args.Column.Property == "TotalAmount" || args.Column.Property == "TransactionType" || args.Column.Property == "TransactionStatus")
                {
                    // Void or error is checked first and wins, so a void with an approved status
                    // still gets the first background. Approved or complete gets the second
                    // background, and every other combination gets the third.
                    if (args.Data.ZentelixType == ZentelixTransType.Void || args.Data.ZentelixStatus == ZentelixTransStatus.Error)
                    {
                        args.Attributes.Add("style", "background-color: #f7c5c1;");
                    }
                    else if (args.Data.ZentelixStatus == ZentelixTransStatus.Approved || args.Data.ZentelixStatus == ZentelixTransStatus.Complete)
                    {
                        args.Attributes.Add("style", "background-color: #a9fcbf;");
                    }
                    else
                    {
                        args.Attributes.Add("style", "background-color: #fcfca9;");
                    }
                }

            }
            catch (Exception ex)
            {
                error.HandleUnknownError(ex, true).Wait();
            }
        }
        void RowRender(RowRenderEventArgs<TransactionPubInfo> args)
        {
            try
            {
                // Turns off the built-in expander for every row. Rows then expand only through the
                // custom button column or a double-click.
                args.Expandable = false;
            }
            catch (Exception ex)
            {
                error.HandleUnknownError(ex, true).Wait();
            }

        }
        /// <summary>
        /// Double-clicking a main row expands it, using the same check as the expand button.
        /// </summary>
        async Task OnRowClick(DataGridRowMouseEventArgs<TransactionPubInfo> args)
        {
            try
            {
                await ExpandRow(args.Data);
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        /// <summary>
        /// Both the expand button and the double-click go through here, so the related-rows check
        /// lives in one place.
        /// </summary>
        async Task ExpandRow(TransactionPubInfo trans)
        {
            try
            {
                // Rows without related transactions are ignored, so an empty inner grid never
                // opens.
                if (trans.relatedTransactions != null && trans.relatedTransactions.Count() > 0)
                {
                    await grid0.ExpandRow(trans);
                }
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        /// <summary>
        /// Both main and related rows call this. Each known Value maps to one action, an unknown
        /// Value does nothing, and a null item falls back to opening details.
        /// </summary>
        async Task ActionClick(RadzenSplitButtonItem action, TransactionPubInfo trans)
        {
            try
            {
                // Check the 'Value' of the action to determine which action was clicked:
                if (action != null)
                {
                    switch (action.Value)
                    {
                        case "OpenDetails":
                            {
                                await OpenDetails(trans);
                                break;
                            }
                        case "ViewReceipt":
                            {
                                await ViewReceipt(trans);
                                break;
                            }
                        case "PrintReceipt":
                            {
                                await OpenPrintView(trans);
                                break;
                            }
                        case "CustomerEmail":
                            {
                                await SendCustEmail(trans);
                                break;
                            }
                        case "MerchantEmail":
                            {
                                await SendMerchEmail(trans);
                                break;
                            }
                        case "IssueRefund":
                            {
                                await OpenRefundDialog(trans);
                                break;
                            }
                        case "RefreshFromTerminal":
                            {
                                await RefreshFromTerminal(trans);
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
                else
                {
                    await OpenDetails(trans);
                }
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        /// <summary>
        /// An info notice is shown first. The success notice appears only if the request succeeded;
        /// a non-success status throws from EnsureSuccessStatusCode and reaches the error handler
        /// instead.
        /// </summary>
        private async Task SendCustEmail(TransactionPubInfo trans)
        {
            try
            {
                NotificationService.Notify(new NotificationMessage { Severity = NotificationSeverity.Info, Summary = "Sending...", Detail = "Sending Customer Receipt..." });
                HttpClient sharedHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");
                // The transaction UID is URL-escaped as a query value. The success message is
                // shown once the request has succeeded.
                (await sharedHttp.GetAsync("_api/shared/Transactions/SendCustReceiptEmail?TransactionUID=" + Uri.EscapeDataString(trans.TransactionUID.ToString()))).EnsureSuccessStatusCode();
                NotificationService.Notify(new NotificationMessage { Severity = NotificationSeverity.Success, Summary = "Success", Detail = "Customer Receipt Sent!" });
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        private async Task SendMerchEmail(TransactionPubInfo trans)
        {
            try
            {
                NotificationService.Notify(new NotificationMessage { Severity = NotificationSeverity.Info, Summary = "Sending...", Detail = "Sending Merchant Receipt..." });
                // Follows the same flow as the customer email, using the merchant endpoint, with
                // the UID escaped as a query value.
                HttpClient sharedHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");
                (await sharedHttp.GetAsync("_api/shared/Transactions/SendMerchantReceiptEmail?TransactionUID=" + Uri.EscapeDataString(trans.TransactionUID.ToString()))).EnsureSuccessStatusCode();
                NotificationService.Notify(new NotificationMessage { Severity = NotificationSeverity.Success, Summary = "Success", Detail = "Merchant Receipt Sent!" });
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        private async Task OpenPrintView(TransactionPubInfo trans)
        {
            try
            {
                // JS interop resolves "open" on the browser window, so this opens the print page
                // for the transaction's UID in a new tab.
                await JSRuntime.InvokeVoidAsync("open", new object[] { "/printreceipt/" + trans.TransactionUID.ToString(), "_blank" });
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        /// <summary>
        /// The dialog receives the transaction and whether merchant data may be shown. A non-null
        /// result re-renders the component and reloads the grid.
        /// </summary>
        private async Task OpenDetails(TransactionPubInfo args)
        {
            try
            {
                var result = await DialogService.OpenAsync<ViewTransaction>("View Transaction",
                    new Dictionary<string, object> {
                        { "transaction", args },
                        { "showMerchant", options.showMerchantInfo }
                }, null);

                if (result != null)
                {
                    StateHasChanged();
                    await grid0.Reload();
                }
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        private async Task ViewReceipt(TransactionPubInfo trans)
        {
            try
            {
                // Opens a view-only receipt dialog at 75% width with its email and print buttons
                // enabled. The grid is not reloaded afterwards.
                await DialogService.OpenAsync<ReceiptView>("View Receipt", new Dictionary<string, object> { { "trans", trans }, { "showEmailPrintButtons", true } }, new DialogOptions() { Width = "75%" });
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }
        private async Task OpenRefundDialog(TransactionPubInfo trans)
        {
            try
            {
                // RefundInfo decides from the transaction whether a refund is possible. The menu
                // already hides the item in that case; this check also guards the dialog itself.
                RefundInfo rInfo = new RefundInfo(trans);
                if (rInfo.RefundPossible)
                {
                    var result = await DialogService.OpenAsync<RefundForm>("Issue Refund",
                        new Dictionary<string, object> {
                            { "refund", rInfo },
                            { "isDlg", true }
                    }, null);

                    // A non-null result from the form reloads the grid so the rows reflect
                    // whatever the form did.
                    if (result != null)
                    {
                        StateHasChanged();
                        await grid0.Reload();
                    }
                }
                else
                {
                    NotificationService.Notify(new NotificationMessage { Severity = NotificationSeverity.Error, Summary = "Error", Detail = "Refund Not Possible" });
                }
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        /// <summary>
        /// Asks the server to refresh one transaction by its UID, then reloads the grid. The
        /// success notice is shown only after the reload has finished.
        /// </summary>
        private async Task RefreshFromTerminal(TransactionPubInfo trans)
        {
            try
            {
                NotificationService.Notify(new NotificationMessage { Severity = NotificationSeverity.Info, Summary = "Refreshing...", Detail = "Getting Transaction From Terminal" });
                HttpClient sharedHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");
                await sharedHttp.GetAsync("_api/shared/Transactions/RefreshTransaction?TransactionUID=" + Uri.EscapeDataString(trans.TransactionUID.ToString()));
                await grid0.Reload();
                NotificationService.Notify(new NotificationMessage { Severity = NotificationSeverity.Success, Summary = "Success", Detail = "Transaction Details Refreshed!" });
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        /// <summary>
        /// The dropdown has already written the new size into options.pageSize through
        /// ValueChanged. The grid goes back to its first page and fetches a page of that size.
        /// </summary>
        private async Task OnPageSizeChange()
        {
            // Page index 0 is the first page. The true flag forces a load even when the grid is
            // already on that page.
            await grid0.GoToPage(0, true);
        }
    }
}
