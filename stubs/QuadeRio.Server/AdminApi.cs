// Stands in for the missing QuadeRio API server: the admin calls (role Admin, by Bearer token)
// under _api/admin (routes match _api/Admin/... too: routing ignores case).
namespace QuadeRio.Server
{
    public static class AdminApi
    {
        public static RouteGroupBuilder MapAdminApi(this WebApplication app)
        {
            var admin = app.MapGroup("/_api/admin").RequireAuthorization(SignIn.AdminPolicy);
            return admin;
        }
    }
}
