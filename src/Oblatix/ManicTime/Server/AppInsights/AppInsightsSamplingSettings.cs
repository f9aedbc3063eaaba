/*
 * Options for sampling: the percentage, telemetry types and category prefixes to exclude, and a
 * trace severity at or above which items are always kept.
 */
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;

namespace Oblatix.ManicTime.Server.AppInsights
{
	public class AppInsightsSamplingSettings
	{
		public double? Percentage { get; set; }

		public string[] ExcludedTypes { get; set; }
		public string[] ExcludedCategories { get; set; }
		public Microsoft.ApplicationInsights.DataContracts.SeverityLevel? ExcludedMinSeverityLevel { get; set; }
	}
}
