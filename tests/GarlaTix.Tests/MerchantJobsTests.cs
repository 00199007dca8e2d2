/*
 * Drives the signed-in merchant pages with bUnit against a live server built by Site, acting as a
 * user would through the PageActions helpers Render, WaitFor, Choose, Click and ClickOn. Tests
 * that only read share one Site through the class fixture. Tests that pay, void, refund, save
 * settings or rewrite dates build a fresh Site so the shared counts stay fixed. ClientAsync gives
 * a bUnit context signed in as a user. ApiClient and Browser reach the server directly; Browser
 * signs in through the login form and keeps the cookie, as the CSV export needs. Assertions read
 * grid rows, dialog text, JS interop calls and the mail files written under the content root.
 */
using System.Net.Http.Json;
using AngleSharp.Dom;
using Bunit;
using GarlaTix.Client.Client.Pages.SharedAuth;
using GarlaTix.Client.Pages.Merchant;
using GarlaTix.Client.Pages.SharedAuth;
using GarlaTix.Client.Pages.SharedAuth.Reporting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using QuadeRio.Shared;
using Xunit;

namespace GarlaTix.Tests
{
    using static PageActions;

    /// <summary>
    /// The signed-in merchant jobs, each through the client's own page joined to the server. The
    /// shared site's store is only read; a job that changes it runs on a site of its own.
    /// </summary>
    public class MerchantJobsTests : IClassFixture<Site>
    {
        /// <summary>
        /// Ids of seeded sales. Sale3 is opened by link, and Sale8 is the sale shown in the grid as
        /// order 230008.
        /// </summary>
        public const string Sale3 = "7a000000-0000-4000-8000-000000000003", Sale8 = "7a000000-0000-4000-8000-000000000008";
        private readonly Site site;

        public MerchantJobsTests(Site site)
        {
            this.site = site;
        }

        /// <summary>Picks an item of the split button on the grid row that shows rowText.</summary>
        private static void RowAction(IRenderedComponent<TestHost> page, string rowText, string action) =>
            page.FindAll(".rz-data-row").First(r => r.TextContent.Contains(rowText)).QuerySelectorAll("li").First(li => li.TextContent.Contains(action)).Click();

        /// <summary>A browser signed in by the login form: it carries the sign-in cookie, as for the CSV export.</summary>
        private static async Task<HttpClient> Browser(Site site, string user)
        {
            // Redirects are turned off so that a refused request shows its Location header.
            // Cookies are kept so the sign-in cookie goes with later calls. A null user gives a
            // browser that is not signed in.
            var browser = site.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });
            if (user != null)
            {
                // The login result isn't checked, and Site.Passwords supplies each user's
                // password.
                await browser.PostAsync("/Identity/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string> { ["UserName"] = user, ["Password"] = Site.Passwords[user] }));
            }
            return browser;
        }

        /// <summary>
        /// A credit payment to the given merchant, with a billing email so that receipts can be
        /// mailed. The expiry is December of next year.
        /// </summary>
        public static PaymentFormInfo Card(Guid merchant, double amount) => new PaymentFormInfo
        {
            merchantInfo = new MerchantPubInfo { MerchantUID = merchant },
            PayMethod = "Credit",
            orderInfo = new OrderInfo { PayAmount = amount },
            billingInfo = new BillingInfo { billToFirstName = "Ann", billToLastName = "Lee", billToEmail = "ann@example.com" },
            cardInfo = new CardInfo { cardNumber = "4111111111111111", cardExpirationMonth = "12", cardExpirationYear = (DateTime.Today.Year + 1).ToString(), cardCVV = "123" }
        };

