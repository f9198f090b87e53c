/*
 * Attaches display labels to result columns whose catalog column carries a reference-label
 * mapping. EnrichAsync pairs each plain selected field with its catalog column and collects the
 * distinct non-null raw cell values. It then asks ValuesAsync for a value list. Static and
 * provider lists are matched in memory. Lookup mappings return null and are resolved by running
 * chunked lookup queries through the execute delegate. Provider results are cached per resolver
 * instance, keyed by provider key.
 */
using System.Text.Json;
using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Server;

internal sealed class ReferenceLabelResolver(
    AnalyticsCatalog catalog,
    AnalyticsOptions options,
    IEnumerable<IAnalyticsReferenceValueProvider> providers,
    bool arabic,
    Func<AnalyticsQuery, CancellationToken, Task<AnalyticsDataFrame>> execute)
{
    /// <summary>
    /// Keys compare case-insensitively; a value list is stored only after it fetches and validates
    /// without error.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<AnalyticsReferenceValue>> _providerValues
        = new(StringComparer.OrdinalIgnoreCase);

    internal async Task<IReadOnlyList<AnalyticsReferenceValue>?> ValuesAsync(
        AnalyticsReferenceLabel mapping,
        AnalyticsColumn column,
        CancellationToken ct)
    {
        // Runs on every call, cache hits included.
        ReferenceLabels.Validate(mapping, catalog, options, providers.Select(p => p.Key));
        if (mapping.Kind == AnalyticsReferenceLabelKind.Lookup)
        {
            return null;
        }

        if (mapping.Kind == AnalyticsReferenceLabelKind.StaticList)
        {
            return mapping.Values;
        }

        // Any other kind reads from a provider.
        if (!_providerValues.TryGetValue(mapping.ProviderKey!, out var values))
        {
            var matches = providers.Where(p => ReferenceLabels.Same(p.Key, mapping.ProviderKey!)).ToList();
            // Zero matches and several matches both throw, so an ambiguous key never silently
            // picks one provider.
            if (matches.Count != 1)
            {
                throw new AnalyticsValidationException("Reference provider keys must be unique.");
            }

            values = await matches[0].GetValuesAsync(ct);
            ReferenceLabels.ValidateValues(values, column);
            _providerValues[mapping.ProviderKey!] = values;
        }

        // Cached values are checked again because the cache is keyed by provider alone, while the
        // column can differ between calls.
        ReferenceLabels.ValidateValues(values, column);
        return values;
    }

    internal async Task<AnalyticsDataFrame> EnrichAsync(
        AnalyticsQuery query,
        AnalyticsDataFrame frame,
        CancellationToken ct)
    {
        // The source alias is set after the joins, so it overrides a join with the same alias.
        var tables = query.Joins
            .ToDictionary(j => j.RightTable.Alias, j => j.RightTable.Table, StringComparer.OrdinalIgnoreCase);
        tables[query.Source.Alias] = query.Source.Table;
        // With no explicit selections, frame columns are paired with the first eight source-table
        // columns in catalog order.
        var selections = query.Selections.Count == 0
            ? ReferenceLabels.Table(catalog, query.Source.Table).Columns
                .Take(8)
                .Select(c => new AnalyticsSelection(new AnalyticsFieldRef(query.Source.Alias, c.Name), AnalyticsCalculation.None, c.DisplayName))
                .ToList()
            : query.Selections;
        var columns = frame.Columns.ToList();
        // Selections and columns pair by position; surplus entries on either side are ignored.
        for (var index = 0; index < Math.Min(selections.Count, columns.Count); index++)
        {
            var selection = selections[index];
            if (selection.Calculation != AnalyticsCalculation.None || selection.Field is null)
            {
                continue;
            }

            var column = ReferenceLabels.Column(ReferenceLabels.Table(catalog, tables[selection.Field.TableAlias]), selection.Field.Column);
            var mapping = column.ReferenceLabel;
            if (mapping is null)
            {
                continue;
            }

            // NULL cells have no value to label, so they are left out of the keys.
            var keys = frame.Rows.Where(r => index < r.Count && r[index] is not null).Select(r => ReferenceLabels.Raw(r[index])).Distinct().ToList();
            var labels = new Dictionary<string, string>(StringComparer.Ordinal);
            var providerValues = await ValuesAsync(mapping, column, ct);
            if (providerValues is not null)
            {
                // ToDictionary throws if two provider values produce the same key for this column.
                var map = providerValues
                    .ToDictionary(v => ReferenceLabels.Key(v.Value, column),
                        v => ReferenceLabels.Label(v, arabic));
                foreach (var key in keys)
                {
                    // Keys with no provider entry show their raw value.
                    labels[key] = map.GetValueOrDefault(ReferenceLabels.Key(key, column)) ?? key;
                }
            }
            else
            {
                // Chunk size is 100, capped by MaximumRows and floored at 1; MaximumRows 30 gives
                // chunks of 30, and 0 gives 1.
                foreach (var chunk in keys.Chunk(Math.Min(100, Math.Max(1, options.MaximumRows))))
                {
                    var lookup = await execute(ReferenceLabels.LookupQuery(mapping, chunk.ToList(), chunk.Length), ct);
                    if (lookup.WasLimited) throw new AnalyticsValidationException("The scoped reference key is not unique.");
                    foreach (var row in lookup.Rows)
                    {
                        var key = ReferenceLabels.Key(ReferenceLabels.Raw(row[0]), column);
                        var en = ReferenceLabels.Raw(row[1]);
                        var ar = ReferenceLabels.Raw(row[2]);
                        // The Arabic label wins only when requested and non-blank; a second row
                        // for one key throws.
                        if (!labels.TryAdd(key, arabic && !string.IsNullOrWhiteSpace(ar) ? ar : en))
                        {
                            throw new AnalyticsValidationException("The scoped reference key is not unique.");
                        }
                    }
                }

                // Re-keys from normalized keys back to raw values, falling back to the raw value
                // when a label is missing or empty.
                labels = keys.ToDictionary(value => value, value => labels.GetValueOrDefault(ReferenceLabels.Key(value, column)) is { Length: > 0 } label ? label : value);
            }

            columns[index] = columns[index] with { ValueLabels = labels };
        }

        // Returns a copy with the relabelled column list.
        return frame with { Columns = columns };
    }
}
