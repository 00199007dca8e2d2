/*
 * Drives the public pages through bUnit on client contexts from the Site fixture, using
 * PageActions to fill in forms, click and wait for text. It also checks the public payment and
 * search routes and sign-in directly over HTTP. FillForm prepares a card payment from the form's
 * own test values, while Payment builds a request body by hand so the server's checks can be
 * tested apart from the page. The fee and rate-limit tests post to a fresh Site, so payments made
 * by other tests do not count.
 */
using System.Net;
using System.Net.Http.Json;
using Bunit;
using GarlaTix.Client.Pages;
using GarlaTix.Client.Shared;
using QuadeRio.Shared;
using Xunit;

namespace GarlaTix.Tests
{
    using static PageActions;

    /// <summary>The public jobs: find a merchant, pay it by card or ACH, read the terms; and signing in.</summary>
    public class PublicJobsTests : IClassFixture<Site>
    {
        private static readonly Guid Sunrise = Guid.Parse("3e7c0000-0000-4000-8000-000000000001");
        private static readonly Guid Harbor = Guid.Parse("3e7c0000-0000-4000-8000-000000000002");
        private readonly Site site;

        public PublicJobsTests(Site site)
        {
            this.site = site;
        }

        /// <summary>Fills the payment form with its own test values, then the amount and the terms.</summary>
        private static void FillForm(IRenderedComponent<TestHost> page, string amount)
        {
            // Waits for the test-fill button to appear before clicking it.
            WaitFor(page, "Fill Test Info");
            Click(page, "Fill Test Info");
            // The expiry year is moved two years ahead so the card is never out of date.
            page.WaitForElement("input[name=cardExpirationYear]", Wait).Change((DateTime.Today.Year + 2).ToString());
            page.Find("input[name=PayAmount]").Change(amount);
            page.Find("input[name=termsChbx]").Change(true);
        }

        [Fact]
        public async Task Home_page_finds_a_merchant_by_name_and_takes_a_card_payment()
        {
            await using var ctx = await site.ClientAsync();
            var page = Render<GarlaTix.Client.Pages.Index>(ctx);

            // Typing a name runs the lookup that shows the payment form; an amount of 100 then
            // shows a total of $103.20 before paying.
            page.WaitForElement("#nameSearch", Wait).Change("Sunrise Bakery");
            FillForm(page, "100");
            WaitFor(page, "$103.20");
            Click(page, "Pay Now");

            WaitFor(page, "Thank you for your payment");
        }

        [Fact]
        public async Task Home_page_finds_by_phone_and_says_when_a_name_is_unknown()
        {
            await using var ctx = await site.ClientAsync();
            var page = Render<GarlaTix.Client.Pages.Index>(ctx);

            // An unknown name shows a message instead of a form.
            page.WaitForElement("#nameSearch", Wait).Change("No Such Shop");
            WaitFor(page, "Merchant not found, please try again");

            // The masked box reads its typed value back from the browser.
            ctx.JSInterop.Setup<string>("Radzen.getInputValue", _ => true).SetResult("(555) 345-6789");
            // The phone lookup uses the value set up in JS interop above, and it finds Maple.
            page.Find("#phoneSearch").Change("(555) 345-6789");
            WaitFor(page, "Maple Dental Care");
        }

        [Fact]
        public async Task Pay_link_takes_an_ACH_payment_and_declines_a_card_that_fails_the_Luhn_check()
        {
            await using var ctx = await site.ClientAsync();
            // The Pay page takes the merchant's short name as a parameter.
            var page = Render<Pay>(ctx, c => c.Add(x => x.shortname, "sunrisebakery"));
            FillForm(page, "50");
            // This number fails the Luhn check, so the payment is declined.
            page.Find("input[name=cardNumber]").Change("4005510000000014");
            Click(page, "Pay Now");
            WaitFor(page, "Sorry, your payment was declined");

            // A new render gives a clean form for the ACH attempt.
            page = Render<Pay>(ctx, c => c.Add(x => x.shortname, "sunrisebakery"));
            FillForm(page, "50");
            FillAch(page);
            // ACH's fee: one dollar plus half a percent.
            WaitFor(page, "$51.25");
            // For 50, the fee is 1 + 0.25 = 1.25, giving the $51.25 total waited for above.
            Click(page, "Pay Now");
            WaitFor(page, "Thank you for your payment");
        }

        [Fact]
        public async Task Pay_link_of_an_unknown_merchant_reports_the_failed_lookup_and_shows_no_payment_form()
        {
            await using var ctx = await site.ClientAsync();
            var page = Render<Pay>(ctx, c => c.Add(x => x.shortname, "nosuchshop"));
            WaitFor(page, "Something went wrong");
            // The rest of the page's start runs on after the lookup's report.
            await Task.Delay(500);
            Assert.Empty(page.FindComponents<GarlaTix.Client.Shared.Pay.PaymentForm>());
        }

