using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Kestrel on the start argument's URL; the host resolves services from a child scope of the
/// program's container, and logs to the log file only.
/// </summary>
public class KestrelWebHost : IWebHost, IDisposable
{
    private readonly ILifetimeScope _rootScope;
    private readonly ServerStartupArguments _startupArguments;
    private IHost _host;

    public KestrelWebHost(ILifetimeScope rootScope, ServerStartupArguments startupArguments)
    {
        _rootScope = rootScope;
        _startupArguments = startupArguments;
    }

    public string Url { get; private set; }

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter)
        where TStartup : class
    {
        // The host is only built here, and nothing listens until Start.
        _host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(_rootScope))
            .ConfigureAppConfiguration(config => config.AddEnvironmentVariables())
            .ConfigureLogging(logging => logging.AddProvider(fileLoggerWriter))
            .ConfigureWebHost(web => web
                .UseKestrel()
                .UseUrls(_startupArguments.Url)
                .ConfigureServices(services =>
                {
                    // Each extra assembly is added as an application part, so its controllers are
                    // discovered.
                    var mvc = services.AddMvcCore();
                    foreach (var assembly in additionalControllerAssemblies)
                        mvc.AddApplicationPart(assembly);
                })
                .UseStartup<TStartup>())
            .Build();
    }

    /// <summary>
    /// Url becomes the address actually bound (so port 0 gives the free port picked).
    /// </summary>
    public bool Start()
    {
        // Calling Start before Initialize, or after Dispose, returns false instead of throwing.
        if (_host == null)
            return false;

        _host.Start();
        // Only the first bound address is kept when several URLs are bound.
        Url = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        // Blocks the caller for up to 30 seconds while requests finish. Does nothing if the host
        // was never built.
        _host?.StopAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Clearing the field makes a later Start return false and Stop do nothing.
        _host?.Dispose();
        _host = null;
    }
}
