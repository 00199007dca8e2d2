/*
 * Drives each admin page of the client with bUnit against a running site, signed in as Admin, then
 * checks the result twice: in the rendered rows and through the server's own API. Each test builds
 * its own Site, renders one page through the PageActions helpers, and acts on Radzen components on
 * the renderer's dispatcher via InvokeAsync. Clicks that save return before the server has the
 * change, so server-side checks go through Eventually. Get signs in separately, so its reads do
 * not depend on the page under test.
 */
using System.Net.Http.Json;
using AngleSharp.Dom;
using Bunit;
using GarlaTix.Client.Pages.Admin;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using QuadeRio.Shared;
using Xunit;

namespace GarlaTix.Tests
{
    using static PageActions;

    /// <summary>The admin jobs, each through the client's own page joined to the server, signed in as the seeded Admin.</summary>
    public class AdminJobsTests
    {
        /// <summary>
        /// Ids of seeded merchants. Maple is the merchant shown as Maple Dental Care with the short
        /// name mapledental, whose rows, fees and assignments several tests look up by this id.
        /// </summary>
        public static readonly Guid Sunrise = Guid.Parse("3e7c0000-0000-4000-8000-000000000001");
        public static readonly Guid Maple = Guid.Parse("3e7c0000-0000-4000-8000-000000000003");

        /// <summary>Clicks a button of the row that shows the text, again after the next render if the page was re-rendering.</summary>
        private static void ClickRow(IRenderedComponent<TestHost> page, string text, string button) =>
            page.WaitForAssertion(() => page.FindAll(".rz-data-row").Last(r => r.TextContent.Contains(text)).QuerySelectorAll("button")
                .First(b => b.TextContent.Contains(button)).Click(), Wait);

        /// <summary>
        /// The Ok button is looked for only inside .rz-dialog. The click is retried until the
        /// dialog has rendered or Wait runs out.
        /// </summary>
        private static void ConfirmOk(IRenderedComponent<TestHost> page) =>
            page.WaitForAssertion(() => Click(page, "Ok", ".rz-dialog"), Wait);

        /// <summary>
        /// Signs in as Admin anew on every call and reads the JSON with a fresh API client.
        /// </summary>
        public static async Task<T> Get<T>(Site site, string url) => await site.ApiClient(await site.SignInAsync(Site.Admin)).GetFromJsonAsync<T>(url);

        /// <summary>Retries a check of the server's state until it holds or five seconds pass.</summary>
        private static async Task Eventually(Func<Task> check)
        {
            // Attempts 0 to 49 swallow their failure and wait 100 ms; the failure of attempt 50
            // escapes the filter. That makes at most 51 checks, about five seconds of waiting.
            for (int i = 0; ; i++)
            {
                try
                {
                    await check();
                    // The first passing check ends the loop at once, so a state already reached
                    // costs no delay.
                    return;
                }
                catch (Exception) when (i < 50)
                {
                    await Task.Delay(100);
                }
            }
        }

        /// <summary>
        /// Posts 21 copies of Maple, three of them Inactive. The grid shows one page of 20 rows,
        /// while its Count reports all 25: 21 added plus the 4 seeded.
        /// </summary>
        [Fact]
        public async Task Merchants_page_filters_on_the_server_and_its_pager_counts_the_filtered_rows()
        {
            using var site = new Site();
            var admin = site.ApiClient(await site.SignInAsync(Site.Admin));
            var template = await admin.GetFromJsonAsync<Merchant>("_api/Admin/GetMerchant?merchantUID=" + Maple);
            for (int i = 1; i <= 21; i++)
            {
                // The same template object is posted on every pass, so its id, short name and
                // status are set again each time.
                template.MerchantUID = Guid.Empty;
                template.ShortName = "shop" + i;
                template.MerchantStatus = i <= 3 ? "Inactive" : "Active";
                (await admin.PostAsJsonAsync("_api/Admin/UpdateMerchant/", template)).EnsureSuccessStatusCode();
            }
            await using var ctx = await site.ClientAsync(Site.Admin);
            var page = Render<GridMerchants>(ctx);
            page.WaitForAssertion(() => Assert.Equal(20, Rows(page).Count), Wait);
            var grid = page.FindComponent<Radzen.Blazor.RadzenDataGrid<Merchant>>();
            Assert.Equal(25, grid.Instance.Count);

            var status = grid.Instance.ColumnsCollection.First(c => c.Property == "MerchantStatus");
            // Setting the filter and reloading run together on the renderer's dispatcher, as the
            // grid expects of any change made outside a UI event.
            await grid.InvokeAsync(async () =>
            {
                status.SetFilterValue("Inactive");
                await grid.Instance.Reload();
            });
            // Four rows pass the filter: the three posted as Inactive plus one seeded merchant
            // that is already Inactive. Count drops to 4 as well, so the pager counts only the
            // filtered rows.
            page.WaitForAssertion(() => Assert.Equal(4, Rows(page).Count), Wait);
            Assert.Equal(4, grid.Instance.Count);
        }

