// Stands in for the missing QuadeRio API server: the admin calls (role Admin, by Bearer token)
// under _api/admin (routes match _api/Admin/... too: routing ignores case). Merchants, their
// users, agents, rates and fees are here; settings, logs and IP rules in AdminSiteApi.cs.
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using QuadeRio.Shared;

namespace QuadeRio.Server
{
    public static class AdminApi
    {
        public static RouteGroupBuilder MapAdminApi(this WebApplication app)
        {
            var admin = app.MapGroup("/_api/admin").RequireAuthorization(SignIn.AdminPolicy);

            admin.MapGet("/GetMerchants/", (Store store) => store.GetMerchants().Select(NoLogo).ToList());

            // One page of the merchants grid: the grid's filter and order (Dynamic LINQ), then Skip and Top.
            admin.MapPost("/Merchants/Query", (GridArgs args, Store store) =>
                GridQuery.Page(store.GetMerchants().Select(NoLogo), args, "CompanyName"));

            admin.MapGet("/Merchants/Count", (Store store, string filter = null) =>
                GridQuery.Filtered(store.GetMerchants(), new GridArgs { Filter = filter }).Count());

            admin.MapGet("/GetMerchant", (Store store, Guid merchantUID) =>
                store.GetMerchant(merchantUID) is Merchant m ? Results.Ok(m) : Results.NotFound());

            // Adds the merchant when its MerchantUID is empty, else updates it; its fees and user
            // assignments become the ones posted. The logo stays as stored (it comes by UploadLogo).
            admin.MapPost("/UpdateMerchant/", (Merchant m, Store store, ClaimsPrincipal user, ILogger<Store> log) =>
            {
                string refusal = MerchantRefusal(store, m);
                if (refusal != null)
                {
                    return Refused(refusal);
                }
                Guid id = m.MerchantUID == Guid.Empty ? Guid.NewGuid() : m.MerchantUID;
                bool found = true;
                store.Write(d =>
                {
                    int i = d.Merchants.FindIndex(x => x.MerchantUID == id);
                    if (m.MerchantUID != Guid.Empty && i < 0)
                    {
                        found = false;
                        return;
                    }
                    var saved = Store.Copy(m);
                    saved.MerchantUID = id;
                    saved.Logo = i < 0 ? null : d.Merchants[i].Logo;
                    saved.CreditRate = saved.ACHRate = null;
                    saved.Fees = null;
                    saved.AssignedUsers = null;
                    saved.EmailContacts.ForEach(x => x.MerchantUID = id);
                    if (i < 0)
                    {
                        d.Merchants.Add(saved);
                    }
                    else
                    {
                        d.Merchants[i] = saved;
                    }
                    if (m.Fees != null)
                    {
                        // A fee keeps its id only when it is already this merchant's.
                        var kept = d.Fees.Where(x => x.MerchantUID == id).Select(x => x.FeeUID).ToHashSet();
                        d.Fees.RemoveAll(x => x.MerchantUID == id);
                        d.Fees.AddRange(m.Fees.Select(x => new Fee { FeeUID = kept.Contains(x.FeeUID) ? x.FeeUID : Guid.NewGuid(), MerchantUID = id, FeeName = x.FeeName, FeeFrequency = x.FeeFrequency, feeValue = x.feeValue }));
                    }
                    if (m.AssignedUsers != null)
                    {
                        d.MerchantUsers.RemoveAll(x => x.MerchantUID == id);
                        d.MerchantUsers.AddRange(m.AssignedUsers.Select(x => x.UserId).Distinct().Where(u => d.Users.Any(x => x.UserID == u))
                            .Select(u => new MerchantUsers { MerchantUID = id, UserId = u }));
                    }
                });
                if (!found)
                {
                    return Results.NotFound();
                }
                log.LogInformation("{User} {Action} merchant {MerchantUID} ({CompanyName})", user.Identity?.Name, m.MerchantUID == Guid.Empty ? "added" : "updated", id, m.CompanyName);
                return Results.Ok(id);
            });

            // The merchant with its fees and user assignments; its transactions stay for the record.
            admin.MapPost("/DeleteMerchant/", (Merchant m, Store store, ClaimsPrincipal user, ILogger<Store> log) =>
            {
                int removed = 0;
                store.Write(d =>
                {
                    removed = d.Merchants.RemoveAll(x => x.MerchantUID == m.MerchantUID);
                    d.Fees.RemoveAll(x => x.MerchantUID == m.MerchantUID);
                    d.MerchantUsers.RemoveAll(x => x.MerchantUID == m.MerchantUID);
                });
                if (removed == 0)
                {
                    return Results.NotFound();
                }
                log.LogInformation("{User} deleted merchant {MerchantUID}", user.Identity?.Name, m.MerchantUID);
                return Results.Ok();
            });

            admin.MapGet("/GetMerchantUsers/", (Store store) => store.Read(d => Store.Copy(d.MerchantUsers)));

            admin.MapPost("/DeleteMerchantUsers/", (List<MerchantUsers> list, Store store) =>
            {
                store.Write(d => d.MerchantUsers.RemoveAll(x => list.Any(r => r.MerchantUID == x.MerchantUID && r.UserId == x.UserId)));
                return Results.Ok();
            });

            admin.MapGet("/GetUsers/", (Store store) => store.Read(d => d.Users.Select(x => x.ToInfo()).ToList()));

            // Locks the user out until LockoutEnd; a past time or none unlocks.
            admin.MapPost("/Users/SetLockout/", (UserInfo u, Store store, ClaimsPrincipal user, ILogger<Store> log) =>
            {
                bool found = false;
                store.Write(d =>
                {
                    var s = d.Users.FirstOrDefault(x => x.UserID == u.UserID);
                    if (s != null)
                    {
                        s.LockoutEnd = u.LockoutEnd;
                        found = true;
                    }
                });
                if (!found)
                {
                    return Results.NotFound();
                }
                log.LogInformation("{User} set the lockout of {UserID} to {LockoutEnd}", user.Identity?.Name, u.UserID, u.LockoutEnd);
                return Results.Ok();
            });

            admin.MapGet("/GetAgents/", (Store store) => store.Read(d => Store.Copy(d.Agents)));

            admin.MapPost("/AddAgent/", (Agent a, Store store) =>
            {
                if (!Valid(a))
                {
                    return Refused("Enter the agent's name");
                }
                a.AgentUID = Guid.NewGuid();
                store.Write(d => d.Agents.Add(Store.Copy(a)));
                return Results.Ok(a.AgentUID);
            });

            admin.MapPost("/UpdateAgent/", (Agent a, Store store) => !Valid(a) ? Refused("Enter the agent's name")
                : Replace(store, d => d.Agents, x => x.AgentUID == a.AgentUID, a) ? Results.Ok() : Results.NotFound());

            admin.MapPost("/DeleteAgent/", (Agent a, Store store) =>
                Delete(store, d => d.Agents, x => x.AgentUID == a.AgentUID, d => d.Merchants.Any(m => m.AgentUID == a.AgentUID), "merchants are assigned to this agent"));

            admin.MapGet("/GetRates/", (Store store) => store.Read(d => Store.Copy(d.Rates)));

            admin.MapPost("/AddRate/", (Rate r, Store store) =>
            {
                if (RateRefusal(store, r, true) is string refusal)
                {
                    return Refused(refusal);
                }
                r.RateUID = Guid.NewGuid();
                store.Write(d => d.Rates.Add(Store.Copy(r)));
                return Results.Ok(r.RateUID);
            });

            admin.MapPost("/UpdateRate/", (Rate r, Store store) => RateRefusal(store, r, false) is string refusal ? Refused(refusal)
                : Replace(store, d => d.Rates, x => x.RateUID == r.RateUID, r) ? Results.Ok() : Results.NotFound());

            admin.MapPost("/DeleteRate/", (Rate r, Store store) =>
                Delete(store, d => d.Rates, x => x.RateUID == r.RateUID, d => d.Merchants.Any(m => m.CreditRateUID == r.RateUID || m.ACHRateUID == r.RateUID), "merchants use this rate"));

            admin.MapGet("/GetFees/", (Store store) => store.Read(d => Store.Copy(d.Fees)));

            admin.MapPost("/AddFee/", (Fee f, Store store) =>
            {
                if (!Valid(f) || !FieldEnums.FeeFrequencies.Contains(f.FeeFrequency) || store.GetMerchant(f.MerchantUID) == null)
                {
                    return Refused("Choose the merchant and enter the fee's name and frequency");
                }
                f.FeeUID = Guid.NewGuid();
                store.Write(d => d.Fees.Add(Store.Copy(f)));
                return Results.Ok(f.FeeUID);
            });

            admin.MapAdminSite();
            return admin;
        }

