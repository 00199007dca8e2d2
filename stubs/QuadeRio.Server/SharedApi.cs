// Stands in for the missing QuadeRio API server: the signed-in calls (role Admin or Merchant, by
// Bearer token) under _api/shared; a Merchant user sees only its assigned merchants
// (Store.MerchantUIDsFor / MaySee). The transaction calls are in SharedTransactionsApi.cs.
using System.Security.Claims;
using QRCoder;
using QuadeRio.Shared;
using QuadeRio.Shared.Models;

namespace QuadeRio.Server
{
    public static class SharedApi
    {
        public static RouteGroupBuilder MapSharedApi(this WebApplication app)
        {
            var api = app.MapGroup("/_api/shared").RequireAuthorization(SignIn.SharedPolicy);

            // The caller's own Authorization header value ("Bearer ..."), as plain text, for the logo upload.
            api.MapGet("/GetAccessToken", (HttpContext ctx) => Results.Text(ctx.Request.Headers.Authorization.ToString()));

            // The virtual terminal's payment: the same service as the public one, for the user's own merchants only.
            api.MapPost("/Payments/Pay/", (PaymentFormInfo p, HttpContext ctx, Store store, Payments payments) =>
            {
                if (p?.merchantInfo == null || !store.MaySee(ctx.User, p.merchantInfo.MerchantUID))
                {
                    return Results.BadRequest(new TransactionPubInfo { response_message = "Merchant not found" });
                }
                var result = payments.Pay(p, ctx.Connection.RemoteIpAddress?.ToString());
                return result.response_message == "Success" ? Results.Ok(result) : Results.BadRequest(result);
            });

            // The user's merchants by company name. Rates and terminal info always; fraud prevention
            // settings, e-mail contacts and logo only when asked for.
            api.MapGet("/Merchants/List", (ClaimsPrincipal user, Store store, bool activeOnly = false, bool loadFPInfo = false, bool loadEmailContacts = false, bool loadLogo = false) =>
            {
                var mine = store.MerchantUIDsFor(user);
                return store.GetMerchants().Where(m => mine.Contains(m.MerchantUID) && (!activeOnly || m.MerchantStatus == "Active"))
                    .OrderBy(m => m.CompanyName).Select(m =>
                    {
                        var p = Store.ToPubInfo(m, loadEmailContacts);
                        p.MerchantFPInfo = loadFPInfo ? p.MerchantFPInfo ?? new MerchantFPInfo() : null;
                        p.Logo = loadLogo ? p.Logo : null;
                        return p;
                    }).ToList();
            });

            api.MapGet("/Merchants/GetbyUID", (ClaimsPrincipal user, Store store, Guid MerchantUID) =>
            {
                var m = store.MaySee(user, MerchantUID) ? store.GetMerchant(MerchantUID) : null;
                if (m == null)
                {
                    return Results.NotFound();
                }
                var p = Store.ToPubInfo(m, false);
                p.Logo = null;
                return Results.Ok(p);
            });

            api.MapGet("/Merchants/CheckShortName", (Store store, string ShortName = null, Guid? MerchantUID = null) =>
                Results.Text(ShortNameFree(store, ShortName, MerchantUID ?? Guid.Empty) ? "true" : "false"));

            // What the pay settings page edits; the logo (uploaded apart), status, gateway and rates stay as stored.
            api.MapPost("/Merchants/Update/", (MerchantPubInfo p, ClaimsPrincipal user, Store store, ILogger<Store> log) =>
            {
                if (p == null || !store.MaySee(user, p.MerchantUID))
                {
                    return Results.NotFound();
                }
                string refusal = UpdateRefusal(store, p);
                if (refusal != null)
                {
                    return Results.BadRequest(refusal);
                }
                store.Write(d =>
                {
                    var m = d.Merchants.First(x => x.MerchantUID == p.MerchantUID);
                    m.CompanyName = p.CompanyName.Trim();
                    m.ShortName = p.ShortName.Trim();
                    m.PhoneNumber = p.PhoneNumber;
                    m.AddressLine1 = p.AddressLine1;
                    m.AddressLine2 = p.AddressLine2;
                    m.City = p.City;
                    m.State = p.State;
                    m.PostalCode = p.PostalCode;
                    m.MerchantFPInfo = p.MerchantFPInfo;
                    m.EmailContacts = p.EmailContacts;
                    m.EmailContacts.ForEach(x => x.MerchantUID = m.MerchantUID);
                });
                log.LogInformation("{User} updated the pay settings of merchant {MerchantUID}", user.Identity?.Name, p.MerchantUID);
                return Results.Ok();
            });

            // RadzenUpload posts the chosen image in the form field "file"; it becomes the merchant's logo.
            api.MapPost("/Merchant/UploadLogo/{uid}", async (Guid uid, HttpRequest request, ClaimsPrincipal user, Store store) =>
            {
                if (!store.MaySee(user, uid))
                {
                    return Results.NotFound();
                }
                var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files.GetFile("file") : null;
                if (file == null || file.Length == 0)
                {
                    return Results.BadRequest("Choose an image file");
                }
                using var bytes = new MemoryStream();
                await file.CopyToAsync(bytes);
                store.Write(d => d.Merchants.First(x => x.MerchantUID == uid).Logo = new MerchantLogo { Logo = bytes.ToArray() });
                return Results.Ok();
            });

            // The payload as a QR code: a PNG in raw base64 text.
            api.MapGet("/GetQRCode", (string payload = null) =>
                Results.Text(Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(payload ?? "", QRCodeGenerator.ECCLevel.Q, 10))));

            api.MapGet("/GetUserMerchantCount", (ClaimsPrincipal user, Store store) => store.MerchantUIDsFor(user).Count);

            api.MapTransactions();
            app.MapExport();
            return api;
        }

        /// <summary>A short name may be used when it is letters and digits only and no other merchant has it (any case).</summary>
        public static bool ShortNameFree(Store store, string shortName, Guid merchantUID)
        {
            string s = (shortName ?? "").Trim();
            return s.Length > 0 && s.All(char.IsAsciiLetterOrDigit)
                && !store.Read(d => d.Merchants.Any(m => m.MerchantUID != merchantUID && string.Equals(m.ShortName, s, StringComparison.OrdinalIgnoreCase)));
        }

        private static string UpdateRefusal(Store store, MerchantPubInfo p)
        {
            return AdminApi.ValidationError(p) ?? SettingsRefusal(store, p.ShortName, p.MerchantUID, p.MerchantFPInfo, p.EmailContacts);
        }

        /// <summary>
        /// Why the settings that both merchant forms edit (short name, fraud prevention, e-mail
        /// contacts) cannot be saved, or null when they can.
        /// </summary>
        public static string SettingsRefusal(Store store, string shortName, Guid merchantUID, MerchantFPInfo fpInfo, List<MerchantEmailContact> contacts)
        {
            return !ShortNameFree(store, shortName, merchantUID) ? "The short name must be letters and digits only and not used by another merchant"
                : fpInfo == null || fpInfo.minChargeAmount < 0 ? "Enter the fraud prevention settings"
                : contacts == null || contacts.Count(x => x.primaryContact) != 1 || !contacts.All(AdminApi.Valid)
                    ? "Every e-mail contact needs a valid address, and exactly one must be the primary contact"
                : null;
        }
    }
}
