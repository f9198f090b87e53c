using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Stingray.Analytics.Contracts;
using Stingray.Analytics.Server.Persistence;

namespace Stingray.Analytics.Server.Tests;

[Collection("host")]
public sealed class StorageTests(ExampleHost host)
{
    private static readonly AnalyticsTableRef Orders = new("public", "orders");
    private static readonly AnalyticsQuery CountQuery = new()
    {
        Source = new(Orders, "o"),
        Selections = [new(new("o", "status_code"), Name: "Status"), new(null, AnalyticsCalculation.Count, "Orders")]
    };

    private static CreateAnalyticsChartRequest Chart(string name, AnalyticsQuery? query = null) => new(name, null, AnalyticsChartKind.Bar, query ?? CountQuery, null);

    private static AnalyticsDashboardItem Item(Guid id, int order, Guid? chartId = null, AnalyticsQuery? query = null, int width = 6, int marginBefore = 0) =>
        new(id, AnalyticsDashboardItemKind.Chart, $"Item {order}", chartId, AnalyticsChartKind.Table, query ?? CountQuery,
            new(order, width, marginBefore, 0), new("#112233", 14, "bold", "Noto Sans", false), null);

    [Fact]
    public void StorageIsMigratedOnStartAndAgainWithoutChange()
    {
        host.CreateClient();
        using (var again = host.WithWebHostBuilder(_ => { })) again.CreateClient();

        Assert.Equal(5L, host.Scalar<long>("SELECT count(*) FROM information_schema.tables WHERE table_schema = 'analytics'"));
        Assert.Equal(1L, host.Scalar<long>("SELECT count(*) FROM analytics.\"__EFMigrationsHistory\""));
    }

    [Fact]
    public async Task PostgreSqlStorageAloneGivesTheSameStorage()
    {
        var connectionString = ExampleHost.CreateDatabase("stingray_tests_storage");
        var services = new ServiceCollection().AddLogging()
            .AddDbContext<ExampleDbContext>(options => options.UseNpgsql(connectionString))
            .AddStingrayAnalytics<ExampleDbContext>()
            .AddStingrayAnalyticsPostgreSqlStorage(connectionString)
            .BuildServiceProvider();
        await Assert.Single(services.GetServices<IHostedService>()).StartAsync(default);

        await using var scope = services.CreateAsyncScope();
        var charts = scope.ServiceProvider.GetRequiredService<IAnalyticsChartStore>();
        var userId = Guid.NewGuid();
        var chart = await charts.CreateAsync(userId, Chart("Stored"));
        Assert.Equal(chart.Id, Assert.Single(await charts.ListAsync(userId)).Id);
        Assert.IsType<PostgreSqlAnalyticsDbContext>(scope.ServiceProvider.GetRequiredService<AnalyticsDbContext>());
    }

    [Fact]
    public async Task SqlServerStorageHasItsOwnRegistrationAndMigrations()
    {
        const string connectionString = "Server=127.0.0.1;Database=Analytics;User Id=sa;Password=unused;TrustServerCertificate=true";
        var services = new ServiceCollection().AddLogging()
            .AddDbContext<ExampleDbContext>(options => options.UseSqlServer(connectionString))
            .AddStingrayAnalytics<ExampleDbContext>(connectionString)
            .BuildServiceProvider();
        await using var scope = services.CreateAsyncScope();
        var context = scope.ServiceProvider.GetRequiredService<AnalyticsDbContext>();
        Assert.IsNotType<PostgreSqlAnalyticsDbContext>(context);
        Assert.Equal("Microsoft.EntityFrameworkCore.SqlServer", context.Database.ProviderName);

        var script = context.GetService<IMigrator>().GenerateScript();
        Assert.Contains("CREATE TABLE [analytics].[__EFMigrationsHistory]", script);
        Assert.Contains("CREATE TABLE [analytics].[AnalyticsDashboardItems]", script);
        Assert.Contains("REFERENCES [analytics].[AnalyticsChartDefinitions] ([Id]) ON DELETE SET NULL", script);
        Assert.Contains("REFERENCES [analytics].[AnalyticsDashboards] ([Id]) ON DELETE CASCADE", script);
        Assert.Contains("CREATE UNIQUE INDEX [IX_AnalyticsReferenceLabels_SourceSchema_SourceTable_SourceColumn]", script);
        Assert.Contains("[CreatedAt] datetime2 NULL", script);
    }

