namespace KsefAPI.Ksef.Invoices.Exports
{
    /// <summary>
    /// Represents the complete result of an invoice package download operation, including package metadata and the collection of downloaded invoice export parts.
    /// </summary>
    /// <returns>Record of invoice package download operation.</returns>
    /// <param name="ReferenceNumber">The reference number associated with the download.</param>
    /// <param name="TargetDirectory">The target directory where the invoice files were downloaded.</param>
    /// <param name="CompletedDate">The date and time when the download operation completed, or null if not completed.</param>
    /// <param name="PackageExpirationDate">The expiration date of the downloaded package, or null if no expiration date is set.</param>
    /// <param name="IsTruncated">Indicates whether the package response is truncated.</param>
    /// <param name="InvoiceCount">The total number of invoices included in the package.</param>
    /// <param name="PackageSize">The total size of the downloaded package, in bytes.</param>
    /// <param name="Parts">The collection of invoice export parts contained in the downloaded package.</param>
    /// <seealso cref="DownloadInvoicesPackageResult"/>
    /// <seealso cref="IReadOnlyList{T}"/>
    public sealed record DownloadInvoicesPackageResult(
        string? ReferenceNumber,
        string TargetDirectory,
        DateTimeOffset? CompletedDate,
        DateTimeOffset? PackageExpirationDate,
        bool IsTruncated,
        long InvoiceCount,
        long PackageSize,
        IReadOnlyList<DownloadedInvoiceExportPart> Parts);

}
