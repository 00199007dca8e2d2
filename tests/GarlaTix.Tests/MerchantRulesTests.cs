/*
 * Checks, over HTTP against a hosted Site, the server rules that the merchant pages rest on. These
 * rules are which merchants and transactions a signed-in user may reach, how transaction queries
 * filter, count, page and group, how sales are voided or refunded, and what a merchant update and
 * a logo upload keep. Api signs a user in and returns a client for that user, while Query and
 * Refund wrap the two transaction posts that most tests repeat. Tests that only read use the
 * shared fixture, and tests that pay, refund or update build their own Site so the seeded data
 * that other tests count stays as it was.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using QuadeRio.Server;
using QuadeRio.Shared;
using Xunit;

namespace GarlaTix.Tests
{
    /// <summary>The rules the merchant jobs rest on, asked of the server's shared calls.</summary>
    public class MerchantRulesTests : IClassFixture<Site>
    {
        /// <summary>
        /// Seeded merchant UIDs; the first test asserts that Maple is the only merchant the clerk
        /// user sees.
        /// </summary>
        public static readonly Guid Sunrise = Guid.Parse("3e7c0000-0000-4000-8000-000000000001");
        public static readonly Guid Harbor = Guid.Parse("3e7c0000-0000-4000-8000-000000000002");
        public static readonly Guid Maple = Guid.Parse("3e7c0000-0000-4000-8000-000000000003");
        private readonly Site site;

        public MerchantRulesTests(Site site)
        {
            this.site = site;
        }

        /// <summary>
        /// Signs the user in on the given site and wraps the result in an API client; because the
        /// site is a parameter, a test can use a fresh Site instead of the fixture.
        /// </summary>
        private static async Task<HttpClient> Api(Site site, string user) => site.ApiClient(await site.SignInAsync(user));

        /// <summary>
        /// Posts grid arguments to the transaction query; grouped goes into the path as True or
        /// False through bool's ToString, and a null Skip and Top ask for every row.
        /// </summary>
        private static async Task<List<TransactionPubInfo>> Query(HttpClient api, bool grouped, string filter = null, int? skip = null, int? top = null) =>
            await (await api.PostAsJsonAsync("_api/shared/Transactions/Query/" + grouped, new GridArgs { Filter = filter, Skip = skip, Top = top })).Content.ReadFromJsonAsync<List<TransactionPubInfo>>();

        /// <summary>
        /// Asks for a refund of an amount on a sale known only by its UID; failures come back as a
        /// response_message in the body, which the tests read instead of a status code.
        /// </summary>
        private static async Task<TransactionPubInfo> Refund(HttpClient api, Guid sale, double amount) =>
            await (await api.PostAsJsonAsync("_api/shared/Transactions/Refund", new RefundInfo { Transaction = new TransactionPubInfo { TransactionUID = sale }, Amount = amount }))
                .Content.ReadFromJsonAsync<TransactionPubInfo>();

        [Fact]
        public async Task A_merchant_user_sees_and_changes_only_its_own_merchants()
        {
            var clerk = await Api(site, Site.Clerk);
            // The clerk's list and count both show a single merchant, while the admin count covers
            // four merchants.
            Assert.Equal(new[] { Maple }, (await clerk.GetFromJsonAsync<List<MerchantPubInfo>>("_api/shared/Merchants/List")).Select(x => x.MerchantUID));
            Assert.Equal(1, await clerk.GetFromJsonAsync<int>("_api/shared/GetUserMerchantCount"));
            Assert.Equal(4, await (await Api(site, Site.Admin)).GetFromJsonAsync<int>("_api/shared/GetUserMerchantCount"));
            // With no filter, every row of the clerk's flat query belongs to Maple.
            Assert.All(await Query(clerk, false), t => Assert.Equal(Maple, t.MerchantUID));

            // The owner's list supplies a complete Sunrise record, email contacts included, which
            // is sent below as the clerk's update body.
            var sunrise = await (await Api(site, Site.Owner)).GetFromJsonAsync<List<MerchantPubInfo>>("_api/shared/Merchants/List?loadEmailContacts=true");
            var other = sunrise.First(x => x.MerchantUID == Sunrise);
            // Each route given a UID the clerk cannot reach answers 404, as if the record did not
            // exist.
            Assert.Equal(HttpStatusCode.NotFound, (await clerk.GetAsync("_api/shared/Merchants/GetbyUID?MerchantUID=" + Sunrise)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await clerk.PostAsJsonAsync("_api/shared/Merchants/Update/", other)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await clerk.GetAsync("_api/shared/Transactions/GetByUID?TransactionUID=" + MerchantJobsTests.Sale8)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await clerk.GetAsync("_api/shared/Transactions/SendCustReceiptEmail?TransactionUID=" + MerchantJobsTests.Sale8)).StatusCode);
            // The refund route reports the same case in its message instead of its status.
            Assert.Equal("Transaction not found", (await Refund(clerk, Guid.Parse(MerchantJobsTests.Sale8), 1)).response_message);
            var upload = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1 }), "file", "logo.png" } };
            // An upload of a logo for a merchant outside the clerk's reach is also refused with
            // 404.
            Assert.Equal(HttpStatusCode.NotFound, (await clerk.PostAsync("_api/shared/Merchant/UploadLogo/" + Sunrise, upload)).StatusCode);
        }

        /// <summary>
        /// The cases cover flat and grouped queries, both unfiltered and with filters over nested
        /// fields such as it.Merchant.CompanyName and it.Customer.LastName.
        /// </summary>
        [Theory]
        [InlineData(false, null)]
        [InlineData(true, null)]
        [InlineData(false, "(it.TransactionStatus != \"ERROR\") and (it.PaymentMethod in (\"Credit\"))")]
        [InlineData(true, "(it.Merchant.CompanyName in (\"Sunrise Bakery\")) and ((it.Customer.LastName.Contains(\"Nguyen\")) || (it.Customer.ipAddress.Contains(\"Nguyen\")))")]
        public async Task Query_count_and_grid_init_data_agree_on_the_rows_a_filter_selects(bool grouped, string filter)
        {
            var owner = await Api(site, Site.Owner);
            var rows = await Query(owner, grouped, filter);
            var args = new GridArgs { Filter = filter };
            // The count, totTransCount and both option lists must all match the rows the query
            // returned, with the options distinct and sorted.
            Assert.Equal(rows.Count, await (await owner.PostAsJsonAsync("_api/shared/Transactions/QueryCount/" + grouped, args)).Content.ReadFromJsonAsync<int>());
            var init = await (await owner.PostAsJsonAsync("_api/shared/Transactions/GridInitData/" + grouped, args)).Content.ReadFromJsonAsync<TransactionGridInitData>();
            Assert.Equal(rows.Count, init.totTransCount);
            Assert.Equal(rows.Select(x => x.Merchant.CompanyName).Distinct().OrderBy(x => x), init.MerchantsFilterOptions);
            Assert.Equal(rows.Select(x => x.TransactionStatus).Distinct().OrderBy(x => x), init.TransStatusFilterOptions);
            // Newest first; a page is a slice of the whole.
            Assert.Equal(rows.OrderByDescending(x => x.dtTransactionTimeStamp).Select(x => x.TransactionUID), rows.Select(x => x.TransactionUID));
            // Asking the server for Skip 2 and Top 3 must give the same three rows as slicing the
            // full result, so server paging keeps the newest-first order.
            Assert.Equal(rows.Skip(2).Take(3).Select(x => x.TransactionUID), (await Query(owner, grouped, filter, 2, 3)).Select(x => x.TransactionUID));
        }

        [Fact]
        public async Task Grouping_nests_refunds_and_voids_under_their_sale_unless_the_filter_leaves_the_sale_out()
        {
            var owner = await Api(site, Site.Owner);
            // A grouped result holds only sales at the top level, and Sale3 carries its single
            // refund as a related row.
            var grouped = await Query(owner, true);
            Assert.All(grouped, t => Assert.Equal("SALE", t.TransactionType));
            Assert.Equal(new[] { "REFUND" }, grouped.Single(t => t.TransactionUID == Guid.Parse(MerchantJobsTests.Sale3)).relatedTransactions.Select(x => x.TransactionType));
            // The flat rows count each sale and each nested row once, so both views list the same
            // transactions.
            Assert.Equal(grouped.Count + grouped.Sum(t => t.relatedTransactions.Count), (await Query(owner, false)).Count);

            // The one seeded refund is found, and then a one-second timestamp window selects it
            // alone; its sale falls outside the window, so grouping returns the refund itself at
            // the top level instead of dropping it.
            var refund = (await Query(owner, false, "TransactionType == \"REFUND\"")).Single();
            var alone = await Query(owner, true, "dtTransactionTimeStamp >= DateTime(\"" + refund.dtTransactionTimeStamp.ToString("u") + "\")"
                + " and dtTransactionTimeStamp < DateTime(\"" + refund.dtTransactionTimeStamp.AddSeconds(1).ToString("u") + "\")");
            Assert.Equal(refund.TransactionUID, alone.Single().TransactionUID);
            // A filter that names a field the rows do not have is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync("_api/shared/Transactions/Query/true", new GridArgs { Filter = "NoSuchField == 1" })).StatusCode);
        }

        [Fact]
        public async Task An_unsettled_sale_is_voided_once_a_settled_one_refunded_up_to_what_is_left()
        {
            // A fresh Site keeps these new sales and refunds out of the fixture whose rows the
            // other tests count.
            using var fresh = new Site();
            var clerk = await Api(fresh, Site.Clerk);
            // Each sale pays 100 to Maple with the card that MerchantJobsTests supplies.
            async Task<TransactionPubInfo> Sale() => await (await clerk.PostAsJsonAsync("_api/shared/Payments/Pay/", MerchantJobsTests.Card(Maple, 100))).Content.ReadFromJsonAsync<TransactionPubInfo>();
            async Task<string> Status(Guid uid) => (await clerk.GetFromJsonAsync<TransactionPubInfo>("_api/shared/Transactions/RefreshTransaction?TransactionUID=" + uid)).TransactionStatus;

            var first = await Sale();
            // The total includes the fee, so a payment of 100 becomes 103.20.
            Assert.Equal(103.2, first.TotalAmount);
            // The first sale is not settled yet, so a refund of 1 becomes a void of the whole
            // total, -103.20, and a second try is refused.
            var voided = await Refund(clerk, first.TransactionUID, 1);
            Assert.Equal(("Success", "VOID", -103.2), (voided.response_message, voided.TransactionType, voided.TotalAmount));
            Assert.Equal("This sale is already voided", (await Refund(clerk, first.TransactionUID, 1)).response_message);
            // Voiding leaves the sale itself READY on refresh.
            Assert.Equal("READY", await Status(first.TransactionUID));

            var second = await Sale();
            // On this Site a refresh settles the second sale, so it is refunded instead of voided.
            // After a refund of 40, at most 103.20 − 40 = 63.20 is left, so 63.21 is refused,
            // 63.20 is taken, and after that not even 0.01 remains.
            Assert.Equal("COMPLETE", await Status(second.TransactionUID));
            Assert.Equal(-40, (await Refund(clerk, second.TransactionUID, 40)).TotalAmount);
            Assert.Equal("The refund must be more than $0.00 and at most $63.20", (await Refund(clerk, second.TransactionUID, 63.21)).response_message);
            Assert.Equal("Success", (await Refund(clerk, second.TransactionUID, 63.2)).response_message);
            Assert.Equal("This sale is refunded in full", (await Refund(clerk, second.TransactionUID, 0.01)).response_message);
            // Both refunds are nested under the sale, in the order they were made.
            var sale = await clerk.GetFromJsonAsync<TransactionPubInfo>("_api/shared/Transactions/GetByUID?TransactionUID=" + second.TransactionUID);
            Assert.Equal(new[] { -40, -63.2 }, sale.relatedTransactions.Select(x => x.TotalAmount));
            // A transaction the clerk can reach, but which fails the settled-sale rule, is refused
            // by its state and not by ownership.
            Assert.Equal("Only a settled sale can be refunded", (await Refund(clerk, Guid.Parse("7a000000-0000-4000-8000-000000000016"), 1)).response_message);
        }

        /// <summary>A site whose gateway settles a sale only an hour after it was made.</summary>
        private class SlowSettleSite : Site
        {
            /// <summary>
            /// Adds a 60-minute settle delay after the base setup, so a sale made during the test
            /// cannot settle on refresh.
            /// </summary>
            protected override void ConfigureWebHost(IWebHostBuilder builder)
            {
                base.ConfigureWebHost(builder);
                builder.UseSetting("Gateway:SettleDelayMinutes", "60");
            }
        }

        [Fact]
        public async Task Refresh_settles_a_sale_only_once_the_settle_delay_has_passed()
        {
            // With an hour's delay, a sale refreshed at once stays READY, unlike the COMPLETE
            // status that a fresh Site gives above.
            using var slow = new SlowSettleSite();
            var clerk = await Api(slow, Site.Clerk);
            var sale = await (await clerk.PostAsJsonAsync("_api/shared/Payments/Pay/", MerchantJobsTests.Card(Maple, 20))).Content.ReadFromJsonAsync<TransactionPubInfo>();
            Assert.Equal("READY", (await clerk.GetFromJsonAsync<TransactionPubInfo>("_api/shared/Transactions/RefreshTransaction?TransactionUID=" + sale.TransactionUID)).TransactionStatus);
        }

        /// <summary>
        /// Names of letters and digits alone, in lower or mixed case, are free; Sunrise's name in
        /// upper case is taken, so the check ignores case, and a hyphen or an empty name fails.
        /// </summary>
        [Theory]
        [InlineData("mapledental", true)]
        [InlineData("MapleDental2", true)]
        [InlineData("SUNRISEBAKERY", false)]
        [InlineData("maple-dental", false)]
        [InlineData("", false)]
        public async Task A_short_name_is_free_when_letters_and_digits_only_and_no_other_merchant_has_it(string name, bool free)
        {
            var clerk = await Api(site, Site.Clerk);
            // The body is the bare word true or false, and bool.ToString gives True or False,
            // hence ToLower; passing Maple's UID keeps the clerk's own merchant out of the
            // comparison.
            Assert.Equal(free.ToString().ToLower(), await clerk.GetStringAsync("_api/shared/Merchants/CheckShortName?ShortName=" + Uri.EscapeDataString(name) + "&MerchantUID=" + Maple));
        }

        [Fact]
        public async Task Update_saves_only_the_pay_settings_and_keeps_the_uploaded_logo()
        {
            using var fresh = new Site();
            var clerk = await Api(fresh, Site.Clerk);
            // Loads the single Maple record with every optional part; it has no logo yet.
            var loaded = (await clerk.GetFromJsonAsync<List<MerchantPubInfo>>("_api/shared/Merchants/List?activeOnly=true&loadFPInfo=true&loadEmailContacts=true&loadLogo=true")).Single();
            Assert.Null(loaded.Logo);
            // The logo is posted before the update, so the update body still carries the null logo
            // loaded above.
            var upload = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 137, 80, 78, 71 }), "file", "logo.png" } };
            (await clerk.PostAsync("_api/shared/Merchant/UploadLogo/" + Maple, upload)).EnsureSuccessStatusCode();

            // A short name that another merchant already holds makes the whole update fail with
            // 400.
            loaded.ShortName = "sunrisebakery";
            Assert.Equal(HttpStatusCode.BadRequest, (await clerk.PostAsJsonAsync("_api/shared/Merchants/Update/", loaded)).StatusCode);
            // Of the four changed fields, the name and city are saved, while the status and credit
            // rate keep their stored values, Active and 0.30.
            loaded.ShortName = "maple2";
            loaded.City = "Verona";
            loaded.MerchantStatus = "Inactive";
            loaded.CreditRate = new Rate { transFixedFee = 0 };
            (await clerk.PostAsJsonAsync("_api/shared/Merchants/Update/", loaded)).EnsureSuccessStatusCode();

            // The record is reloaded without email contacts, which therefore come back null; the
            // logo posted earlier survives an update whose body had none.
            var saved = (await clerk.GetFromJsonAsync<List<MerchantPubInfo>>("_api/shared/Merchants/List?loadLogo=true")).Single();
            Assert.Equal(("maple2", "Verona", "Active", 0.3), (saved.ShortName, saved.City, saved.MerchantStatus, saved.CreditRate.transFixedFee));
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, saved.Logo.Logo);
            Assert.Null(saved.EmailContacts);
        }
    }
}
