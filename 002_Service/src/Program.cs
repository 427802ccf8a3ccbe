/*
 * Hosts the agent as a Windows service named "Branebex Agent", with AgentWorker as its hosted
 * background service, until the host stops.
 */
using Branebex.Agent.Core;
using Branebex.Agent.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "Branebex Agent");
builder.Services.AddHostedService<AgentWorker>();
await builder.Build().RunAsync();
