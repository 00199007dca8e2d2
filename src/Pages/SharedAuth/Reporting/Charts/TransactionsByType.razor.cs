/*
 * Draws a bar chart of transaction counts per transaction type, inside the same card layout the
 * other reporting charts use. The transactions come in as a parameter, and during initialization
 * BuildChart groups them into chartData. Rendering waits until chartData has been set. Errors
 * raised while building go to the cascaded error handler.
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
    public class TransactionsByType : ComponentBase
    {
        [CascadingParameter] public Error error { get; set; }
        [Parameter] public List<TransactionPubInfo> transactions { get; set; }

        /// <summary>
        /// Each instance is one bar. transType and count are bound by name through CategoryProperty
        /// and ValueProperty, so those strings must keep matching these property names.
        /// </summary>
        private class ChartData
        {
            public string transType { get; set; }
            public int count { get; set; }
        }
        /// <summary>
        /// Null until BuildChart has run, which keeps the card off the page. After an empty input
        /// it holds an empty list, so the card shows with no bars.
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
                    cardBuilder.AddMarkupContent(5, "<div class=\"card-header\">By Type</div>");
                    cardBuilder.OpenElement(6, "div");
                    cardBuilder.AddAttribute(7, "class", "card-body");
                    cardBuilder.OpenComponent<RadzenChart>(8);
                    cardBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(chartBuilder =>
                    {
                        chartBuilder.OpenComponent<RadzenBarSeries<ChartData>>(10);
                        chartBuilder.AddAttribute(11, "Data", chartData);
                        chartBuilder.AddAttribute(12, "CategoryProperty", "transType");
                        chartBuilder.AddAttribute(13, "Title", "Transactions");
                        chartBuilder.AddAttribute(14, "ValueProperty", "count");
                        chartBuilder.CloseComponent();
                        // The value axis shows grid lines and is titled as a count, because every
                        // bar value is a plain number of transactions.
                        chartBuilder.OpenComponent<RadzenValueAxis>(15);
                        chartBuilder.AddAttribute(16, "ChildContent", (RenderFragment)(axisBuilder =>
                        {
                            axisBuilder.OpenComponent<RadzenGridLines>(17);
                            axisBuilder.AddAttribute(18, "Visible", true);
                            axisBuilder.CloseComponent();
                            axisBuilder.OpenComponent<RadzenAxisTitle>(19);
                            axisBuilder.AddAttribute(20, "Text", "Transaction Count");
                            axisBuilder.CloseComponent();
                        }));
                        chartBuilder.CloseComponent();
                        // The radius, passed as the double 5d, is the only bar option set here.
                        chartBuilder.OpenComponent<RadzenBarOptions>(21);
                        chartBuilder.AddAttribute(22, "Radius", 5d);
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
        /// For each distinct type the full list is filtered again, so n transactions with k types
        /// take n×k comparisons. For example, types X, Y, X give X=2 and Y=1, in first-seen order.
        /// Only OnInitializedAsync calls this here, so a new transactions list passed later is not
        /// charted unless BuildChart is invoked again. A null list throws inside the try before
        /// chartData is created, so the card stays hidden.
        /// </summary>
        public async Task BuildChart()
        {
            try
            {
                var distinctTypes = transactions.Select(x => x.TransactionType).Distinct().ToList();
                chartData = new List<ChartData>();
                foreach (var type in distinctTypes)
                {
                    chartData.Add(new ChartData
                    {
                        transType = type,
                        count = transactions.Where(x => x.TransactionType == type).Count()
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
