/*
 * Immutable point-in-time record of disk, memory, CPU and network figures plus the agent version.
 */
namespace Branebex.Agent.Core;
public sealed record DiagnosticSnapshot(
    DateTimeOffset CapturedAt,
    long FreeDiskBytes,
    long TotalDiskBytes,
    long WorkingSetBytes,
    double CpuPercent,
    bool NetworkAvailable,
    string AgentVersion);
