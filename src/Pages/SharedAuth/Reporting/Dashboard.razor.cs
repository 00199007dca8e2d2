/*
 * Shows a transaction reporting dashboard to Merchant and Admin users. On start it builds the
 * timeframe choices, posts a filter to the server API for matching transactions, and then builds
 * the merchant list from the merchants found in those transactions. The render tree is built by
 * hand: an AuthorizeView wraps RenderAuthorized, which shows a spinner while loading and otherwise
 * shows summary cards, three charts and a grid for the current selection. Changing either dropdown
 * calls LoadData again, which rebuilds the shared filterString that the grid also uses. The order
 * of calls matters: LoadData needs a selected timeframe, and the merchant list only exists after
 * the first load.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen;
using Radzen.Blazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using QuadeRio.Shared;
using GarlaTix.Client.Shared;
using GarlaTix.Client.Pages.SharedAuth.Reporting.Charts;

namespace GarlaTix.Client.Pages.SharedAuth.Reporting
{
    /// <summary>
    /// The same role list is repeated in the AuthorizeView in BuildRenderTree, so a change here
    /// should be made there too.
    /// </summary>
    [Authorize(Roles = "Merchant, Admin")]
    [Route("/reporting/dashboard")]
    public class Dashboard : ComponentBase
    {
        [Inject] NotificationService NotificationService { get; set; }

        [Inject] DialogService DialogService { get; set; }

        [Inject] IHttpClientFactory ClientFactory { get; set; }

        /// <summary>
        /// Every catch block in this class passes its exception to this cascaded handler.
        /// </summary>
        [CascadingParameter] public Error error { get; set; }

        /// <summary>
        /// Starts as true so the first render shows the spinner until LoadData sets it to false.
        /// </summary>
        bool loading = true;

        /// <summary>
        /// Passed as-is to TransactionsGrid: ten rows per page, with transactions grouped.
        /// </summary>
        public TransactionsGrid.TransGridOptions gridOptions = new TransactionsGrid.TransGridOptions
        {
            pageSize = 10,
            groupTransactions = true
        };

        /// <summary>
        /// Shared by both filter labels so they line up the same way.
        /// </summary>
        const string LabelStyle = "padding: 0.1875rem 0.625rem;overflow: hidden;";

        /// <summary>
        /// The Authorized fragment ignores the authentication state and draws RenderAuthorized.
        /// NotAuthorized shows only plain text.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Roles", "Merchant, Admin");
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(state => RenderAuthorized));
            builder.AddAttribute(3, "NotAuthorized", (RenderFragment<AuthenticationState>)(state => content => content.AddContent(0, "Unauthorized")));
            builder.CloseComponent();
        }

        private void RenderAuthorized(RenderTreeBuilder builder)
        {
            // The filter card waits until both lists are ready, which happens only after
            // SetupMerchantSelect runs at the end of OnInitializedAsync.
            if (merchants != null && selectedTimeframe != null)
            {
                builder.OpenComponent<RadzenCard>(0);
                builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderFilters);
                builder.CloseComponent();
            }

            if (!loading)
            {
                // If the merchant dropdown is cleared, nothing is drawn below the filters, because
                // no data is shown for an empty selection.
                if (selectedMerchants != null && selectedMerchants.Count() > 0)
                {
                    builder.OpenElement(10, "div");
                    builder.AddAttribute(11, "class", "row");
                    AddCard(builder, 12, "Total Transactions", transactions.Count().ToString());
                    // Sales count only transactions of type SALE with status READY or COMPLETE.
                    // For example, sales of 10 (COMPLETE) and 5 (another status) give a total of
                    // 10. The convenience-fee card below sums every transaction, whatever its
                    // status.
                    AddCard(builder, 13, "Total Sales", SharedFunctions.formatCur(transactions
                        .Where(x => (x.TransactionStatus == "READY" || x.TransactionStatus == "COMPLETE") && x.TransactionType == "SALE")
                        .Sum(x => x.TotalAmount)));
                    AddCard(builder, 14, "Total Convenience Fees", SharedFunctions.formatCur(transactions.Sum(x => x.ConvienenceFee)));
                    AddCard(builder, 15, "Total Refunded", SharedFunctions.formatCur(transactions
                        .Where(x => (x.TransactionStatus == "READY" || x.TransactionStatus == "COMPLETE") && x.TransactionType == "REFUND")
                        .Sum(x => x.TotalAmount)));
                    builder.CloseElement();

                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "class", "row");
                    // Each chart gets the whole loaded transaction list through the "transactions"
                    // parameter set in AddChart.
                    AddChart<TransactionsByType>(builder, 22);
                    AddChart<PayMethodPie>(builder, 23);
                    AddChart<TransactionsOverTime>(builder, 24);
                    builder.CloseElement();

                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "class", "row col-md-12");
                    builder.OpenComponent<RadzenCard>(32);
                    // The grid gets the filter string built by LoadData rather than the loaded
                    // list, so it uses the same date and merchant conditions as the cards and
                    // charts.
                    builder.AddAttribute(33, "ChildContent", (RenderFragment)(content =>
                    {
                        content.AddMarkupContent(0, "<h4>Transactions</h4>\r\n");
                        content.OpenComponent<TransactionsGrid>(1);
                        content.AddAttribute(2, "PermFilterString", filterString);
                        content.AddAttribute(3, "options", gridOptions);
                        content.CloseComponent();
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "style", "text-align:center;");
                builder.OpenComponent<LoadingSpinnerLarge>(42);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(43, "<div style=\"text-align:center;\">\r\n    <p>Loading...</p>\r\n</div>");
            }
        }

        private void RenderFilters(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-md-12");

            builder.OpenComponent<RadzenLabel>(4);
            builder.AddAttribute(5, "Text", "Merchant:");
            builder.AddAttribute(6, "Style", LabelStyle);
            builder.CloseComponent();
            builder.AddContent(7, " ");

            builder.OpenComponent<RadzenDropDown<IEnumerable<MerchantPubInfo>>>(8);
            builder.AddAttribute(9, "AllowClear", true);
            builder.AddAttribute(10, "Style", "width:300px");
            builder.AddAttribute(11, "AllowFiltering", true);
            // The dropdown is disabled when at most one merchant exists, since there is nothing to
            // narrow down.
            builder.AddAttribute(12, "Disabled", merchants.Count <= 1);
            builder.AddAttribute(13, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            builder.AddAttribute(14, "Multiple", true);
            builder.AddAttribute(15, "Data", merchants);
            builder.AddAttribute(16, "TextProperty", "CompanyName");
            // Change reloads the transactions using the selection stored by ValueChanged.
            builder.AddAttribute(17, "Change", EventCallback.Factory.Create<object>(this, LoadData));
            builder.AddAttribute(18, "Value", selectedMerchants);
            builder.AddAttribute(19, "ValueChanged", EventCallback.Factory.Create<IEnumerable<MerchantPubInfo>>(this, value => selectedMerchants = value));
            builder.AddAttribute(20, "ValueExpression", (Expression<Func<IEnumerable<MerchantPubInfo>>>)(() => selectedMerchants));
            builder.CloseComponent();
            builder.AddContent(21, " ");

            builder.OpenComponent<RadzenLabel>(22);
            builder.AddAttribute(23, "Text", "Timeframe:");
            builder.AddAttribute(24, "Style", LabelStyle);
            builder.CloseComponent();
            builder.AddContent(25, " ");

            builder.OpenComponent<RadzenDropDown<timeframeSelect>>(26);
            builder.AddAttribute(27, "AllowClear", false);
            builder.AddAttribute(28, "Style", "width:300px");
            builder.AddAttribute(29, "Data", timeframes);
            builder.AddAttribute(30, "TextProperty", "name");
            builder.AddAttribute(31, "Change", EventCallback.Factory.Create<object>(this, LoadData));
            builder.AddAttribute(32, "Value", selectedTimeframe);
            builder.AddAttribute(33, "ValueChanged", EventCallback.Factory.Create<timeframeSelect>(this, value => selectedTimeframe = value));
            builder.AddAttribute(34, "ValueExpression", (Expression<Func<timeframeSelect>>)(() => selectedTimeframe));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        private static void AddCard(RenderTreeBuilder builder, int sequence, string title, string value)
        {
            // Opening a region gives each card its own sequence numbers, so the inner numbers 0 to
            // 4 can repeat for every card without clashing.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-3");
            builder.OpenComponent<DashboardCard>(2);
            builder.AddAttribute(3, "Title", title);
            builder.AddAttribute(4, "value", value);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Uses the same region method as AddCard. TChart must accept a "transactions" parameter,
        /// or rendering fails.
        /// </summary>
        private void AddChart<TChart>(RenderTreeBuilder builder, int sequence) where TChart : IComponent
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-4");
            builder.OpenComponent<TChart>(2);
            builder.AddAttribute(3, "transactions", transactions);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        protected override async Task OnInitializedAsync()
        {
            try 
            {
                // SetupTimeframes must run first because LoadData reads selectedTimeframe.
                // SetupMerchantSelect must run last because it builds merchants from the loaded
                // transactions. On this first load merchants is null, so no merchant condition is
                // added to the query.
                await SetupTimeframes();
                await LoadData();
                await SetupMerchantSelect();

            } catch (Exception ex) {
                await error.HandleUnknownError(ex);
            }
        }



        private async Task SetupTimeframes() {
            try 
            {
                // The first day of the current month at midnight, local time. Every timeframe is
                // counted from this date.
                DateTime start = new DateTime(DateTime.Now.Year,DateTime.Now.Month,1);
                timeframes = new List<timeframeSelect>();
                timeframeSelect thisMonth = new timeframeSelect
                {
                    name = "This Month",
                    startDate = start,
                    endDate = start.AddMonths(1)
                };

                timeframes.Add(thisMonth);


                timeframes.Add( new timeframeSelect
                {
                    name = "Last Month",
                    startDate = start.AddMonths(-1),
                    endDate = start
                });

            
                // Covers the two previous months plus the current one: from start minus two months
                // up to start plus one month, which is three full calendar months.
                timeframeSelect past3Months = new timeframeSelect
                {
                    name = "Last 3 Months",
                    startDate = start.AddMonths(-2),
                    endDate = start.AddMonths(1)
                };

                timeframes.Add(past3Months);

                // This timeframe is selected by default, so the first query covers three months.
                selectedTimeframe = past3Months;


            } catch (Exception ex) {
                await error.HandleUnknownError(ex);
            }

        }


        List<TransactionPubInfo> transactions;

        private async Task LoadData()
        {
            try 
            {
                loading = true;
                // A query runs on the first load (merchants still null) or when at least one
                // merchant is selected. If the selection is empty, the old transactions are kept
                // and only loading is cleared.
                if (merchants == null || (selectedMerchants != null && selectedMerchants.Count() > 0))
                {
                    HttpClient httpClient = ClientFactory.CreateClient("QuadeRio.ServerAPI");

                    LoadDataArgs args = new LoadDataArgs();
                    

                    // The date range is half-open: the start is included and the end is not. Both
                    // dates are written in the "u" sortable format inside the query's
                    // DateTime(...) calls. Only Active merchants are ever included.
                    args.Filter = "(dtTransactionTimeStamp >= DateTime(\"" + this.selectedTimeframe.startDate.ToString("u") + "\") and dtTransactionTimeStamp < DateTime(\"" + this.selectedTimeframe.endDate.ToString("u") + "\")) and (Merchant.MerchantStatus == \"Active\")";
                    
                    //If not all merchants are selected, UPDATE query
                    if (selectedMerchants != null && selectedMerchants.Count() != merchants.Count)
                    {

                        // A merchant condition is added only when a subset is selected. For
                        // example, picking 2 of 5 merchants adds "MerchantUID in (Guid(...),
                        // Guid(...))". When all are selected, this step is skipped and the query
                        // is not narrowed.
                        args.Filter += " and (MerchantUID in (" +  string.Join(", ", selectedMerchants.Select(x => "Guid(\"" + x.MerchantUID.ToString() + "\")" ) )  + "))";
                    }

                    // Saved for the grid, which receives it as PermFilterString the next time the
                    // page renders.
                    this.filterString = args.Filter;
                    

                    // The args object is sent as the JSON body. The reply is read as the complete
                    // list used by the cards and charts.
                    var response = await httpClient.PostAsJsonAsync($"/_api/shared/Transactions/Query/false", args);

                    transactions = await response.Content.ReadFromJsonAsync<List<TransactionPubInfo>>();
                }

                loading = false;

            } catch (Exception ex) {
                await error.HandleUnknownError(ex);
            }

        }


        List<MerchantPubInfo> merchants;
        IEnumerable<MerchantPubInfo> selectedMerchants;

        private async Task SetupMerchantSelect()
        {
            try 
            {
                // Removes duplicates by MerchantUID and keeps the first copy of each. Because the
                // list comes from the transactions, only merchants with transactions in the
                // default timeframe can be chosen.
                merchants = transactions.Select(x =>x.Merchant).GroupBy(y => y.MerchantUID)
                            .Select(group => group.First()).ToList();
                // Starting with every merchant selected means the next LoadData adds no
                // MerchantUID condition until the user narrows the choice.
                this.selectedMerchants = merchants;
                
            }

            catch (Exception ex) {
                await error.HandleUnknownError(ex);
            }
        }


        List<timeframeSelect> timeframes;
        timeframeSelect selectedTimeframe;

        /// <summary>
        /// One dropdown entry. Following LoadData's filter, startDate is included and endDate is
        /// not.
        /// </summary>
        class timeframeSelect
        {
            public string name { get; set; }
            public DateTime startDate { get; set; }
            public DateTime endDate { get; set; }
        }

        /// <summary>
        /// Set by each LoadData call that runs a query, and read when the grid is rendered.
        /// </summary>
        string filterString;
    }
}
