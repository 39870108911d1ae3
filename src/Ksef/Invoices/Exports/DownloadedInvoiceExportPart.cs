namespace KsefAPI.Ksef.Invoices.Exports
{
    /// <summary>
    /// Represents a downloaded invoice export part that includes the ordinal number of the package part as well as paths to its encrypted and decrypted locations.
    /// </summary>
    /// <param name="OrdinalNumber">The ordinal number of the invoice export part.</param>
    /// <param name="EncryptedFilePath">The file system path to the downloaded, encrypted invoice export part.</param>
    /// <param name="DecryptedFilePath">The file system path to the locally decrypted invoice export part.</param>
    /// <seealso cref="DownloadedInvoiceExportPart"/>
    public sealed record DownloadedInvoiceExportPart(
        int OrdinalNumber,
        string EncryptedFilePath,
        string DecryptedFilePath);
}
