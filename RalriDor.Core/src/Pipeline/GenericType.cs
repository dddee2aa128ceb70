namespace RalriDor.Core.Pipeline;

/// <summary>
/// Engine-agnostic representation of a column type. This is the IR
/// sitting in the middle of source-flavored → generic → target-flavored,
/// so swapping engines on either edge is a self-contained change.
/// </summary>
public enum GenericType
{
    /// <summary>
    /// Members carry no length, precision or scale, so those are dropped at this layer.
    /// </summary>
    Bool,
    Int,
    Long,
    Float,
    Decimal,
    Date,
    Time,
    DateTime,
    DateTimeOffset,
    Uuid,
    Bytes,
    Json,
    Varchar,
}
