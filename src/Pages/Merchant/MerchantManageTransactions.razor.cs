/*
 * Lists a merchant's or admin's transactions in a grid. When the route carries a transaction UID,
 * it also fetches that one transaction and opens it in a dialog over the grid. The grid renders
 * straight away from fixed options, while the fetch and dialog happen during initialization. Any
 * failure there goes to the cascaded error handler.
 */
using QuadeRio.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Radzen;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using GarlaTix.Client.Shared;
using GarlaTix.Client.Services;
using GarlaTix.Client.Layout;
using GarlaTix.Client.Pages.SharedAuth;

namespace GarlaTix.Client.Pages.Merchant
{
	[Authorize(Roles = "Merchant, Admin")]
	[Route("/merchant/transactions")]
	[Route("/merchant/transactions/{transactionUID}")]
	public class MerchantManageTransactions : ComponentBase
	{
		[CascadingParameter] public Error error { get; set; }
		[Parameter] public string transactionUID { get; set; }

		/// <summary>
		/// Handed unchanged to TransactionsGrid on every render, with ten rows per page.
		/// </summary>
		public TransactionsGrid.TransGridOptions gridOptions = new TransactionsGrid.TransGridOptions
		{
			pageSize = 10,
			groupTransactions = true
		};

		[Inject] private NotificationService NotificationService { get; set; }
		[Inject] private DialogService DialogService { get; set; }
		[Inject] IHttpClientFactory ClientFactory { get; set; }
		[Inject] AuthenticationStateProvider AuthenticationStateProvider { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.AddMarkupContent(0, "<h3>Transactions</h3>");
			builder.OpenComponent<TransactionsGrid>(1);
			builder.AddAttribute(2, "options", gridOptions);
			builder.CloseComponent();
		}

		protected override async Task OnInitializedAsync()
		{
			try
			{
				// The bare /merchant/transactions route leaves the UID null, so only the grid is
				// shown; an empty segment is treated the same way.
				if (!string.IsNullOrEmpty(transactionUID))
				{
					var httpClient = ClientFactory.CreateClient("QuadeRio.ServerAPI");
					// The UID is escaped so characters such as & or spaces stay inside the query
					// value. A non-success response makes this call throw, which lands in the
					// catch below.
					var trans = await httpClient.GetFromJsonAsync<TransactionPubInfo>("/_api/shared/Transactions/GetByUID?TransactionUID=" + Uri.EscapeDataString(transactionUID));
					// The dialog gets the fetched transaction and showMerchant set to false. This
					// await lasts until the dialog is closed.
					await DialogService.OpenAsync<ViewTransaction>("View Transaction", new Dictionary<string, object>() { { "transaction", trans }, { "showMerchant", false } });
				}
			}
			catch (Exception ex)
			{
				await error.HandleUnknownError(ex, true);
			}
		}
	}
}