        [Fact]
        public async Task Merchant_form_adds_a_merchant_with_a_rate_made_from_the_form()
        {
            using var site = new Site();
            await using var ctx = await site.ClientAsync(Site.Admin);
            var page = Render<EditMerchant>(ctx);
            // Picks from a Radzen dropdown found by its Name. It selects the first of its Data
            // items that matches, as the dropdown's own selection would.
            async Task Pick<TValue>(string name, Func<object, bool> item)
            {
                var box = page.FindComponents<Radzen.DropDownBase<TValue>>().First(d => d.Instance.Name == name);
                await box.InvokeAsync(() => box.Instance.SelectItem(box.Instance.Data.Cast<object>().First(item)));
            }

            page.WaitForElement("input[name=CompanyName]", Wait).Change("Cedar Yoga");
            // The phone mask reads the masked text back from the browser's input.
            ctx.JSInterop.Setup<string>("Radzen.getInputValue", _ => true).SetResult("(555) 765-4321");
            // The typed value has no country code. The stored value checked below is "+1 (555)
            // 765-4321".
            page.Find("input[name=Phone]").Change("(555) 765-4321");
            page.Find("input[name=ShortName]").Change("cedaryoga");
            page.WaitForAssertion(() => Assert.Contains("check_circle_outline", page.Markup), Wait);
            await Pick<Guid>("AgentUID", a => ((Agent)a).AgentName == "Dana Whitfield");
            await Pick<string>("Gateway", g => (string)g == "Nuvei");
            // Waited for rather than found at once, since the terminal fields come after the Nuvei
            // gateway pick.
            page.WaitForElement("input[name=TerminalID]", Wait).Change("T-7788");
            page.Find("input[name=SharedSecret]").Change("s3cret");
            await Pick<Guid>("CreditRateUID", r => ((Rate)r).RateName == "Low Credit");
            Click(page, "Add Row");
            // The single contact added here is the one expected back below as the primary contact.
            page.WaitForElement(".rz-data-row input", Wait).Change("owner@cedaryoga.test");

            // The ACH rate is made in the AddRate dialog opened from the form, and picked on its close.
            page.FindAll("button").Where(b => b.TextContent.Trim() == "add_circle_outline").ElementAt(1).Click();
            page.WaitForElement(".rz-dialog input[name=RateName]", Wait).Change("Cedar ACH");
            page.Find(".rz-dialog input[name=transFixedFee]").Change("0.75");
            Click(page, "Save", ".rz-dialog");
            // The new rate counts as picked once a dropdown label shows its name. Saving the form
            // before that would leave the ACH rate empty.
            page.WaitForAssertion(() => Assert.Contains(page.FindAll(".rz-dropdown-label"), l => l.TextContent == "Cedar ACH"), Wait);
            Click(page, "Save");

            // One tuple compares all seven fields, so any mismatch fails the attempt and
            // Eventually reads the merchant list again.
            await Eventually(async () =>
            {
                var m = (await Get<List<Merchant>>(site, "_api/Admin/GetMerchants/")).Single(x => x.ShortName == "cedaryoga");
                Assert.Equal(("Cedar Yoga", "+1 (555) 765-4321", "T-7788", "Low Credit", "Cedar ACH", 0.75, "owner@cedaryoga.test"),
                    (m.CompanyName, m.PhoneNumber, m.NuveiInfo.TerminalID, m.CreditRate.RateName, m.ACHRate.RateName, m.ACHRate.transFixedFee, m.EmailContacts.Single(e => e.primaryContact).emailAddress));
            });
        }

