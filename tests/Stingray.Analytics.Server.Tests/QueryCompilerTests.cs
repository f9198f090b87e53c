using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Server.Tests;

public sealed class QueryCompilerTests
{
    private static readonly AnalyticsTableRef Orders = new("sales", "orders"), Customers = new("sales", "customers");

    private static readonly AnalyticsCatalog Catalog = new(
        [
            new(Orders, "Orders", [Column("id", "int", true), Column("customer_id", "int"), Column("ordered_at", "date")]),
            new(Customers, "Customers", [Column("id", "int", true), Column("country_code", "nvarchar"), Column("external_id", "uniqueidentifier"), Column("notes", "ntext")])
        ],
        [new(Orders, "customer_id", Customers, "id")], 500, []);

    private static readonly AnalyticsQuery CountPerCountry = new()
    {
        Source = new(Orders, "o"),
        Joins = [new("o", "customer_id", new(Customers, "c"), "id", AnalyticsJoinKind.Inner)],
        Selections = [new(new("c", "country_code"), Name: "Country"), new(null, AnalyticsCalculation.Count, "Orders")],
        Filters = [new(new("o", "ordered_at"), AnalyticsFilterOperator.GreaterThan, "2024-01-31")],
        Sorts = [new("orders", true)],
        Limit = 10
    };

    private static AnalyticsColumn Column(string name, string type, bool key = false) => new(name, name, type switch
    {
        "int" => AnalyticsFieldType.Number,
        "date" => AnalyticsFieldType.Date,
        _ => AnalyticsFieldType.Text
    }, type, key, null);

    private static AnalyticsQueryCompiler Compiler(bool postgreSql) => new(Catalog, new AnalyticsOptions(), new AnalyticsSqlDialect(postgreSql));

    [Fact]
    public void GroupedCountOverAJoinWithAFilter()
    {
        var postgreSql = Compiler(true).Compile(CountPerCountry);
        Assert.Equal("SELECT \"c\".\"country_code\" AS \"Country\", COUNT(*) AS \"Orders\" FROM \"sales\".\"orders\" AS \"o\"\n"
            + "INNER JOIN \"sales\".\"customers\" AS \"c\" ON \"o\".\"customer_id\" = \"c\".\"id\" WHERE \"o\".\"ordered_at\" > @p0 "
            + "GROUP BY \"c\".\"country_code\" ORDER BY \"Orders\" DESC LIMIT 11", postgreSql.Sql.ReplaceLineEndings("\n"));
        Assert.Equal(new DateTime(2024, 1, 31), Assert.Single(postgreSql.Parameters).Value);

        var sqlServer = Compiler(false).Compile(CountPerCountry);
        Assert.Equal("SELECT TOP (11) [c].[country_code] AS [Country], COUNT_BIG(*) AS [Orders] FROM [sales].[orders] AS [o]\n"
            + "INNER JOIN [sales].[customers] AS [c] ON [o].[customer_id] = [c].[id] WHERE [o].[ordered_at] > @p0 "
            + "GROUP BY [c].[country_code] ORDER BY [Orders] DESC", sqlServer.Sql.ReplaceLineEndings("\n"));
        Assert.Contains("WHERE CONVERT(nvarchar(max), [c].[notes]) = @p0 ", Compiler(false).Compile(CountPerCountry with
        {
            Filters = [new(new("c", "notes"), AnalyticsFilterOperator.Equals, "late")]
        }).Sql);
    }