        [Fact]
        public async Task Terminal_pays_by_card_for_the_chosen_merchant_then_by_ACH_after_Start_a_new_Payment()
        {
            // A fresh Site, because this test adds two payments.
            using var fresh = new Site();
            await using var ctx = await fresh.ClientAsync(Site.Owner);
            var page = Render<Terminal>(ctx);
            // The owner belongs to more than one merchant, so the terminal asks for one first.
            WaitFor(page, "Select Merchant:");
            Choose(page, "Sunrise Bakery");
            WaitFor(page, "Fill Test Info");
            Click(page, "Fill Test Info");
            // Sets the expiry year to two years ahead after the test fill and before paying.
            page.WaitForElement("input[name=cardExpirationYear]", Wait).Change((DateTime.Today.Year + 2).ToString());
            page.Find("input[name=termsChbx]").Change(true);
            Click(page, "Pay Now");
            WaitFor(page, "Thank you for your payment");

            // Start a new Payment goes back to the form for the same merchant. FillAch then
            // switches the form to a bank payment.
            Click(page, "Start a new Payment");
            WaitFor(page, "Fill Test Info");
            Click(page, "Fill Test Info");
            FillAch(page);
            page.Find("input[name=termsChbx]").Change(true);
            Click(page, "Pay Now");
            WaitFor(page, "Thank you for your payment");
            WaitFor(page, "Payment Method: ACH");

            // The clerk's terminal opens straight on the form, with no merchant picker.
            await using var clerk = await site.ClientAsync(Site.Clerk);
            var single = Render<Terminal>(clerk);
            WaitFor(single, "Fill Test Info");
            Assert.DoesNotContain("Select Merchant:", Text(single));
        }

        [Fact]
        public async Task Transactions_grid_pages_sorts_ungroups_and_expands_a_sale_to_its_refunds()
        {
            await using var ctx = await site.ClientAsync(Site.Owner);
            var page = Render<MerchantManageTransactions>(ctx);
            // Grouped at first: ten rows, with refunds and voids folded under their sales.
            WaitFor(page, "Displayed: 10 of 10");

            // Expanding shows a void under its sale.
            Click(page, "expand_more");
            page.WaitForAssertion(() => Assert.Contains(Rows(page), r => r.Contains("VOID")), Wait);

            // Sorting by Total brings order 230009 to the top.
            ClickOn(page, ".rz-column-title", t => t.Trim() == "Total");
            page.WaitForAssertion(() => Assert.Contains("230009", Rows(page)[0]), Wait);

            // The first switch in Settings turns grouping off, so refunds and voids become rows of
            // their own: twelve.
            Click(page, "Settings");
            page.WaitForElements(".rz-switch", Wait)[0].Click();
            WaitFor(page, "Displayed: 12 of 12");
            Assert.Contains(Rows(page), r => r.Contains("REFUND"));
            // With ten rows to a page, the second page holds the last two.
            page.FindAll(".rz-pager-next, .rz-paginator-next").First().Click();
            page.WaitForAssertion(() => Assert.Equal(2, Rows(page).Count), Wait);
            // A new page size starts again from the first page.
            Choose(page, "20");
            page.WaitForAssertion(() => Assert.Equal(12, Rows(page).Count), Wait);
        }

        [Fact]
        public async Task Transactions_grid_filters_by_each_column_and_Export_downloads_the_same_rows()
        {
            await using var ctx = await site.ClientAsync(Site.Owner);
            var page = Render<MerchantManageTransactions>(ctx);
            WaitFor(page, "Displayed: 10 of 10");
            // Each option is picked to narrow the grid and picked again to clear it, so every
            // count is measured against the full ten.
            foreach (var (option, count) in new[] { ("Harbor Auto Repair", 3), ("ACH", 1), ("DECLINED", 1) })
            {
                Choose(page, option);
                WaitFor(page, $"Displayed: {count} of 10");
                Choose(page, option);
                WaitFor(page, "Displayed: 10 of 10");
            }
            // The first header textbox filters by a surname, which leaves two sales.
            page.Find("thead input.rz-textbox").Change("Nguyen");
            WaitFor(page, "Displayed: 2 of 10");

            // Export navigates to a URL that carries the grid's filter in f. The test reads that
            // URL from NavigationManager instead of following it.
            Click(page, "Export");
            string export = new Uri(ctx.Services.GetRequiredService<NavigationManager>().Uri).PathAndQuery;
            Assert.StartsWith("/Identity/Account/export?o=transactions&t=csv&f=", export);
            // Without sign-in, the export redirects to the login page.
            Assert.Equal("/Identity/Account/Login", (await (await Browser(site, null)).GetAsync(export)).Headers.Location.AbsolutePath);
            // With the owner's cookie the export returns CSV. The lines are split on CRLF after
            // trimming, so the header is the first line.
            var csv = (await (await Browser(site, Site.Owner)).GetStringAsync(export)).Trim().Split("\r\n");
            // Not grouped: both of Alice Nguyen's sales and the void of one of them.
            Assert.Equal(4, csv.Length);
            Assert.All(csv.Skip(1), line => Assert.Contains("Alice,Nguyen", line));
        }