        [Fact]
        public async Task Merchant_form_opens_a_merchant_stored_with_no_phone_number_or_only_its_country_code()
        {
            using var site = new Site();
            await using var ctx = await site.ClientAsync(Site.Admin);
            // Runs twice: once with no phone and once with only "+1 ". Each pass writes the value
            // straight into the store under its lock, then opens a new form on Maple.
            foreach (string phone in new[] { null, "+1 " })
            {
                site.Services.GetRequiredService<QuadeRio.Server.Store>().Write(d => d.Merchants.Single(m => m.MerchantUID == Maple).PhoneNumber = phone);
                var page = Render<EditMerchant>(ctx, c => c.Add(x => x.merchantUID, Maple));
                // The company name showing in the input is the sign that the form loaded despite
                // that phone value.
                page.WaitForAssertion(() => Assert.Equal("Maple Dental Care", page.Find("input[name=CompanyName]").GetAttribute("value")), Wait);
            }
        }

        [Fact]
        public async Task Merchants_page_deletes_a_merchant_after_the_confirm()
        {
            using var site = new Site();
            await using var ctx = await site.ClientAsync(Site.Admin);
            var page = Render<GridMerchants>(ctx);
            // Four seeded merchants. The "close" button of a row is the delete, which takes effect
            // only after the confirm dialog's Ok.
            page.WaitForAssertion(() => Assert.Equal(4, Rows(page).Count), Wait);

            ClickRow(page, "mapledental", "close");
            ConfirmOk(page);

            page.WaitForAssertion(() => Assert.Equal(3, Rows(page).Count), Wait);
            Assert.DoesNotContain(Rows(page), r => r.Contains("mapledental"));
            // Deleting the merchant also removes its fees and its user assignments on the server,
            // not just the merchant row.
            Assert.DoesNotContain(await Get<List<Fee>>(site, "_api/Admin/GetFees/"), f => f.MerchantUID == Maple);
            Assert.DoesNotContain(await Get<List<MerchantUsers>>(site, "_api/Admin/GetMerchantUsers/"), u => u.MerchantUID == Maple);
        }

        [Fact]
        public async Task Rates_page_adds_by_dialog_and_by_row_then_edits_and_deletes_the_new_row()
        {
            using var site = new Site();
            await using var ctx = await site.ClientAsync(Site.Admin);
            var page = Render<AdminRates>(ctx);
            // Three seeded rates; with one added by dialog and one by row, the server should list
            // 5.
            page.WaitForAssertion(() => Assert.Equal(3, Rows(page).Count), Wait);

            Click(page, "New Rate");
            page.WaitForElement(".rz-dialog input[name=RateName]", Wait).Change("Dialog Credit");
            var type = page.FindComponents<Radzen.Blazor.RadzenDropDown<string>>().First(d => d.Instance.Name == "RateType");
            await type.InvokeAsync(() => type.Instance.SelectItem("Credit"));
            Click(page, "Save", ".rz-dialog");
            // Row text reads name then type, so the dialog's rate shows as "Dialog Credit Credit".
            page.WaitForAssertion(() => Assert.Contains(Rows(page), r => r.StartsWith("Dialog Credit Credit")), Wait);

            Click(page, "Add Row");
            // The Change is retried inside WaitForAssertion until the inline row's input exists.
            page.WaitForAssertion(() => page.Find(".rz-data-row input").Change("Row ACH"), Wait);
            var rowType = page.FindComponents<Radzen.Blazor.RadzenDropDown<string>>().First();
            await rowType.InvokeAsync(() => rowType.Instance.SelectItem("ACH"));
            Click(page, "save");
            await Eventually(async () => Assert.Equal(5, (await Get<List<Rate>>(site, "_api/Admin/GetRates/")).Count));
            // The row added inline is edited and deleted with the id the server gave it.
            ClickRow(page, "Row ACH", "edit");
            page.WaitForElement(".rz-data-row input", Wait).Change("Row ACH edited");
            Click(page, "save");
            await Eventually(async () => Assert.Contains(await Get<List<Rate>>(site, "_api/Admin/GetRates/"), r => r.RateName == "Row ACH edited"));
            ClickRow(page, "Row ACH edited", "close");
            ConfirmOk(page);
            // StartsWith covers both the first and the edited name, so neither may remain.
            await Eventually(async () => Assert.DoesNotContain(await Get<List<Rate>>(site, "_api/Admin/GetRates/"), r => r.RateName.StartsWith("Row ACH")));
        }

