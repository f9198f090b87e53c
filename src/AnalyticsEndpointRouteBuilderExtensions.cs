/*
 * Exposes one authorized route group that serves the analytics catalog, ad hoc queries and filter
 * value lookups, per-user chart and dashboard storage, reference label administration and
 * read-only viewer endpoints. Each user-scoped handler first resolves the caller's id with
 * TryGetUserId and answers 401 without one. It then runs the static validators, which throw
 * AnalyticsValidationException; that exception becomes a 400 with an AnalyticsApiError message.
 * Viewer endpoints go through ViewerResultAsync, which also turns a null read into 404, logs other
 * failures as 500 and writes results with the ViewerJson options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Stingray.Analytics.Contracts;
using Stingray.Analytics.Server.Viewing;

namespace Stingray.Analytics.Server;

public static class AnalyticsEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Returns the group so callers can attach more conventions. routePrefix is also reused
    /// verbatim to build the Location header of each 201 response.
    /// </summary>
    public static RouteGroupBuilder MapStingrayAnalytics(
        this IEndpointRouteBuilder endpoints,
        string routePrefix = "/api/analytics",
        string? authorizationPolicy = null,
        string? referenceAdministrationPolicy = null)
    {
        var group = endpoints.MapGroup(routePrefix);
        // A blank or whitespace policy falls back to the default authorization policy. Every
        // endpoint mapped below inherits this requirement, including the viewer and reference
        // label endpoints.
        if (string.IsNullOrWhiteSpace(authorizationPolicy))
            group.RequireAuthorization();
        else
            group.RequireAuthorization(authorizationPolicy);
        MapViewerEndpoints(group);
        MapReferenceLabelEndpoints(group, referenceAdministrationPolicy);

        // Only the group's authorization guards the catalog; no user id is resolved here.
        group.MapGet("/catalog", async (IAnalyticsService analytics, CancellationToken cancellationToken) =>
            Results.Ok(await analytics.GetCatalogAsync(cancellationToken)));

        // Only validation failures are mapped to 400; any other exception from QueryAsync
        // propagates to the host's error handling.
        group.MapPost("/query", async (AnalyticsQuery query, IAnalyticsService analytics, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await analytics.QueryAsync(query, cancellationToken)); }
            catch (AnalyticsValidationException exception) { return Results.BadRequest(new AnalyticsApiError(exception.Message)); }
        });

        group.MapPost("/filter-values", async (AnalyticsFilterValuesRequest request, IAnalyticsService analytics, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await analytics.GetFilterValuesAsync(request, cancellationToken)); }
            catch (AnalyticsValidationException exception) { return Results.BadRequest(new AnalyticsApiError(exception.Message)); }
        });

        group.MapGet("/charts", async (HttpContext context, IAnalyticsChartStore charts, CancellationToken cancellationToken) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            return Results.Ok(await charts.ListAsync(userId, cancellationToken));
        });

        // The guid route constraint means a non-GUID segment does not match this endpoint at all.
        // A null from the store becomes 404.
        group.MapGet("/charts/{chartId:guid}", async (Guid chartId, HttpContext context, IAnalyticsChartStore charts, CancellationToken cancellationToken) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            var chart = await charts.GetAsync(userId, chartId, cancellationToken);
            return chart is null ? Results.NotFound(new AnalyticsApiError("Chart not found.")) : Results.Ok(chart);
        });

        // Validation runs before the store call, so an invalid body never reaches CreateAsync.
        group.MapPost("/charts", async (CreateAnalyticsChartRequest request, HttpContext context, IAnalyticsChartStore charts, CancellationToken cancellationToken) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            try
            {
                ValidateChart(request.Name, request.NameAr, request.Kind, request.Query);
                var chart = await charts.CreateAsync(userId, request, cancellationToken);
                return Results.Created($"{routePrefix}/charts/{chart.Id}", chart);
            }
            catch (AnalyticsValidationException exception) { return Results.BadRequest(new AnalyticsApiError(exception.Message)); }
        });

        // Validation happens before the existence lookup, so a bad body for a missing chart yields
        // 400 rather than 404.
        group.MapPut("/charts/{chartId:guid}", async (Guid chartId, UpdateAnalyticsChartRequest request, HttpContext context, IAnalyticsChartStore charts, CancellationToken cancellationToken) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            try
            {
                ValidateChart(request.Name, request.NameAr, request.Kind, request.Query);
                var chart = await charts.UpdateAsync(userId, chartId, request, cancellationToken);
                return chart is null ? Results.NotFound(new AnalyticsApiError("Chart not found.")) : Results.Ok(chart);
            }
            catch (AnalyticsValidationException exception) { return Results.BadRequest(new AnalyticsApiError(exception.Message)); }
        });

        // The store's boolean result decides between 204 and 404.
        group.MapDelete("/charts/{chartId:guid}", async (Guid chartId, HttpContext context, IAnalyticsChartStore charts, CancellationToken cancellationToken) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            return await charts.DeleteAsync(userId, chartId, cancellationToken)
                ? Results.NoContent()
                : Results.NotFound(new AnalyticsApiError("Chart not found."));
        });

        group.MapGet("/dashboards", async (HttpContext context, IAnalyticsDashboardStore dashboards, CancellationToken cancellationToken) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            return Results.Ok(await dashboards.ListAsync(userId, cancellationToken));
        });

        group.MapGet("/dashboards/{dashboardId:guid}", async (Guid dashboardId, HttpContext context, IAnalyticsDashboardStore dashboards, CancellationToken cancellationToken) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            var dashboard = await dashboards.GetAsync(userId, dashboardId, cancellationToken);
            return dashboard is null ? Results.NotFound(new AnalyticsApiError("Dashboard not found.")) : Results.Ok(dashboard);
        });

        // Creation checks only the names; items and filters are validated only by the update
        // endpoint through ValidateDashboard.
        group.MapPost("/dashboards", async (CreateAnalyticsDashboardRequest request, HttpContext context, IAnalyticsDashboardStore dashboards, CancellationToken cancellationToken) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            try
            {
                ValidateDashboardNames(request.Name, request.NameAr);
                var dashboard = await dashboards.CreateAsync(userId, request, cancellationToken);
                return Results.Created($"{routePrefix}/dashboards/{dashboard.Id}", dashboard);
            }
            catch (AnalyticsValidationException exception) { return Results.BadRequest(new AnalyticsApiError(exception.Message)); }
        });

        group.MapPut("/dashboards/{dashboardId:guid}", async (Guid dashboardId, UpdateAnalyticsDashboardRequest request, HttpContext context, IAnalyticsDashboardStore dashboards, CancellationToken cancellationToken) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            try
            {
                ValidateDashboard(request);
                var dashboard = await dashboards.UpdateAsync(userId, dashboardId, request, cancellationToken);
                return dashboard is null ? Results.NotFound(new AnalyticsApiError("Dashboard not found.")) : Results.Ok(dashboard);
            }
            catch (AnalyticsValidationException exception) { return Results.BadRequest(new AnalyticsApiError(exception.Message)); }
        });

        group.MapDelete("/dashboards/{dashboardId:guid}", async (Guid dashboardId, HttpContext context, IAnalyticsDashboardStore dashboards, CancellationToken cancellationToken) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            return await dashboards.DeleteAsync(userId, dashboardId, cancellationToken)
                ? Results.NoContent()
                : Results.NotFound(new AnalyticsApiError("Dashboard not found."));
        });

        // Only the new names are validated. A null result (source not found) becomes 404, and
        // success returns 201 pointing at the copy's id.
        group.MapPost("/dashboards/{dashboardId:guid}/duplicate", async (Guid dashboardId, DuplicateAnalyticsDashboardRequest request, HttpContext context, IAnalyticsDashboardStore dashboards, CancellationToken cancellationToken) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            try
            {
                ValidateDashboardNames(request.Name, request.NameAr);
                var dashboard = await dashboards.DuplicateAsync(userId, dashboardId, request, cancellationToken);
                return dashboard is null ? Results.NotFound(new AnalyticsApiError("Dashboard not found.")) : Results.Created($"{routePrefix}/dashboards/{dashboard.Id}", dashboard);
            }
            catch (AnalyticsValidationException exception) { return Results.BadRequest(new AnalyticsApiError(exception.Message)); }
        });

        return group;
    }

    /// <summary>
    /// The custom "Id" claim is preferred over the standard name identifier claim. A missing claim,
    /// an unparseable value or Guid.Empty all return false, which callers turn into 401.
    /// </summary>
    private static bool TryGetUserId(HttpContext context, out Guid userId)
    {
        var claim = context.User.FindFirst("Id")?.Value ?? context.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        return Guid.TryParse(claim, out userId) && userId != Guid.Empty;
    }

    /// <summary>
    /// Checks run in a fixed order: names, then counts (at most 100 items and 20 filters), then id
    /// uniqueness, then per-item rules, then filters. The first failure throws and stops the rest.
    /// </summary>
    private static void ValidateDashboard(UpdateAnalyticsDashboardRequest request)
    {
        ValidateDashboardNames(request.Name, request.NameAr);
        if (request.Items is null) throw new AnalyticsValidationException("Dashboard items are required.");
        if (request.Items.Count > 100) throw new AnalyticsValidationException("A dashboard can contain at most 100 items.");
        if (request.Filters is null) throw new AnalyticsValidationException("Dashboard filters are required.");
        if (request.Filters.Count > 20) throw new AnalyticsValidationException("A dashboard can contain at most 20 shared filters.");
        // Because the null/empty test comes first and || short-circuits, Select never touches a
        // null item. Uniqueness compares the distinct count with the total count: ids A, A, B give
        // 2 against 3 and fail.
        if (request.Items.Any(item => item is null || item.Id == Guid.Empty) ||
            request.Items.Select(item => item.Id).Distinct().Count() != request.Items.Count)
            throw new AnalyticsValidationException("Dashboard item identifiers must be unique.");
        if (request.Filters.Any(filter => filter is null || filter.Id == Guid.Empty) ||
            request.Filters.Select(filter => filter.Id).Distinct().Count() != request.Filters.Count)
            throw new AnalyticsValidationException("Dashboard filter identifiers must be unique.");

        foreach (var item in request.Items)
        {
            if (item is null || item.Layout is null || item.TitleStyle is null)
                throw new AnalyticsValidationException("Dashboard item layout and title styling are required.");
            if (string.IsNullOrWhiteSpace(item.Title) || item.Title.Trim().Length > 300)
                throw new AnalyticsValidationException("Dashboard item titles are required and cannot exceed 300 characters.");
            var layout = item.Layout;
            // Width plus both margins must fit 12 columns. For example, width 8 with margins 2 and
            // 2 totals 12 and passes, while width 8 with margins 3 and 2 totals 13 and fails. A
            // width of 1 is rejected outright.
            if (layout.Width is < 2 or > 12 ||
                layout.MarginBefore is < 0 or > 10 ||
                layout.MarginAfter is < 0 or > 10 ||
                layout.Width + layout.MarginBefore + layout.MarginAfter > 12)
                throw new AnalyticsValidationException("Dashboard item width and margins must fit within the 12-column grid.");
            if (item.TitleStyle.FontSize is < 8 or > 72)
                throw new AnalyticsValidationException("Dashboard title size must be between 8 and 72 pixels.");
            // Colour must be a #rrggbb value and weight one of three literal strings. The font
            // family goes through IsSafeFontFamily's character whitelist.
            if (!IsHexColor(item.TitleStyle.Color) ||
                item.TitleStyle.FontWeight is not ("normal" or "600" or "bold") ||
                !IsSafeFontFamily(item.TitleStyle.FontFamily))
                throw new AnalyticsValidationException("Dashboard title styling contains an unsupported value.");
            // Only chart items must carry a chart kind and query; other item kinds may leave them
            // null.
            if (item.ItemKind == AnalyticsDashboardItemKind.Chart && (item.ChartKind is null || item.Query is null))
                throw new AnalyticsValidationException("Chart dashboard items require a chart type and query.");
        }

        // ToDictionary would throw on a duplicate key, but ids were already proven unique above.
        // Items whose Query is null are excluded, so filter targets cannot point at them.
        var chartItems = request.Items
            .Where(item => item.ItemKind == AnalyticsDashboardItemKind.Chart && item.Query is not null)
            .ToDictionary(item => item.Id);

        foreach (var filter in request.Filters)
            ValidateDashboardFilter(filter, chartItems);
    }

    /// <summary>
    /// Checks that names are present, that enum values are declared, that the control matches the
    /// field type and that the operator suits the field. It then branches on Mode: easy filters
    /// need only a match column, while advanced filters need targets that point at chart items in
    /// this same request.
    /// </summary>
    private static void ValidateDashboardFilter(
        AnalyticsDashboardFilter filter,
        IReadOnlyDictionary<Guid, AnalyticsDashboardItem> chartItems)
    {
        if (string.IsNullOrWhiteSpace(filter.Name) || filter.Name.Trim().Length > 100)
            throw new AnalyticsValidationException("Dashboard filter names are required and cannot exceed 100 characters.");
        if (filter.NameAr?.Trim().Length > 100)
            throw new AnalyticsValidationException("Arabic dashboard filter names cannot exceed 100 characters.");
        // Enum.IsDefined rejects integers cast to an enum that match no declared member, which
        // JSON binding of numeric values can produce.
        if (!Enum.IsDefined(filter.Mode) ||
            !Enum.IsDefined(filter.FieldType) ||
            !Enum.IsDefined(filter.Operator) ||
            !Enum.IsDefined(filter.ControlKind) ||
            !Enum.IsDefined(filter.Placement))
            throw new AnalyticsValidationException("Dashboard filter configuration is not supported.");
        // DateRange needs a Date field and NumberRange a Number field; other control kinds are not
        // restricted by field type here.
        if ((filter.ControlKind == AnalyticsFilterControlKind.DateRange &&
                filter.FieldType != AnalyticsFieldType.Date) ||
            (filter.ControlKind == AnalyticsFilterControlKind.NumberRange &&
                filter.FieldType != AnalyticsFieldType.Number))
            throw new AnalyticsValidationException("The selected control is not supported for this dashboard filter field.");
        if (!IsFilterOperatorSupported(filter.FieldType, filter.Operator))
            throw new AnalyticsValidationException("The selected comparison is not supported for this dashboard filter field.");
        // Easy mode returns early, so any Targets on an easy filter are never inspected.
        if (filter.Mode == AnalyticsDashboardFilterMode.Easy)
        {
            if (string.IsNullOrWhiteSpace(filter.MatchColumn) || filter.MatchColumn.Length > 128)
                throw new AnalyticsValidationException("Easy dashboard filters require a valid field match.");
            return;
        }

        if (filter.Targets is null || filter.Targets.Count == 0)
            throw new AnalyticsValidationException("Advanced dashboard filters must be connected to at least one chart.");
        // Each chart may appear once per filter: two targets naming the same dashboard item fail.
        if (filter.Targets.Select(target => target.DashboardItemId).Distinct().Count() != filter.Targets.Count)
            throw new AnalyticsValidationException("An advanced dashboard filter can map to each chart only once.");

        foreach (var target in filter.Targets)
        {
            // TryGetValue fails both for unknown ids and for non-chart items, because chartItems
            // holds only chart items with a query.
            if (!chartItems.TryGetValue(target.DashboardItemId, out var item) ||
                target.Field is null ||
                string.IsNullOrWhiteSpace(target.Field.TableAlias) ||
                string.IsNullOrWhiteSpace(target.Field.Column) ||
                target.Field.TableAlias.Length > 64 ||
                target.Field.Column.Length > 128)
            {
                throw new AnalyticsValidationException("Dashboard filter mappings must reference a valid chart field.");
            }

            // Item.Query is non-null because chartItems was built only from items with a query.
            // Aliases compare case-insensitively, and a null source alias simply joins the set.
            // For example, a source "o" joined to "c" accepts "O" or "c" but rejects "x".
            var availableAliases = new HashSet<string?>(StringComparer.OrdinalIgnoreCase) { item.Query!.Source?.Alias };
            // A null Joins list contributes nothing instead of throwing.
            availableAliases.UnionWith(item.Query.Joins?.Select(join => join.RightTable.Alias) ?? []);
            if (!availableAliases.Contains(target.Field.TableAlias))
                throw new AnalyticsValidationException("Dashboard filter mappings must reference a table used by their chart.");
        }
    }

    /// <summary>
    /// Text allows every operator whose underlying value is at or below NotEquals, plus StartsWith,
    /// Contains and the null checks. Number and Date allow everything except the two text-matching
    /// operators. Boolean and Guid allow only equality and the null checks, and any other field
    /// type allows nothing.
    /// </summary>
    private static bool IsFilterOperatorSupported(AnalyticsFieldType fieldType, AnalyticsFilterOperator filterOperator) =>
        fieldType switch
        {
            AnalyticsFieldType.Text => filterOperator is <= AnalyticsFilterOperator.NotEquals
                or AnalyticsFilterOperator.StartsWith or AnalyticsFilterOperator.Contains
                or AnalyticsFilterOperator.IsNull or AnalyticsFilterOperator.IsNotNull,
            AnalyticsFieldType.Number or AnalyticsFieldType.Date =>
                filterOperator is not (AnalyticsFilterOperator.StartsWith or AnalyticsFilterOperator.Contains),
            AnalyticsFieldType.Boolean or AnalyticsFieldType.Guid => filterOperator is AnalyticsFilterOperator.Equals or AnalyticsFilterOperator.NotEquals
                or AnalyticsFilterOperator.IsNull or AnalyticsFilterOperator.IsNotNull,
            _ => false
        };

    /// <summary>
    /// Length limits apply to the trimmed text, so "  Sales  " counts as 5 characters. A null
    /// Arabic name makes the lifted comparison false and passes, while a whitespace-only primary
    /// name fails.
    /// </summary>
    private static void ValidateDashboardNames(string? name, string? nameAr)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new AnalyticsValidationException("Dashboard name is required.");
        if (name.Trim().Length > 200) throw new AnalyticsValidationException("Dashboard name cannot exceed 200 characters.");
        if (nameAr?.Trim().Length > 200) throw new AnalyticsValidationException("Arabic dashboard name cannot exceed 200 characters.");
    }

    private static void ValidateChart(string? name, string? nameAr, AnalyticsChartKind kind, AnalyticsQuery? query)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new AnalyticsValidationException("Chart name is required.");
        if (name.Trim().Length > 200) throw new AnalyticsValidationException("Chart name cannot exceed 200 characters.");
        if (nameAr?.Trim().Length > 200) throw new AnalyticsValidationException("Arabic chart name cannot exceed 200 characters.");
        if (!Enum.IsDefined(kind)) throw new AnalyticsValidationException("Chart type is not supported.");
        // A null query short-circuits through ?. to a null source and fails here, as does a query
        // with no selections.
        if (query?.Source is null || query.Selections.Count == 0) throw new AnalyticsValidationException("A chart query with at least one selected field is required.");
    }

    /// <summary>
    /// Requires exactly seven characters: '#' followed by six hex digits of either case. "#1A2b3C"
    /// passes, while "#123" and "1A2B3C4" fail.
    /// </summary>
    private static bool IsHexColor(string? value) =>
        value is { Length: 7 } && value[0] == '#' && value[1..].All(Uri.IsHexDigit);

    /// <summary>
    /// Allows only letters, digits, spaces and hyphens, up to 100 characters. Quotes, commas and
    /// semicolons are rejected, so a comma-separated font list fails. char.IsLetterOrDigit is
    /// Unicode-aware, so non-Latin letters pass.
    /// </summary>
    private static bool IsSafeFontFamily(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 100 &&
        value.All(character => char.IsLetterOrDigit(character) || character is ' ' or '-');

    private static void MapReferenceLabelEndpoints(RouteGroupBuilder group, string? policy)
    {
        // The catalog is fetched on every save so the mapping is checked against current tables.
        // The options carry the catalog's row limit, and a null provider list becomes an empty
        // one. The saved mapping is echoed back.
        var save = group.MapPut("/reference-labels", async (AnalyticsReferenceLabel mapping, HttpContext context, [FromServices] IAnalyticsReferenceLabelStore store, [FromServices] IAnalyticsService analytics, CancellationToken ct) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            try
            {
                var catalog = await analytics.GetCatalogAsync(ct);
                ReferenceLabels.Validate(mapping, catalog, new AnalyticsOptions { MaximumRows = catalog.MaximumRows }, catalog.ReferenceProviders ?? new List<string>());
                await store.SaveAsync(userId, mapping, ct);
                return Results.Ok(mapping);
            }
            catch (AnalyticsValidationException exception) { return Results.BadRequest(new AnalyticsApiError(exception.Message)); }
        });

        // The results of Table and Column are discarded, so those calls matter only for any
        // exception they throw, which becomes 400. Deletion answers 204 without reporting whether
        // a mapping existed. The user id is required for 401 but is not passed to the store.
        var delete = group.MapDelete("/reference-labels/{schema}/{table}/{column}", async (string schema, string table, string column, HttpContext context, [FromServices] IAnalyticsReferenceLabelStore store, [FromServices] IAnalyticsService analytics, CancellationToken ct) =>
        {
            if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
            try
            {
                var catalog = await analytics.GetCatalogAsync(ct);
                ReferenceLabels.Column(ReferenceLabels.Table(catalog, new AnalyticsTableRef(schema, table)), column);
                await store.DeleteAsync(new AnalyticsTableRef(schema, table), column, ct);
                return Results.NoContent();
            }
            catch (AnalyticsValidationException exception) { return Results.BadRequest(new AnalyticsApiError(exception.Message)); }
        });
        // When a policy is given, both endpoints need it in addition to the group's requirement;
        // otherwise the group's authorization alone applies.
        if (!string.IsNullOrWhiteSpace(policy)) { save.RequireAuthorization(policy); delete.RequireAuthorization(policy); }
    }

    /// <summary>
    /// Each viewer endpoint only binds its inputs and hands a lambda to ViewerResultAsync. The
    /// lambda receives the resolved user id, and the resource name feeds the 404 message.
    /// </summary>
    private static void MapViewerEndpoints(RouteGroupBuilder group)
    {
        group.MapGet("/charts/{chartId:guid}/view", (Guid chartId, HttpContext context, [FromServices] AnalyticsViewerService viewer, CancellationToken ct) =>
            ViewerResultAsync(context, "Chart", userId => viewer.GetChartViewAsync(userId, chartId, ct)));
        group.MapPost("/charts/{chartId:guid}/data", (Guid chartId, AnalyticsChartDataRequest request, HttpContext context, [FromServices] AnalyticsViewerService viewer, CancellationToken ct) =>
            ViewerResultAsync(context, "Chart", userId => viewer.GetChartDataAsync(userId, chartId, request, ct)));
        group.MapPost("/charts/{chartId:guid}/filters/{filterId:guid}/values", (Guid chartId, Guid filterId, AnalyticsChartViewFilterValuesRequest request, HttpContext context, [FromServices] AnalyticsViewerService viewer, CancellationToken ct) =>
            ViewerResultAsync(context, "Chart", userId => viewer.GetChartFilterValuesAsync(userId, chartId, filterId, request, ct)));
        group.MapGet("/dashboards/{dashboardId:guid}/view", (Guid dashboardId, HttpContext context, [FromServices] AnalyticsViewerService viewer, CancellationToken ct) =>
            ViewerResultAsync(context, "Dashboard", userId => viewer.GetDashboardViewAsync(userId, dashboardId, ct)));
        group.MapPost("/dashboards/{dashboardId:guid}/data", (Guid dashboardId, AnalyticsDashboardDataRequest request, HttpContext context, [FromServices] AnalyticsViewerService viewer, CancellationToken ct) =>
            ViewerResultAsync(context, "Dashboard", userId => viewer.GetDashboardDataAsync(userId, dashboardId, request, ct)));
        group.MapPost("/dashboards/{dashboardId:guid}/filters/{filterId:guid}/values", (Guid dashboardId, Guid filterId, AnalyticsDashboardViewFilterValuesRequest request, HttpContext context, [FromServices] AnalyticsViewerService viewer, CancellationToken ct) =>
            ViewerResultAsync(context, "Dashboard", userId => viewer.GetDashboardFilterValuesAsync(userId, dashboardId, filterId, request, ct)));
    }
    /// <summary>
    /// The user id is resolved before the read delegate runs, so the viewer service is never called
    /// anonymously. A null result becomes "&lt;resource&gt; not found." with 404, and a non-null
    /// result is written with ViewerJson instead of the application's default JSON options.
    /// </summary>
    private static async Task<IResult> ViewerResultAsync<T>(HttpContext context, string resource, Func<Guid, Task<T?>> read)
        where T : class
    {
        if (!TryGetUserId(context, out var userId)) return Results.Unauthorized();
        try
        {
            var value = await read(userId);
            return value is null ? Results.NotFound(new AnalyticsApiError(resource + " not found.")) : Results.Json(value, ViewerJson);
        }
        catch (AnalyticsValidationException exception) { return Results.BadRequest(new AnalyticsApiError(exception.Message)); }
        catch (Exception exception) when (!context.RequestAborted.IsCancellationRequested)
        {
            // The logger is resolved from request services only when a failure occurs; the client
            // sees a generic message while the details go to the log.
            context.RequestServices.GetRequiredService<ILoggerFactory>()
                .CreateLogger("Stingray.Analytics.Viewer")
                .LogError(exception, "Unable to read analytics {Resource} for the current viewer.", resource);
            return Results.Json(new AnalyticsApiError("Unable to load analytics. Please try again."), statusCode: StatusCodes.Status500InternalServerError);
        }
    }
    /// <summary>
    /// Web defaults give camelCase property names. Nulls are omitted and enums are written as
    /// camelCase strings. The instance is static and shared by every viewer response.
    /// </summary>
    private static readonly JsonSerializerOptions ViewerJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                typeInfo =>
                {
                    if (typeInfo.Type == typeof(AnalyticsDashboardFilterSelection))
                    {
                        // Property names here are already camelCase JSON names. Single requires
                        // exactly one "enabled" property, and with this rule it is written only
                        // when true.
                        var property = typeInfo.Properties.Single(m => m.Name == "enabled");
                        property.ShouldSerialize = static (_, value) => value is true;
                    }
                    if (typeInfo.Type != typeof(AnalyticsChartPresentation)) return;
                    // The drilldown property is dropped from viewer output entirely, whatever its
                    // value.
                    var removedProperty = typeInfo.Properties.FirstOrDefault(p => p.Name == "drilldown");
                    if (removedProperty is not null) typeInfo.Properties.Remove(removedProperty);

                    // A fresh default instance supplies the baseline for each property. A value is
                    // written only when it differs from that default both by Equals and by JSON
                    // shape. For example, a new empty list against a default empty list fails
                    // Equals but has equal JSON, so it is omitted.
                    var defaults = new AnalyticsChartPresentation();
                    foreach (var property in typeInfo.Properties)
                    {
                        var defaultValue = property.Get!(defaults);
                        // Serializing with null options uses the serializer defaults, so the
                        // comparison ignores ViewerJson's converters and null handling.
                        var defaultJson = JsonSerializer.SerializeToNode(defaultValue, property.PropertyType, (JsonSerializerOptions?)null);
                        property.ShouldSerialize = (_, value) =>
                            !Equals(value, defaultValue) &&
                            !JsonNode.DeepEquals(JsonSerializer.SerializeToNode(value, property.PropertyType, (JsonSerializerOptions?)null), defaultJson);
                    }
                }
            }
        }
    };
}
