using System.IO.Pipes;
using System.Text.Json;
using Branebex.Agent.Core;
using Branebex.Agent.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Branebex.Agent.Tests;

public sealed class AgentWorkerTests
{
    [Fact]
    public async Task WorkerAnswersControlCommandsOverItsPipe()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddHostedService<AgentWorker>();
        using var host = builder.Build();
        await host.StartAsync();

        Assert.Equal("""{"ok":true}""", await SendAsync("ping"));
        var status = JsonSerializer.Deserialize<DiagnosticSnapshot>((await SendAsync("status"))!)!;
        Assert.True(status.TotalDiskBytes > 0);
        Assert.InRange(status.FreeDiskBytes, 0, status.TotalDiskBytes);
        Assert.Equal("""{"error":"unsupported-command"}""", await SendAsync("restart"));

        await host.StopAsync();
    }

    private static async Task<string?> SendAsync(string command)
    {
        await using var pipe = new NamedPipeClientStream(".", "Branebex.Agent.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(command);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        return await reader.ReadLineAsync();
    }
}
