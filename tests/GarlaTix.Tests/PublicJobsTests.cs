using Bunit;
using Xunit;

namespace GarlaTix.Tests
{
    /// <summary>The public jobs: find a merchant on the home page and pay it.</summary>
    public class PublicJobsTests : IClassFixture<Site>
    {
        private readonly Site site;

        public PublicJobsTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public async Task Home_page_finds_a_merchant_by_name_and_takes_a_card_payment()
        {
            await using var ctx = await site.ClientAsync();
            var page = ctx.Render<TestHost>(p => p.AddChildContent<GarlaTix.Client.Pages.Index>());

            page.WaitForElement("#nameSearch").Change("Sunrise Bakery");
            page.WaitForAssertion(() => Assert.Contains("Fill Test Info", page.Markup), TimeSpan.FromSeconds(5));
            page.FindAll("button").First(b => b.TextContent.Contains("Fill Test Info")).Click();
            page.Find("input[name=cardExpirationYear]").Change((DateTime.Today.Year + 2).ToString());
            page.Find("input[name=PayAmount]").Change("100");
            page.WaitForAssertion(() => Assert.Contains("$103.20", page.Markup));
            page.Find("input[name=termsChbx]").Change(true);
            page.FindAll("button").First(b => b.TextContent.Contains("Pay Now")).Click();

            page.WaitForAssertion(() => Assert.Contains("Thank you for your payment", page.Markup), TimeSpan.FromSeconds(5));
        }
    }
}
