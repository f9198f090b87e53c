using System.Net.Http.Json;
using System.Text.Json;
using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Server.Tests;

[Collection("host")]
public sealed class ViewerTests(ExampleHost host)
{
    private static readonly AnalyticsTableRef Orders = new("public", "orders"), Customers = new("public", "customers");
    private static readonly AnalyticsFieldRef Country = new("c", "country_code"), Name = new("c", "full_name"), Status = new("o", "status_code");
    private static readonly Dictionary<Guid, AnalyticsDashboardFilterSelection> None = [];
    private static readonly Dictionary<Guid, IReadOnlyList<string>> NoPaths = [];
    private readonly HttpClient _client = host.User(Guid.NewGuid());

    private static AnalyticsQuery CountBy(AnalyticsFieldRef field, string name, params AnalyticsFilter[] filters) => new()
    {
        Source = new(Orders, "o"),
        Joins = [new("o", "customer_id", new(Customers, "c"), "id", AnalyticsJoinKind.Inner)],
        Selections = [new(field, Name: name), new(null, AnalyticsCalculation.Count, "Orders")],
        Filters = filters,
        Sorts = [new(name, false)],
        Limit = 100
    };

    private static Dictionary<Guid, AnalyticsDashboardFilterSelection> Select(Guid filterId, string? value = null, List<string>? values = null,
        string? preset = null) => new() { [filterId] = new(value, values, null, null, preset, false) };

    private async Task<AnalyticsChartDefinition> SaveChart(AnalyticsQuery query, AnalyticsDrilldownOptions? drilldown = null) =>
        await _client.PostAsJsonAsync("/api/analytics/charts", new CreateAnalyticsChartRequest("Orders", null, AnalyticsChartKind.Bar, query,
            new() { Drilldown = drilldown })).Read<AnalyticsChartDefinition>();

    private static List<string> Rows(AnalyticsChartData? data) => [.. data!.Data.Rows.Select(row => $"{ReferenceLabels.Raw(row[0])}={ReferenceLabels.Raw(row[1])}")];

    [Fact]
    public async Task HierarchyDrilldownShowsTheNextLevelOfTheClickedValue()
    {
        var chart = await SaveChart(CountBy(Country, "Country"), new(AnalyticsDrilldownMode.Hierarchy, [new("Country", Country), new("Customer", Name)]));

        var view = await _client.GetAsync($"/api/analytics/charts/{chart.Id}/view").Read<AnalyticsChartView>();
        Assert.Equal((true, "Customer"), (view.Drilldown.Enabled, view.Drilldown.NextStep));
        var data = await _client.PostAsJsonAsync($"/api/analytics/charts/{chart.Id}/data", new AnalyticsChartDataRequest(["FR"], None)).Read<AnalyticsChartData>();
        Assert.Equal(["Ann Lee=2", "Bob Stone=1"], Rows(data));
        Assert.Equal((false, true), (data.Drilldown.Enabled, data.Drilldown.IsDrilled));
        Assert.Equal("The drill path exceeds the configured hierarchy.",
            await _client.PostAsJsonAsync($"/api/analytics/charts/{chart.Id}/data", new AnalyticsChartDataRequest(["FR", "Ann Lee"], None)).Error());
    }

    [Fact]
    public async Task ReplacementDrilldownShowsTheReplacementChartFiltered()
    {
        var replacement = await SaveChart(CountBy(Name, "Customer"));
        var chart = await SaveChart(CountBy(Country, "Country"), new(AnalyticsDrilldownMode.Replacement, null, replacement.Id, Country));

        var data = await _client.PostAsJsonAsync($"/api/analytics/charts/{chart.Id}/data", new AnalyticsChartDataRequest(["DE"], None)).Read<AnalyticsChartData>();
        Assert.Equal((chart.Id, replacement.Id), (data.ChartId, data.RenderedChartId));
        Assert.Equal(["Cy Park=2"], Rows(data));
    }

    [Fact]
    public async Task AChartsOwnFiltersCanBeChangedInTheViewer()
    {
        var chart = await SaveChart(CountBy(Status, "Status", new AnalyticsFilter(Status, AnalyticsFilterOperator.IsAnyOf, null, ["1", "2"])));

        var filter = Assert.Single((await _client.GetAsync($"/api/analytics/charts/{chart.Id}/view").Read<AnalyticsChartView>()).Filters);
        Assert.Equal((AnalyticsFilterControlKind.Checklist, AnalyticsFilterPlacement.Regular, "Orders"), (filter.ControlKind, filter.Placement, filter.TableName));
        Assert.Equal(["1=1", "2=2"], Rows(await _client.PostAsJsonAsync($"/api/analytics/charts/{chart.Id}/data",
            new AnalyticsChartDataRequest([], None)).Read<AnalyticsChartData>()));
        var state = new AnalyticsChartDataRequest([], Select(filter.Id, values: ["3"]));
        Assert.Equal(["3=1"], Rows(await _client.PostAsJsonAsync($"/api/analytics/charts/{chart.Id}/data", state).Read<AnalyticsChartData>()));

        var values = await _client.PostAsJsonAsync($"/api/analytics/charts/{chart.Id}/filters/{filter.Id}/values",
            new AnalyticsChartViewFilterValuesRequest(state, null, 0, 1)).Read<AnalyticsFilterValuesPage>();
        Assert.Equal("1", Assert.Single(values.Values).Value);
        Assert.True(values.HasMore);
    }