        [Fact]
        public async Task Transaction_link_opens_that_transaction_only_for_a_user_of_its_merchant()
        {
            await using var ctx = await site.ClientAsync(Site.Owner);
            // The transactionUID parameter opens that transaction's view directly, with its refund
            // count.
            var page = Render<MerchantManageTransactions>(ctx, p => p.Add(x => x.transactionUID, Sale3));
            WaitFor(page, "View Transaction");
            WaitFor(page, "Carla Reyes");
            WaitFor(page, "Previous Refunds: 1");

            // The clerk isn't a user of Sale3's merchant, so the page fails and shows none of that
            // sale's data.
            await using var clerk = await site.ClientAsync(Site.Clerk);
            var other = Render<MerchantManageTransactions>(clerk, p => p.Add(x => x.transactionUID, Sale3));
            WaitFor(other, "Something went wrong");
            Assert.DoesNotContain("Carla Reyes", Text(other));
        }

        [Fact]
        public async Task Row_actions_show_details_and_receipt_print_it_and_mail_it_to_customer_and_merchant()
        {
            // Only mail written from one second before this test counts, so mail that earlier
            // tests left on the shared site is ignored.
            var since = DateTime.Now.AddSeconds(-1);
            await using var ctx = await site.ClientAsync(Site.Owner);
            var page = Render<MerchantManageTransactions>(ctx);
            WaitFor(page, "Displayed: 10 of 10");
            RowAction(page, "230008", "View Details");
            WaitFor(page, "Birthday order");
            page.Find(".rz-dialog-titlebar-close").Click();

            RowAction(page, "230008", "View Receipt");
            // The receipt dialog mails the customer's copy.
            Click(page, "Email Customer Receipt", ".rz-dialog");
            WaitFor(page, "Customer Receipt Sent!");
            // Print in the dialog and Print Receipt on the row each open the receipt path through
            // JS "open", so exactly two calls are verified.
            Click(page, "Print", ".rz-dialog");
            page.Find(".rz-dialog-titlebar-close").Click();
            RowAction(page, "230008", "Print Receipt");
            Assert.All(ctx.JSInterop.VerifyInvoke("open", 2), x => Assert.Equal("/printreceipt/" + Sale8, x.Arguments[0]));
            RowAction(page, "230008", "Send Customer Receipt");
            RowAction(page, "230008", "Send Merchant Receipt");
            WaitFor(page, "Merchant Receipt Sent!");

            // The print page renders the receipt on its own, given the sale's id.
            var receipt = Render<PrintReceipt>(ctx, p => p.Add(x => x.transUID, Sale8));
            WaitFor(receipt, "Emma Schultz");
            WaitFor(receipt, "Approval Code");

            // Mail is written as files in the mail folder under the content root, and the first
            // line of each file is its To header.
            string folder = Path.Combine(site.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "mail");
            // Keeps the files written since the start that mention Sale8, takes their To lines and
            // sorts them so the order is fixed.
            var to = Directory.GetFiles(folder).Where(f => File.GetLastWriteTime(f) >= since).Select(File.ReadAllText)
                .Where(m => m.Contains(Sale8)).Select(m => m.Split("\r\n")[0]).OrderBy(x => x);
            // Only the contact that takes receipt notifications gets the merchant's copy.
            Assert.Equal(new[] { "To: emma.schultz@example.com", "To: emma.schultz@example.com", "To: orders@sunrisebakery.test" }, to);
        }

