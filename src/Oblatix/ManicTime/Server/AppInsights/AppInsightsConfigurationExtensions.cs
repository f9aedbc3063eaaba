/*
 * Installs Application Insights sampling from the bound AppInsightsSamplingSettings only when
 * Percentage is between 0 and 100 inclusive. A null or out-of-range value leaves telemetry
 * untouched. Sampling settings are logged as JSON once the chain is built.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;

using Microsoft.ApplicationInsights.AspNetCore.Extensions;

namespace Oblatix.ManicTime.Server.AppInsights
{
	public static class AppInsightsConfigurationExtensions
	{
		public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
		{
			var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;
			// A null Percentage fails this pattern, so sampling stays off.
			if (settings.Percentage is >= 0 and <= 100)
			{
				var builder = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;
				if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue)
				{
					// This is added before UseSampling so it can set items to 100 percent before
					// sampling sees them.
					builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
				}
				// Type names are joined with commas; for example, ["Request","Exception"] becomes
				// "Request,Exception".
				var excludedTypes = settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes);
				builder.UseSampling(settings.Percentage.Value, excludedTypes);
				// Changes to the chain take effect only after Build.
				builder.Build();

				var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);
				logger.LogInformation("Sampling enabled: " + settings.ToJson());
			}
			return app;
		}
	}
}
