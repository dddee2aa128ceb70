using System.Runtime.InteropServices;
using RalriDor.Core.Configuration;
using RalriDor.Core.Ipc;
using RalriDor.Core.Scheduling;

namespace RalriDor.Service;

/// <summary>
/// The RalriDor service: answers the CLI and the UI over the named pipe and runs the pipelines on
/// their schedules, until Ctrl+C or SIGTERM.
/// </summary>
internal static class Program
{
    private static async Task Main()
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });

        var registry = new PipelineRegistry();
        var scheduler = new SyncScheduler(registry);
        var dispatcher = new IpcDispatcher(registry, scheduler);
        var server = new IpcServer(dispatcher.HandleAsync);
        Console.WriteLine($"RalriDor service running (config: {registry.ConfigPath}, pipe: {IpcNames.PipeName}). Ctrl+C stops it.");

        try
        {
            await Task.WhenAll(scheduler.RunLoopAsync(stop.Token), server.RunAsync(stop.Token));
        }
        catch (OperationCanceledException)
        {
        }
        Console.WriteLine("RalriDor service stopped.");
    }
}
