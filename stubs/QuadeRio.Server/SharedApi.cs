// Stands in for the missing QuadeRio API server: the signed-in calls (role Admin or Merchant, by
// Bearer token) under _api/shared; a Merchant user sees only its assigned merchants
// (Store.MerchantUIDsFor / MaySee).
using QuadeRio.Shared;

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

            return api;
        }
    }
}
