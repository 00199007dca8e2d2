/*
 * Renders a payment page at /pay/{shortname} that looks up a merchant by its shortname through the
 * public API client and then shows a payment form for that merchant. OnInitializedAsync and
 * ResetForm both call SetupForm, which builds a fresh PaymentFormInfo with empty order, billing,
 * card and ACH parts and US billing defaults. Once the form reports success, a button to start a
 * new payment appears above the form. Caught exceptions are passed to the cascaded Error handler.
 */
using GarlaTix.Client.Shared;
using GarlaTix.Client.Shared.Pay;
using QuadeRio.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using System;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages
{
	[AllowAnonymous]
	[Route("/pay/{shortname}")]
	public class Pay : ComponentBase
	{
		[Inject]
		AuthenticationStateProvider AuthenticationStateProvider { get; set; }

		[CascadingParameter]
		public Error error { get; set; }

		[Parameter]
		public string shortname { get; set; }

		[Inject]
		NotificationService NotificationService { get; set; }

		[Inject]
		System.Net.Http.IHttpClientFactory ClientFactory { get; set; }
		
		

		private PaymentFormInfo payInfo;
		private bool loading;

		private bool PaymentComplete;

		/// <summary>
		/// Sequence numbers are fixed literals for each call site so the renderer can match frames
		/// between renders; any new element needs its own unused number.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "card");
			builder.AddMarkupContent(2, "<div class=\"card-header text-white ZentelixBG\">Make a Payment</div>");
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "card-body ZentelixLightBG");

			if (PaymentComplete)
			{
				builder.OpenComponent<RadzenButton>(5);
				builder.AddAttribute(6, "Text", "Start a new Payment");
				builder.AddAttribute(7, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetForm));
				builder.CloseComponent();
			}

			// The spinner shows until a merchant is known, so an empty shortname or a failed lookup
			// leaves the page on "Loading..." with no form.
			if (!loading && payInfo?.MerchantKnown == true)
			{
				builder.OpenComponent<PaymentForm>(8);
				builder.AddAttribute(9, "payInfo", payInfo);
				builder.AddAttribute(10, "OnPaymentSuccess", EventCallback.Factory.Create(this, OnPaymentSuccess));
				builder.CloseComponent();
			}
			else
			{
				builder.OpenElement(11, "div");
				builder.AddAttribute(12, "style", "text-align:center;");
				builder.OpenComponent<LoadingSpinnerLarge>(13);
				builder.CloseComponent();
				builder.CloseElement();
				builder.AddMarkupContent(14, "<div style=\"text-align:center;\"><p>Loading...</p></div>");
			}

			builder.CloseElement();
			builder.CloseElement();
		}

		protected override async Task OnInitializedAsync()
		{
			try
			{
				loading = true;

				// An empty shortname skips the lookup entirely, so payInfo stays null.
				if (!string.IsNullOrEmpty(shortname))
				{
					await SetupForm();
				}

				loading = false;
			}
			catch (Exception ex)
			{
				await error.HandleUnknownError(ex, true);
			}
		}

		private async Task SetupForm()
		{
			payInfo = new PaymentFormInfo();
			// getMerchant returns null after a failed lookup, and then the merchant is not known.
			payInfo.merchantInfo = await getMerchant(shortname);
			payInfo.MerchantKnown = payInfo.merchantInfo != null;
			payInfo.orderInfo = new OrderInfo();
			payInfo.billingInfo = new BillingInfo();
			payInfo.cardInfo = new CardInfo();
			payInfo.achInfo = new ACHInfo();
			// New billing data defaults to a US address, the +1 phone code and the Full AVS type.
			payInfo.billingInfo.billToPhoneCountryCode = "+1";
			payInfo.billingInfo.billToCountry = "US";
			payInfo.billingInfo.AVSType = "Full";
		}


		private async Task<MerchantPubInfo> getMerchant(string shortName)
		{
			try
			{
				var client = ClientFactory.CreateClient("QuadeRio.ServerAPIPub");
				// Escaping keeps spaces or ampersands in the shortname from breaking the query
				// string, so "a b&c" is sent as "a%20b%26c".
				return await client.GetFromJsonAsync<MerchantPubInfo>("_api/pub/Merchant/SearchByName?strSearch=" + Uri.EscapeDataString(shortName));
			}
			catch (Exception ex)
			{
				await error.HandleUnknownError(ex, true);
			}

			return null;
		}




		protected async Task OnPaymentSuccess()
		{
			try
			{
				// Only the flag is set here; the re-render that follows the callback shows the
				// new-payment button.
				PaymentComplete = true;

			}
			catch (Exception ex)
			{
				await error.HandleUnknownError(ex, true);
			}
		}

		protected async Task ResetForm()
		{
			try
			{
				// Setting loading shows the spinner while the merchant is fetched again, and
				// SetupForm replaces payInfo, so everything entered before is dropped.
				loading = true;
				PaymentComplete = false;
				await SetupForm();
				loading = false;
			}
			catch (Exception ex)
			{
				await error.HandleUnknownError(ex, true);
			}
		}


	}
}