        [Fact]
        public async Task Fees_page_lists_every_merchants_fees_and_a_fee_is_added_for_a_merchant_by_address()
        {
            using var site = new Site();
            await using var ctx = await site.ClientAsync(Site.Admin);
            // Opened by its address, through the program's router.
            ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/fees/new/" + Maple);
            var form = Render<GarlaTix.Client.App>(ctx);
            form.WaitForElement("input[name=FeeName]", Wait).Change("Statement");
            var frequency = form.FindComponent<Radzen.Blazor.RadzenDropDown<string>>();
            await frequency.InvokeAsync(() => frequency.Instance.SelectItem("Monthly"));
            form.Find("input[name=FeeValue]").Change("7.5");
            Click(form, "Save");
            await Eventually(async () => Assert.Contains(await Get<List<Fee>>(site, "_api/Admin/GetFees/"), f => f.FeeName == "Statement" && f.MerchantUID == Maple));

            var page = Render<AdminFees>(ctx);
            // The three seeded fees plus the new one, each row led by its merchant's company name
            // and ending with the value as entered.
            page.WaitForAssertion(() => Assert.Equal(new[]
            {
                "Harbor Auto Repair Setup One Time 99",
                "Maple Dental Care Compliance Annually 49",
                "Maple Dental Care Statement Monthly 7.5",
                "Sunrise Bakery Monthly Service Monthly 25"
            }, Rows(page)), Wait);
        }

        [Fact]
        public async Task Agents_page_adds_edits_and_deletes_and_keeps_an_agent_that_merchants_use()
        {
            using var site = new Site();
            await using var ctx = await site.ClientAsync(Site.Admin);
            var page = Render<AdminAgents>(ctx);
            // Two seeded agents; each row's text ends with its edit and close button labels.
            page.WaitForAssertion(() => Assert.Equal(new[] { "Dana Whitfield edit close", "Northwind Partners edit close" }, Rows(page)), Wait);

            Click(page, "Add Row");
            page.WaitForElement(".rz-data-row input[name=AgentName]", Wait).Change("Blue Ridge");
            Click(page, "save");
            // Shown where the server's list puts it once saved (the unsaved row is shown first).
            page.WaitForAssertion(() => Assert.Equal("Blue Ridge edit close", Rows(page)[2]), Wait);
            ClickRow(page, "Blue Ridge", "edit");
            page.WaitForElement(".rz-data-row input[name=AgentName]", Wait).Change("Blue Ridge Partners");
            Click(page, "save");
            await Eventually(async () => Assert.Contains(await Get<List<Agent>>(site, "_api/Admin/GetAgents/"), a => a.AgentName == "Blue Ridge Partners"));

            // Dana is assigned to merchants, so the delete is refused with a message and Dana
            // stays listed.
            ClickRow(page, "Dana", "close");
            ConfirmOk(page);
            page.WaitForAssertion(() => Assert.Contains("merchants are assigned to this agent", page.Markup), Wait);
            ClickRow(page, "Blue Ridge", "close");
            ConfirmOk(page);
            // Only the new agent was deleted, which leaves the two seeded agents as at the start.
            page.WaitForAssertion(() => Assert.Equal(new[] { "Dana Whitfield edit close", "Northwind Partners edit close" }, Rows(page)), Wait);
        }

        [Fact]
        public async Task Users_page_locks_a_user_out_until_a_time_and_a_past_time_unlocks()
        {
            using var site = new Site();
            await using var ctx = await site.ClientAsync(Site.Admin);
            var page = Render<AdminUsers>(ctx);
            page.WaitForAssertion(() => Assert.Equal(4, Rows(page).Count), Wait);

            // Opens the clerk's Lockout dialog, sets the date through the picker's ValueChanged,
            // then confirms with the dialog's own Lockout button.
            async Task LockClerk(DateTime until)
            {
                ClickRow(page, Site.Clerk, "Lockout");
                var picker = page.WaitForComponent<Radzen.Blazor.RadzenDatePicker<DateTime?>>(Wait);
                await picker.InvokeAsync(() => picker.Instance.ValueChanged.InvokeAsync(until));
                Click(page, "Lockout", ".rz-dialog");
            }

            await LockClerk(DateTime.Now.AddYears(1));
            page.WaitForAssertion(() => Assert.Contains(DateTime.Now.AddYears(1).Year.ToString(), Rows(page).First(r => r.Contains(Site.Clerk))), Wait);
            // A null sign-in result shows the lockout holds on the server, not just in the grid.
            Assert.Null(await site.SignInAsync(Site.Clerk));

            await LockClerk(DateTime.Now.AddDays(-1));
            // A past time lifts the lockout, but only once the save lands, hence the retries.
            await Eventually(async () => Assert.NotNull(await site.SignInAsync(Site.Clerk)));
        }