        [Fact]
        public async Task Terms_page_shows_the_terms()
        {
            await using var ctx = await site.ClientAsync();
            var page = Render<Terms>(ctx);
            Assert.Contains("Terms and Conditions", page.Markup);
        }

        /// <summary>
        /// The admin sees both menus, the owner and the clerk see only the merchant items, and a
        /// signed-out visitor sees neither.
        /// </summary>
        [Theory]
        [InlineData(Site.Admin, true, true)]
        [InlineData(Site.Owner, true, false)]
        [InlineData(Site.Clerk, true, false)]
        [InlineData(null, false, false)]
        public async Task Menu_follows_the_signed_in_users_role(string user, bool merchantItems, bool adminItems)
        {
            await using var ctx = await site.ClientAsync(user);
            var menu = Render<NavMenu>(ctx);
            Assert.Equal(merchantItems, menu.Markup.Contains("Virtual Terminal"));
            // Matching ">Admin<" finds only an element whose whole text is Admin, not other words
            // that contain it.
            Assert.Equal(adminItems, menu.Markup.Contains(">Admin<"));
        }

        [Fact]
        public async Task A_locked_out_user_or_a_wrong_password_cannot_sign_in()
        {
            // SignInAsync gives null when sign-in is refused, whether for a locked-out account or
            // a wrong password.
            Assert.Null(await site.SignInAsync("locked@garlatix.test"));
            Assert.Null(await site.SignInAsync(Site.Owner, "wrong"));
        }

        /// <summary>
        /// Builds a public payment body by hand; the client-side rate carries a fixed fee for the
        /// server to ignore, and ACH details are set only for the ACH method.
        /// </summary>
        private static PaymentFormInfo Payment(Guid merchant, double amount, string method = "Credit", double fixedFee = 0) => new PaymentFormInfo
        {
            merchantInfo = new MerchantPubInfo { MerchantUID = merchant, CreditRate = new Rate { transFixedFee = fixedFee } },
            PayMethod = method,
            orderInfo = new OrderInfo { PayAmount = amount },
            billingInfo = new BillingInfo { billToFirstName = "Ann", billToLastName = "Lee" },
            cardInfo = new CardInfo { cardNumber = "4111111111111111", cardExpirationMonth = "12", cardExpirationYear = (DateTime.Today.Year + 1).ToString(), cardCVV = "123" },
            achInfo = method == "ACH" ? new ACHInfo { routingNumber = "011000015", accountNumber = "1234567" } : null
        };

        [Fact]
        public async Task Server_takes_the_fee_from_the_stored_rate_and_refuses_what_the_merchant_does_not_take()
        {
            using var fresh = new Site();
            var http = fresh.CreateClient();

            // Although the body claims a fixed fee of 99, the fee on 10 is 0.59, taken from
            // Sunrise's stored rate.
            var paid = await (await http.PostAsJsonAsync("/_api/pub/Payments/Pay/", Payment(Sunrise, 10, fixedFee: 99))).Content.ReadFromJsonAsync<TransactionPubInfo>();
            Assert.Equal("Success", paid.response_message);
            Assert.Equal(0.59, paid.ConvienenceFee);

            // Harbor's minimum is $10.00, so 9.99 is refused; Harbor also takes no ACH.
            var small = await (await http.PostAsJsonAsync("/_api/pub/Payments/Pay/", Payment(Harbor, 9.99))).Content.ReadFromJsonAsync<TransactionPubInfo>();
            Assert.Equal("The smallest payment this merchant takes is $10.00", small.response_message);

            var ach = await (await http.PostAsJsonAsync("/_api/pub/Payments/Pay/", Payment(Harbor, 20, "ACH"))).Content.ReadFromJsonAsync<TransactionPubInfo>();
            Assert.Equal("This merchant does not take ACH payments", ach.response_message);
        }

        [Fact]
        public async Task Search_keeps_to_what_the_merchant_allows_and_to_active_merchants()
        {
            var http = site.CreateClient();
            // A name search with a match answers 200, and a search with none answers 204; the
            // test's name gives the reasons for the last two: what the merchant allows, and only
            // active merchants.
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/_api/pub/Merchant/SearchByName?strSearch=HARBORAUTO")).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync("/_api/pub/Merchant/SearchByPhone?strPhone=" + Uri.EscapeDataString("+1 (555) 234-5678"))).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync("/_api/pub/Merchant/SearchByName?strSearch=Oldtown%20Books")).StatusCode);
        }

        [Fact]
        public async Task Public_payments_past_the_rate_limit_answer_429()
        {
            using var fresh = new Site();
            var http = fresh.CreateClient();
            var codes = new List<HttpStatusCode>();
            // Four quick payments from one client on a fresh Site: three pass and the fourth gets
            // 429, so the limit lets three through.
            for (int i = 0; i < 4; i++)
            {
                codes.Add((await http.PostAsJsonAsync("/_api/pub/Payments/Pay/", Payment(Sunrise, 10))).StatusCode);
            }
            Assert.Equal(new[] { HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.OK, (HttpStatusCode)429 }, codes);
        }
    }
}
