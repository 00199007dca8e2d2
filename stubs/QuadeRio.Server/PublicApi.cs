// Stands in for the missing QuadeRio API server: the public calls (merchant search and payment),
// open to anyone and limited per IP address by the rate limit rules in the settings.
using QuadeRio.Shared;

namespace QuadeRio.Server
{
    public static class PublicApi
    {
        public static void MapPublicApi(this WebApplication app)
        {
            var pub = app.MapGroup("/_api/pub").AllowAnonymous();

            // A short name (when the merchant allows lookup by it) or a company name (when it allows
            // lookup by name), case-insensitive, among active merchants.
            pub.MapGet("/Merchant/SearchByName", (Store store, string strSearch = null) =>
            {
                string s = (strSearch ?? "").Trim();
                var found = store.GetMerchants().Where(m => m.MerchantStatus == "Active" && s.Length > 0).ToList();
                var m = found.FirstOrDefault(x => x.MerchantFPInfo?.allowLookupShortName == true && string.Equals(x.ShortName, s, StringComparison.OrdinalIgnoreCase))
                    ?? found.FirstOrDefault(x => x.MerchantFPInfo?.allowLookupName == true && string.Equals(x.CompanyName?.Trim(), s, StringComparison.OrdinalIgnoreCase));
                return m == null ? Results.NoContent() : Results.Ok(Store.ToPubInfo(m, false));
            });

            // The phone number's digits, country code included, among active merchants that allow it.
            pub.MapGet("/Merchant/SearchByPhone", (Store store, string strPhone = null) =>
            {
                string digits = Store.Digits(strPhone);
                var m = store.GetMerchants().FirstOrDefault(x => x.MerchantStatus == "Active" && x.MerchantFPInfo?.allowLookupPhone == true
                    && digits.Length > 0 && Store.Digits(x.PhoneNumber) == digits);
                return m == null ? Results.NoContent() : Results.Ok(Store.ToPubInfo(m, false));
            });

            pub.MapPost("/Payments/Pay/", (PaymentFormInfo p, HttpContext ctx, Payments payments) =>
            {
                var result = payments.Pay(p, ctx.Connection.RemoteIpAddress?.ToString());
                return result.response_message == "Success" ? Results.Ok(result) : Results.BadRequest(result);
            });
        }
    }
}
