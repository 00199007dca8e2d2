// Stands in for the missing QuadeRio API server's identity service: a minimal OpenID Connect
// provider (code flow with PKCE) for the client's AddApiAuthorization, a plain login form that
// checks the seeded users, and the Bearer and cookie schemes the API uses.
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace QuadeRio.Server
{
    public static class SignIn
    {
        public const string ClientId = "GarlaTix.Client";
        public const string ApiScope = "QuadeRio.ServerAPI";
        public const string Scopes = ApiScope + " openid profile";
        /// <summary>Policies: admin calls; shared calls (Admin or Merchant) by Bearer token; the same by the sign-in cookie (CSV export).</summary>
        public const string AdminPolicy = "Admin", SharedPolicy = "Shared", SharedCookiePolicy = "SharedCookie";
        public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        /// <summary>The signing key, made at start; tokens die with the process.</summary>
        private static readonly RSA Rsa = RSA.Create(2048);
        private static readonly RsaSecurityKey Key = new(Rsa) { KeyId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) };
        private static readonly ConcurrentDictionary<string, Grant> Codes = new();

        private record Grant(string RedirectUri, string Challenge, string Nonce, string Scope, string UserId, DateTime Expires);

        public static void AddSignIn(this IServiceCollection services)
        {
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(o =>
                {
                    o.MapInboundClaims = false;
                    o.TokenValidationParameters = new TokenValidationParameters
                    {
                        IssuerSigningKey = Key,
                        // The issuer is the origin the browser used, which may be any host name of this server.
                        ValidateIssuer = false,
                        ValidAudience = ApiScope,
                        NameClaimType = "name",
                        RoleClaimType = "role",
                        ClockSkew = TimeSpan.FromMinutes(1)
                    };
                })
                .AddCookie(o =>
                {
                    o.Cookie.Name = ".GarlaTix.SignIn";
                    o.LoginPath = "/Identity/Account/Login";
                    o.ExpireTimeSpan = TimeSpan.FromHours(8);
                    o.SlidingExpiration = true;
                });
            services.AddAuthorization(o =>
            {
                o.AddPolicy(AdminPolicy, p => p.AddAuthenticationSchemes(JwtBearerDefaults.AuthenticationScheme).RequireRole("Admin"));
                o.AddPolicy(SharedPolicy, p => p.AddAuthenticationSchemes(JwtBearerDefaults.AuthenticationScheme).RequireRole("Admin", "Merchant"));
                o.AddPolicy(SharedCookiePolicy, p => p.AddAuthenticationSchemes(CookieAuthenticationDefaults.AuthenticationScheme).RequireRole("Admin", "Merchant"));
            });
        }

        public static void MapSignIn(this WebApplication app)
        {
            app.MapGet("/_configuration/{clientId}", (string clientId, HttpContext ctx) =>
            {
                if (clientId != ClientId)
                {
                    return Results.NotFound();
                }
                string origin = Origin(ctx);
                return Results.Json(new Dictionary<string, string>
                {
                    ["authority"] = origin,
                    ["client_id"] = ClientId,
                    ["redirect_uri"] = origin + "/authentication/login-callback",
                    ["post_logout_redirect_uri"] = origin + "/authentication/logout-callback",
                    ["response_type"] = "code",
                    ["scope"] = Scopes
                });
            });

            app.MapGet("/.well-known/openid-configuration", (HttpContext ctx) =>
            {
                string origin = Origin(ctx);
                return Results.Json(new Dictionary<string, object>
                {
                    ["issuer"] = origin,
                    ["authorization_endpoint"] = origin + "/connect/authorize",
                    ["token_endpoint"] = origin + "/connect/token",
                    ["userinfo_endpoint"] = origin + "/connect/userinfo",
                    ["end_session_endpoint"] = origin + "/connect/endsession",
                    ["jwks_uri"] = origin + "/.well-known/openid-configuration/jwks",
                    ["scopes_supported"] = Scopes.Split(' '),
                    ["claims_supported"] = new[] { "sub", "name", "role" },
                    ["response_types_supported"] = new[] { "code" },
                    ["response_modes_supported"] = new[] { "query" },
                    ["grant_types_supported"] = new[] { "authorization_code" },
                    ["subject_types_supported"] = new[] { "public" },
                    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                    ["code_challenge_methods_supported"] = new[] { "S256" },
                    ["token_endpoint_auth_methods_supported"] = new[] { "none" }
                });
            });

            app.MapGet("/.well-known/openid-configuration/jwks", () =>
            {
                var p = Rsa.ExportParameters(false);
                return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = Key.KeyId, n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) } } });
            });

            app.MapGet("/connect/authorize", async (HttpContext ctx, Store store) =>
            {
                var q = ctx.Request.Query;
                string redirect = q["redirect_uri"];
                if (q["client_id"] != ClientId || redirect != Origin(ctx) + "/authentication/login-callback")
                {
                    return Results.BadRequest("Unknown client_id or redirect_uri");
                }
                string Back(string args) => redirect + "?" + args + "&state=" + Uri.EscapeDataString(q["state"].ToString());
                if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
                {
                    return Results.Redirect(Back("error=invalid_request"));
                }
                var auth = await ctx.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                var user = auth.Succeeded ? FindUser(store, Store.UserId(auth.Principal)) : null;
                if (user == null || LockedOut(user))
                {
                    if (q["prompt"] == "none")
                    {
                        return Results.Redirect(Back("error=login_required"));
                    }
                    return Results.Redirect("/Identity/Account/Login?ReturnUrl=" + Uri.EscapeDataString(ctx.Request.Path + ctx.Request.QueryString));
                }
                string scope = string.Join(' ', q["scope"].ToString().Split(' ').Where(x => Scopes.Split(' ').Contains(x)));
                string code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
                Codes[code] = new Grant(redirect, q["code_challenge"], q["nonce"], scope, user.UserID, DateTime.UtcNow.AddMinutes(5));
                return Results.Redirect(Back("code=" + code));
            });

            app.MapPost("/connect/token", async (HttpContext ctx, Store store) =>
            {
                var f = await ctx.Request.ReadFormAsync();
                Grant g = null;
                bool ok = f["grant_type"] == "authorization_code" && Codes.TryRemove(f["code"].ToString(), out g)
                    && g.Expires > DateTime.UtcNow && f["client_id"] == ClientId && f["redirect_uri"] == g.RedirectUri
                    && Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))) == g.Challenge;
                var user = ok ? FindUser(store, g.UserId) : null;
                if (user == null || LockedOut(user))
                {
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                }
                string origin = Origin(ctx);
                var claims = new Dictionary<string, object> { ["sub"] = user.UserID, ["name"] = user.UserName, ["role"] = user.Role };
                var idClaims = new Dictionary<string, object>(claims) { ["auth_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                if (!string.IsNullOrEmpty(g.Nonce))
                {
                    idClaims["nonce"] = g.Nonce;
                }
                var apiClaims = new Dictionary<string, object>(claims) { ["client_id"] = ClientId, ["scope"] = g.Scope };
                ctx.Response.Headers.CacheControl = "no-store";
                return Results.Json(new Dictionary<string, object>
                {
                    ["access_token"] = Token(origin, ApiScope, apiClaims),
                    ["id_token"] = Token(origin, ClientId, idClaims),
                    ["token_type"] = "Bearer",
                    ["expires_in"] = (int)TokenLifetime.TotalSeconds,
                    ["scope"] = g.Scope
                });
            }).DisableAntiforgery();

            app.MapMethods("/connect/userinfo", new[] { "GET", "POST" }, (ClaimsPrincipal user) => Results.Json(new Dictionary<string, string>
            {
                ["sub"] = Store.UserId(user),
                ["name"] = user.FindFirst("name")?.Value,
                ["role"] = user.FindFirst("role")?.Value
            })).RequireAuthorization(new Microsoft.AspNetCore.Authorization.AuthorizeAttribute { AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme });

            app.MapGet("/connect/endsession", async (HttpContext ctx) =>
            {
                await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                string back = Origin(ctx) + "/authentication/logout-callback";
                var q = ctx.Request.Query;
                return Results.Redirect(q["post_logout_redirect_uri"] == back
                    ? back + (string.IsNullOrEmpty(q["state"]) ? "" : "?state=" + Uri.EscapeDataString(q["state"].ToString()))
                    : "/");
            });

            app.MapGet("/Identity/Account/Login", (string returnUrl = null) => LoginPage(returnUrl, null));

            app.MapPost("/Identity/Account/Login", async (HttpContext ctx, Store store, ILoggerFactory logs) =>
            {
                var f = await ctx.Request.ReadFormAsync();
                string name = f["UserName"].ToString().Trim(), returnUrl = f["ReturnUrl"];
                var user = store.Read(d => d.Users.FirstOrDefault(x => string.Equals(x.UserName, name, StringComparison.OrdinalIgnoreCase)));
                var log = logs.CreateLogger("QuadeRio.Server.SignIn");
                if (user == null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(user.Password ?? ""), Encoding.UTF8.GetBytes(f["Password"].ToString())))
                {
                    log.LogWarning("Sign-in refused for {UserName}: wrong user name or password", name);
                    return LoginPage(returnUrl, "Invalid user name or password.");
                }
                if (LockedOut(user))
                {
                    log.LogWarning("Sign-in refused for {UserName}: locked out", name);
                    return LoginPage(returnUrl, "This account is locked out.");
                }
                var identity = new ClaimsIdentity(new[] { new Claim("sub", user.UserID), new Claim("name", user.UserName), new Claim("role", user.Role) },
                    CookieAuthenticationDefaults.AuthenticationScheme, "name", "role");
                await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
                log.LogInformation("{UserName} signed in", user.UserName);
                return Results.Redirect(IsLocal(returnUrl) ? returnUrl : "/");
            }).DisableAntiforgery();
        }

        /// <summary>The site origin the browser used: the issuer and authority of every token.</summary>
        private static string Origin(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host + ctx.Request.PathBase;

        private static StoredUser FindUser(Store store, string userId) => userId == null ? null : store.Read(d => d.Users.FirstOrDefault(x => x.UserID == userId));

        /// <summary>Locked out while LockoutEnd is in the future (an unspecified time counts as server local time).</summary>
        public static bool LockedOut(QuadeRio.Shared.UserInfo user) => user.LockoutEnd.HasValue && user.LockoutEnd.Value.ToUniversalTime() > DateTime.UtcNow;

        private static bool IsLocal(string url) => !string.IsNullOrEmpty(url) && url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'));

        private static string Token(string issuer, string audience, Dictionary<string, object> claims)
        {
            return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = issuer,
                Audience = audience,
                Claims = claims,
                IssuedAt = DateTime.UtcNow,
                NotBefore = DateTime.UtcNow,
                Expires = DateTime.UtcNow + TokenLifetime,
                SigningCredentials = new SigningCredentials(Key, SecurityAlgorithms.RsaSha256)
            });
        }

        private static IResult LoginPage(string returnUrl, string error)
        {
            var h = HtmlEncoder.Default;
            return Results.Content($@"<!DOCTYPE html>
<html lang=""en""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1""><title>Sign in - GarlaTix</title><link rel=""icon"" href=""/logo.png"">
<style>body{{font-family:sans-serif;background:#f4f5f7}}form{{max-width:22rem;margin:4rem auto;padding:2rem;background:#fff;border-radius:6px;box-shadow:0 1px 4px #0003}}
label,input,button{{display:block;width:100%;box-sizing:border-box;margin-top:.5rem}}input,button{{padding:.5rem}}.err{{color:#b00020}}</style></head>
<body><form method=""post"" action=""/Identity/Account/Login""><h2>Sign in</h2>{(error == null ? "" : $"<p class=\"err\">{h.Encode(error)}</p>")}
<input type=""hidden"" name=""ReturnUrl"" value=""{h.Encode(returnUrl ?? "")}"">
<label for=""UserName"">User name</label><input id=""UserName"" name=""UserName"" autocomplete=""username"" required autofocus>
<label for=""Password"">Password</label><input id=""Password"" name=""Password"" type=""password"" autocomplete=""current-password"" required>
<button type=""submit"">Sign in</button></form></body></html>", "text/html");
        }
    }
}
