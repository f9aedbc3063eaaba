using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Shell;

/// <summary>
/// The web pipeline: the server's controllers (Newtonsoft JSON), sign-in and permissions, data
/// protection keys in the data folder, Application Insights and the UI requests.
/// </summary>
public class Startup
{
    private readonly IConfiguration _configuration;

    public Startup(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers()
            .AddApplicationPart(typeof(Startup).Assembly)
            .AddNewtonsoftJson();
        ManicTimeAuthenticationModule.Configure(services);
        services.AddDataProtection();
        // Data protection keys go through DataProtectionKeyRepository over the settings snapshot
        // instead of the default store, so they outlive a restart.
        services.AddOptions<KeyManagementOptions>()
            .Configure<IGlobalAppSettingsSnapshot, ILoggerFactory>((options, snapshot, loggerFactory) =>
                options.XmlRepository = new DataProtectionKeyRepository(snapshot, loggerFactory));
        services.AddApplicationInsightsTelemetry();
        // Bound from the "AppInsightsSampling" section. Environment variables such as
        // AppInsightsSampling__Percentage also fill it.
        services.Configure<AppInsightsSamplingSettings>(_configuration.GetSection("AppInsightsSampling"));
    }

    public void Configure(IApplicationBuilder app)
    {
        app.ConfigureAppInsights();
        // Order matters. Routing runs first so the endpoint is known. UI-request authentication
        // follows the standard authentication, and both run before authorization decides.
        app.UseRouting();
        app.UseAuthentication();
        app.UseUiRequestsAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            endpoints.MapUiRequests();
        });
    }
}
