namespace RalriDor.Core.Pipeline;

/// <summary>
/// Maps a <see cref="GenericType"/> to a target-engine native type. Implement
/// one per supported target warehouse.
/// </summary>
public interface ITargetTypeMapper
{
    /// <summary>
    /// ToGeneric applied to ToNative's output should return the input, or drift detection reports
    /// changes that aren't there.
    /// </summary>
    string ToNative(GenericType generic);

    /// <summary>
    /// For schema-drift detection: given a target-side native type, what
    /// generic would produce it? Implementations should match the same
    /// family the sink uses to emit the type, so drift comparisons are
    /// representation-equivalent.
    /// </summary>
    GenericType ToGeneric(string nativeType);
}