        /// <summary>A refusal whose reason is plain text, for the page to show as it is.</summary>
        public static IResult Refused(string why, int status = 400) => Results.Text(why, statusCode: status);

        private static Merchant NoLogo(Merchant m)
        {
            m.Logo = null;
            return m;
        }

        public static bool Valid(object o) => o != null && ValidationError(o) == null;

        /// <summary>The first message of the model's data annotations that it fails, or null when it passes them all.</summary>
        public static string ValidationError(object o)
        {
            var errors = new List<ValidationResult>();
            return Validator.TryValidateObject(o, new ValidationContext(o), errors, true) ? null : errors.First().ErrorMessage;
        }

        /// <summary>Why the merchant cannot be saved, or null when it can.</summary>
        private static string MerchantRefusal(Store store, Merchant m)
        {
            if ((m == null ? "No merchant" : ValidationError(m)) is string error)
            {
                return error;
            }
            object gateway = m.Gateway == "Nuvei" ? m.NuveiInfo : m.Gateway == "Base Commerce" ? m.BaseCommInfo : null;
            bool known = store.Read(d => d.Agents.Any(x => x.AgentUID == m.AgentUID)
                && d.Rates.Any(x => x.RateUID == m.CreditRateUID && x.RateType == "Credit")
                && d.Rates.Any(x => x.RateUID == m.ACHRateUID && x.RateType == "ACH"));
            return !Valid(gateway) ? "Enter the gateway details"
                : !known ? "Choose an agent, a credit rate and an ACH rate"
                : !FieldEnums.MerchantStatus.Contains(m.MerchantStatus) ? "Choose the merchant status"
                : SharedApi.SettingsRefusal(store, m.ShortName, m.MerchantUID, m.MerchantFPInfo, m.EmailContacts)
                ?? (m.Fees != null && !m.Fees.All(x => Valid(x) && FieldEnums.FeeFrequencies.Contains(x.FeeFrequency)) ? "Every fee needs a name and a frequency" : null);
        }