        [Fact]
        public async Task Refund_Void_voids_an_unsettled_sale_and_after_Refresh_From_Terminal_refunds_part_then_the_rest()
        {
            // A fresh Site, because this test pays, voids and refunds.
            using var fresh = new Site();
            var api = fresh.ApiClient(await fresh.SignInAsync(Site.Owner));
            // A new sale of 100 to Harbor through the shared pay API. The grid shows it only after
            // Refresh From Terminal marks it COMPLETE.
            var sale = await (await api.PostAsJsonAsync("/_api/shared/Payments/Pay/", Card(MerchantRulesTests.Harbor, 100))).Content.ReadFromJsonAsync<TransactionPubInfo>();
            await using var ctx = await fresh.ClientAsync(Site.Owner);
            var page = Render<MerchantManageTransactions>(ctx);
            // Ten seeded rows plus the new sale.
            WaitFor(page, "Displayed: 11 of 11");
            // Finds the single row that shows the given text.
            string Row(string text) => Rows(page).Single(r => r.Contains(text));

            // 230009 is unsettled, so the dialog offers only a void of its whole total.
            RowAction(page, "230009", "Refund/Void");
            WaitFor(page, "Available to Void: $36.32");
            Click(page, "Void", ".rz-dialog");
            // The grid writes amounts with the invariant culture's ¤ sign, while the dialog writes
            // $. After the void the row reads total | remaining 0.00, and the Refund/Void action
            // is gone.
            page.WaitForAssertion(() => Assert.Contains("¤36.32 | ¤0.00", Row("230009")), Wait);
            Assert.DoesNotContain("Refund/Void", Row("230009"));

            RowAction(page, sale.OrderID, "Refresh From Terminal");
            page.WaitForAssertion(() => Assert.Contains("COMPLETE", Row(sale.OrderID)), Wait);
            RowAction(page, sale.OrderID, "Refund/Void");
            // The refundable amount is the sale's full total as the grid shows it: $102.75 for a
            // payment of 100.
            WaitFor(page, "Available to Refund: $102.75");
            // A part refund of 40 leaves 102.75 - 40 = 62.75.
            page.Find(".rz-dialog input[name=Amount]").Change("40");
            Click(page, "Refund", ".rz-dialog");
            page.WaitForAssertion(() => Assert.Contains("¤102.75 | ¤62.75", Row(sale.OrderID)), Wait);
            RowAction(page, sale.OrderID, "Refund/Void");
            WaitFor(page, "Available to Refund: $62.75");
            // The dialog's amount is left unchanged this time, so it refunds the whole 62.75 that
            // remains.
            Click(page, "Refund", ".rz-dialog");
            page.WaitForAssertion(() => Assert.Contains("¤102.75 | ¤0.00", Row(sale.OrderID)), Wait);
            Assert.DoesNotContain("Refund/Void", Row(sale.OrderID));
        }

        [Fact]
        public async Task Dashboard_shows_cards_charts_and_a_grid_limited_to_the_chosen_merchants_and_timeframe()
        {
            using var fresh = new Site();
            // Last 3 Months is this month and the two before it. The seeded sales older than the
            // shortest two months are dated here: the one of 80 days ago in the month before the
            // three, the others on the first day of the three.
            var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Only the timestamps move; DaysAgo keeps its seeded value. The 80-day sale lands on
            // the 15th of the month three back. The others land at their Hour on the first day of
            // the month two back.
            fresh.Services.GetRequiredService<QuadeRio.Server.Store>().Write(d => d.Transactions.Where(t => t.DaysAgo > 58).ToList()
                .ForEach(t => t.dtTransactionTimeStamp = t.DaysAgo == 80 ? month.AddMonths(-3).AddDays(14) : month.AddMonths(-2).AddHours(t.Hour)));
            await using var ctx = await fresh.ClientAsync(Site.Owner);
            // The size the browser would measure for each chart.
            ctx.JSInterop.Setup<Radzen.Blazor.Rendering.Rect>("Radzen.createChart", _ => true).SetResult(new Radzen.Blazor.Rendering.Rect { Width = 400, Height = 300 });
            var page = Render<Dashboard>(ctx);
            // The grid shows nine rows, grouped.
            WaitFor(page, "Displayed: 9 of 9");
            // The owner's 13 seeded transactions but the sale of the month before.
            WaitFor(page, "Total Transactions 12");
            // Refunds are totalled as a negative amount.
            WaitFor(page, "Total Refunded -$20.00");
            Assert.Contains("By Payment Method", Text(page));

            // Picking Sunrise Bakery in the merchant list deselects it, leaving Harbor's four
            // transactions.
            Choose(page, "Sunrise Bakery");
            WaitFor(page, "Total Transactions 4");
            page.WaitForAssertion(() => Assert.All(Rows(page), r => Assert.Contains("Harbor Auto Repair", r)), Wait);
            // The timeframe picker changes the heading.
            Choose(page, "This Month");
            page.WaitForAssertion(() => Assert.Contains("Timeframe: This Month", Text(page)), Wait);
        }

