namespace Stingray.Analytics.Server.Persistence;

/// <summary>
/// Dashboards are per user through CreatedBy. Items keep their order through their layout Order.
/// </summary>
public sealed partial class EfAnalyticsDashboardStore : IAnalyticsDashboardStore
{
}
