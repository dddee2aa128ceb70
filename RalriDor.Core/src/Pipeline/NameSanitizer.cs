using System.Text;

namespace RalriDor.Core.Pipeline;

/// <summary>
/// Normalizes database identifiers (schema, table, column names) into
/// the constraints the warehouse target requires. All providers share
/// this so consistent normalization is possible when the same logical
/// database lands across more than one source connector over time.
/// </summary>
public static class NameSanitizer
{
    /// <summary>
    /// Maximum supported identifier length for create-side naming. Generated
    /// names can combine prefix + database + schema + table, so longer names
    /// are shortened with a hash tail.
    /// </summary>
    public const int MaxIdentifierLength = 63;

    /// <summary>
    /// Returns a sanitized version of <paramref name="name"/>: lower-case
    /// (BigQuery convention), each disallowed character replaced by an
    /// underscore, leading/trailing underscores trimmed, and
    /// truncated with a hash suffix when over the length cap.
    /// </summary>
    public static string Sanitize(string name)
    {
        string cleaned = CleanIdentifierChars(name, trimTrailing: true);
        // An empty result after cleaning becomes "_", so cleaned[0] below never throws.
        if (cleaned.Length == 0)
        {
            cleaned = "_";
        }
        // BigQuery identifiers must start with a letter or underscore.
        if (char.IsDigit(cleaned[0]))
        {
            cleaned = "_" + cleaned;
        }
        return Truncate(cleaned);
    }

    /// <summary>
    /// Sanitize a name and prefix it with the user-supplied prefix
    /// joined by a single underscore. Used for create-side dataset and
    /// table names where the user wants <c>{DatasetPrefix}_{Database}_{Schema}</c>
    /// style names in the warehouse.
    ///
    /// <para>Edge cases:</para>
    /// <para>- prefix null, empty, or whitespace &rarr; same output as <see cref="Sanitize"/>;</para>
    /// <para>- prefix sanitize-collapses to empty (e.g. "____") &rarr; treated as empty;</para>
    /// <para>- prefix already ends with <c>_</c> &rarr; no doubling on join.</para>
    ///
    /// <para>The result is then truncated under the standard rules
    /// (length cap with hash tail) because the joined name might exceed
    /// the limit.</para>
    /// </summary>
    public static string SanitizeWithPrefix(string? prefix, string name)
    {
        string cleanedName = CleanIdentifierChars(name, trimTrailing: true);
        // An all-symbol name such as "$$" cleans to empty. The "_" fallback lets the join and the
        // index below rely on a non-empty string.
        if (cleanedName.Length == 0)
        {
            cleanedName = "_";
        }

        // Whitespace-only and null prefixes are treated as having no prefix. A prefix made only of
        // underscores trims to empty through TrimStart and ends up the same way.
        string cleanedPrefix = string.IsNullOrWhiteSpace(prefix)
            ? string.Empty
            : CleanIdentifierChars(prefix, trimTrailing: false);

        string combined;
        if (cleanedPrefix.Length == 0)
        {
            combined = cleanedName;
        }
        else
        {
            // If the cleaned prefix already ends in an underscore, no second one is added, so
            // "raw_" and "raw" both give "raw_name". Trailing underscores were kept on the prefix
            // only so this join can see them.
            string separator = cleanedPrefix.EndsWith('_') ? string.Empty : "_";
            combined = cleanedPrefix + separator + cleanedName;
        }

        // BigQuery identifiers must start with a letter or underscore.
        if (char.IsDigit(combined[0]))
        {
            combined = "_" + combined;
        }

        return Truncate(combined);
    }

    /// <summary>
    /// Build a fully-qualified <c>{Database}_{Schema}_{Table}</c> name from
    /// the raw source identifiers and run it through
    /// <see cref="SanitizeWithPrefix"/>. Used for create-side dataset and
    /// table names: each warehouse table is named after the source DB +
    /// schema + table so the warehouse namespace is unambiguous even across
    /// multiple databases and schemas, with the user-supplied prefix
    /// applied up-front.
    /// </summary>
    public static string SanitizeWithSourceQualifier(string? prefix, string dbName, string schemaName, string tableName)
    {
        // The raw parts are joined before cleaning, so empty parts leave runs of underscores in
        // the middle. Only the leading and trailing runs are trimmed.
        string combined = $"{dbName}_{schemaName}_{tableName}";
        return SanitizeWithPrefix(prefix, combined);
    }

    /// <summary>
    /// Truncate to <see cref="MaxIdentifierLength"/> with a deterministic
    /// hash tail (first 6 hex digits of SHA256 of the original).
    /// </summary>
    public static string Truncate(string name)
    {
        if (name.Length <= MaxIdentifierLength)
        {
            return name;
        }
        // Deterministic tail so the same over-length input always maps
        // to the same truncated identifier — important for create-side
        // re-runs that should land in the same warehouse asset.
        string head = name.Substring(0, 25);
        // Over-length names become 25 head chars + "__" + 25 tail chars + "__" + 6 hash chars =
        // 58, below the 63 cap. For example, a 70-char name keeps chars 0-24 and 45-69. Both
        // slices are safe because the input is longer than 63 here.
        string tail = name.Substring(name.Length - 25, 25);
        // The hash covers the full name, so two long names that share the same first and last 25
        // characters still get different tails.
        string hash = ShortHash(name);
        return head + "__" + tail + "__" + hash;
    }

    /// <summary>
    /// Returns the prefix of an identifier up to (but not including) the
    /// first underscore, or the whole identifier when it has none.
    /// </summary>
    public static string ExtractFirstToken(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }
        // This splits on the first underscore, so a name sanitized from "my db" gives "my".
        int firstUnderscore = s.IndexOf('_');
        return firstUnderscore < 0 ? s : s.Substring(0, firstUnderscore);
    }

    /// <summary>
    /// Lower-case the prefix, replace disallowed characters with underscores
    /// and trim leading/trailing underscores, so the user-provided
    /// <c>DatasetPrefix</c> text can be embedded in a warehouse name.
    /// </summary>
    public static string NormalizePrefix(string? prefix) =>
        CleanIdentifierChars(prefix, trimTrailing: true);

    private static string CleanIdentifierChars(string? s, bool trimTrailing)
    {
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }
        string trimmed = s.Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }
        StringBuilder sb = new StringBuilder(trimmed.Length);
        foreach (char c in trimmed)
        {
            // char.IsLetterOrDigit accepts non-ASCII letters and digits, so those pass through
            // lower-cased rather than being replaced.
            if (char.IsLetterOrDigit(c) || c == '_')
            {
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                sb.Append('_');
            }
        }
        // Leading underscores are always removed, even for prefixes. Any underscore that should
        // lead the result is added back after the digit check.
        string cleaned = sb.ToString().TrimStart('_');
        if (trimTrailing)
        {
            cleaned = cleaned.TrimEnd('_');
        }
        return cleaned;
    }

    /// <summary>
    /// 6-hex SHA256 prefix — short enough to embed in identifiers, long
    /// enough that collisions among a single run's over-length names are
    /// statistically improbable.
    /// </summary>
    private static string ShortHash(string input)
    {
        // Only the first 3 bytes are used, giving 6 lower-case hex digits. UTF-8 encoding keeps
        // the hash stable across platforms for the same string.
        byte[] bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(input));
        StringBuilder sb = new StringBuilder(6);
        for (int i = 0; i < 3; i++)
        {
            sb.Append(bytes[i].ToString("x2"));
        }
        return sb.ToString();
    }
}
