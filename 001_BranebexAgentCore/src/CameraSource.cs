/*
 * Holds a saved video source, either a camera or the local screen, and a pending camera
 * registration; JsonIgnore keeps the computed properties out of serialized output.
 */
using System.Text.Json.Serialization;

namespace Branebex.Agent.Core;

public sealed record CameraSource(
    Guid Id,
    string Name,
    string ObjectName,
    string Host,
    int Port,
    string Path,
    string? Username,
    string? ProtectedPassword,
    DateTimeOffset CreatedAt,
    bool IsHiddenLocally = false,
    string SourceKind = "camera")
{
    [JsonIgnore]
    public string SafeAddress => SourceKind == "screen" ? "screen://local-display" : $"rtsp://{Host}:{Port}{Path}";

    [JsonIgnore]
    public bool IsScreen => SourceKind == "screen";
}

public sealed record PendingCameraRegistration(
    Guid CameraId,
    string Name,
    string ObjectName,
    string Host,
    int Port,
    string Path,
    DateTimeOffset CreatedAt);
