/*
 * Holds one row of a shared report table group: a tag combination, its notes and its hours total,
 * all writable.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Public
{
    public class SharedReportTableGroupItemViewModel
    {
        public string TagCombination { get; set; }

        public string Notes { get; set; }

		public double TotalHours { get; set; }

        /// <summary>
        /// Stores arguments as given, without checks, so null strings or negative hours pass
        /// through.
        /// </summary>
        public SharedReportTableGroupItemViewModel(string tagCombination, string notes, double totalHours) 
        {
            this.TagCombination = tagCombination;
            this.Notes = notes;
            this.TotalHours = totalHours;
        }
    }
}
