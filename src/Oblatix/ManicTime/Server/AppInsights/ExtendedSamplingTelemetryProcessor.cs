/*
 * Sits ahead of standard sampling and keeps some items whole by setting their SamplingPercentage
 * to 100. These are traces at or above the minimum severity and items whose CategoryName property
 * starts with a configured prefix, ignoring case. Every item, whether marked or not, is then
 * passed to the next processor.
 */
using System;
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.AppInsights
{
	public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
	{
		private readonly ITelemetryProcessor _next;
		private readonly string[] _excludedCategories;
		private readonly SeverityLevel? _excludedMinSeverityLevel;

		public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
		{
			_next = next ?? throw new ArgumentNullException(nameof(next));
			_excludedCategories = excludedCategories;
			_excludedMinSeverityLevel = excludedMinSeverityLevel;
		}

		public void Process(ITelemetry telemetry)
		{
			// Items that do not support sampling go straight on to the next processor.
			if (telemetry is ISupportSampling sampling)
			{
				if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
				{
					// never sampled
					sampling.SamplingPercentage = 100;
				}
			}
			_next.Process(telemetry);
		}

		private bool IsExcludedSeverityLevel(ITelemetry telemetry)
		{
			if (_excludedMinSeverityLevel != null)
			{
				if (telemetry is TraceTelemetry traceTelemetry)
				{
					// With Warning as the minimum, Error is kept but Information is not. A trace
					// with no severity compares false.
					return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
				}
			}
			return false;
		}

		private bool IsExcludedCategory(ITelemetry telemetry)
		{
			if (_excludedCategories?.Any() == true)
			{
				if (telemetry is ISupportProperties withProperties)
				{
					if (withProperties.Properties.TryGetValue("CategoryName", out var categoryName))
					{
						if (!String.IsNullOrWhiteSpace(categoryName))
						{
							// For example, the prefix "Microsoft" matches
							// "microsoft.AspNetCore.Hosting".
							return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
						}
					}
				}
			}
			return false;
		}
	}
}
