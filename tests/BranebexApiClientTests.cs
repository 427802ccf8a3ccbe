using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Branebex.Agent.Core;

namespace Branebex.Agent.Tests;

public sealed class BranebexApiClientTests
{
    private const string Server = "http://server.test";
    private static readonly AgentConnection Connection = new(Server, Guid.NewGuid(), "p-access", DateTimeOffset.UtcNow, "p-refresh", DateTimeOffset.UtcNow);

    [Fact]
    public async Task PairingStartsThenPollsUntilApproved()
    {
        var ticketId = Guid.NewGuid();
        var deviceId = Guid.NewGuid();
        var handler = new RecordingHandler(
            Json($$"""{"id":"{{ticketId}}","code":"K7Q2","pollSecret":"poll-1","expiresAt":"2026-12-13T10:05:00Z","verificationUri":"{{Server}}/pair/K7Q2"}"""),
            new HttpResponseMessage(HttpStatusCode.Accepted),
            Json($$"""{"status":"approved","deviceId":"{{deviceId}}","accessToken":"a1","accessExpiresAt":"2026-12-13T10:20:00Z","refreshToken":"r1","refreshExpiresAt":"2027-01-12T10:00:00Z"}"""));
        var client = new BranebexApiClient(new HttpClient(handler));

        var ticket = await client.StartPairingAsync(Server, "inst-1", "office-pc");
        var pending = await client.PollPairingAsync(Server, ticket);
        var approved = await client.PollPairingAsync(Server, ticket);

        Assert.Equal(("/api/agent/pairings/start", """{"installationId":"inst-1","deviceName":"office-pc"}"""), (handler.Sent[0].Path, handler.Sent[0].Body));
        Assert.Equal($"/api/agent/pairings/{ticketId}", handler.Sent[1].Path);
        Assert.Equal("poll-1", handler.Sent[1].Headers.GetValues("X-Branebex-Pairing-Secret").Single());
        Assert.Equal("pending", pending.Status);
        Assert.Equal(("approved", deviceId, "a1", "r1"), (approved.Status, approved.DeviceId, approved.AccessToken, approved.RefreshToken));
    }

    [Fact]
    public async Task SyncSendsCamerasWithUnprotectedCredentials()
    {
        var camera = new CameraSource(Guid.NewGuid(), "Вход", "Склад", "camera.local", 554, "/live?channel=1", "viewer", "sealed-pw", DateTimeOffset.UtcNow, IsHiddenLocally: true);
        var screen = new CameraSource(Guid.NewGuid(), "Экран", "Склад", "localhost", 0, "/", "u", "sealed-pw", DateTimeOffset.UtcNow, SourceKind: "screen");
        var handler = new RecordingHandler(Json("""{"synchronizedAt":"2026-12-13T10:00:00Z","publicBaseUrl":"https://portal.test"}"""));

        var result = await new BranebexApiClient(new HttpClient(handler)).SyncAsync(
            Connection, "a1", AgentState.Empty with { Cameras = [camera, screen] }, p => p.Replace("sealed-", "open-"));

        var sent = handler.Sent.Single();
        var cameras = JsonDocument.Parse(sent.Body).RootElement.GetProperty("cameras");
        Assert.Equal(("/api/agent/sync", "Bearer a1"), (sent.Path, sent.Headers.Authorization?.ToString()));
        Assert.Equal("rtsp://viewer:open-pw@camera.local:554/live?channel=1", cameras[0].GetProperty("rtspUri").GetString());
        Assert.True(cameras[0].GetProperty("hidden").GetBoolean());
        Assert.Equal(JsonValueKind.Null, cameras[1].GetProperty("rtspUri").ValueKind);
        Assert.Equal(new SyncResult(DateTimeOffset.Parse("2026-12-13T10:00:00Z"), "https://portal.test"), result);
    }

