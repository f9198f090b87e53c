/*
 * Creates the SQL Server storage for saved analytics work in an "analytics" schema: chart
 * definitions, dashboards, reference labels, and dashboard items that link to the first two. Up
 * first makes sure the schema exists, then creates the two parent tables and the reference-label
 * table, then the items table, whose foreign keys need both parents to exist. Every table has a
 * Guid key and the same four audit columns, where the two timestamps may be null and the two user
 * ids are required. Down drops the items table before its parents, reversing that dependency.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Stingray.Analytics.Server.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class InitialAnalyticsStorage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // EnsureSchema creates "analytics" only when it is missing, and every table and index
            // below names this schema, so this step has to run before any of them.
            migrationBuilder.EnsureSchema(
                name: "analytics");

            // QueryJson and PresentationJson are required nvarchar(max) text, so any length of
            // serialized content fits, but a row cannot be saved without both. ChartKind is kept
            // as a plain int. Name is limited to 200 characters and NameAr is optional.
            migrationBuilder.CreateTable(
                name: "AnalyticsChartDefinitions",
                schema: "analytics",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    NameAr = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ChartKind = table.Column<int>(type: "int", nullable: false),
                    QueryJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PresentationJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UpdatedBy = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    // The Id column has no database default, so whatever inserts a row must supply
                    // the Guid itself.
                    table.PrimaryKey("PK_AnalyticsChartDefinitions", x => x.Id);
                });

            // Unlike chart definitions, FiltersJson is nullable, so a dashboard can be stored with
            // no filter content at all. ShowNumbers is a required bit.
            migrationBuilder.CreateTable(
                name: "AnalyticsDashboards",
                schema: "analytics",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    NameAr = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ShowNumbers = table.Column<bool>(type: "bit", nullable: false),
                    FiltersJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UpdatedBy = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnalyticsDashboards", x => x.Id);
                });

            // A row is tied to one source column by the schema, table and column name triple. Each
            // part allows 128 characters, which matches the identifier length SQL Server allows.
            // Everything else about the label sits in DefinitionJson.
            migrationBuilder.CreateTable(
                name: "AnalyticsReferenceLabels",
                schema: "analytics",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SourceSchema = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    SourceTable = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    SourceColumn = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    DefinitionJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UpdatedBy = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnalyticsReferenceLabels", x => x.Id);
                });

            // This table is created last because both of its foreign keys point at tables created
            // above. ChartDefinitionId, ChartKind, QueryJson and PresentationJson are all
            // nullable, so an item may refer to no stored chart and may leave its own chart fields
            // empty. Order is a SQL keyword, and EF Core brackets identifiers in the SQL it
            // generates, so it works as a column name. TitleColor holds at most 7 characters, for
            // example "#1A2B3C".
            migrationBuilder.CreateTable(
                name: "AnalyticsDashboardItems",
                schema: "analytics",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DashboardId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ChartDefinitionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ItemKind = table.Column<int>(type: "int", nullable: false),
                    Title = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                    ChartKind = table.Column<int>(type: "int", nullable: true),
                    QueryJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PresentationJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Order = table.Column<int>(type: "int", nullable: false),
                    Width = table.Column<int>(type: "int", nullable: false),
                    MarginBefore = table.Column<int>(type: "int", nullable: false),
                    MarginAfter = table.Column<int>(type: "int", nullable: false),
                    TitleColor = table.Column<string>(type: "nvarchar(7)", maxLength: 7, nullable: false),
                    TitleFontSize = table.Column<int>(type: "int", nullable: false),
                    TitleFontWeight = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    TitleFontFamily = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    TitleIsHidden = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UpdatedBy = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnalyticsDashboardItems", x => x.Id);
                    // With SetNull, deleting a chart definition keeps its dashboard items and sets
                    // their ChartDefinitionId to null. This only works because that column is
                    // nullable.
                    table.ForeignKey(
                        name: "FK_AnalyticsDashboardItems_AnalyticsChartDefinitions_ChartDefinitionId",
                        column: x => x.ChartDefinitionId,
                        principalSchema: "analytics",
                        principalTable: "AnalyticsChartDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // With Cascade, deleting a dashboard also deletes all of its items, so items
                    // never outlive their dashboard.
                    table.ForeignKey(
                        name: "FK_AnalyticsDashboardItems_AnalyticsDashboards_DashboardId",
                        column: x => x.DashboardId,
                        principalSchema: "analytics",
                        principalTable: "AnalyticsDashboards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This is a non-unique index on the creator column, so one user can own any number of
            // chart definitions. It supports lookups filtered by CreatedBy.
            migrationBuilder.CreateIndex(
                name: "IX_AnalyticsChartDefinitions_CreatedBy",
                schema: "analytics",
                table: "AnalyticsChartDefinitions",
                column: "CreatedBy");

            // SQL Server does not index foreign-key columns on its own. This index and the next
            // one support joins from items to their parents. They also speed up the SetNull and
            // Cascade deletes, which must find the item rows by parent id.
            migrationBuilder.CreateIndex(
                name: "IX_AnalyticsDashboardItems_ChartDefinitionId",
                schema: "analytics",
                table: "AnalyticsDashboardItems",
                column: "ChartDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_AnalyticsDashboardItems_DashboardId",
                schema: "analytics",
                table: "AnalyticsDashboardItems",
                column: "DashboardId");

            // This is the same non-unique creator index, on the dashboards table.
            migrationBuilder.CreateIndex(
                name: "IX_AnalyticsDashboards_CreatedBy",
                schema: "analytics",
                table: "AnalyticsDashboards",
                column: "CreatedBy");

            // The unique index on the triple allows at most one reference label per source column.
            // A second row with the same schema, table and column fails to insert, so a label has
            // to be changed in place rather than added again.
            migrationBuilder.CreateIndex(
                name: "IX_AnalyticsReferenceLabels_SourceSchema_SourceTable_SourceColumn",
                schema: "analytics",
                table: "AnalyticsReferenceLabels",
                columns: new[] { "SourceSchema", "SourceTable", "SourceColumn" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The items table is dropped first because its two foreign keys reference charts and
            // dashboards. Dropping either parent while those constraints exist would fail.
            migrationBuilder.DropTable(
                name: "AnalyticsDashboardItems",
                schema: "analytics");

            migrationBuilder.DropTable(
                name: "AnalyticsReferenceLabels",
                schema: "analytics");

            // Once the items table is gone, no foreign key remains, so the order of the last three
            // drops does not matter.
            migrationBuilder.DropTable(
                name: "AnalyticsChartDefinitions",
                schema: "analytics");

            migrationBuilder.DropTable(
                name: "AnalyticsDashboards",
                schema: "analytics");
        }
    }
}
