// Example: the desktop program's part, every BranebexApiClient job against a server.
// dotnet run --project example -- <server URL> <frame.jpg>
using System.Text;
using Branebex.Agent.Core;

if (args.Length != 2)
{
    Console.Error.WriteLine("Укажите адрес сервера и путь к кадру JPEG.");
    return 2;
}

var (serverUrl, jpegPath) = (args[0], args[1]);
var camera = new CameraSource(Guid.NewGuid(), "Вход", "Офис", "camera.local", 554, "/live?channel=1", "viewer", Protect("камера-1"), DateTimeOffset.UtcNow);
var screen = new CameraSource(Guid.NewGuid(), "Экран", "Офис", "localhost", 0, "/", null, null, DateTimeOffset.UtcNow, SourceKind: "screen");
var state = AgentState.Empty with { Cameras = [camera, screen] };
var client = new BranebexApiClient(new HttpClient());
try
{
    var ticket = await client.StartPairingAsync(serverUrl, state.InstallationId!, Environment.MachineName);
    Console.WriteLine($"Код подключения: {ticket.Code}, подтвердите по адресу {ticket.VerificationUri}");
    PairingResult pairing;
    while ((pairing = await client.PollPairingAsync(serverUrl, ticket)).Status == "pending")
    {
        Console.WriteLine("Статус: pending");
        await Task.Delay(TimeSpan.FromSeconds(2));
    }

    Console.WriteLine($"Статус: {pairing.Status}");
    if (pairing.Status != "approved")
    {
        Console.Error.WriteLine("Подключение не подтверждено.");
        return 1;
    }

    var connection = new AgentConnection(serverUrl, pairing.DeviceId!.Value, Protect(pairing.AccessToken!), pairing.AccessExpiresAt!.Value,
        Protect(pairing.RefreshToken!), pairing.RefreshExpiresAt!.Value, PortalUrl: pairing.PublicBaseUrl);
    var tokens = await client.RefreshAsync(connection, Unprotect(connection.ProtectedRefreshToken));
    connection = connection with
    {
        ProtectedAccessToken = Protect(tokens.AccessToken), AccessExpiresAt = tokens.AccessExpiresAt,
        ProtectedRefreshToken = Protect(tokens.RefreshToken), RefreshExpiresAt = tokens.RefreshExpiresAt
    };
    Console.WriteLine($"Токены обновлены, доступ до {tokens.AccessExpiresAt:u}");

    var accessToken = Unprotect(connection.ProtectedAccessToken);
    var sync = await client.SyncAsync(connection, accessToken, state, Unprotect);
    connection = connection with { LastSynchronizedAt = sync.SynchronizedAt };
    Console.WriteLine($"Синхронизировано: {sync.SynchronizedAt:u}");

    await client.UploadFrameAsync(connection, accessToken, camera.Id, jpegPath);
    Console.WriteLine($"Кадр камеры «{camera.Name}» отправлен из файла");
    var frame = await File.ReadAllBytesAsync(jpegPath);
    await client.UploadFrameAsync(connection, accessToken, screen.Id, frame);
    Console.WriteLine($"Кадр источника «{screen.Name}» отправлен из памяти");
    Console.WriteLine($"Пауза перед следующей пачкой: {BandwidthPolicy.DelayForBatch(2L * frame.Length, state.Cameras.Count)}");

    var status = await client.GetDirectRecordingStatusAsync(connection, accessToken);
    foreach (var source in status.Cameras)
    {
        Console.WriteLine($"{source.Name}: приём {(source.Receiving ? "есть" : "нет")}, запись {(source.Recording ? "идёт" : "нет")}{(source.Error is null ? "" : $", {source.Error}")}");
    }

    return 0;
}
catch (Exception ex) when (ex is HttpRequestException or UriFormatException or IOException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

// Base64 is this example's plain stand-in for the operating system's data protection of secrets.
static string Protect(string secret) => Convert.ToBase64String(Encoding.UTF8.GetBytes(secret));

static string Unprotect(string protectedSecret) => Encoding.UTF8.GetString(Convert.FromBase64String(protectedSecret));
