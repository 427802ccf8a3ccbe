/*
 * Runs a loop that serves a local named pipe one client at a time, reading one text command per
 * connection and answering with one JSON line. ExecuteAsync calls ServeOneClientAsync repeatedly
 * until shutdown. Each failure is logged with a redacted message and followed by a two-second
 * pause before the next pipe is created.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Branebex.Agent.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Branebex.Agent.Service;

public sealed class AgentWorker(ILogger<AgentWorker> logger) : BackgroundService
{
    private readonly DiagnosticsCollector _diagnostics = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Branebex Agent service started");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ServeOneClientAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception ex)
            {
                logger.LogError("Local control channel failed: {Reason}", SecretRedactor.Redact(ex.Message));
                // The pause keeps a pipe that keeps failing from spinning in a tight loop.
                await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
            }
        }
    }

    private async Task ServeOneClientAsync(CancellationToken ct)
    {
        // The limit of one server instance means another client can only connect once this pipe is
        // disposed and the loop creates a new one.
        await using var pipe = new NamedPipeServerStream("Branebex.Agent.v1", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync(ct);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        // If the client closes without sending a line, null falls to the default branch.
        var command = await reader.ReadLineAsync(ct);
        var response = command switch
        {
            "status" => JsonSerializer.Serialize(_diagnostics.Capture()),
            "ping" => """{"ok":true}""",
            _ => """{"error":"unsupported-command"}"""
        };
        await writer.WriteLineAsync(response.AsMemory(), ct);
    }
}
