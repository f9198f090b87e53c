using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Stingray.Analytics.Server.Persistence;

public sealed partial class PostgreSqlAnalyticsDbContext
{
    /// <summary>
    /// timestamp with time zone takes only UTC values, so unspecified times are taken as UTC and
    /// local times are converted; values read back are marked UTC.
    /// </summary>
    private sealed class UtcTimestampConverter() : ValueConverter<DateTime, DateTime>(
        value => value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime(),
        value => DateTime.SpecifyKind(value, DateTimeKind.Utc));
}
