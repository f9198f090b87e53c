using Microsoft.EntityFrameworkCore;

namespace Stingray.Analytics.Server;

/// <summary>
/// Exposes the typed context as a plain DbContext, so consumers need no generic parameter.
/// </summary>
internal sealed class AnalyticsDbContextAccessor<TDbContext>(TDbContext context) : IAnalyticsDbContextAccessor
    where TDbContext : DbContext
{
    public DbContext Context { get; } = context;
}

public interface IAnalyticsDbContextAccessor
{
    DbContext Context { get; }
}
