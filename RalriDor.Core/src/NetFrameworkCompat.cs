// Compiled into the net48 build only (the tray app under Mono): the few .NET 5+ members that
// Core calls, supplied for .NET Framework so that the shared sources stay as they are.
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace System
{
    public static class NetFrameworkCompat
    {
        extension(OperatingSystem)
        {
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        extension(Random)
        {
            public static Random Shared => SharedRandom;
        }

        private static readonly Random SharedRandom = new();

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        public static string[] Split(this string s, char separator, StringSplitOptions options)
        {
            var parts = s.Split(separator).AsEnumerable();
            if (((int)options & 2) != 0) parts = parts.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }

        public static bool Contains(this string s, string value, StringComparison comparison) => s.IndexOf(value, comparison) >= 0;
        public static bool Contains(this string s, char value) => s.IndexOf(value) >= 0;
        public static bool EndsWith(this string s, char value) => s.Length > 0 && s[s.Length - 1] == value;
        public static bool StartsWith(this string s, char value) => s.Length > 0 && s[0] == value;

        extension(SHA256)
        {
            public static byte[] HashData(byte[] source)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }
        }

        extension(IO.File)
        {
            public static void Move(string source, string destination, bool overwrite)
            {
                if (overwrite && IO.File.Exists(destination)) IO.File.Replace(source, destination, null);
                else IO.File.Move(source, destination);
            }
        }

        public static Threading.Tasks.Task<string> ReadToEndAsync(this IO.TextReader reader, Threading.CancellationToken ct) => reader.ReadToEndAsync();

        public static Threading.Tasks.Task<string> ReadAsStringAsync(this Net.Http.HttpContent content, Threading.CancellationToken ct) => content.ReadAsStringAsync();

        public static Threading.Tasks.Task WriteAsync(this IO.Stream stream, byte[] buffer, Threading.CancellationToken ct) =>
            stream.WriteAsync(buffer, 0, buffer.Length, ct);

        public static Threading.Tasks.Task<int> ReadAsync(this IO.Stream stream, byte[] buffer, Threading.CancellationToken ct) =>
            stream.ReadAsync(buffer, 0, buffer.Length, ct);

        public static Threading.Tasks.ValueTask DisposeAsync(this IO.Stream stream)
        {
            stream.Dispose();
            return default;
        }
    }

    /// <summary>Only the formatting that BigQueryDefaultLoad matches on; .NET Framework has no DateOnly.</summary>
    public readonly struct DateOnly
    {
        private readonly DateTime _date;
        public string ToString(string format, IFormatProvider provider) => _date.ToString(format, provider);
    }

    /// <summary>Only the formatting that BigQueryDefaultLoad matches on; .NET Framework has no TimeOnly.</summary>
    public readonly struct TimeOnly
    {
        private readonly DateTime _time;
        public string ToString(string format, IFormatProvider provider) => _time.ToString(format, provider);
    }
}

namespace System.Threading
{
    public static class MutexAcl
    {
        public static Mutex Create(bool initiallyOwned, string name, out bool createdNew, MutexSecurity mutexSecurity) =>
            new(initiallyOwned, name, out createdNew, mutexSecurity);
    }
}

namespace System.Runtime.Versioning
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    internal sealed class SupportedOSPlatformAttribute : Attribute
    {
        public SupportedOSPlatformAttribute(string platformName) => PlatformName = platformName;
        public string PlatformName { get; }
    }
}
