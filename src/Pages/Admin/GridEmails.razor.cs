/*
 * Shows email addresses in an admin grid and lets the admin add or remove them, changing in place
 * the list handed in by the parent. Add opens a dialog and appends its result; delete removes the
 * chosen address. Both paths re-render and then reload the grid.
 */
using QuadeRio.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages.Admin;

[Authorize(Roles = "Admin")]
public partial class GridEmails : ComponentBase
{
    #region injects
    [Inject]
    private NotificationService NotificationService { get; set; }

    [Inject]
    private IJSRuntime JSRuntime { get; set; }

    [Inject]
    private IHttpClientFactory ClientFactory { get; set; }

    [Inject]
    private DialogService DialogService { get; set; }
    #endregion

    #region UI
    RadzenDataGrid<string> grid0;

    [Parameter]
    public System.Collections.Generic.List<string> emails { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // With no list from the parent, an empty one is created here, so later adds are not seen
        // by the parent.
        if (emails == null)
        {
            emails = new System.Collections.Generic.List<string>();
        }
    }

    /// <summary>
    /// Remove takes only the first matching address when duplicates exist.
    /// </summary>
    protected async Task GridDeleteButtonClick(string item)
    {
        emails.Remove(item);
        StateHasChanged();
        await grid0.Reload();
    }

    protected async Task Add()
    {
        var result = await DialogService.OpenAsync<DialogAddEmail>("Add Email");
        // A null dialog result adds nothing; any other result is cast to string, which throws if
        // the dialog returned a non-string value.
        if (result != null)
        {
            emails.Add((string)result);
            // InvokeAsync runs the re-render on the component's dispatcher after the awaited
            // dialog.
            await InvokeAsync(StateHasChanged);
            await grid0.Reload();
        }
    }
    #endregion
}
