/*
 * Samples process and host health: each Capture turns the CPU time used since the previous call
 * into a percentage and adds free and total space on the application-data drive, working set,
 * network availability and version.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;

namespace Branebex.Agent.Core;

public sealed class DiagnosticsCollector
{
    /// <summary>
    /// The baseline is set at construction, so the first Capture covers the time since then.
    /// </summary>
    private TimeSpan _previousCpu = Process.GetCurrentProcess().TotalProcessorTime;
    private DateTimeOffset _previousTime = DateTimeOffset.UtcNow;

    public DiagnosticSnapshot Capture()
    {
        using var process = Process.GetCurrentProcess();
        var now = DateTimeOffset.UtcNow;
        double cpuMs = (process.TotalProcessorTime - _previousCpu).TotalMilliseconds;
        double elapsedMs = (now - _previousTime).TotalMilliseconds;
        _previousCpu = process.TotalProcessorTime;
        _previousTime = now;

        var drive = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))!);
        // E.g. 500 ms of CPU over 1,000 ms on 4 cores gives 12.5%; a zero interval reports 0.
        double cpuPercent = elapsedMs <= 0 ? 0 : Math.Clamp(cpuMs / elapsedMs / Environment.ProcessorCount * 100, 0, 100);
        return new DiagnosticSnapshot(
            now,
            drive.AvailableFreeSpace,
            drive.TotalSize,
            process.WorkingSet64,
            cpuPercent,
            NetworkInterface.GetIsNetworkAvailable(),
            typeof(DiagnosticsCollector).Assembly.GetName().Version?.ToString() ?? "dev");
    }
}