    [Fact]
    public async Task RefreshPostsTheRefreshTokenAndReadsTheNewPair()
    {
        var handler = new RecordingHandler(Json("""{"accessToken":"a2","accessExpiresAt":"2026-12-13T10:20:00Z","refreshToken":"r2","refreshExpiresAt":"2027-01-12T10:00:00Z"}"""));

        var tokens = await new BranebexApiClient(new HttpClient(handler)).RefreshAsync(Connection, "r1");

        Assert.Equal(("/api/agent/token/refresh", $$"""{"deviceId":"{{Connection.DeviceId}}","refreshToken":"r1"}"""), (handler.Sent[0].Path, handler.Sent[0].Body));
        Assert.Equal(("a2", "r2"), (tokens.AccessToken, tokens.RefreshToken));
    }

    [Fact]
    public async Task FrameUploadsFromFileAndBytesPostJpeg()
    {
        var cameraId = Guid.NewGuid();
        var path = Path.GetTempFileName();
        await File.WriteAllTextAsync(path, "jpeg-frame");
        var handler = new RecordingHandler(new HttpResponseMessage(HttpStatusCode.NoContent), new HttpResponseMessage(HttpStatusCode.NoContent));
        var client = new BranebexApiClient(new HttpClient(handler));

        await client.UploadFrameAsync(Connection, "a1", cameraId, path);
        await client.UploadFrameAsync(Connection, "a1", cameraId, "jpeg-bytes"u8.ToArray());
        File.Delete(path);

        Assert.All(handler.Sent, s => Assert.Equal(($"/api/agent/cameras/{cameraId}/frame", "image/jpeg", "Bearer a1"), (s.Path, s.ContentType, s.Headers.Authorization?.ToString())));
        Assert.Equal(["jpeg-frame", "jpeg-bytes"], handler.Sent.Select(s => s.Body));
    }

    [Fact]
    public async Task DirectRecordingStatusIsRead()
    {
        var cameraId = Guid.NewGuid();
        var handler = new RecordingHandler(Json($$"""{"checkedAt":"2026-12-13T10:00:00Z","canCloseAgent":false,"cameras":[{"id":"{{cameraId}}","name":"Вход","receiving":true,"recording":false,"lastFrameAt":"2026-12-13T09:59:50Z","lastSegmentAt":null,"error":null}]}"""));

        var status = await new BranebexApiClient(new HttpClient(handler)).GetDirectRecordingStatusAsync(Connection, "a1");

        Assert.Equal(("/api/agent/cameras/status", "Bearer a1"), (handler.Sent[0].Path, handler.Sent[0].Headers.Authorization?.ToString()));
        Assert.False(status.CanCloseAgent);
        Assert.Equal(new DirectCameraStatus(cameraId, "Вход", true, false, DateTimeOffset.Parse("2026-12-13T09:59:50Z"), null, null), status.Cameras.Single());
    }

    [Fact]
    public async Task ErrorAnswerSurfacesTheServerMessageOrTheDefault()
    {
        var handler = new RecordingHandler(
            Json("""{"message":"Токен обновления недействителен."}""", HttpStatusCode.Unauthorized),
            new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>502</html>") });
        var client = new BranebexApiClient(new HttpClient(handler));

        var rejected = await Assert.ThrowsAsync<HttpRequestException>(() => client.RefreshAsync(Connection, "r0"));
        var unavailable = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetDirectRecordingStatusAsync(Connection, "a1"));

        Assert.Equal(("Токен обновления недействителен.", HttpStatusCode.Unauthorized), (rejected.Message, rejected.StatusCode));
        Assert.Equal("Сервер Каметры временно недоступен.", unavailable.Message);
    }

    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private sealed record SentRequest(string Path, HttpRequestHeaders Headers, string? ContentType, string Body);

    private sealed class RecordingHandler(params HttpResponseMessage[] responses) : HttpMessageHandler
    {
        private readonly Queue<HttpResponseMessage> _responses = new(responses);

        public List<SentRequest> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Sent.Add(new SentRequest(request.RequestUri!.AbsolutePath, request.Headers, request.Content?.Headers.ContentType?.MediaType,
                request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
            return _responses.Dequeue();
        }
    }
}
