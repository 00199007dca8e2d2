/*
 * Draws a pie chart of how many transactions use each payment method. The transactions arrive as a
 * parameter, and during initialization BuildChart counts them once per distinct method into
 * chartData. The render tree stays empty until chartData exists. Exceptions are passed to the
 * cascaded error handler.
 */
using GarlaTix.Client.Shared;
using QuadeRio.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen.Blazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages.SharedAuth.Reporting.Charts
{
    public class PayMethodPie : ComponentBase
    {
        [CascadingParameter] public Error error { get; set; }
        [Parameter] public List<TransactionPubInfo> transactions { get; set; }

        /// <summary>
        /// Each instance is one pie slice. The chart reads these properties by the names given as
        /// CategoryProperty and ValueProperty, so renaming them means changing those strings too.
        /// </summary>
        private class ChartData
        {
            public string payMethod { get; set; }
            public int count { get; set; }
        }
        /// <summary>
        /// Stays null until counting has run, which keeps the card hidden. An empty transactions
        /// list gives an empty, non-null list, so the card shows with no slices.
        /// </summary>
        private List<ChartData> chartData;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (chartData != null)
            {
                builder.OpenComponent<RadzenCard>(0);
                builder.AddAttribute(1, "Style", "padding:0;margin:5px");
                builder.AddAttribute(2, "ChildContent", (RenderFragment)(cardBuilder =>
                {
                    cardBuilder.OpenElement(3, "div");
                    cardBuilder.AddAttribute(4, "class", "card ZentelixReportingCard");
                    cardBuilder.AddMarkupContent(5, "<div class=\"card-header\">By Payment Method</div>");
                    cardBuilder.OpenElement(6, "div");
                    cardBuilder.AddAttribute(7, "class", "card-body");
                    cardBuilder.OpenComponent<RadzenChart>(8);
                    cardBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(chartBuilder =>
                    {
                        chartBuilder.OpenComponent<RadzenPieSeries<ChartData>>(10);
                        chartBuilder.AddAttribute(11, "Data", chartData);
                        chartBuilder.AddAttribute(12, "CategoryProperty", "payMethod");
                        chartBuilder.AddAttribute(13, "Title", "Transactions");
                        chartBuilder.AddAttribute(14, "ValueProperty", "count");
                        chartBuilder.CloseComponent();
                    }));
                    cardBuilder.CloseComponent();
                    cardBuilder.CloseElement();
                    cardBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }
        }

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await BuildChart();
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        /// <summary>
        /// Lists the distinct methods first, then filters the whole list once per method. For
        /// example, three transactions paid A, B, A give slices A=2 and B=1, in first-seen order.
        /// The list is read only when this runs, and OnInitializedAsync calls it once, so a later
        /// change to the parameter is not charted unless BuildChart is called again. A null list
        /// throws before chartData is assigned, which leaves the card hidden.
        /// </summary>
        public async Task BuildChart()
        {
            try
            {
                var distinctTypes = transactions.Select(x => x.PaymentMethod).Distinct().ToList();
                chartData = new List<ChartData>();
                foreach (var type in distinctTypes)
                {
                    chartData.Add(new ChartData
                    {
                        payMethod = type,
                        count = transactions.Where(x => x.PaymentMethod == type).Count()
                    });
                }
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }
    }
}
