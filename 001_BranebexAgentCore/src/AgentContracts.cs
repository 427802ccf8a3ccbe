/*
 * Immutable records describe the agent's state, its server connection with token strings and
 * expiry times, and the ticket and result of a pairing exchange.
 */
namespace Branebex.Agent.Core;

public sealed record AgentState(
    int SchemaVersion,
    IReadOnlyList<CameraSource> Cameras,
    IReadOnlyList<PendingCameraRegistration>? PendingRegistrations = null,
    string? InstallationId = null,
    AgentConnection? Connection = null,
    IReadOnlyList<Guid>? HomeCameraIds = null)
{
    /// <summary>
    /// Initialized once per process, so every read of Empty returns the same instance and the same
    /// InstallationId, a 32-digit hex Guid with no hyphens; its home camera list stays null.
    /// </summary>
    public static AgentState Empty { get; } = new(
        SchemaVersion: 4,
        Cameras: [],
        PendingRegistrations: [],
        InstallationId: Guid.NewGuid().ToString("N"),
        Connection: null,
        HomeCameraIds: null);
}

public sealed record AgentConnection(
    string ServerUrl,
    Guid DeviceId,
    string ProtectedAccessToken,
    DateTimeOffset AccessExpiresAt,
    string ProtectedRefreshToken,
    DateTimeOffset RefreshExpiresAt,
    DateTimeOffset? LastSynchronizedAt = null,
    string? PortalUrl = null);

public sealed record PairingTicket(
    Guid Id,
    string Code,
    string PollSecret,
    DateTimeOffset ExpiresAt,
    string VerificationUri);

public sealed record PairingResult(
    string Status,
    Guid? DeviceId = null,
    string? AccessToken = null,
    DateTimeOffset? AccessExpiresAt = null,
    string? RefreshToken = null,
    DateTimeOffset? RefreshExpiresAt = null,
    string? PublicBaseUrl = null);
