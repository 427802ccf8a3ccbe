/*
 * Immutable per-camera receiving and recording state, with optional last-activity times and error
 * text.
 */
namespace Branebex.Agent.Core;

public sealed record DirectCameraStatus(
    Guid Id,
    string Name,
    bool Receiving,
    bool Recording,
    DateTimeOffset? LastFrameAt,
    DateTimeOffset? LastSegmentAt,
    string? Error);
