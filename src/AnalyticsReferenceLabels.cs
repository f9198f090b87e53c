/*
 * Declares contracts for storing reference label mappings and for providers that return reference
 * values under a string key; no behavior is defined here.
 */
using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Server;

public interface IAnalyticsReferenceLabelStore
{
    Task<IReadOnlyList<AnalyticsReferenceLabel>> ListAsync(CancellationToken ct = default);
    Task SaveAsync(Guid userId, AnalyticsReferenceLabel mapping, CancellationToken ct = default);
    /// <summary>
    /// Deletion takes no user id, unlike SaveAsync.
    /// </summary>
    Task DeleteAsync(AnalyticsTableRef table, string column, CancellationToken ct = default);
}

public interface IAnalyticsReferenceValueProvider
{
    string Key { get; }
    Task<IReadOnlyList<AnalyticsReferenceValue>> GetValuesAsync(CancellationToken ct = default);
}