        [Fact]
        public async Task Statements_list_the_months_total_each_merchant_and_expand_to_its_transactions()
        {
            // The clerk sees only Maple.
            await using var ctx = await site.ClientAsync(Site.Clerk);
            var page = Render<MonthlyStatement>(ctx);
            WaitFor(page, "Custom Dates");
            // Maple's seeded sales: 55 days ago settled, 18 days ago settled (ACH 1200 + 7 fee), 8 days ago declined.
            var months = page.FindAll("li").Select(li => li.TextContent.Trim()).Where(t => t.Length == 8 && t[3] == ' ').ToList();
            // Months are listed newest first.
            Assert.Equal(DateTime.Today.AddDays(-8).ToString("MMM yyyy"), months.First());
            Assert.Equal(DateTime.Today.AddDays(-55).ToString("MMM yyyy"), months.Last());

            // Picking the month of the 18-day-old sale gives one merchant row: 1,200 plus a 7 fee
            // makes 1,207.
            Choose(page, DateTime.Today.AddDays(-18).ToString("MMM yyyy"));
            page.WaitForAssertion(() => Assert.Contains("$1,200.00 $7.00 $1,207.00 Refunded: $0.00 Voided: $0.00", Rows(page).Single()), Wait);
            // Expanding that row lists its transactions.
            page.Find(".rz-row-toggler").Click();
            page.WaitForAssertion(() => Assert.Contains(Rows(page), r => r.Contains("230015") && r.Contains("Kara Lindqvist")), Wait);

            Choose(page, "Custom Dates");
            // A custom start 60 days back takes in both settled sales: $1,460 with $14.84 in fees.
            page.WaitForElements(".rz-datepicker input", Wait)[0].Change(DateTime.Today.AddDays(-60).ToString("MM/dd/yyyy h:mm tt"));
            page.WaitForAssertion(() => Assert.Contains("$1,460.00 $14.84 $1,474.84", Rows(page)[0]), Wait);
        }

        [Fact]
        public async Task Statements_detail_grids_of_two_expanded_merchants_each_keep_their_own_transactions()
        {
            await using var ctx = await site.ClientAsync(Site.Owner);
            var page = Render<MonthlyStatement>(ctx);
            Choose(page, "Custom Dates");
            page.WaitForElements(".rz-datepicker input", Wait)[0].Change(DateTime.Today.AddDays(-90).ToString("MM/dd/yyyy h:mm tt"));
            // The merchant names are read from the text before the first " $" of each row, Sunrise
            // first and then Harbor.
            page.WaitForAssertion(() => Assert.Equal(new[] { "Sunrise Bakery", "Harbor Auto Repair" }, Rows(page).Select(r => r.Split(" $")[0])), Wait);
            // The toggler clicks are retried until the rows have rendered.
            page.WaitForAssertion(() => page.FindAll(".rz-row-toggler")[0].Click(), Wait);
            // The first expanded grid shows Sunrise's seven transactions, the second Harbor's
            // three.
            WaitFor(page, "Displayed: 7 of 7");
            page.WaitForAssertion(() => page.FindAll(".rz-row-toggler")[1].Click(), Wait);
            WaitFor(page, "Displayed: 3 of 3");
            // Sunrise's orders are 230001 to 230009, Harbor's 230010 to 230013.
            // Sorted by Total, Sunrise's grid starts with 230009 ($36.32) and 230006 ($49.69).
            ClickOn(page, ".rz-expanded-row-content .rz-column-title", t => t.Trim() == "Total");
            page.WaitForAssertion(() =>
            {
                // Sunrise's grid still holds only 23000x orders, with 230006 second, so neither
                // the sort nor the rows leaked into or out of Harbor's grid.
                var sunrise = page.FindAll(".rz-expanded-row-content")[0].QuerySelectorAll(".rz-data-row");
                Assert.Contains("230006", sunrise[1].TextContent);
                Assert.All(sunrise, r => Assert.Contains("23000", r.TextContent));
            }, Wait);
        }

