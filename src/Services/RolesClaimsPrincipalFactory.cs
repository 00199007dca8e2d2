/*
 * Builds the user through the base factory, then rewrites role claims only for an authenticated
 * user whose account property named by options.RoleClaim is a JSON array; any other shape, or a
 * signed-out user, is returned unchanged.
 */
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication.Internal;

namespace GarlaTix.Client.Services
{
    /// <summary>
    /// A user with several roles receives them as one JSON array claim; this splits it into one
    /// role claim each, so AuthorizeView and [Authorize(Roles = ...)] see every role.
    /// </summary>
    public class RolesClaimsPrincipalFactory : AccountClaimsPrincipalFactory<RemoteUserAccount>
    {
        public RolesClaimsPrincipalFactory(IAccessTokenProviderAccessor accessor) : base(accessor)
        {
        }

        public override async ValueTask<ClaimsPrincipal> CreateUserAsync(RemoteUserAccount account, RemoteAuthenticationUserOptions options)
        {
            var user = await base.CreateUserAsync(account, options);
            if (user.Identity.IsAuthenticated && account.AdditionalProperties.TryGetValue(options.RoleClaim, out var roles)
                && roles is JsonElement element && element.ValueKind == JsonValueKind.Array)
            {
                var identity = (ClaimsIdentity)user.Identity;
                // ToList copies the matches first, so removing claims does not change the sequence
                // being enumerated; clearing them first leaves only one claim per array element.
                foreach (var claim in identity.FindAll(options.RoleClaim).ToList())
                {
                    identity.RemoveClaim(claim);
                }
                foreach (var role in element.EnumerateArray())
                {
                    // Each element must be a JSON string, since GetString throws
                    // InvalidOperationException for a number or object.
                    identity.AddClaim(new Claim(options.RoleClaim, role.GetString()));
                }
            }
            return user;
        }
    }
}