        [Fact]
        public async Task Settings_page_keeps_the_emails_added_and_removed_after_Save()
        {
            using var site = new Site();
            await using var ctx = await site.ClientAsync(Site.Admin);
            var page = Render<AdminSettings>(ctx);
            // The grid shows both lists together: the two notification emails and the one receipt
            // email.
            page.WaitForAssertion(() => Assert.Equal(3, Rows(page).Count), Wait);

            Click(page, "Add");
            page.WaitForElement(".rz-dialog input[name=Email]", Wait).Change("alerts@garlatix.test");
            Click(page, "Add", ".rz-dialog");
            page.WaitForAssertion(() => Assert.Equal(4, Rows(page).Count), Wait);
            // Removing audit@ brings the count back to 3, with alerts@ taking its place in the
            // notification list.
            ClickRow(page, "audit@", "close");
            page.WaitForAssertion(() => Assert.Equal(3, Rows(page).Count), Wait);
            Click(page, "Save");

            // Save posts the two lists one after the other, so both are waited for.
            await Eventually(async () =>
            {
                Assert.Equal(new[] { "ops@garlatix.test", "alerts@garlatix.test" }, await Get<List<string>>(site, "/_api/admin/Settings/GetNotificationEmails/"));
                Assert.Equal(new[] { "receipts@garlatix.test" }, await Get<List<string>>(site, "/_api/admin/Settings/GetReceiptEmails/"));
            });
        }

        [Fact]
        public async Task IP_rate_limits_page_adds_a_rule_looks_up_who_paid_from_the_address_and_deletes_it()
        {
            using var site = new Site();
            await using var ctx = await site.ClientAsync(Site.Admin);
            var page = Render<IPRateLimits>(ctx);
            page.WaitForElement("input[name=Ip]", Wait).Change("203.0.113.10");
            Click(page, "Add Rate Limit");
            // The find_in_page icon text is removed so each row can be compared as plain text: the
            // new rule for the address with its default values.
            page.WaitForAssertion(() => Assert.Equal(new[] { "203.0.113.10 1 *:/_api/pub/Payments/Pay; 1d; 2; close" }, Rows(page).Select(r => r.Replace("find_in_page ", ""))), Wait);

            // The row's first button looks up who paid from this address. The dialog is expected
            // to show one payment row, naming Alice.
            page.Find(".rz-data-row button").Click();
            page.WaitForAssertion(() => Assert.Contains("Alice", page.Find(".rz-dialog").TextContent), Wait);
            Assert.Single(Rows(page, ".rz-dialog"));

            ClickRow(page, "203.0.113.10", "close");
            ConfirmOk(page);
            // An empty list after the delete shows that the rule added here was the only one.
            await Eventually(async () => Assert.Empty(await Get<List<PubIpRatePolicy>>(site, "/_api/admin/IpRateRules/Get")));
        }

        [Fact]
        public async Task Debug_page_shows_the_server_version_and_its_log_and_a_row_opens_the_record()
        {
            using var site = new Site();
            // A refused sign-in with a wrong password is what puts the "Sign-in refused" line into
            // the log checked below.
            Assert.Null(await site.SignInAsync(Site.Owner, "wrong"));
            await using var ctx = await site.ClientAsync(Site.Admin);
            var page = Render<DebugPage>(ctx);
            // The version shown must match the server assembly's own version.
            page.WaitForAssertion(() => Assert.Contains(typeof(QuadeRio.Server.Store).Assembly.GetName().Version.ToString(), page.Markup), Wait);
            page.WaitForAssertion(() => Assert.Contains(Rows(page), r => r.Contains("Sign-in refused for owner@garlatix.test")), Wait);

            // Clicking the row's first cell opens the record in a dialog, whose text includes the
            // login path the request came in on.
            page.FindAll(".rz-data-row").First(r => r.TextContent.Contains("Sign-in refused")).QuerySelector("td").Click();
            page.WaitForAssertion(() => Assert.Contains("/Identity/Account/Login", page.Find(".rz-dialog").TextContent), Wait);
        }

        [Fact]
        public async Task A_transaction_opens_by_its_address()
        {
            using var site = new Site();
            await using var ctx = await site.ClientAsync(Site.Admin);
            // The transaction id is passed to the page as a string parameter, as taken from the
            // address. The dialog opens with the transaction's customer, Carla.
            var page = Render<AdminTransactions>(ctx, c => c.Add(x => x.transactionUID, "7a000000-0000-4000-8000-000000000003"));
            page.WaitForAssertion(() => Assert.Contains("Carla", page.Find(".rz-dialog").TextContent), Wait);
        }
    }
}
