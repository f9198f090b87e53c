/*
 * Keeps one JSON definition per source schema, table and column, upper-casing all three parts so
 * that lookups ignore the caller's casing. SaveAsync inserts or updates through Find, and
 * DeleteAsync removes through the same Find, so both match rows identically. ListAsync returns
 * every stored label, with no per-user filter.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Stingray.Analytics.Server.Persistence.Entities;
using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Server.Persistence;

public sealed class EfAnalyticsReferenceLabelStore : IAnalyticsReferenceLabelStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private AnalyticsDbContext _db;

    public EfAnalyticsReferenceLabelStore(AnalyticsDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<AnalyticsReferenceLabel>> ListAsync(CancellationToken ct = default)
    {
        var rows = await _db.AnalyticsReferenceLabels
            .AsNoTracking()
            .ToListAsync(ct);

        // Only DefinitionJson is read; the upper-cased key columns are not part of the result.
        return rows.Select(row => JsonSerializer.Deserialize<AnalyticsReferenceLabel>(row.DefinitionJson, JsonOptions)!).ToList();
    }

    /// <summary>
    /// Upsert: an existing row keeps its Id, CreatedBy and source names, and only DefinitionJson
    /// and UpdatedBy change. Example: saving dbo.Orders.CustomerId and later DBO.orders.customerid
    /// updates the single row keyed DBO, ORDERS, CUSTOMERID.
    /// </summary>
    public async Task SaveAsync(Guid userId, AnalyticsReferenceLabel mapping, CancellationToken ct = default)
    {
        var row = await Find(mapping.SourceTable, mapping.SourceColumn).SingleOrDefaultAsync(ct);
        if (row is null)
        {
            row = new AnalyticsReferenceLabelEntity
            {
                Id = Guid.NewGuid(),
                SourceSchema = mapping.SourceTable.Schema.ToUpperInvariant(),
                SourceTable = mapping.SourceTable.Name.ToUpperInvariant(),
                SourceColumn = mapping.SourceColumn.ToUpperInvariant(),
                CreatedBy = userId,
            };
            _db.AnalyticsReferenceLabels.Add(row);
        }

        row.DefinitionJson = JsonSerializer.Serialize(mapping, JsonOptions);
        row.UpdatedBy = userId;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A missing row is not an error; the method just returns without saving.
    /// </summary>
    public async Task DeleteAsync(AnalyticsTableRef table, string column, CancellationToken ct = default)
    {
        var row = await Find(table, column).SingleOrDefaultAsync(ct);
        if (row is null)
            return;

        _db.AnalyticsReferenceLabels.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Uses invariant upper-casing, as SaveAsync does for new rows, so the equality match ignores
    /// input casing whatever the database collation.
    /// </summary>
    private IQueryable<AnalyticsReferenceLabelEntity> Find(AnalyticsTableRef table, string column)
    {
        string schema = table.Schema.ToUpperInvariant();
        string name = table.Name.ToUpperInvariant();
        string field = column.ToUpperInvariant();
        return _db.AnalyticsReferenceLabels.Where(row =>
            row.SourceSchema == schema && row.SourceTable == name && row.SourceColumn == field);
    }
}