    [Fact]
    public void FilterValuesPageWithASearch()
    {
        var request = new AnalyticsFilterValuesRequest(new AnalyticsQuery { Source = new(Customers, "c") }, new("c", "country_code"), "f_r", 20, 10);

        var postgreSql = Compiler(true).CompileFilterValues(request);
        Assert.Equal("SELECT DISTINCT \"c\".\"country_code\" AS \"Value\" FROM \"sales\".\"customers\" AS \"c\" WHERE \"c\".\"country_code\" IS NOT NULL "
            + "AND char_length(CAST(\"c\".\"country_code\" AS text)) <= 4000 AND (CAST(\"c\".\"country_code\" AS text) ILIKE @p0 ESCAPE '\\') "
            + "ORDER BY \"Value\" ASC LIMIT @p2 OFFSET @p1", postgreSql.Sql);
        Assert.Equal<object?>(["%f\\_r%", 20, 11], postgreSql.Parameters.Select(parameter => parameter.Value));

        var sqlServer = Compiler(false).CompileFilterValues(request);
        Assert.Equal("SELECT DISTINCT [c].[country_code] AS [Value] FROM [sales].[customers] AS [c] WHERE [c].[country_code] IS NOT NULL "
            + "AND DATALENGTH(CONVERT(nvarchar(max), [c].[country_code])) <= 8000 AND (CONVERT(nvarchar(max), [c].[country_code], 126) LIKE @p0 ESCAPE '\\') "
            + "ORDER BY [Value] ASC OFFSET @p1 ROWS FETCH NEXT @p2 ROWS ONLY", sqlServer.Sql);
    }

    [Fact]
    public void InvalidQueriesAreRejectedWithTheirReason()
    {
        var compiler = Compiler(true);
        Assert.Equal("Table 'sales.missing' is not available for analytics.", Assert.Throws<AnalyticsValidationException>(() =>
            compiler.Compile(CountPerCountry with { Source = new(new("sales", "missing"), "o") })).Message);
        Assert.Equal("Unknown table alias 'x'.", Assert.Throws<AnalyticsValidationException>(() =>
            compiler.Compile(CountPerCountry with { Selections = [new(new("x", "id"), Name: "Id")] })).Message);
        Assert.Equal("A query can return at most twenty fields.", Assert.Throws<AnalyticsValidationException>(() =>
            compiler.Compile(CountPerCountry with { Selections = [.. Enumerable.Range(0, 21).Select(index => new AnalyticsSelection(null, AnalyticsCalculation.Count, $"n{index}"))] })).Message);
        Assert.Equal("This host allows only relationships defined in the database.", Assert.Throws<AnalyticsValidationException>(() =>
            new AnalyticsQueryCompiler(Catalog, new AnalyticsOptions { AllowManualJoins = false }, new AnalyticsSqlDialect(true)).Compile(CountPerCountry with
            {
                Joins = [new("o", "id", new(Customers, "c"), "id", AnalyticsJoinKind.Left)]
            })).Message);
    }

    [Fact]
    public void FilterValuesAreParsedByDatabaseType()
    {
        AnalyticsColumn Typed(string type) => Column("value", type);
        Assert.Equal(new Guid("aaaaaaaa-0000-0000-0000-000000000001"), AnalyticsQueryCompiler.ConvertFilterValue("aaaaaaaa-0000-0000-0000-000000000001", Typed("uuid")));
        Assert.Equal(true, AnalyticsQueryCompiler.ConvertFilterValue("True", Typed("bit")));
        Assert.Equal((short)7, AnalyticsQueryCompiler.ConvertFilterValue("7", Typed("int2")));
        Assert.Equal(1.5m, AnalyticsQueryCompiler.ConvertFilterValue("1.50", Typed("numeric")));
        Assert.Equal(new DateTimeOffset(2024, 1, 1, 10, 0, 0, TimeSpan.Zero), AnalyticsQueryCompiler.ConvertFilterValue("2024-01-01T12:00:00+02:00", Typed("timestamptz")));
        Assert.Equal(new TimeSpan(8, 30, 0), AnalyticsQueryCompiler.ConvertFilterValue("08:30", Typed("time")));
        Assert.Equal("x", AnalyticsQueryCompiler.ConvertFilterValue("x", Typed("text")));
        Assert.Equal("'1,5' is not a valid value for 'value'.",
            Assert.Throws<AnalyticsValidationException>(() => AnalyticsQueryCompiler.ConvertFilterValue("1,5", Typed("int"))).Message);
        Assert.Throws<AnalyticsValidationException>(() => AnalyticsQueryCompiler.ConvertFilterValue("40000", Typed("smallint")));
    }
}
