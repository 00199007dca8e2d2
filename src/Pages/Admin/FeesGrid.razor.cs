/*
 * Lets an admin edit a merchant's fees in a Radzen data grid, changing in place the fee list
 * handed in by the parent. New fees are stamped with the component's MerchantUID, appended, and
 * opened for editing. Every rendered row is put into edit mode. Deleting removes the fee from the
 * list and reloads the grid.
 */
using QuadeRio.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Radzen;
using Radzen.Blazor;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages.Admin;

[Authorize(Roles = "Admin")]
public partial class FeesGrid : ComponentBase
{
    #region injects
    [Inject]
    private DialogService DialogService { get; set; }

    [Inject]
    private HttpClient Http { get; set; }

    #endregion

    #region UI
    RadzenDataGrid<Fee> grid0;

    [Parameter]
    public Guid MerchantUID { get; set; }

    [Parameter]
    public List<Fee> fees { get; set; }

    protected void RowRender(RowRenderEventArgs<Fee> args)
    {
        // Runs for each rendered row, so all fees show as editable at once.
        grid0.EditRow(args.Data);
    }

    async Task InsertRow()
    {
        Fee newRecord = new()
        {
            MerchantUID = MerchantUID
        };

        fees.Add(newRecord);
        // Reloads first so the grid holds the appended record before it is put in edit mode.
        await grid0.Reload();
        await grid0.EditRow(newRecord);
    }

    async Task DeleteRow(Fee record)
    {
        fees.Remove(record);
        await grid0.Reload();
    }

    #endregion
}
