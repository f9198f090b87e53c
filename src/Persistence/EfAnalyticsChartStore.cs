/*
 * Stores chart definitions per owner, converting request contracts into rows that hold the query
 * and presentation as JSON text, and back again. Every lookup by id goes through OwnedChart, which
 * must match both the id and CreatedBy. A chart of another user therefore behaves exactly like a
 * missing one: null from GetAsync and UpdateAsync, false from DeleteAsync. Reads run without
 * tracking, while updates and deletes load tracked rows so SaveChangesAsync writes the changes.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Stingray.Analytics.Contracts;
using Stingray.Analytics.Server.Persistence.Entities;

namespace Stingray.Analytics.Server.Persistence;

public sealed class EfAnalyticsChartStore(AnalyticsDbContext db) : IAnalyticsChartStore
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively; one instance both serializes
    /// and deserializes, so stored JSON round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<IReadOnlyList<AnalyticsChartSummary>> ListAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // The full entities, JSON columns included, are loaded; the summary projection then runs
        // in memory.
        var charts = await db.AnalyticsChartDefinitions.AsNoTracking()
            .Where(chart => chart.CreatedBy == userId)
            .OrderByDescending(chart => chart.UpdatedAt)
            .ToListAsync(cancellationToken);
        return charts
            .Select(chart => new AnalyticsChartSummary(
                chart.Id,
                chart.Name,
                chart.NameAr,
                (AnalyticsChartKind)chart.ChartKind,
                AsDateTimeOffset(chart.UpdatedAt)))
            .ToList();
    }

    public async Task<AnalyticsChartDefinition?> GetAsync(Guid userId, Guid chartId, CancellationToken cancellationToken = default)
    {
        var chart = await OwnedChart(userId, chartId).AsNoTracking().SingleOrDefaultAsync(cancellationToken);
        return chart is null ? null : ToContract(chart);
    }

    public async Task<AnalyticsChartDefinition> CreateAsync(
        Guid userId,
        CreateAnalyticsChartRequest request,
        CancellationToken cancellationToken = default)
    {
        // CreatedAt and UpdatedAt are not set here, so their values come from the save; a null
        // Presentation is stored as the JSON of a default AnalyticsChartPresentation.
        var chart = new AnalyticsChartDefinitionEntity
        {
            Id = Guid.NewGuid(),
            Name = request.Name.Trim(),
            NameAr = CleanOptional(request.NameAr),
            ChartKind = (int)request.Kind,
            QueryJson = JsonSerializer.Serialize(request.Query, JsonOptions),
            PresentationJson = JsonSerializer.Serialize(request.Presentation ?? new(), JsonOptions),
            CreatedBy = userId,
            UpdatedBy = userId
        };
        db.AnalyticsChartDefinitions.Add(chart);
        await db.SaveChangesAsync(cancellationToken);
        return ToContract(chart);
    }

    public async Task<AnalyticsChartDefinition?> UpdateAsync(
        Guid userId,
        Guid chartId,
        UpdateAnalyticsChartRequest request,
        CancellationToken cancellationToken = default)
    {
        // Loaded with tracking so the assignments below are detected on save. Every field is
        // overwritten from the request, so a null NameAr clears the stored one rather than keeping
        // it.
        var chart = await OwnedChart(userId, chartId).SingleOrDefaultAsync(cancellationToken);
        if (chart is null) return null;
        chart.Name = request.Name.Trim();
        chart.NameAr = CleanOptional(request.NameAr);
        chart.ChartKind = (int)request.Kind;
        chart.QueryJson = JsonSerializer.Serialize(request.Query, JsonOptions);
        chart.PresentationJson = JsonSerializer.Serialize(request.Presentation ?? new(), JsonOptions);
        chart.UpdatedBy = userId;
        await db.SaveChangesAsync(cancellationToken);
        return ToContract(chart);
    }

    public async Task<bool> DeleteAsync(Guid userId, Guid chartId, CancellationToken cancellationToken = default)
    {
        // Returns false alike for a missing chart and for one owned by another user.
        var chart = await OwnedChart(userId, chartId).SingleOrDefaultAsync(cancellationToken);
        if (chart is null) return false;
        db.AnalyticsChartDefinitions.Remove(chart);
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Id is the key, so the filter yields at most one row, which keeps SingleOrDefaultAsync from
    /// throwing.
    /// </summary>
    private IQueryable<AnalyticsChartDefinitionEntity> OwnedChart(Guid userId, Guid chartId)
        => db.AnalyticsChartDefinitions.Where(chart => chart.Id == chartId && chart.CreatedBy == userId);

    /// <summary>
    /// Query JSON that deserializes to null, such as the literal null, raises
    /// InvalidOperationException; a blank presentation instead yields a default
    /// AnalyticsChartPresentation.
    /// </summary>
    private static AnalyticsChartDefinition ToContract(AnalyticsChartDefinitionEntity entity)
        => new(
            entity.Id,
            entity.Name,
            entity.NameAr,
            (AnalyticsChartKind)entity.ChartKind,
            JsonSerializer.Deserialize<AnalyticsQuery>(entity.QueryJson, JsonOptions)
                ?? throw new InvalidOperationException("Stored chart query is invalid."),
            AsDateTimeOffset(entity.CreatedAt),
            AsDateTimeOffset(entity.UpdatedAt),
            DeserializePresentation(entity.PresentationJson));

    private static AnalyticsChartPresentation DeserializePresentation(string json)
        => string.IsNullOrWhiteSpace(json)
            ? new()
            : JsonSerializer.Deserialize<AnalyticsChartPresentation>(json, JsonOptions) ?? new AnalyticsChartPresentation();

    /// <summary>
    /// Whitespace-only or null becomes null, anything else is trimmed; for example "  Sales " is
    /// stored as "Sales".
    /// </summary>
    private static string? CleanOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// A null falls back to the current UTC time; otherwise the Kind is relabelled as Utc without
    /// shifting ticks, so 10:00 becomes 10:00 +00:00.
    /// </summary>
    private static DateTimeOffset AsDateTimeOffset(DateTime? value)
        => new(DateTime.SpecifyKind(value ?? DateTime.UtcNow, DateTimeKind.Utc));
}
