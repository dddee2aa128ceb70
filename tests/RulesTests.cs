/*
 * Unit checks for three separate pieces: ValueCaster converting raw values to a GenericType,
 * SyncGate as an exclusive lock per id, and SyncScheduler.ComputeNextRun for each sync frequency
 * from one fixed instant.
 */
using RalriDor.Core.Models;
using RalriDor.Core.Pipeline;
using RalriDor.Core.Scheduling;
using Xunit;

namespace RalriDor.Tests;

public sealed class RulesTests
{
    [Fact]
    public void ValueCasterGivesEachGenericTypeItsClrValue()
    {
        // DBNull becomes a CLR null rather than a default value of the target type.
        Assert.Null(ValueCaster.Cast(DBNull.Value, GenericType.Long));
        Assert.Equal(42L, ValueCaster.Cast(42, GenericType.Long));
        Assert.Equal(7, ValueCaster.Cast((short)7, GenericType.Int));
        Assert.Equal(1.5m, ValueCaster.Cast("1.5", GenericType.Decimal));
        Assert.Equal(true, ValueCaster.Cast("1", GenericType.Bool));
        Assert.Equal(false, ValueCaster.Cast("0", GenericType.Bool));
        Assert.Equal("12.5", ValueCaster.Cast(12.5m, GenericType.Varchar));
        Assert.Equal("2024-01-02 03:04:05", ValueCaster.Cast(new DateTime(2024, 1, 2, 3, 4, 5), GenericType.Varchar));
        // The DateTime has Unspecified kind, and it comes out as the same wall-clock time with a
        // zero offset.
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero),
            ValueCaster.Cast(new DateTime(2024, 1, 2, 3, 4, 5), GenericType.DateTimeOffset));
        var id = Guid.NewGuid();
        Assert.Equal(id, ValueCaster.Cast(id.ToString(), GenericType.Uuid));
    }

    [Fact]
    public void SyncGateRefusesASecondHolderUntilReleased()
    {
        using var env = new TempEnv();
        // Ids are locked independently: a second holder is refused 5 while 6 is granted, and
        // disposing the first holder frees 5 again.
        using (var first = SyncGate.TryAcquire(5))
        {
            Assert.True(first.Acquired);
            using var second = SyncGate.TryAcquire(5);
            Assert.False(second.Acquired);
            using var other = SyncGate.TryAcquire(6);
            Assert.True(other.Acquired);
        }
        using var again = SyncGate.TryAcquire(5);
        Assert.True(again.Acquired);
    }

    [Fact]
    public void ComputeNextRunCoversEachFrequency()
    {
        // The fixed 09:30 UTC start makes each expected value traceable. For example, daily at
        // 03:00 has already passed today, so the next run is tomorrow at 03:00.
        var at = new DateTime(2026, 3, 4, 9, 30, 0, DateTimeKind.Utc); // a Wednesday
        DateTime Next(string freq, string start = "03:00:00", int hours = 0, string day = "") =>
            SyncScheduler.ComputeNextRun(new Settings { SyncFrequency = freq, SyncStartTimeUtc = start, SyncIntervalHours = hours, SyncDayOfWeek = day }, at);

        Assert.Equal(new DateTime(2026, 3, 5, 3, 0, 0), Next("daily"));
        Assert.Equal(new DateTime(2026, 3, 4, 10, 0, 0), Next("daily", "10:00"));
        // The frequency name matches regardless of case, and hourly gives the next whole hour,
        // 10:00.
        Assert.Equal(new DateTime(2026, 3, 4, 10, 0, 0), Next("Hourly"));
        // 12:00 falls on 4-hour steps from midnight (08:00, 12:00), not on steps from the 03:00
        // start time (07:00, 11:00).
        Assert.Equal(new DateTime(2026, 3, 4, 12, 0, 0), Next("every_n_hours", hours: 4));
        Assert.Equal(new DateTime(2026, 3, 9, 3, 0, 0), Next("weekly", day: "Monday"));
        // Weekly on today's weekday, with today's 03:00 already passed, goes a full week ahead to
        // the 11th.
        Assert.Equal(new DateTime(2026, 3, 11, 3, 0, 0), Next("weekly", day: "wednesday"));
        // A TempEnv is needed because an unknown frequency writes a warning under its logs folder.
        // The run time still falls back to the daily result.
        using var env = new TempEnv();
        Assert.Equal(new DateTime(2026, 3, 5, 3, 0, 0), Next("fortnightly"));
        Assert.Contains("Unrecognized sync_frequency 'fortnightly'", File.ReadAllText(Path.Combine(env.LogsDir, "scheduler-warnings.log")));
    }
}
