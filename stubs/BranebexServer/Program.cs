// A stand-in for the Branebex server, which is outside this project: only the agent API routes that
// BranebexApiClient calls, with its state in memory. GET /pair/{code} stands for the person who
// confirms the pairing code in the portal.
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var gate = new object();
var tickets = new Dictionary<Guid, Ticket>();
var devices = new Dictionary<Guid, Device>();

string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";
string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
IResult Problem(int status, string message) => Results.Json(new { message }, statusCode: status);

Device? Authorize(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return devices.Values.FirstOrDefault(d => header == $"Bearer {d.AccessToken}" && d.AccessExpiresAt > DateTimeOffset.UtcNow);
}

app.MapPost("/api/agent/pairings/start", (StartPairing body, HttpRequest request) =>
{
    if (string.IsNullOrWhiteSpace(body.InstallationId) || string.IsNullOrWhiteSpace(body.DeviceName))
    {
        return Problem(400, "Не указаны установка или имя устройства.");
    }

    var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
    var ticket = new Ticket(Guid.NewGuid(), code, NewSecret(), DateTimeOffset.UtcNow.AddMinutes(5));
    lock (gate)
    {
        tickets[ticket.Id] = ticket;
    }

    return Results.Ok(new { ticket.Id, ticket.Code, ticket.PollSecret, ticket.ExpiresAt, verificationUri = $"{BaseUrl(request)}/pair/{code}" });
});

app.MapGet("/pair/{code}", (string code) =>
{
    lock (gate)
    {
        var ticket = tickets.Values.FirstOrDefault(t => t.Code == code && t.ExpiresAt > DateTimeOffset.UtcNow);
        if (ticket is null)
        {
            return Problem(404, "Код не найден или истёк.");
        }

        if (ticket.Device is null)
        {
            ticket.Device = new Device(Guid.NewGuid());
            ticket.Device.IssueTokens(NewSecret);
            devices[ticket.Device.Id] = ticket.Device;
        }

        return Results.Ok(new { message = "Устройство подключено.", deviceId = ticket.Device.Id });
    }
});

app.MapGet("/api/agent/pairings/{id:guid}", (Guid id, HttpRequest request) =>
{
    lock (gate)
    {
        if (!tickets.TryGetValue(id, out var ticket))
        {
            return Problem(404, "Заявка на подключение не найдена.");
        }

        if (request.Headers["X-Branebex-Pairing-Secret"] != ticket.PollSecret)
        {
            return Problem(403, "Неверный секрет заявки.");
        }

        if (ticket.Device is { } device)
        {
            return Results.Ok(new
            {
                status = "approved", deviceId = device.Id, device.AccessToken, device.AccessExpiresAt,
                device.RefreshToken, device.RefreshExpiresAt, publicBaseUrl = BaseUrl(request)
            });
        }

        return ticket.ExpiresAt <= DateTimeOffset.UtcNow ? Results.Ok(new { status = "expired" }) : Results.StatusCode(202);
    }
});

app.MapPost("/api/agent/token/refresh", (RefreshRequest body) =>
{
    lock (gate)
    {
        if (!devices.TryGetValue(body.DeviceId, out var device) || device.RefreshToken != body.RefreshToken
            || device.RefreshExpiresAt <= DateTimeOffset.UtcNow)
        {
            return Problem(401, "Токен обновления недействителен.");
        }

        device.IssueTokens(NewSecret);
        return Results.Ok(new { device.AccessToken, device.AccessExpiresAt, device.RefreshToken, device.RefreshExpiresAt });
    }
});

app.MapPost("/api/agent/sync", (SyncPayload body, HttpRequest request) =>
{
    lock (gate)
    {
        if (Authorize(request) is not { } device)
        {
            return Problem(401, "Требуется вход устройства.");
        }

        device.Cameras = body.Cameras.ToDictionary(c => c.ExternalId);
        return Results.Ok(new { synchronizedAt = DateTimeOffset.UtcNow, publicBaseUrl = BaseUrl(request) });
    }
});

app.MapPost("/api/agent/cameras/{id:guid}/frame", async (Guid id, HttpRequest request) =>
{
    using var frame = new MemoryStream();
    await request.Body.CopyToAsync(frame);
    lock (gate)
    {
        if (Authorize(request) is not { } device)
        {
            return Problem(401, "Требуется вход устройства.");
        }

        if (!device.Cameras.ContainsKey(id))
        {
            return Problem(404, "Камера не синхронизирована.");
        }

        if (frame.Length == 0)
        {
            return Problem(400, "Пустой кадр.");
        }

        device.Frames[id] = (DateTimeOffset.UtcNow, frame.Length);
        return Results.NoContent();
    }
});

app.MapGet("/api/agent/cameras/status", (HttpRequest request) =>
{
    lock (gate)
    {
        if (Authorize(request) is not { } device)
        {
            return Problem(401, "Требуется вход устройства.");
        }

        var now = DateTimeOffset.UtcNow;
        var cameras = device.Cameras.Values.Select(c =>
        {
            DateTimeOffset? lastFrameAt = device.Frames.TryGetValue(c.ExternalId, out var frame) ? frame.At : null;
            bool receiving = now - lastFrameAt <= TimeSpan.FromMinutes(1);
            string? error = receiving ? null : lastFrameAt is null ? "Кадры не поступали." : "Нет кадров больше минуты.";
            return new { id = c.ExternalId, c.Name, receiving, recording = false, lastFrameAt, lastSegmentAt = (DateTimeOffset?)null, error };
        }).ToList();
        return Results.Ok(new { checkedAt = now, canCloseAgent = cameras.All(c => c.recording), cameras });
    }
});

app.Run();

internal sealed record StartPairing(string? InstallationId, string? DeviceName);

internal sealed record RefreshRequest(Guid DeviceId, string? RefreshToken);

internal sealed record SyncCamera(Guid ExternalId, string Name, string ObjectName, string Host, bool Hidden, string? RtspUri);

internal sealed record SyncPayload(IReadOnlyList<SyncCamera> Cameras);

internal sealed record Ticket(Guid Id, string Code, string PollSecret, DateTimeOffset ExpiresAt)
{
    public Device? Device { get; set; }
}

internal sealed class Device(Guid id)
{
    public Guid Id { get; } = id;
    public string AccessToken { get; private set; } = "";
    public DateTimeOffset AccessExpiresAt { get; private set; }
    public string RefreshToken { get; private set; } = "";
    public DateTimeOffset RefreshExpiresAt { get; private set; }
    public Dictionary<Guid, SyncCamera> Cameras { get; set; } = [];
    public Dictionary<Guid, (DateTimeOffset At, long Size)> Frames { get; } = [];

    public void IssueTokens(Func<string> newSecret)
    {
        AccessToken = newSecret();
        AccessExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15);
        RefreshToken = newSecret();
        RefreshExpiresAt = DateTimeOffset.UtcNow.AddDays(30);
    }
}
