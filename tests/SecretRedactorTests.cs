using Branebex.Agent.Core;

namespace Branebex.Agent.Tests;

public sealed class SecretRedactorTests
{
    [Theory]
    [InlineData("Нет связи с rtsp://viewer:p4ss@cam.local:554/live?ch=1", "Нет связи с rtsp://viewer:***@cam.local:554/live?ch=1")]
    [InlineData("Authorization: Bearer eyJ.abc/def+", "Authorization: Bearer ***")]
    [InlineData("""{"accessToken":"a1","refreshToken": "r2","deviceId":"d"}""", """{"accessToken":"***","refreshToken": "***","deviceId":"d"}""")]
    [InlineData("pollSecret=s3, X-Branebex-Pairing-Secret: s4", "pollSecret=***, X-Branebex-Pairing-Secret: ***")]
    [InlineData("Сервер недоступен: rtsp://cam.local:554/live (token expired)", "Сервер недоступен: rtsp://cam.local:554/live (token expired)")]
    public void RedactMasksSecretsAndKeepsTheRest(string text, string expected)
    {
        Assert.Equal(expected, SecretRedactor.Redact(text));
    }
}
