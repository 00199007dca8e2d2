/*
 * Shows per-merchant statements. It builds a list of monthly timeframes that covers the user's
 * transactions, plus one custom date range. It then queries the server for transactions in the
 * chosen range and groups them by merchant into summed totals shown in a grid. OnInitializedAsync
 * runs the role check, SetupTimeframes, BasicSetup and LoadData in that order, and LoadData must
 * follow SetupTimeframes because it reads selectedTimeframe. Rendering reads the shared fields
 * loading, statements, selectedTimeframe, customTimeframe and merchCount. Each expanded row hosts
 * a TransactionsGrid limited to that merchant and range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;
using QuadeRio.Shared;


namespace GarlaTix.Client.Pages.SharedAuth.Reporting
{
    [Authorize(Roles = "Merchant, Admin")]
    [Route("/reporting/statements")]
    public class MonthlyStatement : ComponentBase
    {
        /// <summary>
        /// Cascaded error handler; every catch block in this class passes its exception to
        /// HandleUnknownError with true.
        /// </summary>
        [CascadingParameter] public Shared.Error error { get; set; }
        [CascadingParameter] private Task<AuthenticationState> authenticationStateTask { get; set; }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject]
        private NotificationService NotificationService { get; set; }
        [Inject]
        private DialogService DialogService { get; set; }
        [Inject]
        private IHttpClientFactory ClientFactory { get; set; }

        /// <summary>
        /// Starts true so the first render shows the spinner. LoadData sets it true on entry and
        /// false only after statements is built, so a failed load leaves the spinner showing.
        /// </summary>
        private bool loading = true;
        private bool isAdmin;

        /// <summary>
        /// One entry per merchant found in the current timeframe's transactions; each LoadData call
        /// replaces the whole list.
        /// </summary>
        private List<MerchantStatement> statements;

        /// <summary>
        /// A single options object shared by every detail grid. OnInitializedAsync may set
        /// includeInactiveMerch on it for admins before any data loads.
        /// </summary>
        public TransactionsGrid.TransGridOptions gridOptions = new TransactionsGrid.TransGridOptions()
        {
            pageSize = 10,
            groupTransactions = true,
            showMerchantInfo = false
        };

        /// <summary>
        /// Month entries from newest to oldest, followed by customTimeframe as the last entry.
        /// </summary>
        private List<timeframeSelect> timeframes;
        /// <summary>
        /// Once SetupTimeframes succeeds, this refers to an entry of timeframes. LoadData and
        /// DetailFilterString both read its dates.
        /// </summary>
        private timeframeSelect selectedTimeframe;
        /// <summary>
        /// The same object as the Custom Dates entry in timeframes, so while that entry is
        /// selected, editing these dates also changes selectedTimeframe.
        /// </summary>
        private timeframeSelect customTimeframe;

        /// <summary>
        /// Number of merchants the server reports for the user; the Merchant column is shown only
        /// when it is above one.
        /// </summary>
        private int merchCount;

        /// <summary>
        /// Sequence numbers passed to the builder must stay fixed per source position so Blazor's
        /// diffing can match frames between renders. Give new frames unused numbers rather than
        /// renumbering existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Roles", "Merchant, Admin");
            // The authorized content is the card with the timeframe selector, followed by either
            // the statements grid or the loading spinner.
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(main => content =>
            {
                // The card is skipped until SetupTimeframes has set a selection, which also keeps
                // the name check below from reading a null entry.
                if (selectedTimeframe != null)
                {
                    content.OpenComponent<RadzenCard>(3);
                    content.AddAttribute(4, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenElement(5, "div");
                        card.AddAttribute(6, "class", "row");
                        card.OpenElement(7, "div");
                        card.AddAttribute(8, "class", "col-md-12");

                        card.OpenComponent<RadzenLabel>(9);
                        card.AddAttribute(10, "Text", "Statement:");
                        card.AddAttribute(11, "Style", "padding: 0.1875rem 0.625rem;overflow: hidden;");
                        card.CloseComponent();

                        card.OpenComponent<RadzenDropDown<timeframeSelect>>(12);
                        card.AddAttribute(13, "AllowClear", false);
                        card.AddAttribute(14, "Style", "width:300px");
                        card.AddAttribute(15, "Data", (System.Collections.IEnumerable)timeframes);
                        card.AddAttribute(16, "TextProperty", "name");
                        // Change reloads the statements for whatever selectedTimeframe holds;
                        // ValueChanged below only stores the picked entry.
                        card.AddAttribute(17, "Change", EventCallback.Factory.Create<object>(this, LoadData));
                        card.AddAttribute(18, "Value", selectedTimeframe);
                        card.AddAttribute(19, "ValueChanged", EventCallback.Factory.Create<timeframeSelect>(this, value => { selectedTimeframe = value; }));
                        card.AddAttribute(20, "ValueExpression", (Expression<Func<timeframeSelect>>)(() => selectedTimeframe));
                        card.CloseComponent();

                        // The date pickers appear only while the Custom Dates entry is selected,
                        // matched by its name string.
                        if (selectedTimeframe.name == "Custom Dates")
                        {
                            card.OpenComponent<RadzenDatePicker<DateTime>>(21);
                            card.AddAttribute(22, "ShowTime", true);
                            // Each date change reloads data. While Custom Dates is selected,
                            // customTimeframe is the selected object, so LoadData builds its
                            // filter from the edited dates.
                            card.AddAttribute(23, "Change", EventCallback.Factory.Create<DateTime?>(this, LoadData));
                            card.AddAttribute(24, "HourFormat", "12");
                            card.AddAttribute(25, "DateFormat", "MM/dd/yyyy h:mm tt");
                            card.AddAttribute(26, "Style", "overflow:hidden;");
                            card.AddAttribute(27, "Value", customTimeframe.startDate);
                            card.AddAttribute(28, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => { customTimeframe.startDate = value; }));
                            card.AddAttribute(29, "ValueExpression", (Expression<Func<DateTime>>)(() => customTimeframe.startDate));
                            card.CloseComponent();

                            card.OpenComponent<RadzenDatePicker<DateTime>>(30);
                            card.AddAttribute(31, "ShowTime", true);
                            card.AddAttribute(32, "Change", EventCallback.Factory.Create<DateTime?>(this, LoadData));
                            card.AddAttribute(33, "HourFormat", "12");
                            card.AddAttribute(34, "DateFormat", "MM/dd/yyyy h:mm tt");
                            card.AddAttribute(35, "Style", "overflow:hidden;");
                            card.AddAttribute(36, "Value", customTimeframe.endDate);
                            card.AddAttribute(37, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => { customTimeframe.endDate = value; }));
                            card.AddAttribute(38, "ValueExpression", (Expression<Func<DateTime>>)(() => customTimeframe.endDate));
                            card.CloseComponent();
                        }

                        card.CloseElement();
                        card.CloseElement();
                    }));
                    content.CloseComponent();
                }

                // The grid and the spinner are exclusive: the grid appears only after LoadData
                // completes without an exception.
                if (!loading)
                {
                    content.OpenComponent<RadzenDataGrid<MerchantStatement>>(39);
                    content.AddAttribute(40, "Data", statements);
                    content.AddAttribute(41, "AllowSorting", true);
                    content.AddAttribute(42, "AllowFiltering", true);
                    content.AddAttribute(43, "FilterMode", FilterMode.Advanced);
                    content.AddAttribute(44, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
                    content.AddAttribute(45, "ExpandMode", DataGridExpandMode.Multiple);
                    // Expanding a row renders a TransactionsGrid restricted by DetailFilterString
                    // to that row's merchant and the current timeframe.
                    content.AddAttribute(47, "Template", (RenderFragment<MerchantStatement>)(statement => detail =>
                    {
                        detail.OpenComponent<TransactionsGrid>(48);
                        detail.AddAttribute(49, "PermFilterString", DetailFilterString(statement));
                        detail.AddAttribute(50, "options", gridOptions);
                        detail.CloseComponent();
                    }));
                    content.AddAttribute(51, "Columns", (RenderFragment)(columns =>
                    {
                        columns.OpenComponent<RadzenDataGridColumn<MerchantStatement>>(52);
                        columns.AddAttribute(53, "Property", "Merchant.CompanyName");
                        columns.AddAttribute(54, "Title", "Merchant");
                        // With only one merchant every row would show the same name, so this
                        // column is hidden unless merchCount is above one.
                        columns.AddAttribute(55, "Visible", merchCount > 1);
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<MerchantStatement>>(56);
                        columns.AddAttribute(57, "Property", "TotalPaymentAmount");
                        columns.AddAttribute(58, "Title", "Total Payments");
                        columns.AddAttribute(59, "Template", (RenderFragment<MerchantStatement>)(data => cell =>
                        {
                            cell.AddContent(60, SharedFunctions.formatCur(data.TotalPaymentAmount));
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<MerchantStatement>>(61);
                        columns.AddAttribute(62, "Property", "TotalConvFees");
                        columns.AddAttribute(63, "Title", "Total Convienence Fees");
                        columns.AddAttribute(64, "Template", (RenderFragment<MerchantStatement>)(data => cell =>
                        {
                            cell.AddContent(65, SharedFunctions.formatCur(data.TotalConvFees));
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<MerchantStatement>>(66);
                        columns.AddAttribute(67, "Property", "TotalProcessed");
                        columns.AddAttribute(68, "Title", "Total Processed");
                        columns.AddAttribute(69, "Template", (RenderFragment<MerchantStatement>)(data => cell =>
                        {
                            cell.AddContent(70, SharedFunctions.formatCur(data.TotalProcessed));
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<RadzenDataGridColumn<MerchantStatement>>(71);
                        columns.AddAttribute(72, "Property", "TotalRefund");
                        columns.AddAttribute(73, "Title", "Total Refunds");
                        columns.AddAttribute(74, "Template", (RenderFragment<MerchantStatement>)(data => cell =>
                        {
                            // Refunds and voids share one column, but sorting and filtering on it
                            // use TotalRefund alone, since that is its Property.
                            cell.AddContent(75, "Refunded: " + SharedFunctions.formatCur(data.TotalRefund));
                            // The line break separates the refunded and voided figures within one
                            // cell.
                            cell.AddMarkupContent(76, "<br />");
                            cell.AddContent(77, "Voided: " + SharedFunctions.formatCur(data.TotalVoid));
                        }));
                        columns.CloseComponent();
                    }));
                    content.CloseComponent();
                }
                else
                {
                    content.OpenElement(78, "div");
                    content.AddAttribute(79, "style", "text-align:center;");
                    content.OpenComponent<Shared.LoadingSpinnerLarge>(80);
                    content.CloseComponent();
                    content.CloseElement();
                    content.AddMarkupContent(81, "<div style=\"text-align:center;\">\r\n                <p>Loading...</p>\r\n            </div>\r\n");
                }
            }));
            // Shown when the user has neither the Merchant nor the Admin role.
            builder.AddAttribute(82, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => denied =>
            {
                denied.AddMarkupContent(83, "\r\n        Unauthorized\r\n    ");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Each called setup method catches its own exceptions, so this outer handler mainly covers
        /// awaiting the authentication state.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                var state = await authenticationStateTask;
                // For admins, the flag is set on the shared gridOptions before any detail grid is
                // created, so every detail grid includes inactive merchants.
                isAdmin = state.User.IsInRole("Admin");

                if (isAdmin)
                {
                    gridOptions.includeInactiveMerch = true;
                }

                // SetupTimeframes sets selectedTimeframe, which LoadData reads to build its
                // filter, so the two must run in this order.
                await SetupTimeframes();
                await BasicSetup();
                await LoadData();
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }

        private async Task BasicSetup()
        {
            try
            {
                HttpClient sharedHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");
                // The count only controls whether the Merchant column is visible.
                merchCount = await sharedHttp.GetFromJsonAsync<int>("/_api/shared/GetUserMerchantCount");
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }

        private async Task SetupTimeframes()
        {
            try
            {
                HttpClient sharedHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");
                // The earliest and latest transaction timestamps bound the month list.
                DateTime earliestTrans = await sharedHttp.GetFromJsonAsync<DateTime>("/_api/shared/Transactions/GetBounds?bound=Min");
                DateTime latestTrans = await sharedHttp.GetFromJsonAsync<DateTime>("/_api/shared/Transactions/GetBounds?bound=Max");

                timeframes = new List<timeframeSelect>();
                // Truncating to the first of the month makes every entry start at midnight on day
                // one. A transaction late in the latest month still falls inside that month's
                // entry.
                DateTime currDate = new DateTime(latestTrans.Year, latestTrans.Month, 1);

                // The default selection is the latest month. Once the list is built, its own entry
                // for that month is taken, so the dropdown shows it as selected.
                selectedTimeframe = new timeframeSelect()
                {
                    name = currDate.ToString("MMM yyyy"),
                    startDate = currDate,
                    endDate = currDate.AddMonths(1)
                };

                // The custom range starts on the latest month's first day and ends at the midnight
                // after its last day, as the end is exclusive.
                customTimeframe = new timeframeSelect()
                {
                    name = "Custom Dates",
                    startDate = currDate,
                    endDate = currDate.AddMonths(1)
                };


                // Example: with the latest transaction in March and the earliest in December of
                // the year before, the loop adds March, February, January and December, then stops
                // once currDate drops below December's first day. When both bounds fall in one
                // month, only that month is added.
                while (currDate >= new DateTime(earliestTrans.Year, earliestTrans.Month, 1))
                {
                    timeframes.Add(new timeframeSelect()
                    {
                        name = currDate.ToString("MMM yyyy"),
                        startDate = currDate,
                        endDate = currDate.AddMonths(1)
                    });

                    currDate = currDate.AddMonths(-1);
                }
                selectedTimeframe = timeframes.First(x => x.startDate == selectedTimeframe.startDate);

                // Custom Dates is appended after the oldest month, so it is always the last
                // dropdown entry.
                timeframes.Add(customTimeframe);
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }

        private async Task LoadData()
        {
            try
            {
                // Setting loading first makes the next render show the spinner instead of the
                // previous grid.
                loading = true;
                HttpClient sharedHttp = ClientFactory.CreateClient("QuadeRio.ServerAPI");

                LoadDataArgs filterArgs = new LoadDataArgs();
                // The range test includes the start and excludes the end, so a month entry covers
                // its first midnight up to, but not including, the next month's first midnight.
                // Both dates are written with the "u" sortable pattern inside DateTime("...")
                // calls.
                filterArgs.Filter = "(dtTransactionTimeStamp >= DateTime(\"" + selectedTimeframe.startDate.ToString("u") + "\") and dtTransactionTimeStamp < DateTime(\"" + selectedTimeframe.endDate.ToString("u") + "\"))";

                var response = await sharedHttp.PostAsJsonAsync("/_api/shared/Transactions/Query/false", filterArgs);
                var filteredResponse = await response.Content.ReadFromJsonAsync<List<TransactionPubInfo>>();


                // Processed, fee and payment sums count Processed transactions of every type.
                // Refunds count only processed Refund transactions, and voids count every Void
                // whatever its status. For example, a processed sale of 100 and a processed refund
                // of 20 give TotalProcessed 120 and TotalRefund 20. Merchant details are taken
                // from the group's first transaction.
                statements = filteredResponse.GroupBy(x => x.MerchantUID)
                    .Select(group => new MerchantStatement
                    {
                        MerchantUID = group.Key,
                        Merchant = group.First().Merchant,
                        TotalProcessed = group.Where(y => y.ZentelixStatus == ZentelixTransStatus.Processed).Sum(x => x.TotalAmount),
                        TotalConvFees = group.Where(y => y.ZentelixStatus == ZentelixTransStatus.Processed).Sum(x => x.ConvienenceFee),
                        TotalPaymentAmount = group.Where(y => y.ZentelixStatus == ZentelixTransStatus.Processed).Sum(x => x.PaymentAmount),
                        TotalRefund = group.Where(y => y.ZentelixType == ZentelixTransType.Refund && y.ZentelixStatus == ZentelixTransStatus.Processed).Sum(x => x.TotalAmount),
                        TotalVoid = group.Where(y => y.ZentelixType == ZentelixTransType.Void).Sum(x => x.TotalAmount)
                    }).ToList();

                loading = false;
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }

        /// <summary>
        /// Returns LoadData's timeframe filter with an equality test on the row's MerchantUID
        /// appended, in the form and (MerchantUID == Guid("id")) using the row's id. After
        /// reporting an exception it returns null.
        /// </summary>
        private string DetailFilterString(MerchantStatement statement)
        {
            try
            {
                // Each expanded row's detail grid gets its own filter string, built from the current
                // timeframe and that row's merchant, using the same date range as LoadData.
                var detailFilterString = "(dtTransactionTimeStamp >= DateTime(\"" + selectedTimeframe.startDate.ToString("u") + "\") and dtTransactionTimeStamp < DateTime(\"" + selectedTimeframe.endDate.ToString("u") + "\"))";
                detailFilterString += " and (MerchantUID == Guid(\"" + statement.MerchantUID.ToString() + "\"))";
                return detailFilterString;
            }
            catch (Exception e)
            {
                // The template calls this synchronously, so the error handler's task is waited on
                // here instead of awaited.
                error.HandleUnknownError(e, true).Wait();
                return null;
            }
        }


        /// <summary>
        /// Per-merchant totals built by LoadData and bound to the grid. Columns name these
        /// properties by string, so renaming one means updating the matching Property attribute
        /// too.
        /// </summary>
        private class MerchantStatement
        {
            public Guid MerchantUID { get; set; }
            public MerchantPubInfo Merchant { get; set; }


            public double TotalProcessed { get; set; }

            public double TotalPaymentAmount { get; set; }
            public double TotalRefund { get; set; }
            public double TotalVoid { get; set; }
            public double TotalConvFees { get; set; }
        }

        /// <summary>
        /// A dropdown entry whose name is shown as its text and compared with "Custom Dates" during
        /// rendering; startDate is inclusive and endDate exclusive.
        /// </summary>
        private class timeframeSelect
        {
            public string name { get; set; }
            public DateTime startDate { get; set; }
            public DateTime endDate { get; set; }
        }
    }
}
