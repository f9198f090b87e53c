using Microsoft.EntityFrameworkCore;

namespace Stingray.Analytics.Server;

internal sealed record AnalyticsSqlDialect(bool PostgreSql = false)
{
    /// <summary>
    /// The dialect is picked from the EF provider name; any other provider throws here.
    /// </summary>
    internal static AnalyticsSqlDialect For(DbContext context) => context.Database.ProviderName switch
    {
        "Microsoft.EntityFrameworkCore.SqlServer" => new AnalyticsSqlDialect(),
        "Npgsql.EntityFrameworkCore.PostgreSQL" => new AnalyticsSqlDialect(true),
        _ => throw new NotSupportedException("Analytics supports SQL Server and PostgreSQL database providers.")
    };

    internal string DefaultSchema => PostgreSql ? "public" : "dbo";

    /// <summary>
    /// On SQL Server COUNT returns int and can overflow, while COUNT_BIG returns bigint.
    /// </summary>
    internal string Count => PostgreSql ? "COUNT" : "COUNT_BIG";

    internal string UnicodePrefix => PostgreSql ? "" : "N";

    internal string True => PostgreSql ? "TRUE" : "1";

    internal string Like => PostgreSql ? "ILIKE" : "LIKE";

    internal string Quote(string identifier) => PostgreSql
        ? "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
        : "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]";

    internal string Alias(string alias) => Quote(PostgreSql ? alias.ToLowerInvariant() : alias);

    /// <summary>
    /// Style 126 makes SQL Server format dates as ISO 8601.
    /// </summary>
    internal string Text(string sql, bool iso = false) => PostgreSql
        ? $"CAST({sql} AS text)"
        : $"CONVERT(nvarchar(max), {sql}{(iso ? ", 126" : "")})";

    /// <summary>
    /// Binary collations compare code points, so text ordering and equality are case-sensitive on
    /// both engines.
    /// </summary>
    internal string BinaryText(string sql) => $"{Text(sql)}{(PostgreSql ? " COLLATE \"C\"" : " COLLATE Latin1_General_100_BIN2")}";

    internal string Top(int limit) => PostgreSql ? "" : $"TOP ({limit}) ";

    internal string Limit(int limit) => PostgreSql ? $" LIMIT {limit}" : "";

    internal string Page(string skip, string take) => PostgreSql
        ? $" LIMIT {take} OFFSET {skip}"
        : $" OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY";

    /// <summary>
    /// DATALENGTH counts bytes and nvarchar uses two per character, so 8000 bytes matches
    /// PostgreSQL's 4000 characters.
    /// </summary>
    internal string TextLength(string sql) => PostgreSql ? $"char_length({Text(sql)}) <= 4000" : $"DATALENGTH({Text(sql)}) <= 8000";

    /// <summary>
    /// Averaging as floating point avoids SQL Server's integer AVG, where AVG of 1 and 2 gives 1.
    /// </summary>
    internal string Average(string sql) => PostgreSql
        ? $"AVG(CAST({sql} AS double precision))"
        : $"AVG(CONVERT(float, {sql}))";

    internal string Extremum(string sql, string type, bool maximum)
    {
        // PostgreSQL has no MIN or MAX over boolean; BOOL_OR gives the maximum and BOOL_AND gives
        // the minimum.
        if (PostgreSql && type.Equals("bool", StringComparison.OrdinalIgnoreCase))
            return $"{(maximum ? "BOOL_OR" : "BOOL_AND")}({sql})";

        // Postgres has no MIN/MAX aggregate over uuid.
        if (PostgreSql && IsGuid(type))
            return $"CAST({(maximum ? "MAX" : "MIN")}({Text(sql)}) AS uuid)";

        return $"{(maximum ? "MAX" : "MIN")}({sql})";
    }

    internal string EscapeLike(string value)
    {
        // Backslash is doubled first so the escapes added after it are not doubled again; "a_b%"
        // becomes "a\_b\%".
        var escaped = value.Replace("\\", "\\\\", StringComparison.Ordinal)
                           .Replace("%", "\\%", StringComparison.Ordinal)
                           .Replace("_", "\\_", StringComparison.Ordinal);
        // On SQL Server, [ opens a character class in LIKE, so it is escaped too.
        return PostgreSql ? escaped : escaped.Replace("[", "\\[", StringComparison.Ordinal);
    }

    internal static bool IsGuid(string type) => type.Equals("uuid", StringComparison.OrdinalIgnoreCase)
                                                || type.Equals("uniqueidentifier", StringComparison.OrdinalIgnoreCase);
}