    [Fact]
    public async Task DashboardFiltersAndPointSelectionsReachTheirCharts()
    {
        var (byCountry, byCustomer) = (Guid.NewGuid(), Guid.NewGuid());
        AnalyticsDashboardItem Item(Guid id, int order, AnalyticsQuery query, AnalyticsDrilldownMode mode) => new(id, AnalyticsDashboardItemKind.Chart, "Item",
            null, AnalyticsChartKind.Bar, query, new(order, 6, 0, 0), new("#000000", 12, "normal", "Noto Sans", false), new() { Drilldown = new(mode) });
        AnalyticsDashboardFilter Filter(string column, AnalyticsFieldType type, AnalyticsFilterControlKind control, AnalyticsFilterPlacement placement) =>
            new(Guid.NewGuid(), column, null, AnalyticsDashboardFilterMode.Easy, column, type, AnalyticsFilterOperator.Equals, [], null, control, placement);
        var (country, ordered, amount) = (Filter("country_code", AnalyticsFieldType.Text, AnalyticsFilterControlKind.Checklist, AnalyticsFilterPlacement.Main),
            Filter("ordered_at", AnalyticsFieldType.Date, AnalyticsFilterControlKind.DateRange, AnalyticsFilterPlacement.Regular),
            Filter("amount", AnalyticsFieldType.Number, AnalyticsFilterControlKind.Text, AnalyticsFilterPlacement.Regular));
        var dashboard = await _client.PostAsJsonAsync("/api/analytics/dashboards", new CreateAnalyticsDashboardRequest("Sales", null, false)).Read<AnalyticsDashboard>();
        var url = $"/api/analytics/dashboards/{dashboard.Id}";
        (await _client.PutAsJsonAsync(url, new UpdateAnalyticsDashboardRequest("Sales", null, false,
            [Item(byCountry, 0, CountBy(Country, "Country"), AnalyticsDrilldownMode.Dashboard), Item(byCustomer, 1, CountBy(Name, "Customer"), AnalyticsDrilldownMode.None)],
            [country, ordered, amount]))).EnsureSuccessStatusCode();
        async Task<List<List<string>>> Data(Dictionary<Guid, AnalyticsDashboardFilterSelection> filters, AnalyticsDashboardPointSelection? selection = null) =>
            [.. (await _client.PostAsJsonAsync($"{url}/data", new AnalyticsDashboardDataRequest(NoPaths, filters, selection))
                .Read<AnalyticsDashboardData>()).Items.Select(item => Rows(item.Data))];

        var view = await _client.GetAsync($"{url}/view").Read<AnalyticsDashboardView>();
        Assert.Equal((country.Id, AnalyticsFilterPlacement.Main), (view.Filters[0].Id, view.Filters[0].Placement));
        Assert.Equal([byCountry, byCustomer], view.Filters[0].TargetItemIds);
        Assert.Equal([["FR=3"], ["Ann Lee=2", "Bob Stone=1"]], await Data(Select(country.Id, values: ["FR"])));
        Assert.Equal([["DE=2"], ["Cy Park=2"]], await Data(None, new(byCountry, "DE", null)));
        Assert.Equal([["DE=2", "FR=1"], ["Ann Lee=1", "Cy Park=2"]], await Data(Select(ordered.Id, preset: "last30Days")));
        Assert.Equal("The date preset is not supported.", await _client.PostAsJsonAsync($"{url}/data",
            new AnalyticsDashboardDataRequest(NoPaths, Select(ordered.Id, preset: "lastDecade"), null)).Error());
        Assert.Equal("The selected value is not valid for this field type.", await _client.PostAsJsonAsync($"{url}/data",
            new AnalyticsDashboardDataRequest(NoPaths, Select(amount.Id, "ten"), null)).Error());
        Assert.Equal("The selected chart does not support dashboard filtering.", await _client.PostAsJsonAsync($"{url}/data",
            new AnalyticsDashboardDataRequest(NoPaths, None, new(byCustomer, "Ann Lee", null))).Error());

        var values = await _client.PostAsJsonAsync($"{url}/filters/{country.Id}/values", new AnalyticsDashboardViewFilterValuesRequest(
            new(NoPaths, Select(country.Id, values: ["FR"]), null), "e", 0, 10)).Read<AnalyticsFilterValuesPage>();
        Assert.Equal(["DE"], values.Values.Select(value => value.Value));
    }

    [Fact]
    public async Task ViewerJsonWritesEnumsAsCamelCaseAndLeavesOutNulls()
    {
        var chart = await SaveChart(CountBy(Country, "Country"), new(AnalyticsDrilldownMode.Dashboard));
        var json = await _client.GetStringAsync($"/api/analytics/charts/{chart.Id}/view");

        using var document = JsonDocument.Parse(json);
        Assert.Equal("bar", document.RootElement.GetProperty("kind").GetString());
        Assert.Equal("dashboard", document.RootElement.GetProperty("drilldown").GetProperty("mode").GetString());
        Assert.False(document.RootElement.TryGetProperty("nameAr", out _));
        Assert.Equal("{}", document.RootElement.GetProperty("presentation").GetRawText());
    }
}
