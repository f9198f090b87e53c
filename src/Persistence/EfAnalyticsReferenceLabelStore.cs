using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Stingray.Analytics.Contracts;
using Stingray.Analytics.Server.Persistence.Entities;

namespace Stingray.Analytics.Server.Persistence;

/// <summary>
/// Labels are shared, with no user filter, and are keyed by source schema, table and column.
/// </summary>
public sealed class EfAnalyticsReferenceLabelStore(AnalyticsDbContext analyticsDb) : IAnalyticsReferenceLabelStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each row's JSON is parsed to count its sources, so one unreadable row makes the whole list
    /// throw.
    /// </summary>
    public async Task<IReadOnlyList<AnalyticsReferenceLabelSummary>> ListAsync(CancellationToken cancellationToken = default)
        => (await analyticsDb.AnalyticsReferenceLabels.AsNoTracking()
            .OrderBy(row => row.SourceSchema).ThenBy(row => row.SourceTable).ThenBy(row => row.SourceColumn)
            .ToListAsync(cancellationToken))
            .Select(row => new AnalyticsReferenceLabelSummary(
                row.Id,
                row.SourceSchema,
                row.SourceTable,
                row.SourceColumn,
                ReadDefinition(row).Sources.Count,
                AsDateTimeOffset(row.UpdatedAt)))
            .ToList();

    public async Task<AnalyticsReferenceLabelDefinition?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var row = await analyticsDb.AnalyticsReferenceLabels.AsNoTracking().SingleOrDefaultAsync(row => row.Id == id, cancellationToken);
        return row is null ? null : ToContract(row);
    }

    /// <summary>
    /// Matching follows the database collation, so case rules can differ between SQL Server and
    /// PostgreSQL.
    /// </summary>
    public async Task<AnalyticsReferenceLabelDefinition?> GetBySourceAsync(
        string sourceSchema, string sourceTable, string sourceColumn, CancellationToken cancellationToken = default)
    {
        var row = await analyticsDb.AnalyticsReferenceLabels.AsNoTracking()
            .SingleOrDefaultAsync(row => row.SourceSchema == sourceSchema && row.SourceTable == sourceTable && row.SourceColumn == sourceColumn, cancellationToken);
        return row is null ? null : ToContract(row);
    }

    /// <summary>
    /// Upsert on the source triple; the unique index keeps it to one row. Names longer than 128
    /// characters are rejected by the database.
    /// </summary>
    public async Task<AnalyticsReferenceLabelDefinition> SaveAsync(
        SaveAnalyticsReferenceLabelRequest request, CancellationToken cancellationToken = default)
    {
        var row = await analyticsDb.AnalyticsReferenceLabels.SingleOrDefaultAsync(
            row => row.SourceSchema == request.SourceSchema && row.SourceTable == request.SourceTable && row.SourceColumn == request.SourceColumn, cancellationToken);
        if (row is null)
        {
            // Id is set before serializing so the JSON copy carries the same Id.
            row = new AnalyticsReferenceLabelEntity { Id = Guid.NewGuid() };
            analyticsDb.AnalyticsReferenceLabels.Add(row);
        }
        row.SourceSchema = request.SourceSchema;
        row.SourceTable = request.SourceTable;
        row.SourceColumn = request.SourceColumn;
        // For a new row CreatedAt and UpdatedAt are still null here, so the JSON holds the current
        // time. ToContract replaces these and the other column-backed fields, so only Sources is
        // taken from the JSON.
        row.DefinitionJson = JsonSerializer.Serialize(new AnalyticsReferenceLabelDefinition(
            row.Id, request.SourceSchema, request.SourceTable, request.SourceColumn, request.Sources, AsDateTimeOffset(row.CreatedAt), AsDateTimeOffset(row.UpdatedAt)), JsonOptions);
        await analyticsDb.SaveChangesAsync(cancellationToken);
        return ToContract(row);
    }

    public async Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var row = await analyticsDb.AnalyticsReferenceLabels.SingleOrDefaultAsync(row => row.Id == id, cancellationToken);
        if (row is null) return false;
        analyticsDb.AnalyticsReferenceLabels.Remove(row);
        await analyticsDb.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Column values override the matching fields read from JSON.
    /// </summary>
    private static AnalyticsReferenceLabelDefinition ToContract(AnalyticsReferenceLabelEntity row)
    {
        var contract = ReadDefinition(row);
        return contract with
        {
            Id = row.Id,
            SourceSchema = row.SourceSchema,
            SourceTable = row.SourceTable,
            SourceColumn = row.SourceColumn,
            CreatedAt = AsDateTimeOffset(row.CreatedAt),
            UpdatedAt = AsDateTimeOffset(row.UpdatedAt),
        };
    }

    /// <summary>
    /// JSON null throws InvalidOperationException. Malformed JSON throws from the serializer.
    /// </summary>
    private static AnalyticsReferenceLabelDefinition ReadDefinition(AnalyticsReferenceLabelEntity row)
        => JsonSerializer.Deserialize<AnalyticsReferenceLabelDefinition>(row.DefinitionJson, JsonOptions)
            ?? throw new InvalidOperationException("Stored reference label definition is invalid.");

    private static DateTimeOffset AsDateTimeOffset(DateTime? value)
        => new(DateTime.SpecifyKind(value ?? DateTime.UtcNow, DateTimeKind.Utc));
}
