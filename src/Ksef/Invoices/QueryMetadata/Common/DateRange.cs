namespace KsefAPI.Ksef.Invoices.QueryMetadata.Common
{
    public class DateRange
    {
        public DateType DateType { get; set; }
        /// <summary>
        /// From always holds a value, DateTimeOffset.MinValue if unset; only To may be null.
        /// </summary>
        public DateTimeOffset From { get; set; }
        public DateTimeOffset? To { get; set; }

        /// <summary>
        /// Optional flag for INVOICING date type.
        /// If true, the permanentStorageHwmDate will be less than or equal to dateRange.to.
        /// </summary>
        public bool? RestrictToPermanentStorageHwmDate { get; set; }
    }
}