    [Fact]
    public async Task ChartsAreKeptPerUser()
    {
        var owner = host.User(Guid.NewGuid());
        var created = await owner.PostAsJsonAsync("/api/analytics/charts", Chart("First"));
        Assert.Equal(201, (int)created.StatusCode);
        var first = await Task.FromResult(created).Read<AnalyticsChartDefinition>();
        Assert.Equal($"/api/analytics/charts/{first.Id}", created.Headers.Location!.ToString());
        var second = await owner.PostAsJsonAsync("/api/analytics/charts", Chart("Second")).Read<AnalyticsChartDefinition>();

        Assert.Equal([second.Id, first.Id], (await owner.GetAsync("/api/analytics/charts").Read<List<AnalyticsChartSummary>>()).Select(chart => chart.Id));
        var updated = await owner.PutAsJsonAsync($"/api/analytics/charts/{first.Id}", new UpdateAnalyticsChartRequest(" Renamed ", "مخطط", AnalyticsChartKind.Pie, CountQuery,
            new() { Drilldown = new(AnalyticsDrilldownMode.Dashboard) })).Read<AnalyticsChartDefinition>();
        Assert.Equal(("Renamed", "مخطط", AnalyticsChartKind.Pie), (updated.Name, updated.NameAr, updated.Kind));
        var read = await owner.GetAsync($"/api/analytics/charts/{first.Id}").Read<AnalyticsChartDefinition>();
        Assert.Equal(AnalyticsDrilldownMode.Dashboard, read.Presentation.Drilldown!.Mode);
        Assert.Equal("Status", read.Query.Selections[0].Name);

        var other = host.User(Guid.NewGuid());
        Assert.Empty(await other.GetAsync("/api/analytics/charts").Read<List<AnalyticsChartSummary>>());
        Assert.Equal("Chart not found.", await other.GetAsync($"/api/analytics/charts/{first.Id}").Error(404));
        Assert.Equal(404, (int)(await other.DeleteAsync($"/api/analytics/charts/{first.Id}")).StatusCode);
        Assert.Equal(204, (int)(await owner.DeleteAsync($"/api/analytics/charts/{first.Id}")).StatusCode);
        Assert.Equal(404, (int)(await owner.GetAsync($"/api/analytics/charts/{first.Id}")).StatusCode);
        Assert.Equal(401, (int)(await host.CreateClient().GetAsync("/api/analytics/charts")).StatusCode);
    }

    [Fact]
    public async Task InvalidChartsAnswerBadRequest()
    {
        var owner = host.User(Guid.NewGuid());
        Assert.Equal("Chart name is required.", await owner.PostAsJsonAsync("/api/analytics/charts", Chart(" ")).Error());
        Assert.Equal("Chart name cannot exceed 200 characters.", await owner.PostAsJsonAsync("/api/analytics/charts", Chart(new string('n', 201))).Error());
        Assert.Equal("Chart type is not supported.", await owner.PostAsJsonAsync("/api/analytics/charts", Chart("Kind") with { Kind = (AnalyticsChartKind)99 }).Error());
        Assert.Equal("A chart query with at least one selected field is required.",
            await owner.PostAsJsonAsync("/api/analytics/charts", Chart("Empty", new AnalyticsQuery { Source = new(Orders, "o") })).Error());
    }

