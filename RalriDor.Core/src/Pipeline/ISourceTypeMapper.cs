namespace RalriDor.Core.Pipeline;

/// <summary>
/// Maps a source-engine column type to a <see cref="GenericType"/>. Implement
/// one per supported source engine.
/// </summary>
public interface ISourceTypeMapper
{
    /// <summary>
    /// There is no unknown member, so every native type must map to some value.
    /// </summary>
    GenericType ToGeneric(string nativeType);
}
