/*
 * Plots transaction counts over time as a line with square markers. BuildChart runs once at
 * initialization and buckets timestamps by day when the whole span is at most 31 days, and by ISO
 * week starting Monday otherwise. It then fills gaps with zero counts and sorts the points by
 * date. Rendering is skipped while chartData is null, which is the state after an empty or null
 * transaction list.
 */
using GarlaTix.Client.Shared;
using QuadeRio.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen.Blazor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages.SharedAuth.Reporting.Charts
{
    public class TransactionsOverTime : ComponentBase
    {
        [CascadingParameter] public Error error { get; set; }
        [Parameter] public List<TransactionPubInfo> transactions { get; set; }
        /// <summary>
        /// One point on the line. date is the day, or the Monday of the week, that count covers,
        /// and both properties are bound by name through CategoryProperty and ValueProperty.
        /// </summary>
        private class ChartData
        {
            public DateTime date { get; set; }
            public int count { get; set; }
        }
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
                    cardBuilder.AddMarkupContent(5, "<div class=\"card-header\">Over Time</div>");
                    cardBuilder.OpenElement(6, "div");
                    cardBuilder.AddAttribute(7, "class", "card-body");
                    cardBuilder.OpenComponent<RadzenChart>(8);
                    cardBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(chartBuilder =>
                    {
                        chartBuilder.OpenComponent<RadzenLineSeries<ChartData>>(10);
                        chartBuilder.AddAttribute(11, "Data", chartData);
                        chartBuilder.AddAttribute(12, "CategoryProperty", "date");
                        chartBuilder.AddAttribute(13, "Title", "Transactions");
                        chartBuilder.AddAttribute(14, "ValueProperty", "count");
                        chartBuilder.AddAttribute(15, "ChildContent", (RenderFragment)(seriesBuilder =>
                        {
                            seriesBuilder.OpenComponent<RadzenMarkers>(16);
                            seriesBuilder.AddAttribute(17, "MarkerType", MarkerType.Square);
                            seriesBuilder.CloseComponent();
                        }));
                        chartBuilder.CloseComponent();
                        chartBuilder.OpenComponent<RadzenCategoryAxis>(18);
                        chartBuilder.AddAttribute(19, "Padding", 20d);
                        // Labels show month and day only, which reads correctly for both daily
                        // points and weekly Mondays.
                        chartBuilder.AddAttribute(20, "FormatString", "{0:MMM d}");
                        chartBuilder.CloseComponent();
                        chartBuilder.OpenComponent<RadzenValueAxis>(21);
                        chartBuilder.AddAttribute(22, "ChildContent", (RenderFragment)(axisBuilder =>
                        {
                            axisBuilder.OpenComponent<RadzenGridLines>(23);
                            axisBuilder.AddAttribute(24, "Visible", true);
                            axisBuilder.CloseComponent();
                        }));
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

        public async Task BuildChart()
        {
            try
            {
                // An empty list leaves chartData null and the card hidden, since Max and Min below
                // need at least one element. A null list throws here and reaches the catch.
                if (transactions.Count() > 0)
                {
                    // Both ends are cut to midnight, so the span is measured in whole days
                    // whatever the time of day.
                    var toDate = transactions.Max(x => x.dtTransactionTimeStamp).Date;
                    var fromDate = transactions.Min(x => x.dtTransactionTimeStamp).Date;
                    // A span of exactly 31 days, such as the 1st of a 31-day month to the 1st of
                    // the next, is still plotted daily. A span of 32 days switches to weeks.
                    if (toDate.Subtract(fromDate) <= TimeSpan.FromDays(31))
                    {
                        // aggregate by day
                        chartData = transactions
                            .GroupBy(p => p.dtTransactionTimeStamp.Date, (key, g) => new ChartData
                            {
                                date = key,
                                count = g.Count()
                            })
                        .ToList();

                        // If date range is only 1 month, then we should move it to start of month and end of month.
                        // That will include 0-data for any days that transactions didn't take place.
                        // This will improve visualization and look better than a couple of points on a chart
                        var minDate = fromDate.Date;
                        var maxDate = toDate.Date;
                        // For example, transactions on the 3rd and 20th of one month span 17 days,
                        // so daily grouping applies and the axis widens to run from the 1st to
                        // that month's last day. When the ends fall in different months, the
                        // bounds stay at the first and last transaction days and only the inner
                        // gaps are filled.
                        if (toDate.Month == fromDate.Month && toDate.Year == fromDate.Year)
                        {
                            minDate = new DateTime(fromDate.Year, fromDate.Month, 1).Date;
                            // Taking the first of the following month and stepping back one day
                            // gives the month's last day whatever its length. AddMonths also rolls
                            // December into January of the next year.
                            maxDate = new DateTime(toDate.AddMonths(1).Year, toDate.AddMonths(1).Month, 1).AddDays(-1).Date;

                            // if maxDate > today, set it to today
                            if (maxDate.Date > DateTime.Now.Date)
                            {
                                // Keeps the widened month from listing zero days that have not
                                // happened yet. Only the widened end is capped, so a future-dated
                                // transaction still keeps its own grouped point.
                                maxDate = DateTime.Now.Date;
                            }
                        }

                        // Now add blank (0-value) data for any days in range that are missing
                        var iterator = minDate.Date;
                        while (iterator.Date <= maxDate.Date)
                        {
                            // Days that already have a grouped count are left alone and only
                            // absent days get a zero, so no date appears twice.
                            if (chartData.Where(x => x.date.Date == iterator.Date).Count() == 0)
                            {
                                chartData.Add(new ChartData { date = iterator.Date, count = 0 });
                            }
                            iterator = iterator.AddDays(1);
                        }
                    }
                    else
                    {
                        // aggregate by week, use ISOWeek = Monday-Sunday
                        chartData = transactions
                            .GroupBy(p => ISOWeek.ToDateTime(ISOWeek.GetYear(p.dtTransactionTimeStamp.Date), ISOWeek.GetWeekOfYear(p.dtTransactionTimeStamp.Date), DayOfWeek.Monday), (key, g) => new ChartData
                            {
                            date = key,
                            count = g.Count()
                            })
                        .ToList();

                        // Add empty weeks
                        var minDate = ISOWeek.ToDateTime(ISOWeek.GetYear(fromDate), ISOWeek.GetWeekOfYear(fromDate), DayOfWeek.Monday);
                        // Both ends map to the Monday of their ISO week using the ISO week-year.
                        // An early-January day belonging to the previous year's last week
                        // therefore maps back to a December Monday, matching the group keys above.
                        var maxDate = ISOWeek.ToDateTime(ISOWeek.GetYear(toDate), ISOWeek.GetWeekOfYear(toDate), DayOfWeek.Monday);
                        var iterator = minDate.Date;
                        // For example, with a 40-day span starting on a Wednesday, the loop begins
                        // at the Monday two days earlier. It visits each Monday up to the last
                        // transaction's week and adds a zero where no week was grouped.
                        while (iterator.Date <= maxDate.Date)
                        {
                            if (chartData.Where(x => x.date.Date == iterator.Date).Count() == 0)
                            {
                                chartData.Add(new ChartData { date = iterator.Date, count = 0 });
                            }
                            // Stepping 7 days from one Monday lands on the next, so each pass
                            // checks exactly one week key.
                            iterator = iterator.AddDays(7);
                        }
                    }
                    // The zero days and weeks were appended after the grouped ones; the line is
                    // drawn in list order, so the points are put in date order.
                    chartData = chartData.OrderBy(x => x.date).ToList();
                }
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }
    }
}
