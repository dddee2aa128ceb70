/*
 * Two values recording whether a sync run was manual or scheduled.
 */
namespace RalriDor.Core.Pipeline;

public enum SyncTrigger
{
    Manual,
    Scheduled,
}
