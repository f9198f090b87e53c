/*
 * Holds the limits on which schemas, tables and columns analytics may reach, and IsTableAllowed
 * combines the schema and table lists into one check.
 */
using System;
using System.Collections.Generic;

namespace Stingray.Analytics.Server;

public sealed class AnalyticsOptions
{
    public int MaximumRows { get; set; } = 500;
    public int CommandTimeoutSeconds { get; set; } = 30;
    public bool AllowManualJoins { get; set; } = true;

    /// <summary>
    /// Each name set ignores case, so "Sales" and "sales" count as the same entry.
    /// </summary>
    public HashSet<string> AllowedSchemas { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> ExcludedSchemas { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> AllowedTables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> ExcludedTables { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "__EFMigrationsHistory"
    };

    public HashSet<string> HiddenColumns { get; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> SensitiveColumnNameFragments { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "secret", "token", "apikey", "api_key", "connectionstring", "connection_string"
    };

    internal bool IsTableAllowed(string schema, string table)
    {
        // Exclusions override allow lists, an empty allow list admits everything, and table
        // entries match the bare name or "schema.table"; e.g. if AllowedTables holds only
        // "sales.orders", ("sales","orders") passes but ("dbo","orders") fails.
        return !ExcludedSchemas.Contains(schema)
                && (AllowedSchemas.Count == 0 || AllowedSchemas.Contains(schema)) &&
               (AllowedTables.Count == 0 || AllowedTables.Contains(table) || AllowedTables.Contains($"{schema}.{table}")) &&
               !ExcludedTables.Contains(table) &&
               !ExcludedTables.Contains($"{schema}.{table}");
    }
}