        private static string RateRefusal(Store store, Rate r, bool adding)
        {
            if (!Valid(r) || !FieldEnums.RateTypes.Contains(r.RateType) || r.transFixedFee < 0 || r.transPerFee < 0)
            {
                return "Enter the rate's name, type and fees";
            }
            // A rate in use keeps its type, so a merchant's credit rate stays a credit rate.
            bool retyped = !adding && store.Read(d => d.Merchants.Any(m =>
                (m.CreditRateUID == r.RateUID && r.RateType != "Credit") || (m.ACHRateUID == r.RateUID && r.RateType != "ACH")));
            return retyped ? "Merchants use this rate as a " + (r.RateType == "ACH" ? "Credit" : "ACH") + " rate" : null;
        }

        private static bool Replace<T>(Store store, Func<StoreData, List<T>> list, Predicate<T> match, T value)
        {
            bool found = false;
            store.Write(d =>
            {
                int i = list(d).FindIndex(match);
                if (i >= 0)
                {
                    list(d)[i] = Store.Copy(value);
                    found = true;
                }
            });
            return found;
        }

        /// <summary>Removes the item unless it is in use, which answers 409 with the reason.</summary>
        private static IResult Delete<T>(Store store, Func<StoreData, List<T>> list, Predicate<T> match, Func<StoreData, bool> inUse, string why)
        {
            int removed = -1;
            store.Write(d =>
            {
                if (!inUse(d))
                {
                    removed = list(d).RemoveAll(match);
                }
            });
            return removed < 0 ? Refused("Cannot delete: " + why, 409) : removed == 0 ? Results.NotFound() : Results.Ok();
        }
    }
}
