namespace Stingray.Analytics.Server.Persistence;

/// <summary>
/// Labels are shared, with no user filter, and are keyed by source schema, table and column.
/// </summary>
public sealed partial class EfAnalyticsReferenceLabelStore : IAnalyticsReferenceLabelStore
{
}
