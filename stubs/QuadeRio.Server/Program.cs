// Stands in for the missing QuadeRio API server: start-up. Serves the built client
// (GarlaTix.Client) and the API on one origin:
//   dotnet run --project stubs/QuadeRio.Server --urls http://127.0.0.1:5000
using AspNetCoreRateLimit;
using QuadeRio.Server;

var builder = WebApplication.CreateBuilder(args);
// The client's files come from its build output, whatever the environment.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<ServerLog>();
builder.Logging.Services.AddSingleton<ILoggerProvider, ServerLogProvider>();

builder.Services.AddSingleton(_ => new Store(builder.Configuration["SeedFile"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json")));
builder.Services.AddSingleton<PaymentGateway>();
builder.Services.AddSingleton<Payments>();
builder.Services.AddSingleton<MailSender>();
builder.Services.AddSignIn();

// IP rate limits: rules from the settings, IP policies in the in-memory store (behind the admin
// IpRateRules calls). The client IP is the connection's remote address.
builder.Services.AddMemoryCache();
builder.Services.Configure<IpRateLimitOptions>(builder.Configuration.GetSection("IpRateLimiting"));
builder.Services.Configure<IpRateLimitPolicies>(builder.Configuration.GetSection("IpRateLimitPolicies"));
builder.Services.AddInMemoryRateLimiting();
builder.Services.AddSingleton<IRateLimitConfiguration, RateLimitConfiguration>();

var app = builder.Build();
await app.Services.GetRequiredService<IIpPolicyStore>().SeedAsync();
app.Services.GetRequiredService<Store>();

app.UseBlazorFrameworkFiles();
app.UseStaticFiles();
app.UseIpRateLimiting();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();

app.MapSignIn();
app.MapPublicApi();
app.MapSharedApi();
app.MapAdminApi();
app.Map("/_api/{**rest}", () => Results.NotFound());
app.MapFallbackToFile("index.html");

app.Run();

/// <summary>Lets tests start this server in-process (WebApplicationFactory&lt;Program&gt;).</summary>
public partial class Program
{
}
