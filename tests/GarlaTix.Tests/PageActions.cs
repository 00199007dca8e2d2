using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace GarlaTix.Tests
{
    /// <summary>What a user does on a rendered page, and what the page shows, for the job tests.</summary>
    public static class PageActions
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        /// <summary>Renders the page inside the test host, with the parameters given.</summary>
        public static IRenderedComponent<TestHost> Render<T>(BunitContext ctx, Action<ComponentParameterCollectionBuilder<T>> parameters = null) where T : IComponent =>
            ctx.Render<TestHost>(p => p.AddChildContent(parameters ?? (_ => { })));

        /// <summary>
        /// Clicks the first element of the selector whose text passes the test, once it is there. A
        /// render between finding and clicking gives the element a new handler, so the click is
        /// tried again on the element as it is then.
        /// </summary>
        public static void ClickOn(IRenderedComponent<TestHost> page, string selector, Func<string, bool> text) =>
            page.WaitForAssertion(() => page.FindAll(selector).First(x => text(x.TextContent)).Click(), Wait);

        public static void Click(IRenderedComponent<TestHost> page, string text, string within = "") => ClickOn(page, within + " button", t => t.Contains(text));

        /// <summary>Picks an item of a dropdown by its text.</summary>
        public static void Choose(IRenderedComponent<TestHost> page, string text) => ClickOn(page, "li", t => t.Trim() == text);

        /// <summary>Chooses ACH on a payment form and fills in a bank account the gateway approves.</summary>
        public static void FillAch(IRenderedComponent<TestHost> page)
        {
            Choose(page, "ACH");
            page.WaitForElement("input[name=accountHolderName]", Wait).Change("Bob Smith");
            page.Find("input[name=routingNumber]").Change("011000015");
            page.Find("input[name=accountNumber]").Change("123456789");
            Choose(page, "Checking");
        }

        /// <summary>The text of the nodes, one space between the texts of elements.</summary>
        public static string Words(IEnumerable<INode> nodes) =>
            string.Join(" ", nodes.SelectMany(n => n.GetDescendantsAndSelf()).OfType<IText>().SelectMany(t => t.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)));

        public static string Text(IRenderedComponent<TestHost> page) => Words(page.Nodes);

        public static List<string> Rows(IRenderedComponent<TestHost> page, string within = "") =>
            page.FindAll(within + " .rz-data-row").Select(r => Words(new[] { r })).ToList();

        public static void WaitFor(IRenderedComponent<TestHost> page, string text) =>
            page.WaitForAssertion(() => Assert.Contains(text, Text(page)), Wait);
    }
}
