using System.Data.Common;

namespace RalriDor.Core.Sources;

internal static class SourceConnections
{
    /// <summary>Opens the connection, or disposes it and rethrows when it cannot be opened.</summary>
    public static async Task<T> OpenAsync<T>(T conn, CancellationToken ct) where T : DbConnection
    {
        try
        {
            await conn.OpenAsync(ct);
            return conn;
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    }
}