    [Fact]
    public async Task DashboardsKeepTheirItemsFiltersAndCopies()
    {
        var userId = Guid.NewGuid();
        var owner = host.User(userId);
        var chart = await owner.PostAsJsonAsync("/api/analytics/charts", Chart("Linked")).Read<AnalyticsChartDefinition>();
        var foreign = await host.User(Guid.NewGuid()).PostAsJsonAsync("/api/analytics/charts", Chart("Foreign")).Read<AnalyticsChartDefinition>();
        var dashboard = await owner.PostAsJsonAsync("/api/analytics/dashboards", new CreateAnalyticsDashboardRequest("Sales", null, true)).Read<AnalyticsDashboard>();
        var (linked, own) = (Guid.NewGuid(), Guid.NewGuid());
        var update = new UpdateAnalyticsDashboardRequest("Sales", "مبيعات", false, [Item(linked, 9, chart.Id, CountQuery with { Limit = 5 }), Item(own, 3)],
        [
            new(Guid.NewGuid(), "Status", null, AnalyticsDashboardFilterMode.Easy, "status_code", AnalyticsFieldType.Number, AnalyticsFilterOperator.Equals, null!, null,
                AnalyticsFilterControlKind.Checklist, AnalyticsFilterPlacement.Main),
            new(Guid.NewGuid(), "Orders", null, AnalyticsDashboardFilterMode.Advanced, null, AnalyticsFieldType.Number, AnalyticsFilterOperator.GreaterThan,
                [new(own, new("o", "id"))], null, AnalyticsFilterControlKind.Text, AnalyticsFilterPlacement.Regular)
        ]);
        var url = $"/api/analytics/dashboards/{dashboard.Id}";
        var saved = await owner.PutAsJsonAsync(url, update).Read<AnalyticsDashboard>();
        Assert.Equal((0, AnalyticsChartKind.Bar), (saved.Items[1].Query!.Limit, saved.Items[1].ChartKind));
        await owner.PutAsJsonAsync($"/api/analytics/charts/{chart.Id}", new UpdateAnalyticsChartRequest("Linked", null, AnalyticsChartKind.Line, CountQuery with { Limit = 42 }, null));

        var read = await owner.GetAsync(url).Read<AnalyticsDashboard>();
        Assert.Equal([own, linked], read.Items.Select(item => item.Id));
        Assert.Equal([0, 1], read.Items.Select(item => item.Layout.Order));
        Assert.Equal((42, AnalyticsChartKind.Line), (read.Items[1].Query!.Limit, read.Items[1].ChartKind));
        Assert.Equal(2, read.Filters.Count);
        Assert.Equal(2, Assert.Single(await owner.GetAsync("/api/analytics/dashboards").Read<List<AnalyticsDashboardSummary>>()).ItemCount);

        Assert.Equal("A dashboard can only use charts owned by the current user.",
            await owner.PutAsJsonAsync(url, update with { Items = [Item(linked, 0, foreign.Id), Item(own, 1)] }).Error());
        Assert.Equal("Dashboard item width and margins must fit within the 12-column grid.",
            await owner.PutAsJsonAsync(url, update with { Items = [Item(linked, 0), Item(own, 1, width: 10, marginBefore: 3)] }).Error());

        var copy = await owner.PostAsJsonAsync($"{url}/duplicate", new DuplicateAnalyticsDashboardRequest("Copy", null, null)).Read<AnalyticsDashboard>();
        Assert.Empty(copy.Items.Select(item => item.Id).Intersect([own, linked]));
        Assert.Equal((42, AnalyticsChartKind.Line), (copy.Items[1].Query!.Limit, copy.Items[1].ChartKind));
        Assert.Equal(copy.Items[0].Id, Assert.Single(copy.Filters[1].Targets).DashboardItemId);
        Assert.Equal(read.Filters.Count, copy.Filters.Count);
        Assert.DoesNotContain(copy.Filters, filter => read.Filters.Any(saved => saved.Id == filter.Id));

        Assert.Equal(204, (int)(await owner.DeleteAsync($"/api/analytics/charts/{chart.Id}")).StatusCode);
        var kept = (await owner.GetAsync(url).Read<AnalyticsDashboard>()).Items[1];
        Assert.Equal((linked, null, 5, AnalyticsChartKind.Table), (kept.Id, kept.ChartId, kept.Query!.Limit, kept.ChartKind));
        Assert.Equal(204, (int)(await owner.DeleteAsync(url)).StatusCode);
        Assert.Equal(404, (int)(await owner.GetAsync(url)).StatusCode);
        Assert.Equal(0L, host.Scalar<long>($"SELECT count(*) FROM analytics.\"AnalyticsDashboardItems\" WHERE \"DashboardId\" = '{dashboard.Id}'"));
    }

    [Fact]
    public async Task AReferenceLabelSavedTwiceInAnotherCaseKeepsOneRow()
    {
        var admin = host.User(Guid.NewGuid(), "admin");
        var label = new AnalyticsReferenceLabel(Orders, "status_code", AnalyticsReferenceLabelKind.StaticList, null, null, "", "", null, [], [new("1", "One")], null);
        (await admin.PutAsJsonAsync("/api/analytics/reference-labels", label)).EnsureSuccessStatusCode();
        (await admin.PutAsJsonAsync("/api/analytics/reference-labels", label with { SourceTable = new("PUBLIC", "Orders"), SourceColumn = "STATUS_CODE" })).EnsureSuccessStatusCode();

        Assert.Equal(1L, host.Scalar<long>("SELECT count(*) FROM analytics.\"AnalyticsReferenceLabels\""));
        (await admin.DeleteAsync("/api/analytics/reference-labels/public/orders/status_code")).EnsureSuccessStatusCode();
        Assert.Equal(0L, host.Scalar<long>("SELECT count(*) FROM analytics.\"AnalyticsReferenceLabels\""));
    }
}
