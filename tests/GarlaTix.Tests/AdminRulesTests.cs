/*
 * Checks admin rules through the server's HTTP API: saving merchants, removing merchant users,
 * per-address rate rules, reading logs, and the automatic flagging of public payers. Each test
 * builds a Site of its own. It signs in with SignInAsync and wraps the token with ApiClient, so
 * changes stay inside that test. From stamps an X-Real-IP header on a request. CallerAddress, when
 * added to a server made by WithWebHostBuilder, copies that header into the connection's remote
 * address before later middleware runs. Card builds a credit payment for the Sunrise merchant that
 * differs only in amount and card number.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using QuadeRio.Shared;
using Xunit;

namespace GarlaTix.Tests
{
    /// <summary>The rules the admin jobs rest on, through the server's calls.</summary>
    public class AdminRulesTests
    {
        /// <summary>
        /// A merchant id compared with the merchants the Owner user still belongs to after Sunrise
        /// drops that user.
        /// </summary>
        private static readonly Guid Harbor = Guid.Parse("3e7c0000-0000-4000-8000-000000000002");
        /// <summary>
        /// User ids stored as MerchantUsers.UserId, checked against the assignments returned by
        /// GetMerchantUsers.
        /// </summary>
        private const string Owner = "5d0c1a8e-6f1b-4c1e-9a53-0a1d2e3f4a02", Clerk = "5d0c1a8e-6f1b-4c1e-9a53-0a1d2e3f4a03", Locked = "5d0c1a8e-6f1b-4c1e-9a53-0a1d2e3f4a04";

        [Fact]
        public async Task UpdateMerchant_adds_when_the_id_is_empty_and_else_updates_that_merchant_keeping_its_logo()
        {
            // A private Site, because this test adds a merchant and edits it.
            using var site = new Site();
            var admin = site.ApiClient(await site.SignInAsync(Site.Admin));
            var m = await admin.GetFromJsonAsync<Merchant>("_api/Admin/GetMerchant?merchantUID=" + AdminJobsTests.Maple);
            // Maple's full record is reused so that the post carries fees and email contacts. An
            // empty MerchantUID makes UpdateMerchant add a new merchant instead of overwriting
            // Maple.
            m.MerchantUID = Guid.Empty;
            m.ShortName = "mapletwo";
            m.AssignedUsers = new List<MerchantUsers> { new MerchantUsers { UserId = Owner } };
            // The response body is the id of the saved merchant, which here is the newly added
            // one.
            var added = await (await admin.PostAsJsonAsync("_api/Admin/UpdateMerchant/", m)).Content.ReadFromJsonAsync<Guid>();

            var copy = await admin.GetFromJsonAsync<Merchant>("_api/Admin/GetMerchant?merchantUID=" + added);
            Assert.Equal("mapletwo", copy.ShortName);
            Assert.Equal(new[] { Owner }, copy.AssignedUsers.Select(x => x.UserId));
            // The copied fee is rekeyed to the new merchant and gets a FeeUID of its own, so the
            // two merchants share no fee row. Every email contact is rekeyed the same way.
            Assert.Equal(added, Assert.Single(copy.Fees).MerchantUID);
            Assert.NotEqual(m.Fees[0].FeeUID, copy.Fees[0].FeeUID);
            Assert.All(copy.EmailContacts, x => Assert.Equal(added, x.MerchantUID));

            // Three bytes are uploaded as the logo. The later save sends Logo as null, and the
            // read that follows still returns those three bytes, so an update without a logo keeps
            // the stored one.
            var logo = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", "logo.png" } };
            (await admin.PostAsync("/_api/shared/Merchant/UploadLogo/" + added, logo)).EnsureSuccessStatusCode();
            copy.CompanyName = "Maple Two";
            copy.Logo = null;
            Assert.Equal(added, await (await admin.PostAsJsonAsync("_api/Admin/UpdateMerchant/", copy)).Content.ReadFromJsonAsync<Guid>());

            var merchants = await admin.GetFromJsonAsync<List<Merchant>>("_api/Admin/GetMerchants/");
            // Five merchants after one add shows that the second save, which carried the new id,
            // added nothing. Maple's unchanged name shows that it touched only that id.
            Assert.Equal(5, merchants.Count);
            Assert.Equal("Maple Dental Care", merchants.Single(x => x.MerchantUID == AdminJobsTests.Maple).CompanyName);
            Assert.Equal(new byte[] { 1, 2, 3 }, (await admin.GetFromJsonAsync<Merchant>("_api/Admin/GetMerchant?merchantUID=" + added)).Logo.Logo);

            // The public finds the saved merchant by its short name and pays it.
            var pub = site.CreateClient();
            // The public search finds the merchant by its short name written in lower case, so the
            // match ignores case.
            Assert.Equal("Maple Two", (await pub.GetFromJsonAsync<MerchantPubInfo>("/_api/pub/Merchant/SearchByName?strSearch=mapletwo")).CompanyName);
            // Card defaults to Sunrise, so the merchant is switched to the new one before paying.
            var card = Card(10, "4111111111111111");
            card.merchantInfo.MerchantUID = added;
            Assert.Equal("Success", (await (await pub.PostAsJsonAsync("/_api/pub/Payments/Pay/", card)).Content.ReadFromJsonAsync<TransactionPubInfo>()).response_message);

            // A short name another merchant has is refused, and nothing is added.
            copy.MerchantUID = Guid.Empty;
            copy.ShortName = "SunriseBakery";
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("_api/Admin/UpdateMerchant/", copy)).StatusCode);
            Assert.Equal(5, (await admin.GetFromJsonAsync<List<Merchant>>("_api/Admin/GetMerchants/")).Count);
        }

        [Fact]
        public async Task Users_dropped_from_a_merchant_lose_only_that_merchant()
        {
            using var site = new Site();
            var admin = site.ApiClient(await site.SignInAsync(Site.Admin));
            // The edit form's order: UpdateMerchant with only the kept user, then
            // DeleteMerchantUsers for each dropped pair.
            var sunrise = await admin.GetFromJsonAsync<Merchant>("_api/Admin/GetMerchant?merchantUID=" + AdminJobsTests.Sunrise);
            // The edit form sends the kept users with the merchant, then the dropped ones.
            sunrise.AssignedUsers = new List<MerchantUsers> { new MerchantUsers { MerchantUID = AdminJobsTests.Sunrise, UserId = Clerk } };
            (await admin.PostAsJsonAsync("_api/Admin/UpdateMerchant/", sunrise)).EnsureSuccessStatusCode();
            (await admin.PostAsJsonAsync("_api/Admin/DeleteMerchantUsers/", new[]
            {
                new MerchantUsers { MerchantUID = AdminJobsTests.Sunrise, UserId = Owner },
                new MerchantUsers { MerchantUID = AdminJobsTests.Sunrise, UserId = Locked }
            })).EnsureSuccessStatusCode();

            // Sunrise keeps only Clerk. Owner keeps the Harbor assignment, so a deletion removes
            // the given merchant-and-user pair, not every row of that user.
            var all = await admin.GetFromJsonAsync<List<MerchantUsers>>("_api/Admin/GetMerchantUsers/");
            Assert.Equal(new[] { Clerk }, all.Where(x => x.MerchantUID == AdminJobsTests.Sunrise).Select(x => x.UserId));
            Assert.Equal(new[] { Harbor }, all.Where(x => x.UserId == Owner).Select(x => x.MerchantUID));
            var owner = site.ApiClient(await site.SignInAsync(Site.Owner));
            // The owner's own view agrees: one merchant left.
            Assert.Equal(1, await owner.GetFromJsonAsync<int>("/_api/shared/GetUserMerchantCount"));
        }

        /// <summary>
        /// Builds a request that names its caller by X-Real-IP. A null body sends no content.
        /// </summary>
        private static HttpRequestMessage From(string ip, HttpMethod method, string url, object body = null)
        {
            var request = new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) };
            request.Headers.Add("X-Real-IP", ip);
            return request;
        }

        [Fact]
        public async Task An_added_IP_rule_limits_that_address_at_once_until_it_is_deleted()
        {
            using var site = new Site();
            var admin = site.ApiClient(await site.SignInAsync(Site.Admin));
            var http = site.CreateClient();
            // A policy for one address with a single rule: the public SearchByName endpoint,
            // period "1m", limit 1.
            var rule = new PubIpRatePolicy { Ip = "198.51.100.20", Rules = { new PubIpRateRule { Endpoint = "*:/_api/pub/Merchant/SearchByName", Period = "1m", Limit = 1 } } };
            // An address that can't be parsed as an IP is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("_api/Admin/IpRateRules/Add", new PubIpRatePolicy { Ip = "not an ip", Rules = rule.Rules })).StatusCode);
            (await admin.PostAsJsonAsync("_api/Admin/IpRateRules/Add", rule)).EnsureSuccessStatusCode();

            // Sends the search as the given address and returns only the status code.
            async Task<HttpStatusCode> Search(string ip) => (await http.SendAsync(From(ip, HttpMethod.Get, "/_api/pub/Merchant/SearchByName?strSearch=sunrisebakery"))).StatusCode;
            // The first call passes, and the second within the period gets 429. A different
            // address is not held back by this rule.
            Assert.Equal(HttpStatusCode.OK, await Search("198.51.100.20"));
            Assert.Equal((HttpStatusCode)429, await Search("198.51.100.20"));
            Assert.Equal(HttpStatusCode.OK, await Search("198.51.100.21"));

            (await admin.PostAsJsonAsync("_api/Admin/IpRateRules/Delete", rule)).EnsureSuccessStatusCode();
            // After the delete, the same address passes again at once, even though the period has
            // not run out. Limits therefore follow the stored rules from the moment they change.
            Assert.Equal(HttpStatusCode.OK, await Search("198.51.100.20"));
            // The rule list is empty again after the delete.
            Assert.Empty(await admin.GetFromJsonAsync<List<PubIpRatePolicy>>("/_api/admin/IpRateRules/Get"));
        }

        [Fact]
        public async Task Logs_are_read_for_the_span_the_browser_names_in_its_culture()
        {
            using var site = new Site();
            // A wrong password makes SignInAsync return null, and it writes the refused sign-in
            // line that the log reads below look for.
            Assert.Null(await site.SignInAsync(Site.Clerk, "wrong"));
            var admin = site.ApiClient(await site.SignInAsync(Site.Admin));
            var us = CultureInfo.GetCultureInfo("en-US");
            // Formats start and end the way the named culture writes dates. It sends that language
            // as Accept-Language, so the server has to parse the dates in the caller's culture.
            // With no language, the dates are written in en-US and no header is sent.
            async Task<List<logMessage>> Read(DateTime start, DateTime end, string language = null)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/_api/admin/Logs/Read?start=" + Uri.EscapeDataString(start.ToString(language == null ? us : CultureInfo.GetCultureInfo(language)))
                    + "&end=" + Uri.EscapeDataString(end.ToString(language == null ? us : CultureInfo.GetCultureInfo(language))));
                if (language != null)
                {
                    request.Headers.Add("Accept-Language", language);
                }
                var response = await admin.SendAsync(request);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<List<logMessage>>();
            }

            // The same five-minute span is found in en-US form and in de-DE form, which writes day
            // before month with dots.
            Assert.Contains(await Read(DateTime.Now.AddMinutes(-5), DateTime.Now), x => x.Message.Contains("Sign-in refused for clerk@garlatix.test"));
            Assert.Contains(await Read(DateTime.Now.AddMinutes(-5), DateTime.Now, "de-DE"), x => x.Message.Contains("Sign-in refused for clerk@garlatix.test"));
            // A span two to three days back holds no entries at all.
            Assert.Empty(await Read(DateTime.Now.AddDays(-3), DateTime.Now.AddDays(-2)));
            // Words that are not dates are refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/_api/admin/Logs/Read?start=soon&end=later")).StatusCode);
        }

        /// <summary>Lets a test name the caller's address, as a proxy in front of the server would.</summary>
        private class CallerAddress : IStartupFilter
        {
            /// <summary>
            /// The middleware is registered before next(app) adds the app's own pipeline, so the
            /// remote address is already replaced when later middleware reads it. A missing or
            /// unparsable header leaves the real address in place.
            /// </summary>
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                app.Use((ctx, go) =>
                {
                    if (IPAddress.TryParse(ctx.Request.Headers["X-Real-IP"], out var ip))
                    {
                        ctx.Connection.RemoteIpAddress = ip;
                    }
                    return go(ctx);
                });
                next(app);
            };
        }

        /// <summary>
        /// The expiry is December of next year, so the card is never expired whenever the test
        /// runs.
        /// </summary>
        private static PaymentFormInfo Card(double amount, string number) => new PaymentFormInfo
        {
            merchantInfo = new MerchantPubInfo { MerchantUID = AdminJobsTests.Sunrise },
            PayMethod = "Credit",
            orderInfo = new OrderInfo { PayAmount = amount },
            billingInfo = new BillingInfo { billToFirstName = "Ann", billToLastName = "Lee" },
            cardInfo = new CardInfo { cardNumber = number, cardExpirationMonth = "12", cardExpirationYear = (DateTime.Today.Year + 1).ToString(), cardCVV = "123" }
        };

        [Fact]
        public async Task Three_declines_or_payments_below_the_minimum_flag_the_public_address_but_never_the_terminal()
        {
            using var site = new Site();
            // The admin token is taken from the plain site and sent with every payment and rules
            // read below.
            string token = await site.SignInAsync(Site.Admin);
            // This derived server adds CallerAddress, so the X-Real-IP that From sets becomes each
            // payer's remote address.
            using var server = site.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddTransient<IStartupFilter, CallerAddress>()));
            var http = server.CreateClient();
            // Sends the payment to the public path by default. The result isn't checked, because
            // only the rules written as a side effect matter.
            async Task Pay(string ip, double amount, string number = "4111111111111111", string path = "/_api/pub/Payments/Pay/")
            {
                var request = From(ip, HttpMethod.Post, path, Card(amount, number));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                await http.SendAsync(request);
            }
            // Renders an address's policy as "period:limit" pairs joined by spaces, or as an empty
            // string when no policy exists.
            async Task<string> Rules(string ip)
            {
                var admin = server.CreateClient();
                admin.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var policy = (await admin.GetFromJsonAsync<List<PubIpRatePolicy>>("/_api/admin/IpRateRules/Get")).SingleOrDefault(x => x.Ip == ip);
                return policy == null ? "" : string.Join(" ", policy.Rules.Select(r => r.Period + ":" + r.Limit));
            }

            // The first two payments with this card number leave no rule. The third adds a
            // one-hour limit of three.
            await Pay("198.51.100.30", 10, "4111111111111112");
            await Pay("198.51.100.30", 10, "4111111111111112");
            Assert.Equal("", await Rules("198.51.100.30"));
            await Pay("198.51.100.30", 10, "4111111111111112");
            Assert.Equal("1h:3", await Rules("198.51.100.30"));

            // A payment of 4.99 adds the 1h:3 rule at once. A second one, of 1, adds 1d:3 beside
            // it.
            await Pay("198.51.100.31", 4.99);
            Assert.Equal("1h:3", await Rules("198.51.100.31"));
            await Pay("198.51.100.31", 1);
            Assert.Equal("1h:3 1d:3", await Rules("198.51.100.31"));

            // The same low payment through the shared terminal path flags nothing.
            await Pay("198.51.100.32", 1, path: "/_api/shared/Payments/Pay/");
            Assert.Equal("", await Rules("198.51.100.32"));
        }
    }
}
