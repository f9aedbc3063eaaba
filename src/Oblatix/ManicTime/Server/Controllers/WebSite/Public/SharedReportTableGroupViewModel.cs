/*
 * Holds one dated group of tag rows with its hours total and a completeness flag, all set at
 * construction.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Public
{
    public class SharedReportTableGroupViewModel
	{
		public DateTime Date { get; set; }

		public double TotalHours { get; set; }

		public SharedReportTableGroupItemViewModel[] Tags { get; set; }

		public bool IsComplete { set; get; }

		/// <summary>
		/// Keeps the tags array reference rather than a copy, and totalHours is taken as passed,
		/// not summed from the rows.
		/// </summary>
		public SharedReportTableGroupViewModel(DateTime date, SharedReportTableGroupItemViewModel[] tags, double totalHours, bool isComplete)
		{
			this.Date = date;
			this.Tags = tags;
			this.TotalHours = totalHours;
			this.IsComplete = isComplete;
		}
    }
}
