namespace RalriDor.Core.Pipeline;

/// <summary>
/// Table selection: INCLUDE-only keyword match, case-insensitive,
/// substring semantics.
/// </summary>
public static class KeywordFilter
{
    /// <summary>Parses a comma-separated keyword setting into a trimmed, non-empty list.</summary>
    public static IReadOnlyList<string> ParseKeywords(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<string>();
        // Whitespace-only entries are dropped, so "a, ,b" gives ["a","b"].
        return csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>Case-insensitive: the table's name (or subject area) contains one of the keywords. Empty keyword list = everything matches.</summary>
    public static bool Matches(string name, string? keywordCsv)
    {
        var keywords = ParseKeywords(keywordCsv);
        // An empty or blank keyword setting selects every table.
        if (keywords.Count == 0) return true;
        return keywords.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));
    }
}
