using System.Collections.Generic;

namespace RalriDor.Core.Pipeline;

/// <summary>
/// Collapses per-source generic types when a merged table unions columns from
/// several sources: Int vs Long → Long; two numeric types → the higher-ranked
/// one; two types of the same family → the higher-ranked one; types of
/// different families → Varchar (string).
/// </summary>
public static class GenericTypes
{
    /// <summary>
    /// Bool, Uuid, Bytes and Json are each a family on their own, so merging any of them with
    /// another type gives Varchar.
    /// </summary>
    private static int Family(GenericType t) => t switch
    {
        GenericType.Bool => 0,
        GenericType.Int or GenericType.Long or GenericType.Float or GenericType.Decimal => 1,
        // Date/Time/DateTime/DateTimeOffset are one family: merging them
        // picks the higher rank below (Date with Time gives Varchar).
        GenericType.Date or GenericType.Time or GenericType.DateTime or GenericType.DateTimeOffset => 2,
        GenericType.Uuid => 3,
        GenericType.Bytes => 4,
        GenericType.Json => 5,
        GenericType.Varchar => 99, // never hits family check; always Varchar
        _ => 99
    };

    /// <summary>
    /// Date and Time share rank 6, as neither holds the other; DateTimeOffset outranks DateTime so
    /// that a merge keeps the offset.
    /// </summary>
    private static readonly Dictionary<GenericType, int> Rank = new()
    {
        [GenericType.Bool]           = 1,
        [GenericType.Int]            = 2,
        [GenericType.Long]           = 3,
        [GenericType.Float]          = 4,
        [GenericType.Decimal]        = 5,
        [GenericType.Date]           = 6,
        [GenericType.Time]           = 6,
        [GenericType.DateTime]       = 7,
        [GenericType.DateTimeOffset] = 8,
        [GenericType.Uuid]           = 8,
        [GenericType.Bytes]          = 9,
        [GenericType.Json]           = 10,
        [GenericType.Varchar]        = 100,
    };

    private static bool IsNumeric(GenericType t) =>
        t is GenericType.Int or GenericType.Long or GenericType.Float or GenericType.Decimal;

    public static GenericType Merge(GenericType a, GenericType b)
    {
        if (a == b) return a;
        // This case gives the same result as the numeric rule below.
        if ((a == GenericType.Int && b == GenericType.Long) ||
            (a == GenericType.Long && b == GenericType.Int)) return GenericType.Long;
        // Int with Decimal gives Decimal (rank 5 over 2); Long with Float gives Float.
        if (IsNumeric(a) && IsNumeric(b)) return Rank[a] <= Rank[b] ? b : a;
        // Varchar has family 99 and every other type has a lower family number, so anything merged
        // with Varchar stays Varchar.
        if (Family(a) != Family(b) || Rank[a] == Rank[b]) return GenericType.Varchar;
        return Rank[a] <= Rank[b] ? b : a;
    }
}
