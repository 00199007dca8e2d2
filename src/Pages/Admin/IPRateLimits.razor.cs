/*
 * Admin page code-behind for per-IP rate-limit policies: it loads the existing policies from the
 * server, lets an admin post a new one, delete one, or look up customers by a policy's IP. A draft
 * policy with one default rule is built on start and after each successful add. The two period
 * fields feed that rule's Period through setRulePeriod. Removal from the shown list happens only
 * after the server accepts the delete.
 */
using QuadeRio.Shared;
using Microsoft.AspNetCore.Components;
using Radzen;
using Radzen.Blazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GarlaTix.Client.Pages.Admin
{
    
    public partial class IPRateLimits
    {
        [Inject]
        private NotificationService NotificationService { get; set; }

        [Inject]
        private DialogService DialogService { get; set; }

        [Inject]
        private IHttpClientFactory ClientFactory { get; set; }

        /// <summary>
        /// The draft is built before the awaited load, so newIpPolicy is set before the first
        /// network wait.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await ResetNewPolicy();
            await LoadData();
        }

        /// <summary>
        /// The draft holds exactly one rule, because setRulePeriod writes Rules[0]; the number and
        /// unit fields are set to match its default "1d".
        /// </summary>
        private async Task ResetNewPolicy()
        {
            newIpPolicy = new PubIpRatePolicy();
            newIpPolicy.Rules = new List<PubIpRateRule>();
            newIpPolicy.Rules.Add(new PubIpRateRule() { Period = "1d", Limit = 2, Endpoint = "*:/_api/pub/Payments/Pay" });
            newRulePeriodNum = 1;
            newRulePeriodStr = "d";
        }

        /// <summary>
        /// Joins number and unit into the rule's Period, e.g. 1 and "d" give "1d", 12 and "h" give
        /// "12h"; only the first rule is changed.
        /// </summary>
        private async Task<int>  setRulePeriod()
        {
            newIpPolicy.Rules[0].Period = newRulePeriodNum.ToString() + newRulePeriodStr;
            return 0;
        }

        /// <summary>
        /// Replaces IpRatePolicies with a new list from the server rather than merging into it.
        /// </summary>
        private async Task LoadData()
        {
            var httpClient = ClientFactory.CreateClient("QuadeRio.ServerAPI");

            IpRatePolicies = await httpClient.GetFromJsonAsync<List<PubIpRatePolicy>>("/_api/admin/IpRateRules/Get");
        }

        /// <summary>
        /// Null until LoadData finishes; DeleteRow calls Contains on it.
        /// </summary>
        List<PubIpRatePolicy> IpRatePolicies;
        protected async Task AddRateLimit()
        {            
            var httpClient = ClientFactory.CreateClient("QuadeRio.ServerAPI");
            var result = await httpClient.PostAsJsonAsync($"_api/Admin/IpRateRules/Add", newIpPolicy);
            // The form is reset and the list reloaded only after the post succeeded; a refused
            // policy stays in the form.
            if (!result.IsSuccessStatusCode)
            {
                NotificationService.Notify(new NotificationMessage { Severity = NotificationSeverity.Error, Summary = $"Error", Detail = $"Unable to add Rate Limit" });
                return;
            }
            await ResetNewPolicy();
            await LoadData();
            await PoliciesGrid.Reload();
        }

        /// <summary>
        /// Reloaded after an add or delete so the grid redraws from IpRatePolicies.
        /// </summary>
        RadzenDataGrid<PubIpRatePolicy> PoliciesGrid;
        /// <summary>
        /// The IP is URL-encoded before it is passed as the dialog's "ipAddress" parameter.
        /// </summary>
        protected async Task LookupCustomers(PubIpRatePolicy policy)
        {
            await DialogService.OpenAsync<IPLookup>("Customers",
                new Dictionary<string, object> { { "ipAddress", WebUtility.UrlEncode(policy.Ip) } });
        }
        /// <summary>
        /// Only policies in the loaded list are handled. Confirm returns a nullable bool, so a
        /// dismissed dialog (null) counts as cancel. A failed post leaves the row in the list.
        /// </summary>
        protected async Task DeleteRow(PubIpRatePolicy policy)
        {
            if (IpRatePolicies.Contains(policy))
            {
                var confirmResult = await DialogService.Confirm("Are you sure you want to delete this record?", "Confirm", null);
                if (confirmResult == true)
                {
                    var httpClient = ClientFactory.CreateClient("QuadeRio.ServerAPI");
                    var result = await httpClient.PostAsJsonAsync($"_api/Admin/IpRateRules/Delete", policy);
                    if (!result.IsSuccessStatusCode)
                    {
                        NotificationService.Notify(new NotificationMessage { Severity = NotificationSeverity.Error, Summary = $"Error", Detail = $"Unable to delete Rate Limit" });
                        return;
                    }
                    IpRatePolicies.Remove(policy);
                    await PoliciesGrid.Reload();
                }
            }
        }

        
        PubIpRatePolicy newIpPolicy;
        int newRulePeriodNum;
        string newRulePeriodStr;

        


    }
}
