/*
 * Immutable aggregate of per-camera statuses, with the check time and a flag for whether the agent
 * may close.
 */
namespace Branebex.Agent.Core;

public sealed record DirectRecordingStatus(
    DateTimeOffset CheckedAt,
    bool CanCloseAgent,
    IReadOnlyList<DirectCameraStatus> Cameras);
