/*
 * Runs the app headless as a generic host. SourceModelManager registers the services, the host is
 * started and published through HostHelper, and the models from CreateAndStart live until
 * shutdown, which a later instance's signal also triggers on Windows.
 */
using CladdCommon.Helper;
using ElteRen.Helper;
using ElteRen.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Named wait handles exist on Windows only: there a later instance signals this one to stop.
var singleInstanceMediator = OperatingSystem.IsWindows() ? new SingleInstanceMediator() : null;

using var host = Host.CreateDefaultBuilder(args)
    .ConfigureServices((context, services) => SourceModelManager.AddServicesToHost(context, services, isHeadless: true))
    .Build();
HostHelper.AppHost = host;
await host.StartAsync();

using (SourceModelManager.CreateAndStart())
{
    if (singleInstanceMediator != null)
    {
        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
        _ = singleInstanceMediator.WaitForSignalAsync().ContinueWith(_ => lifetime.StopApplication());
    }

    await host.WaitForShutdownAsync();
}
