/*
 * Starts an ASP.NET Core host that adds the analytics server to an app with its own Entity
 * Framework context on PostgreSQL, header-based authentication, an admin-only policy and one
 * reference value provider, then maps the analytics endpoints. Services are all registered before
 * Build. The middleware runs authentication, then authorization, then the mapped endpoints, so
 * those endpoints can see the signed-in user and its roles.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Stingray.Analytics.Contracts;
using Stingray.Analytics.Server;
using Stingray.Analytics.Stubs;

var builder = WebApplication.CreateBuilder(args);
// The same connection string feeds the host context and the analytics storage, and startup fails
// at once when it is missing.
var connectionString = builder.Configuration.GetConnectionString("Analytics")
    ?? throw new InvalidOperationException("Set ConnectionStrings:Analytics.");

// The host's own database, which the analytics catalog reads, and the analytics storage beside it.
builder.Services.AddDbContext<ExampleDbContext>(options => options.UseNpgsql(connectionString));
builder.Services.AddAuthentication(HeaderAuthenticationHandler.Scheme)
    .AddScheme<AuthenticationSchemeOptions, HeaderAuthenticationHandler>(HeaderAuthenticationHandler.Scheme, null);
// Only users in the admin role pass this policy, and the mapping below hands it to reference
// administration.
builder.Services.AddAuthorizationBuilder().AddPolicy("AnalyticsAdmin", policy => policy.RequireRole("admin"));
builder.Services.AddSingleton<IAnalyticsReferenceValueProvider, OrderStatusProvider>();
builder.Services.AddStingrayAnalytics<ExampleDbContext>(connectionString);

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapStingrayAnalytics(referenceAdministrationPolicy: "AnalyticsAdmin");
app.Run();

/// <summary>
/// A context with no sets of its own, used here only as the host database type passed to the
/// analytics registration.
/// </summary>
public sealed class ExampleDbContext(DbContextOptions<ExampleDbContext> options) : DbContext(options);

/// <summary>
/// The host's own order statuses, offered as the "order-statuses" reference provider.
/// </summary>
public sealed class OrderStatusProvider : IAnalyticsReferenceValueProvider
{
    public string Key => "order-statuses";

    /// <summary>
    /// Returns a fixed list already wrapped in a completed task, so the cancellation token is never
    /// observed.
    /// </summary>
    public Task<IReadOnlyList<AnalyticsReferenceValue>> GetValuesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<AnalyticsReferenceValue>>(
            [new("1", "Placed", "تم الطلب"), new("2", "Shipped", "تم الشحن"), new("3", "Delivered", "تم التسليم")]);
}

public partial class Program;
