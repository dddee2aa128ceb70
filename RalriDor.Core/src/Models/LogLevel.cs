/*
 * Two enums: a three-step severity scale and four origin categories.
 */
namespace RalriDor.Core.Models;

public enum LogLevel
{
    Info,
    Warning,
    Error,
}

public enum LogSource
{
    Source,
    Target,
    Pipeline,
    Agent,
}
