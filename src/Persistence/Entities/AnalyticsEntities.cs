/*
 * Storage rows for saved charts, dashboards, dashboard items and reference labels, which take
 * shared audit fields from one base class. Enums are kept as integers, and queries, presentations,
 * filters and label definitions as JSON text, so those shapes live in text columns rather than in
 * tables of their own.
 */
namespace Stingray.Analytics.Server.Persistence.Entities;

public abstract class AnalyticsStorageEntity
{
    /// <summary>
    /// Both timestamps are nullable and are stored as timestamp with time zone by the migration.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public Guid CreatedBy { get; set; }
    public Guid UpdatedBy { get; set; }
}

public sealed class AnalyticsChartDefinitionEntity : AnalyticsStorageEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? NameAr { get; set; }
    /// <summary>
    /// Holds an AnalyticsChartKind as its integer value, so reordering that enum would change what
    /// stored rows mean.
    /// </summary>
    public int ChartKind { get; set; }
    public string QueryJson { get; set; } = "";
    public string PresentationJson { get; set; } = "";
}

public sealed class AnalyticsDashboardEntity : AnalyticsStorageEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? NameAr { get; set; }
    public bool ShowNumbers { get; set; }
    public string? FiltersJson { get; set; }
    public List<AnalyticsDashboardItemEntity> Items { get; set; } = [];
}

public sealed class AnalyticsDashboardItemEntity : AnalyticsStorageEntity
{
    public Guid Id { get; set; }
    public Guid DashboardId { get; set; }
    /// <summary>
    /// Becomes null when the linked chart is deleted, through the SetNull rule in the
    /// configuration.
    /// </summary>
    public Guid? ChartDefinitionId { get; set; }
    public AnalyticsChartDefinitionEntity? ChartDefinition { get; set; }
    public int ItemKind { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// Kind, query and presentation are nullable here, matching the optional chart kind, query and
    /// presentation of a dashboard item.
    /// </summary>
    public int? ChartKind { get; set; }
    public string? QueryJson { get; set; }
    public string? PresentationJson { get; set; }
    /// <summary>
    /// Order, Width and the two margins store the layout record as flat columns, and the Title
    /// columns below flatten the title style the same way.
    /// </summary>
    public int Order { get; set; }
    public int Width { get; set; }
    public int MarginBefore { get; set; }
    public int MarginAfter { get; set; }
    public string TitleColor { get; set; } = "";
    public int TitleFontSize { get; set; }
    public string TitleFontWeight { get; set; } = "";
    public string TitleFontFamily { get; set; } = "";
    public bool TitleIsHidden { get; set; }
}

public sealed class AnalyticsReferenceLabelEntity : AnalyticsStorageEntity
{
    public Guid Id { get; set; }
    public string SourceSchema { get; set; } = "";
    public string SourceTable { get; set; } = "";
    public string SourceColumn { get; set; } = "";
    /// <summary>
    /// The label's settings live in this JSON, while the three source columns are unique together
    /// in the migration, which allows one label per source column.
    /// </summary>
    public string DefinitionJson { get; set; } = "";
}