        [Fact]
        public async Task Pay_settings_check_the_short_name_and_contacts_then_save_what_the_public_page_uses()
        {
            // A fresh Site, because this test saves the merchant.
            using var fresh = new Site();
            await using var ctx = await fresh.ClientAsync(Site.Clerk);
            var page = Render<MerchantPaySettings>(ctx);
            WaitFor(page, "Maple Dental Care");
            // The public link is built from the current short name.
            Assert.NotNull(page.Find("a[href='http://localhost/pay/mapledental']"));
            // The image is rendered as a PNG data URI.
            page.WaitForAssertion(() => Assert.StartsWith("data:image/png;base64,iVBOR", page.Find("img[width='250px']").GetAttribute("src")), Wait);

            // harborauto already belongs to another merchant. The field shows the error icon, and
            // Save is refused.
            page.Find("input[name=ShortName]").Change("harborauto");
            page.WaitForAssertion(() => Assert.Contains("error_outline", page.Markup), Wait);
            Click(page, "Save Changes");
            WaitFor(page, "short name for URL not valid");
            // A free short name shows the check icon.
            page.Find("input[name=ShortName]").Change("MapleSmiles");
            page.WaitForAssertion(() => Assert.Contains("check_circle_outline", page.Markup), Wait);

            // Add Row adds an editable contact row, so there are now two email inputs.
            Click(page, "Add Row");
            page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tr.rz-datatable-edit input.rz-textbox").Count), Wait);
            // A malformed email blocks the save.
            page.FindAll("tr.rz-datatable-edit input.rz-textbox")[1].Change("not-an-address");
            Click(page, "Save Changes");
            WaitFor(page, "invalid email contact");
            page.FindAll("tr.rz-datatable-edit input.rz-textbox")[1].Change("billing@mapledental.test");
            // Clicking the first contact's second checkbox leaves no primary contact, which blocks
            // the save. Clicking it again restores it.
            page.FindAll("tr.rz-datatable-edit")[0].QuerySelectorAll(".rz-chkbox-box")[1].Click();
            Click(page, "Save Changes");
            WaitFor(page, "At least one primary email contact required");
            page.FindAll("tr.rz-datatable-edit")[0].QuerySelectorAll(".rz-chkbox-box")[1].Click();
            // The minimum charge is set to 3, and that value is read back from the public endpoint
            // below.
            page.Find("input[name=minChargeAmount]").Change("3");
            Click(page, "Save Changes");
            WaitFor(page, "Merchant Updated!");

            // A new render reads the saved merchant back from the server.
            var again = Render<MerchantPaySettings>(ctx);
            WaitFor(again, "Maple Dental Care");
            Assert.Equal("MapleSmiles", again.Find("input[name=ShortName]").GetAttribute("value"));
            Assert.Contains("billing@mapledental.test", again.Markup);
            // The public search by the new short name, in lower case, returns the saved minimum
            // charge.
            var pub = await fresh.CreateClient().GetFromJsonAsync<MerchantPubInfo>("/_api/pub/Merchant/SearchByName?strSearch=maplesmiles");
            Assert.Equal(3, pub.MerchantFPInfo.minChargeAmount);
        }
    }
}
