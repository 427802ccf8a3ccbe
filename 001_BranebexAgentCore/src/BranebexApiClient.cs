/*
 * Wraps the agent's HTTP calls to the server. StartPairingAsync returns a ticket that
 * PollPairingAsync checks, reporting pending while the server answers 202, and RefreshAsync trades
 * a refresh token for new tokens. Bearer-authenticated calls sync the camera list, check recording
 * status and upload JPEG frames. Each URL is built by Url from the server address. Each response
 * passes through EnsureSuccessAsync, which turns a failure status into an HttpRequestException
 * carrying the server's message when one is given.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Branebex.Agent.Core;

public sealed class BranebexApiClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, matching the
    /// anonymous payload names and the record types read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public BranebexApiClient(HttpClient httpClient)
    {
        _http = httpClient;
    }

    public async Task<DirectRecordingStatus> GetDirectRecordingStatusAsync(AgentConnection connection, string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url(connection.ServerUrl, "/api/agent/cameras/status"));
        request.Headers.Authorization = new("Bearer", accessToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DirectRecordingStatus>(JsonOptions, cancellationToken)
               ?? throw new HttpRequestException("Не удалось проверить запись на сервере.");
    }

    public async Task<PairingTicket> StartPairingAsync(string serverUrl, string installationId, string deviceName, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(Url(serverUrl, "/api/agent/pairings/start"), new { installationId, deviceName }, JsonOptions, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The null-forgiving operator only quiets the compiler, so a JSON null body reaches the
        // caller as null.
        return (await response.Content.ReadFromJsonAsync<PairingTicket>(JsonOptions, cancellationToken))!;
    }

    public async Task<PairingResult> PollPairingAsync(string serverUrl, PairingTicket ticket, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url(serverUrl, $"/api/agent/pairings/{ticket.Id}"));
        // Polling authenticates with the ticket's poll secret header instead of a bearer token.
        request.Headers.Add("X-Branebex-Pairing-Secret", ticket.PollSecret);
        using var response = await _http.SendAsync(request, cancellationToken);
        // 202 is itself a success code, so it must be caught before EnsureSuccessAsync and
        // deserialization, which would otherwise read the pending body as a result.
        if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
        {
            return new PairingResult("pending");
        }

        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<PairingResult>(JsonOptions, cancellationToken))!;
    }

    public async Task<SyncResult> SyncAsync(AgentConnection connection, string accessToken, AgentState state, Func<string, string>? unprotect = null, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url(connection.ServerUrl, "/api/agent/sync"));
        request.Headers.Authorization = new("Bearer", accessToken);
        // Passing unprotect puts camera credentials into the RTSP URIs; without it they are left
        // out.
        request.Content = JsonContent.Create(CreateSyncPayload(state, unprotect), options: JsonOptions);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // synchronizedAt is required, and GetProperty throws if it is missing; publicBaseUrl is
        // optional and becomes null when absent.
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = json.RootElement;
        return new SyncResult(root.GetProperty("synchronizedAt").GetDateTimeOffset(),
            root.TryGetProperty("publicBaseUrl", out var baseUrl) ? baseUrl.GetString() : null);
    }

    public async Task UploadFrameAsync(AgentConnection connection, string accessToken, Guid cameraId, string jpegPath, CancellationToken cancellationToken = default)
    {
        // await using keeps the file open until the response has arrived, since StreamContent
        // reads from it while the request is sent.
        await using var stream = new FileStream(jpegPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var request = new HttpRequestMessage(HttpMethod.Post, Url(connection.ServerUrl, $"/api/agent/cameras/{cameraId}/frame"));
        request.Headers.Authorization = new("Bearer", accessToken);
        request.Content = new StreamContent(stream);
        request.Content.Headers.ContentType = new("image/jpeg");
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UploadFrameAsync(AgentConnection connection, string accessToken, Guid cameraId, byte[] jpegBytes, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url(connection.ServerUrl, $"/api/agent/cameras/{cameraId}/frame"));
        request.Headers.Authorization = new("Bearer", accessToken);
        request.Content = new ByteArrayContent(jpegBytes);
        request.Content.Headers.ContentType = new("image/jpeg");
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<DeviceTokens> RefreshAsync(AgentConnection connection, string refreshToken, CancellationToken cancellationToken = default)
    {
        // Refresh sends no Authorization header; the device id and refresh token in the body
        // identify the caller.
        using var response = await _http.PostAsJsonAsync(Url(connection.ServerUrl, "/api/agent/token/refresh"), new { deviceId = connection.DeviceId, refreshToken }, JsonOptions, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<DeviceTokens>(JsonOptions, cancellationToken))!;
    }

    public static object CreateSyncPayload(AgentState state, Func<string, string>? unprotect = null)
    {
        // Version is cut to three parts, with a fixed fallback when the assembly has none; screen
        // sources send a null rtspUri, and host comes from SafeAddress rather than Host.
        return new
        {
            agentVersion = typeof(BranebexApiClient).Assembly.GetName().Version?.ToString(3) ?? "0.4.0",
            osVersion = Environment.OSVersion.VersionString,
            cameras = state.Cameras.Select(c => new
            {
                externalId = c.Id,
                name = c.Name,
                objectName = c.ObjectName,
                host = c.SafeAddress,
                hidden = c.IsHiddenLocally,
                rtspUri = c.IsScreen ? null : BuildRtspUri(c, unprotect)
            }).ToArray()
        };
    }

    private static string BuildRtspUri(CameraSource camera, Func<string, string>? unprotect)
    {
        // A count of 2 splits only at the first '?': "/live?ch=1&a=b" gives path "/live" and query
        // "ch=1&a=b"; a path without '?' gives one part and an empty query.
        var pathAndQuery = camera.Path.Split('?', 2);
        var builder = new UriBuilder("rtsp", camera.Host, camera.Port, pathAndQuery[0])
        {
            Query = pathAndQuery.Length == 2 ? pathAndQuery[1] : string.Empty
        };
        // A username is added only together with an unprotect function, so a call without one
        // yields a URI with no user info at all.
        if (unprotect is not null)
        {
            if (!string.IsNullOrWhiteSpace(camera.Username))
            {
                builder.UserName = camera.Username;
            }

            if (!string.IsNullOrWhiteSpace(camera.ProtectedPassword))
            {
                builder.Password = unprotect(camera.ProtectedPassword);
            }
        }

        return builder.Uri.AbsoluteUri;
    }


    /// <summary>
    /// No unprotect is passed, so this serialized form never carries usernames or passwords.
    /// </summary>
    public static string SerializeSyncPayload(AgentState state) => JsonSerializer.Serialize(CreateSyncPayload(state), JsonOptions);

    private static Uri Url(string serverUrl, string path) => new(new Uri(serverUrl.TrimEnd('/') + "/"), path.TrimStart('/'));

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The fallback message stays when the body is not JSON or has no message property; the
        // status code is kept on the exception either way.
        string message = "Сервер Каметры временно недоступен.";
        try
        {
            using var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (error.RootElement.TryGetProperty("message", out var text))
            {
                message = text.GetString() ?? message;
            }
        }
        catch (JsonException)
        {
        }

        throw new HttpRequestException(message, null, response.StatusCode);
    }
}
