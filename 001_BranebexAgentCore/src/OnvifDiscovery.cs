/*
 * Holds a camera found by discovery, with Discovery defaulting to ONVIF, and a stream resolved to
 * a named profile and URI.
 */
namespace Branebex.Agent.Core;

public sealed record CameraCandidate(
    string Name,
    string Host,
    int Port,
    string? Manufacturer = null,
    string? Model = null,
    string Discovery = "ONVIF",
    string? OnvifServiceUrl = null);

public sealed record ResolvedCameraStream(
    string Host,
    int Port,
    string Path,
    string ProfileName,
    string Uri);
