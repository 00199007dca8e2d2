/*
 * Shows server log records in a Blazor page limited to the Admin role, as a filterable, sortable
 * and pageable Radzen grid between two date-time pickers, with a version label below. On
 * initialization the range is set to the last three days, the version string is fetched, and then
 * the logs are loaded. Changing either picker reloads the logs for the current range, and
 * selecting a row opens a dialog showing that record. Both requests go through the same named
 * HttpClient, and the pickers, grid and label render only once logRecords is non-null.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen;
using Radzen.Blazor;
using QuadeRio.Shared;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages.Admin
{
	/// <summary>
	/// The attribute gates access at routing, and the AuthorizeView in the render tree checks the
	/// same role again, rendering the text "Unauthorized" when it fails.
	/// </summary>
	[Authorize(Roles = "Admin")]
	[Route("/admin/debug")]
	public class DebugPage : ComponentBase
	{
		/// <summary>
		/// Stays null until the first load completes, so nothing but whitespace is rendered before
		/// then; if the server returns JSON null, the page stays empty.
		/// </summary>
		private List<logMessage>? logRecords;
		private string version;

		[Inject] private NotificationService NotificationService { get; set; }
		[Inject] private DialogService DialogService { get; set; }
		[Inject] private IHttpClientFactory ClientFactory { get; set; }
		/// <summary>
		/// Lower and upper bounds of the log query, two-way bound to the pickers and sent as the
		/// start and end query parameters.
		/// </summary>
		DateTime startFilter { get; set; }
		DateTime endFilter { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<AuthorizeView>(0);
			builder.AddAttribute(1, "Roles", "Admin");
			// Sequence numbers are fixed literals so the renderer can match frames between
			// renders; they must stay unique and must not be computed at runtime.
			builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(main => authorized =>
			{
				authorized.AddMarkupContent(3, "\r\n");
				if (logRecords != null)
				{
					authorized.AddContent(4, "            ");

					authorized.OpenComponent<RadzenDatePicker<DateTime>>(5);
					authorized.AddAttribute(6, "ShowTime", true);
					// Change triggers a reload, while ValueChanged below stores the picked value
					// into startFilter that LoadData reads.
					authorized.AddAttribute(7, "Change", EventCallback.Factory.Create<DateTime?>(this, LoadData));
					authorized.AddAttribute(8, "HourFormat", "12");
					authorized.AddAttribute(9, "DateFormat", "MM/dd/yyyy h:mm tt");
					authorized.AddAttribute(10, "Style", "overflow:hidden;");
					authorized.AddAttribute(11, "Value", startFilter);
					authorized.AddAttribute(12, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => { startFilter = value; }));
					// ValueExpression tells the picker which field it is bound to, as the
					// component expects alongside Value and ValueChanged.
					authorized.AddAttribute(13, "ValueExpression", (Expression<Func<DateTime>>)(() => startFilter));
					authorized.CloseComponent();
					authorized.AddMarkupContent(14, "\r\n            ");

					authorized.OpenComponent<RadzenDatePicker<DateTime>>(15);
					authorized.AddAttribute(16, "ShowTime", true);
					authorized.AddAttribute(17, "Change", EventCallback.Factory.Create<DateTime?>(this, LoadData));
					authorized.AddAttribute(18, "HourFormat", "12");
					authorized.AddAttribute(19, "DateFormat", "MM/dd/yyyy h:mm tt");
					authorized.AddAttribute(20, "Style", "overflow:hidden;");
					authorized.AddAttribute(21, "Value", endFilter);
					authorized.AddAttribute(22, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => { endFilter = value; }));
					authorized.AddAttribute(23, "ValueExpression", (Expression<Func<DateTime>>)(() => endFilter));
					authorized.CloseComponent();
					authorized.AddMarkupContent(24, "\r\n            ");

					// The grid filters, sorts and pages the loaded list in memory, 15 rows per
					// page, with case-insensitive filters combined by And.
					authorized.OpenComponent<RadzenDataGrid<logMessage>>(25);
					authorized.AddAttribute(26, "AllowFiltering", true);
					authorized.AddAttribute(27, "AllowColumnResize", true);
					authorized.AddAttribute(28, "FilterMode", FilterMode.Advanced);
					authorized.AddAttribute(29, "PageSize", 15);
					authorized.AddAttribute(30, "AllowPaging", true);
					authorized.AddAttribute(31, "AllowSorting", true);
					authorized.AddAttribute(32, "Data", logRecords);
					authorized.AddAttribute(33, "LogicalFilterOperator", LogicalFilterOperator.And);
					authorized.AddAttribute(34, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
					authorized.AddAttribute(35, "RowSelect", EventCallback.Factory.Create<logMessage>(this, RowSelect));
					authorized.AddAttribute(36, "Columns", (RenderFragment)(columns =>
					{
						columns.AddMarkupContent(37, "\r\n                    ");
						columns.OpenComponent<RadzenDataGridColumn<logMessage>>(38);
						// Column Property strings are resolved against logMessage members by name,
						// so renaming a member means updating the matching string here.
						columns.AddAttribute(39, "Property", "timestamp");
						columns.AddAttribute(40, "Title", "Timestamp");
						columns.CloseComponent();
						columns.AddMarkupContent(41, "\r\n                    ");
						columns.OpenComponent<RadzenDataGridColumn<logMessage>>(42);
						columns.AddAttribute(43, "Property", "Level");
						columns.AddAttribute(44, "Title", "Level");
						columns.CloseComponent();
						columns.AddMarkupContent(45, "\r\n                    ");
						columns.OpenComponent<RadzenDataGridColumn<logMessage>>(46);
						columns.AddAttribute(47, "Property", "Message");
						columns.AddAttribute(48, "Title", "Message");
						columns.CloseComponent();
						columns.AddMarkupContent(49, "\r\n                    ");
						columns.OpenComponent<RadzenDataGridColumn<logMessage>>(50);
						columns.AddAttribute(51, "Property", "Logger");
						columns.AddAttribute(52, "Title", "Logger");
						columns.CloseComponent();
						columns.AddMarkupContent(53, "\r\n                    ");
						columns.OpenComponent<RadzenDataGridColumn<logMessage>>(54);
						columns.AddAttribute(55, "Property", "Url");
						columns.AddAttribute(56, "Title", "Url");
						columns.CloseComponent();
						columns.AddMarkupContent(57, "\r\n                    ");
						columns.OpenComponent<RadzenDataGridColumn<logMessage>>(58);
						columns.AddAttribute(59, "Property", "Action");
						columns.AddAttribute(60, "Title", "Action");
						columns.CloseComponent();
						columns.AddMarkupContent(61, "\r\n                    ");
						columns.OpenComponent<RadzenDataGridColumn<logMessage>>(62);
						columns.AddAttribute(63, "Property", "EventID");
						columns.AddAttribute(64, "Title", "Event ID");
						columns.CloseComponent();
						columns.AddMarkupContent(65, "\r\n                ");
					}));
					authorized.CloseComponent();
					authorized.AddMarkupContent(66, "\r\n            ");

					authorized.OpenComponent<RadzenLabel>(67);
					// Shows the text fetched by GetVersion as-is.
					authorized.AddAttribute(68, "Text", version);
					authorized.CloseComponent();
					authorized.AddMarkupContent(69, "\r\n");
				}
				authorized.AddContent(70, "    ");
			}));
			builder.AddAttribute(71, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorized =>
			{
				notAuthorized.AddMarkupContent(72, "\r\n        Unauthorized\r\n    ");
			}));
			builder.CloseComponent();
		}

		protected override async Task OnInitializedAsync()
		{
			// With now at 10:00 on a given day, the default range runs from 10:00 three days
			// earlier to 10:00 today.
			endFilter = DateTime.Now;
			startFilter = DateTime.Now.AddDays(-3);
			// The version request completes before the log request starts, and an exception from
			// either ends initialization without loading the logs.
			await GetVersion();
			await LoadData();
		}

		private async Task GetVersion()
		{
			var client = ClientFactory.CreateClient("QuadeRio.ServerAPI");
			// The relative path is resolved against the named client's base address, and the
			// response body is taken as plain text.
			version = await client.GetStringAsync($"/_api/admin/version");
		}
		private async Task LoadData()
		{
			var client = ClientFactory.CreateClient("QuadeRio.ServerAPI");
			// Dates are written with the current culture's default format and then escaped, so the
			// server must parse that same format. Assigning a new list replaces the grid's data
			// when the page re-renders.
			logRecords = await client.GetFromJsonAsync<List<logMessage>>($"/_api/admin/Logs/Read?start={Uri.EscapeDataString(startFilter.ToString())}&end={Uri.EscapeDataString(endFilter.ToString())}");
		}
		protected async Task RowSelect(logMessage args)
		{
            // Passes the clicked record to DialogErrorDisplay under the parameter name "msg" and
            // waits for the dialog to close, discarding its result.
            _ = await DialogService.OpenAsync<DialogErrorDisplay>("Log",
               new Dictionary<string, object> { { "msg", args } },
               new DialogOptions() { Width = "80%" }
            );
		}
	}
}
