/*
 * Immutable records: device access and refresh tokens, each paired with its own expiry time.
 */
namespace Branebex.Agent.Core;

public sealed record DeviceTokens(
    string AccessToken,
    DateTimeOffset AccessExpiresAt,
    string RefreshToken,
    DateTimeOffset RefreshExpiresAt);

/// <summary>
/// PublicBaseUrl is optional and defaults to null.
/// </summary>
public sealed record SyncResult(
    DateTimeOffset SynchronizedAt,
    string? PublicBaseUrl = null);
