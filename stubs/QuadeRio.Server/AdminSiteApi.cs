// Stands in for the missing QuadeRio API server: the admin calls about the site itself (settings
// e-mails, version, log records, IP rate limit rules and who paid from an IP), and the IP rules
// kept in AspNetCoreRateLimit's policy store, which the rate limit middleware reads on every call.
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using AspNetCoreRateLimit;
using Microsoft.Extensions.Options;
using QuadeRio.Shared;

namespace QuadeRio.Server
{
    public static class AdminSiteApi
    {
        public static void MapAdminSite(this RouteGroupBuilder admin)
        {
            admin.MapGet("/Settings/GetNotificationEmails/", (Store store) => store.Read(d => d.NotificationEmails.ToList()));
            admin.MapGet("/Settings/GetReceiptEmails/", (Store store) => store.Read(d => d.ReceiptEmails.ToList()));
            admin.MapPost("/Settings/UpdateNotificationEmails/", (List<string> list, Store store) => SetEmails(store, list, d => d.NotificationEmails));
            admin.MapPost("/Settings/UpdateReceiptEmails/", (List<string> list, Store store) => SetEmails(store, list, d => d.ReceiptEmails));

            admin.MapGet("/version", () => Results.Text(typeof(AdminSiteApi).Assembly.GetName().Version?.ToString()));

            // start and end come as the browser's DateTime.ToString(), in the browser's culture, which
            // drops the fraction of a second: the span runs to the end of the second that end names.
            admin.MapGet("/Logs/Read", (HttpRequest request, ServerLog serverLog, string start = null, string end = null) =>
                ParseDate(start, request) is DateTime s && ParseDate(end, request) is DateTime e
                    ? Results.Ok(serverLog.Read(s, e.AddTicks(TimeSpan.TicksPerSecond - 1 - e.Ticks % TimeSpan.TicksPerSecond)))
                    : AdminApi.Refused("start and end must be dates"));

            admin.MapGet("/IpRateRules/Get", (IIpPolicyStore policies, IOptions<IpRateLimitOptions> options) =>
                IpRules.Read(policies, options.Value).Where(p => p.Rules?.Count > 0).Select(p => new PubIpRatePolicy
                {
                    Ip = p.Ip,
                    Rules = p.Rules.Select(r => new PubIpRateRule { Endpoint = r.Endpoint, Period = r.Period, Limit = r.Limit }).ToList()
                }).ToList());

            // The rules join those the address already has.
            admin.MapPost("/IpRateRules/Add", (PubIpRatePolicy p, IIpPolicyStore policies, IOptions<IpRateLimitOptions> options) =>
            {
                if (p == null || !IPAddress.TryParse(p.Ip?.Trim(), out var ip) || p.Rules == null || p.Rules.Count == 0
                    || !p.Rules.All(r => r.Limit >= 0 && r.Endpoint != null && Regex.IsMatch(r.Period ?? "", @"^[1-9]\d{0,5}[smhd]$")))
                {
                    return AdminApi.Refused("Enter an IP address and rules with an endpoint, a period (a number and s, m, h or d) and a limit");
                }
                IpRules.Add(policies, options.Value, ip.ToString(), p.Rules.Select(r => new RateLimitRule { Endpoint = r.Endpoint, Period = r.Period, Limit = r.Limit }).ToArray());
                return Results.Ok();
            });

            admin.MapPost("/IpRateRules/Delete", (PubIpRatePolicy p, IIpPolicyStore policies, IOptions<IpRateLimitOptions> options) =>
            {
                IpRules.Change(policies, options.Value, list => list.RemoveAll(x => x.Ip == p?.Ip));
                return Results.Ok();
            });

            admin.MapGet("/Customers/GetByIp", (Store store, string IpAddress = null) => store.Read(d => d.Transactions
                .Where(t => t.Customer != null && IpAddress != null && string.Equals(t.Customer.ipAddress, IpAddress.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(t => t.Customer).DistinctBy(c => JsonSerializer.Serialize(c)).ToList()));
        }

        private static IResult SetEmails(Store store, List<string> list, Func<StoreData, List<string>> emails)
        {
            var check = new EmailAddressAttribute();
            if (list == null || list.Any(x => string.IsNullOrWhiteSpace(x) || !check.IsValid(x.Trim())))
            {
                return AdminApi.Refused("Every entry must be an e-mail address");
            }
            store.Write(d =>
            {
                emails(d).Clear();
                emails(d).AddRange(list.Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
            });
            return Results.Ok();
        }

        /// <summary>The text as a date in the browser's cultures (Accept-Language), else en-US, else the invariant culture.</summary>
        public static DateTime? ParseDate(string text, HttpRequest request)
        {
            var cultures = request.GetTypedHeaders().AcceptLanguage.OrderByDescending(x => x.Quality ?? 1).Select(x => x.Value.Value)
                .Append("en-US").Append("").Select(name =>
                {
                    try
                    {
                        return CultureInfo.GetCultureInfo(name);
                    }
                    catch (CultureNotFoundException)
                    {
                        return null;
                    }
                });
            foreach (var culture in cultures.Where(c => c != null))
            {
                if (DateTime.TryParse(text, culture, DateTimeStyles.AllowWhiteSpaces, out var date))
                {
                    return date;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The IP policies in the rate limit middleware's store. A change replaces the stored policies
    /// with a changed copy, one change at a time, so the middleware never reads a list mid-change.
    /// </summary>
    public static class IpRules
    {
        private static readonly object Gate = new();

        public static List<IpRateLimitPolicy> Read(IIpPolicyStore store, IpRateLimitOptions options) =>
            store.GetAsync(options.IpPolicyPrefix).GetAwaiter().GetResult()?.IpRules ?? new List<IpRateLimitPolicy>();

        public static void Change(IIpPolicyStore store, IpRateLimitOptions options, Action<List<IpRateLimitPolicy>> change)
        {
            lock (Gate)
            {
                var list = Read(store, options).Select(p => new IpRateLimitPolicy { Ip = p.Ip, Rules = p.Rules.ToList() }).ToList();
                change(list);
                store.SetAsync(options.IpPolicyPrefix, new IpRateLimitPolicies { IpRules = list }).GetAwaiter().GetResult();
            }
        }

        public static void Add(IIpPolicyStore store, IpRateLimitOptions options, string ip, params RateLimitRule[] rules)
        {
            Change(store, options, list =>
            {
                var policy = list.FirstOrDefault(x => x.Ip == ip);
                if (policy == null)
                {
                    list.Add(policy = new IpRateLimitPolicy { Ip = ip, Rules = new List<RateLimitRule>() });
                }
                policy.Rules.AddRange(rules);
            });
        }
    }
}
